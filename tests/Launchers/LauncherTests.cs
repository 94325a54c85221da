/*
 * Copies a launcher into a fresh temp folder, puts a stub installer script in the Data folder
 * beside it, runs the launcher under Mono from a different working folder, then waits for a
 * ".started" mark file next to the installer and checks that it names the installer's full path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests.Launchers
{
    public class LauncherTests
    {
        [Theory]
        [InlineData("MOBILEStarterInstallerLauncher.exe", "MOBILEStarterDataB64.exe")]
        [InlineData("MOBILEEngineerInstallerLauncher.exe", "MOBILEEngineerDataF64.exe")]
        public void LauncherStartsItsInstallerFromTheDataFolderBesideIt(string launcher, string installer)
        {
            // The GUID in "N" form gives each theory case its own folder, so cases never share
            // files.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, launcher), Path.Combine(dir, launcher));
            var installerPath = Path.Combine(dir, "Data", installer);
            File.Copy(Path.Combine(TestPaths.Root, "stubs", "Installer", "installer.sh"), installerPath);
            // The copied script needs the execute bit before the launcher can start it.
            Process.Start("chmod", "+x \"" + installerPath + "\"").WaitForExit();

            // Started from another working folder: the launcher must look beside its own exe.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, launcher) + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            };
            using (var process = Process.Start(start))
                Assert.True(process.WaitForExit(60000));

            var mark = installerPath + ".started";
            // Polls up to 100 times at 100 ms, about 10 s, because the installer may write its
            // mark after the launcher has exited.
            for (int i = 0; i < 100 && !File.Exists(mark); i++)
                Thread.Sleep(100);
            Assert.Equal(installerPath, File.ReadAllText(mark).Trim());
            // The folder is deleted only when every assert above passed.
            Directory.Delete(dir, true);
        }
    }
}
