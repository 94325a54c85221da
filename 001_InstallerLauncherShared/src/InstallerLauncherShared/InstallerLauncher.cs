using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace InstallerLauncherShared
{
    internal class InstallerLauncher
    {
        private const string MobileEngineerInstallerFilename = "MOBILEEngineerDataF64.exe";
        private const string MobileStarterInstallerFilename = "MOBILEStarterDataB64.exe";

        public void Go(bool starter)
        {
            // The path is built from the launcher's own executable folder rather than the working
            // directory, so the package is found in the Data folder beside it however the launcher
            // was started.
            var installerFilename = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Data",
                starter ? MobileStarterInstallerFilename : MobileEngineerInstallerFilename);
                
            if (File.Exists(installerFilename))
            {
                // Runs without waiting; the launcher returns at once and does not see the
                // installer's result.
                Process.Start(installerFilename, string.Empty);
            }
            else
            {
                MessageBox.Show($@"File '{installerFilename}' not found.", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
