/*
 * Runs the empty main on a new thread each time start is called, keeping the latest thread in
 * p_thread.
 */
using System.Threading;

namespace ixvobex
{
    class RCTestTr
    {
        // тест выполняемый в отдельном потоке
        protected Thread p_thread = null;

        public void start()
        {
            p_thread = new Thread(this.main);
            p_thread.Start();
        }

        public void main()
        {
        }
    }
}
