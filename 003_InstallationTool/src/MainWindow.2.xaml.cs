/*
 * Sets up a post-install wizard that reads the installed program's version, records the install
 * location in the registry and offers data folders of other versions for migration. The
 * constructor picks the version from the Engineer or Starter executable, then scans the folders
 * under the common application data root with GetVersion. Folders of other versions fill _folders
 * for the list view. A folder of the same version only raises the overwrite warning; otherwise
 * that folder is created. On finish, the selected folder, if any, is copied recursively into the
 * current version's folder, and the documentation PDF goes into its Documentation subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace InstallationTool
{
    public partial class MainWindow
    {
        /// <summary>
        /// Used as the revision of every version built here, so comparisons depend only on major,
        /// minor and build.
        /// </summary>
        const int REVISION_NUMBER = 0;
        const string MOBILE_ENGINEER_NAME = "MOBILE Engineer";
        const string DOCUMENTATION_FILENAME = "MOBILE Engineer User Documentation.pdf";

        readonly string _currentProgramDataFolder;
        readonly bool _starterInstallation;
        readonly string _currentDocumentationFolder;
        readonly List<string> _folders = new List<string>();
        readonly string _installationPath;

        public MainWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            try
            {
                _installationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Version v;
                try
                {
                    // If reading the Engineer executable throws for any reason, the Starter one is
                    // tried and the edition flag set; if that also throws, the outer catch reports
                    // it and closes the window.
                    v = AssemblyName.GetAssemblyName(Path.Combine(_installationPath, "MOBILEEngineer.exe")).Version;
                }
                catch
                {
                    v = AssemblyName.GetAssemblyName(Path.Combine(_installationPath, "MOBILEStarter.exe")).Version;
                    _starterInstallation = true;
                }
                v = new Version(v.Major, v.Minor, v.Build, REVISION_NUMBER);
                _currentDocumentationFolder = GetDocumentationFolder(v);
                _currentProgramDataFolder = GetProgramDataFolder(v);
                var parentProgramDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    MOBILE_ENGINEER_NAME);
                var exists = false;
                try
                {
                    foreach (var folder in Directory.GetDirectories(parentProgramDataFolder))
                    {
                        try
                        {
                            // Names that don't match the expected pattern throw and are skipped by
                            // the empty catch below.
                            var v2 = GetVersion(folder);
                            switch (v2.CompareTo(v))
                            {
                                case 0:
                                    exists = true;
                                    break;
                                case -1:
                                    // Older and newer versions are both offered. The stored path
                                    // is rebuilt from the parsed version, not taken from the
                                    // scanned name.
                                    _folders.Add(GetProgramDataFolder(v2));
                                    break;
                                case 1:
                                    _folders.Add(GetProgramDataFolder(v2));
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                }
                // A missing parent folder lands in the DirectoryNotFoundException catch, leaves
                // exists false, and is created here along with the version folder.
                if (!exists)
                {
                    Directory.CreateDirectory(_currentProgramDataFolder);
                }
                // Shown when this version's folder already existed, since a migration copy on
                // finish overwrites files in it.
                labelOverwriteWarning.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
                listViewDeviceDataFolders.DataContext = _folders;
                // Key is per edition and version, e.g. "Software\Obdenor\MOBILE Engineer 2.3.1"; a
                // failure to write it is reported by the catch below.
                var installKeyPath = string.Format("Software\\Obdenor\\MOBILE {0} {1}.{2}.{3}",
                    _starterInstallation ? "Starter" : "Engineer", v.Major, v.Minor, v.Build);
                using var installKey = Registry.LocalMachine.CreateSubKey(installKeyPath);
                installKey.SetValue("InstallLocation", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred:\n " + ex.Message + "\n\nThe wizard must be stopped!",
                    "MOBILE Engineer Installation Tool");
                Close();
            }
        }

        static string GetProgramDataFolder(Version v)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                MOBILE_ENGINEER_NAME, 
                string.Format("{0} {1}.{2}.{3}", MOBILE_ENGINEER_NAME, v.Major, v.Minor, v.Build));
        }

        static string GetDocumentationFolder(Version v)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                MOBILE_ENGINEER_NAME,
                string.Format("{0} {1}.{2}.{3}", MOBILE_ENGINEER_NAME, v.Major, v.Minor, v.Build),
                "Documentation");
        }

        static Version GetVersion(string folder)
        {
            var escapedPathToCheck = Regex.Escape(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                MOBILE_ENGINEER_NAME, MOBILE_ENGINEER_NAME));
            // Anchored only at the start, so text after the third number is ignored; e.g. "<data
            // root>\MOBILE Engineer\MOBILE Engineer 2.3.1" yields 2.3.1.0.
            var re = new Regex(@"\A" + escapedPathToCheck + @" (\d+).(\d+).(\d+)");
            var match = re.Match(folder);
            if (!match.Success)
            {
                throw new FormatException();
            }
            // Very long digit runs make Convert.ToInt32 throw, which the caller also skips.
            return new Version(Convert.ToInt32(match.Groups[1].Value), 
                Convert.ToInt32(match.Groups[2].Value), 
                Convert.ToInt32(match.Groups[3].Value), 
                REVISION_NUMBER);
        }
        /// <summary>
        /// Creates the target tree as needed and overwrites files of the same name; files already
        /// in the target but absent from the source are kept.
        /// </summary>
        void CopyDirectoryAndItsFiles(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);
            }
            Directory.CreateDirectory(targetDir);
            foreach (var sourceFilePath in Directory.GetFiles(sourceDir))
            {
                var destFilePath = Path.Combine(targetDir, Path.GetFileName(sourceFilePath));
                File.Copy(sourceFilePath, destFilePath, true);
            }
            foreach (var sourceSubDir in Directory.GetDirectories(sourceDir))
            {
                var destSubDir = Path.Combine(targetDir, Path.GetFileName(sourceSubDir));
                CopyDirectoryAndItsFiles(sourceSubDir, destSubDir);
            }
        }
        void Wizard_Finish(object sender, RoutedEventArgs e)
        {
            try
            {
                // No selection means no migration; only the documentation is copied.
                if (listViewDeviceDataFolders.SelectedItem != null)
                {
                    CopyDirectoryAndItsFiles((string) listViewDeviceDataFolders.SelectedItem,
                        _currentProgramDataFolder);
                }
                Directory.CreateDirectory(_currentDocumentationFolder);
                // Runs even after a migration copy, so a missing PDF reports an error although the
                // data was already copied.
                File.Copy(Path.Combine(_installationPath, DOCUMENTATION_FILENAME), Path.Combine(_currentDocumentationFolder, DOCUMENTATION_FILENAME), true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred:\n " + ex.Message);
            }
        }

        /// <summary>
        /// Clearing the selection lets the user opt out of copying any earlier data folder on
        /// finish.
        /// </summary>
        void Button_Click(object sender, RoutedEventArgs e)
        {
            listViewDeviceDataFolders.SelectedItem = null;
        }
    }
}
