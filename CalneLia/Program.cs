using System;
using System.Windows.Forms;

namespace CalneLia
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
            // Update_Load does the whole update; the form stays hidden unless showui is given.
            Update form = new Update();
            // Under Mono, the Application.Exit that ends a hidden run inside Load disposes the form
            // before Run shows it; the work is done by then.
            try { Application.Run(form); } catch (ObjectDisposedException) when (form.IsDisposed) { }
        }
    }
}
