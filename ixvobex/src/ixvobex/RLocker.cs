/*
 * Locks and unlocks a Monitor on this instance; every enter_lock needs a matching exit_lock on the
 * same thread.
 */
using System.Threading;

namespace ixvobex
{
  public class RLocker
  {
    protected string class_name;//для отладки - не используется
    public RLocker(string _c_name)
    {
      class_name = _c_name;
    }
    public void enter_lock()
    {
      Monitor.Enter(this);
    }
    public void exit_lock()
    {
      Monitor.Exit(this);
    }
  }
}
