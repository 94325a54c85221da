/*
 * Each test writes uninstall entries whose key names start with a prefix unique to the test
 * instance, then checks what InstalledAppUtils reads back. xUnit builds a new instance for each
 * test and calls Dispose afterwards, so every test's entries are deleted from both hives.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static SharedUtilities.Registry;

namespace Tests.LicenceStarter
{
    /// <summary>Writes uninstall entries to the current user's or the machine's key (Mono's registry here) and removes them again.</summary>
    public class InstalledAppUtilsTests : IDisposable
    {
        /// <summary>
        /// The path is relative to the hive, so the same path serves the current user's and the
        /// machine's keys.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string _prefix = "Test" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The hive defaults to the current user; CreateSubKey also opens the key when it already
        /// exists.
        /// </summary>
        private void Write(string name, string displayName, string version, string publisher, string contact, RegistryKey hive = null)
        {
            using (var key = (hive ?? Registry.CurrentUser).CreateSubKey(UninstallKey + @"\" + _prefix + name))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", publisher);
                key.SetValue("Contact", contact);
            }
        }

        public void Dispose()
        {
            // The "?." and the empty array cover a hive that has no Uninstall key, such as the
            // current user's after the last test deleted it.
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (var key = hive.OpenSubKey(UninstallKey, true))
                    foreach (var name in key?.GetSubKeyNames().Where(n => n.StartsWith(_prefix, StringComparison.OrdinalIgnoreCase)) ?? new string[0])
                        key.DeleteSubKeyTree(name);
        }

        [Fact]
        public void GetInstalledApplicationsReadsTheCurrentUsersUninstallEntries()
        {
            Write("A", "Sentinel Runtime", "8.21.1", "Thales", "support@thales.example");

            // Picking by the unique contact ignores every other entry the registry already holds.
            var app = new InstalledAppUtils().GetInstalledApplications().Single(a => a.Contact == "support@thales.example");

            Assert.Equal(InstalledAppUtils.InstalledApplicationInfo.RegistryLocations.CurrentUser, app.Location);
            // The expected text is display name, version, publisher and contact, followed by the
            // version a second time.
            Assert.Equal("Sentinel Runtime, 8.21.1, Thales, support@thales.example, 8.21.1", app.AllInfo);
        }

        [Fact]
        public void FindPCANDriverPackagePicksTheHighestVersionAmongMatchingEntries()
        {
            // 4.10.0 must beat 4.9.0, so versions are compared part by part as numbers and not as
            // text, where "4.9.0" would sort higher.
            Write("A", "PEAK-Drivers", "4.9.0", "PEAK-System Technik GmbH", "info@peak-system.com");
            Write("B", "PEAK-Drivers", "4.10.0", "PEAK-System Technik GmbH", "info@peak-system.com");
            // This entry has the highest version but a different contact, and it must not be
            // picked.
            Write("C", "PEAK-Drivers", "9.0.0", "PEAK-System Technik GmbH", "info@other.example");

            Assert.Equal("4.10.0", new InstalledAppUtils().FindPCANDriverPackage().DisplayVersion);
        }

        [Fact]
        public void FindPCANDriverPackageIsNullWhenNoEntryMatches()
        {
            // One entry differs only in contact and the other only in display name, so neither may
            // count as the PCAN driver package.
            Write("A", "PEAK-Drivers", "9.0.0", "PEAK-System Technik GmbH", "info@other.example");
            Write("B", "PCAN-View", "9.0.0", "PEAK-System Technik GmbH", "info@peak-system.com");

            Assert.Null(new InstalledAppUtils().FindPCANDriverPackage());
        }

        [Fact]
        public void FindPCANDriverPackageReadsTheMachineWideEntriesWithoutACurrentUsersUninstallKey()
        {
            // The current user's key goes only when it holds nothing but test entries, as in Mono's registry here.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                if (key != null && key.GetSubKeyNames().All(n => n.StartsWith("Test", StringComparison.OrdinalIgnoreCase)))
                    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
            // The entry goes only into the machine hive, so the version found proves that hive is
            // read.
            Write("A", "PEAK-Drivers", "4.9.0", "PEAK-System Technik GmbH", "info@peak-system.com", Registry.LocalMachine);

            Assert.Equal("4.9.0", new InstalledAppUtils().FindPCANDriverPackage().DisplayVersion);
        }
    }
}
