using System;
using System.Windows.Forms;

namespace WindowsShutdownDetection
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Form1_Load does all the work; the form stays hidden unless a warning is shown.
            Application.Run(new ShutdownDetected());
        }
    }
}
