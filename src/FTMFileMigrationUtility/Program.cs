using System;
using System.Windows.Forms;

using System.Resources;

namespace FTMFileMigrationUtility
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // call EnableVisualStyles() so that menus, buttons, and so forth are rendered appropriately for XP apps.
            Application.EnableVisualStyles();
            // Must run before any window is created, otherwise WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);                       
            
            // Created before the try so the finally block can always reach its Settings.
            MainForm mainForm = new FTMFileMigrationUtility.MainForm();                       
            try
            {                
                Application.Run(mainForm);
            }
            finally
            {
                // Runs in finally so settings are saved even when Run throws.
                mainForm.Settings.Save();
            }
        }
    }
}
