using System;
using System.Windows.Forms;

namespace VeldeRo.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// Opens the settings dialog for the install directory given as the first argument, else
        /// for the launcher's own directory. ShowDialog, not Application.Run: Save and Cancel close
        /// the window by setting DialogResult, and that closes only a modal dialog.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            using (SettingsForm form = new SettingsForm(args.Length > 0 ? args[0] : Application.StartupPath))
            {
                form.ShowDialog();
            }
        }
    }
}
