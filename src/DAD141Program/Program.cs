using System;
using System.Windows.Forms;

namespace DAD141Program
{
    static class Program
    {
        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This blocks until the main form closes.
            Application.Run(new DAD141PrgrmForm());
 
        }
    }
}
