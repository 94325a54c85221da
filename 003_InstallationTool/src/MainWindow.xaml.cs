using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace InstallationTool;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    #region fields

    private string installationPath;

    /// <summary>
    /// The revision is forced to this value on both the installed version and folder versions so
    /// that CompareTo can return 0.
    /// </summary>
    private const int RevisionNumber = 0;

    private const string MOBILEEngineerName = "MOBILE Engineer";

    private string currentDeviceDataFolder;
    private List<string> folders = [];

    private const string DocumentationFile = "MOBILE Engineer User Documentation.pdf";

    private string currentDocumentationFolder;

    private bool starterInstallation;

    #endregion fields

    public MainWindow()
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        try
        {
            // The tool must sit in the same folder as the application executable.
            installationPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            System.Version installedVersion;
            // Check whether there is a Mobile Enginner installtaion or a Mobile Starter installtion at the specified location.
            try
            {
                // If neither executable is found here, the exception reaches the outer catch and
                // the wizard closes.
                installedVersion = System.Reflection.AssemblyName.GetAssemblyName(
                    Path.Combine(installationPath, "MOBILEEngineer.exe")).Version;
            }
            catch
            {
                // might be a starter installtion
                installedVersion = System.Reflection.AssemblyName.GetAssemblyName(
                    Path.Combine(installationPath, "MOBILEStarter.exe")).Version;

                // set a falg
                starterInstallation = true;
            }

            // Consider the  revision number
            installedVersion = new System.Version(installedVersion.Major, installedVersion.Minor, installedVersion.Build, RevisionNumber);

            // Generate the Documentation folder argument using GetDocumentationFolder method.
            currentDocumentationFolder = GetDocumentationFolder(installedVersion);

            // Generate the default DD folder argument using GetDeviceDataFolder method.
            currentDeviceDataFolder = GetDeviceDataFolder(installedVersion);

            // Gets all the folders created under the MOBILE Engineer folder and generate the names.
            string DataFolder = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    MOBILEEngineerName);
            bool folderExists = false;

            // A missing shared data folder leaves the import list empty.
            try
            {
                // If all folders, all version folders and its subfolders exist in the 
                // common/shareable application data folder  this code  gets all version folders.
                foreach (string folder in Directory.GetDirectories(DataFolder))
                {
                    // Subfolders whose names don't match the version pattern make GetVersion throw
                    // and are skipped.
                    try
                    {
                        // Method name "GetVersion" helps in checking the existence of  version folders
                        var v = GetVersion(folder);
                        // Folder versions and installedVersion both carry revision RevisionNumber,
                        // so only major.minor.build decide equality. Every other version, older or
                        // newer, is offered for import.
                        switch (v.CompareTo(installedVersion))
                        {
                            case 0: folderExists = true; break;
                            case -1: folders.Add(GetDeviceDataFolder(v)); break;
                            case 1: folders.Add(GetDeviceDataFolder(v)); break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                // If the version folders does not exist at all, 
                // the DataFolder directories are normally created on first application start of
                // the MobileEngineer application!
            }

            // Unless a folder with the same version number already exists, 
            // create the device data folder for the new Mobile Engineer version.
            if (!folderExists )
                Directory.CreateDirectory(currentDeviceDataFolder);

            labelOverwriteWarning.Visibility = folderExists ? Visibility.Visible : Visibility.Collapsed;

            // This is bound only after the list is filled, because a List<string> does not tell
            // the ListView about later additions.
            listViewDeviceDataFolders.DataContext = folders;

            // Create the correct Mobile Engineer registry key using actual version number.
            string key = $"Software\\Obdenor\\MOBILE {(starterInstallation ? "Starter" : "Engineer")} {installedVersion.Major}.{installedVersion.Minor}.{installedVersion.Build}";
            // This opens the key if it exists. Writing under LocalMachine needs administrator
            // rights, otherwise the outer catch closes the wizard.
            using var subKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key);
            subKey.SetValue("InstallLocation", Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
        }

        // If an error occurs during installation, close the installation tool window
        catch (System.Exception e)
        {
            System.Windows.MessageBox.Show(string.Format("An error occurred:\n {0}\n\nThe wizard must be stopped!", e.Message),
                                    "MOBILE Engineer Installation Tool");
            Close();
        }
    }

    /// <summary>
    /// For example, 3.1.7 gives CommonApplicationData\MOBILE Engineer\MOBILE Engineer
    /// 3.1.7\DeviceData. Starter installations use the same path.
    /// </summary>
    private static string GetDeviceDataFolder(Version v)
    {
         return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                MOBILEEngineerName, $"{MOBILEEngineerName} {v.Major}.{v.Minor}.{v.Build}", "DeviceData");
    }

    private static string GetDocumentationFolder(Version v)
    {
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        MOBILEEngineerName, $"{MOBILEEngineerName} {v.Major}.{v.Minor}.{v.Build}", "Documentation");
    }

    private static Version GetVersion(string folder)
    {
        string regex = Regex.Escape(Path.Combine(System.Environment.GetFolderPath
                        (System.Environment.SpecialFolder.CommonApplicationData), MOBILEEngineerName, MOBILEEngineerName));
        // The match is anchored only at the start, so for example "MOBILE Engineer 3.1.7" and
        // anything after it gives 3.1.7 with revision RevisionNumber.
        Regex re = new Regex(@"\A" + regex + @" (\d+).(\d+).(\d+)");
        Match m = re.Match(folder);

        if (!m.Success)
        {
            throw new System.FormatException();
        }

        return new Version(System.Convert.ToInt32(m.Groups[1].Value),
        System.Convert.ToInt32(m.Groups[2].Value),
        System.Convert.ToInt32(m.Groups[3].Value),
        RevisionNumber);
    }

    private void Wizard_Finish(object sender, RoutedEventArgs e)
    {
        // Installation if the device data folders are selected.
        try
        {
            if (listViewDeviceDataFolders.SelectedItem != null)
            {
                // Copy all device data files from the selected folder in "Previous Installation Device Data". 
           foreach (var file in Directory.GetFiles((string)listViewDeviceDataFolders.SelectedItem))
                {
                    // Existing files with the same name are replaced, which is what the warning
                    // refers to. Only top-level files are copied, not subfolders.
                    File.Copy(file, Path.Combine(currentDeviceDataFolder, Path.GetFileName(file)), true);
                }
            }

            // copy the documentation file unless it already exists for this version.
            Directory.CreateDirectory(currentDocumentationFolder);
            // An existing documentation file for this version is kept as it is.
            if (!File.Exists(Path.Combine(currentDocumentationFolder, DocumentationFile)))
                File.Copy(Path.Combine(installationPath, DocumentationFile),
                          Path.Combine(currentDocumentationFolder, DocumentationFile), false);
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(string.Format("An error occurred:\n {0}", ex.Message));
        }
    }

    // Deselects any previous installation device data so that nothing is imported.
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, Finish skips the import and only copies the documentation.
        listViewDeviceDataFolders.SelectedItem = null;      
    }
}
