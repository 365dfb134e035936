using System;
using System.Windows.Forms;

namespace WebpageUploader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An optional first argument is the page files folder, which starts the upload
            // immediately.
            Application.Run(new MainForm(args));
        }
    }
}
