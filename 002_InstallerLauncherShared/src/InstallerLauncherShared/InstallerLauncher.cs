/*
 * Builds the path of one of two installer programs in a Data folder beside the running executable,
 * then starts it, or shows an error box if it is absent.
 */
using System;

namespace InstallerLauncherShared
{
	internal class InstallerLauncher
	{
		private const string MobileEngineerInstallerFilename = "MOBILEEngineerDataF64.exe";
		private const string MobileStarterInstallerFilename = "MOBILEStarterDataB64.exe";

		public void Go(bool starter)
		{
			// True selects the Starter installer and false the Engineer one.
			String path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "Data", starter ? MobileStarterInstallerFilename : MobileEngineerInstallerFilename);

			if (System.IO.File.Exists(path))
			{
				System.Diagnostics.Process.Start(path, String.Empty);
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("File '" + path + "' not found.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
	}
}
