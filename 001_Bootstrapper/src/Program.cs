/*
 * Extracts the embedded MSI to the TEMP folder, shows the Main form with that path, and deletes
 * the file once the form closes.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Bootstrapper
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string tempMsiPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "ScrumForTeamSystem.msi");

            // Any existing file at this path is removed before extraction.
            if (File.Exists(tempMsiPath))
            {
                File.Delete(tempMsiPath);
            }

            Helpers.ExtractEmbeddedResources(@"Bootstrapper.EmbeddedResources.ScrumForTeamSystem.msi", tempMsiPath);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new Main(tempMsiPath));

            // Reached only after Application.Run returns, when the form's message loop ends.
            File.Delete(tempMsiPath);

        }
    }
}
