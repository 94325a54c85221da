using System;
using InstallerLauncherShared;

namespace MOBILEStarterInstallerLauncher
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var installerLauncher = new InstallerLauncher();
            // True selects the starter package; this launcher never runs the engineer edition.
            installerLauncher.Go(true);
        }
    }
}
