/*
 * Declares an empty public class with a constructor that does nothing.
 */
using System.Windows.Forms;
using System.ServiceProcess;




using Npgsql;

namespace notar_workflow
{
    public class NotaryWorkflow
    {
        public NotaryWorkflow()
        {
        }
    }
}
