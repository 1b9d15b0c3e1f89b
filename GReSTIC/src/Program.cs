using System;
using System.Windows.Forms;

namespace GReSTIC
{
    static class Program
    {
        /// <summary>
        /// Opens the main window; its Option picks the language of the system.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
