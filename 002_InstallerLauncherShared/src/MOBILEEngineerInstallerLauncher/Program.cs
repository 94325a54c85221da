using System;
using System.Windows.Forms;

namespace MOBILEEngineerInstallerLauncher
{
	internal static class Program
	{
		/// <summary>
		/// Main entry point for the application
		/// </summary>
		[STAThread]
		public static void Main()
		{
			InstallerLauncherShared.InstallerLauncher installerLauncher = new InstallerLauncherShared.InstallerLauncher();
			// False selects the engineer installer rather than the starter one.
			installerLauncher.Go(false);
        }
    }
}
