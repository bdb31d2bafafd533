/*
 * Startup gate for the library-location dialog: it requires the setup tool beside this executable,
 * shows an error and exits if it is absent, then requires the user to confirm a warning before the
 * form runs. Cancelling or closing the warning ends the program without showing the form.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VALNEVIK.Huxley.LibraryChanger
{
    internal static class Program
    {
        /// <summary>
        /// Keep in step with the LibrarySetupExeName setting, because the form launches the file
        /// named by that setting and not by this constant.
        /// </summary>
        private const string LibrarySetupExeName = @"Huxley.Library.Setup.exe";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // The setup tool must sit beside this exe; the form later starts it from this folder.
            var setupExe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LibrarySetupExeName);

            if (!File.Exists(setupExe))
            {
                MessageBox.Show($"You must run the Set library location utility from the same folder as the {setupExe} tool.", @"Set library location error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (MessageBox.Show(
                    $"IMPORTANT:{Environment.NewLine}     * Close all applications, including AccountRight.{Environment.NewLine}     * The new library location you select must be on a local drive.",
                    @"Before you begin", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetLibraryLocation());
        }
    }
}
