/*
 * Starts the program as a Windows service running RCService when the first argument is exactly
 * "/service". Otherwise it opens the CFormIxvoBex desktop window with visual styles enabled.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ixvobex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "/service")
            {
                ServiceBase.Run(new RCService());
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CFormIxvoBex());
        }
    }
}
