using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static SharedUtilities.Registry;

namespace Tests.LicenceStarter
{
    /// <summary>Writes uninstall entries to the current user's key (Mono's registry here) and removes them again.</summary>
    public class InstalledAppUtilsTests : IDisposable
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string _prefix = "Test" + Guid.NewGuid().ToString("N");

        private void Write(string name, string displayName, string version, string publisher, string contact)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + @"\" + _prefix + name))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", publisher);
                key.SetValue("Contact", contact);
            }
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                foreach (var name in key.GetSubKeyNames().Where(n => n.StartsWith(_prefix, StringComparison.OrdinalIgnoreCase)))
                    key.DeleteSubKeyTree(name);
        }

        [Fact]
        public void GetInstalledApplicationsReadsTheCurrentUsersUninstallEntries()
        {
            Write("A", "Sentinel Runtime", "8.21.1", "Thales", "support@thales.example");

            var app = new InstalledAppUtils().GetInstalledApplications().Single(a => a.Contact == "support@thales.example");

            Assert.Equal(InstalledAppUtils.InstalledApplicationInfo.RegistryLocations.CurrentUser, app.Location);
            Assert.Equal("Sentinel Runtime, 8.21.1, Thales, support@thales.example, 8.21.1", app.AllInfo);
        }

        [Fact]
        public void FindPCANDriverPackagePicksTheHighestVersionAmongMatchingEntries()
        {
            Write("A", "PEAK-Drivers", "4.9.0", "PEAK-System Technik GmbH", "info@peak-system.com");
            Write("B", "PEAK-Drivers", "4.10.0", "PEAK-System Technik GmbH", "info@peak-system.com");
            Write("C", "PEAK-Drivers", "9.0.0", "PEAK-System Technik GmbH", "info@other.example");

            Assert.Equal("4.10.0", new InstalledAppUtils().FindPCANDriverPackage().DisplayVersion);
        }

        [Fact]
        public void FindPCANDriverPackageIsNullWhenNoEntryMatches()
        {
            Write("A", "PEAK-Drivers", "9.0.0", "PEAK-System Technik GmbH", "info@other.example");
            Write("B", "PCAN-View", "9.0.0", "PEAK-System Technik GmbH", "info@peak-system.com");

            Assert.Null(new InstalledAppUtils().FindPCANDriverPackage());
        }
    }
}
