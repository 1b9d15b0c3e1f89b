/*
 * Starts the application. It sets the French text provider before any window opens, so text
 * lookups such as exception messages find a language.
 */
using LanguageClass;
using System;
using System.Windows.Forms;

namespace SFCtoST
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Language.CurrentLanguage = new French();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain());
        }
    }
}
