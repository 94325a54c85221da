/*
 * Launcher that checks licensing prerequisites before starting MOBILEEngineer.exe from its own
 * directory. Main checks four Sentinel LDK DLLs against minimum versions and finds the newest
 * installed Sentinel Runtime. Then, only if nothing has failed so far, it asks the HASP helper for
 * the API version and for the expiry of the run feature. Each step records its findings in the
 * shared Logger instead of stopping. At the end, Logger.HasError decides between showing MainForm
 * and launching the executable with the original arguments quoted again.
 */
using RalveLin;
using MOBILEEngineerStart.Logging;
using MOBILEEngineerStart.Properties;
using static SharedUtilities.Registry;
using static SharedUtilities.Registry.InstalledAppUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MOBILEEngineerStart
{
    internal static class Program
    {
        /// <summary>
        /// Both helpers report through Logger, so their messages land in the same list that
        /// HasError inspects. The application lookup can log errors, while the HASP helper logs
        /// only info.
        /// </summary>
        private static readonly InstalledAppUtils _appUtils = new(text => Logger.Info(text), text => Logger.Error(text));
        private static readonly HASPHelper _haspHelper = new(text => Logger.Info(text));

        private const string MOBILE_ENGINEER_FILENAME = "MOBILEEngineer.exe";

        private const string SENTINEL_RUNTIME_PUBLISHER = "Thales";
        private const string SENTINEL_RUNTIME_NAME = "Sentinel Runtime";

        /// <summary>
        /// A missing file or a version below the minimum logs an error but does not throw, so all
        /// four DLLs are checked and every problem is reported. File 8.2.56224.60000 against the
        /// expected 8.2.56224.60000 passes, because an equal version is enough. File 8.2.56000.0
        /// fails.
        /// </summary>
        private static void CheckFileExistsAndItsVersion(string filename, Version expectedVersion)
        {
            Logger.Info(Resources.MsgCheckingFileXExistsAndItsVersion, filename);

            if (!File.Exists(filename))
            {
                Logger.Error(Resources.MsgFileXNotFound, filename);               
                return;
            }

            var aProductVersion = FileVersionInfo.GetVersionInfo(filename);

            var version = new Version(
                aProductVersion.FileMajorPart,
                aProductVersion.FileMinorPart,
                aProductVersion.FileBuildPart,
                aProductVersion.FilePrivatePart);

            if (version < expectedVersion)
            {
                Logger.Error(Resources.MsgFileXHasVersionXInsteadOfExpectedX, filename, version, expectedVersion);
                return;
            }

            Logger.Info(Resources.MsgFileXHasVersionXGreaterOrEqualThanX, filename, version, expectedVersion);
        }

        /// <summary>
        /// Keeps applications whose publisher and display name both match, ignoring case, and logs
        /// each match. It returns the one with the highest Version. On a tie the first one found is
        /// kept, because the comparison is strict, and no match returns null.
        /// </summary>
        private static InstalledApplicationInfo FindInstalledSentinelRuntime()
        {
            Logger.Info(Resources.MsgSearchingForInstalledSentinelRuntime);
            Logger.Info(Resources.MsgRetrievingInstalledSentinelRuntimesList);

            var aInstalledSentinelRuntimes = _appUtils.GetInstalledApplications().Where(s =>
                string.Compare(s.Publisher, SENTINEL_RUNTIME_PUBLISHER, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                string.Compare(s.DisplayName, SENTINEL_RUNTIME_NAME, StringComparison.InvariantCultureIgnoreCase) == 0).ToList();

            foreach (var aSentinelRuntime in aInstalledSentinelRuntimes)
                Logger.Info(Resources.MsgFoundX, aSentinelRuntime.AllInfo);

            InstalledApplicationInfo latestVersion = null;

            foreach (var item in aInstalledSentinelRuntimes)
            {
                if (latestVersion == null)
                {
                    latestVersion = item;
                    continue;
                }

                if (latestVersion.Version < item.Version)
                    latestVersion = item;
            }

            if (latestVersion != null)
                Logger.Info(Resources.MsgXWillBeUsed, latestVersion.AllInfo);

            return latestVersion;
        }

        /// <summary>
        /// Expects four dot-separated integers. For example "8.21.56208.60000" has minor part 21,
        /// so it ranks above "8.2.56224.60000". Fewer than four parts throw
        /// IndexOutOfRangeException, extra parts are ignored, and a non-numeric part throws
        /// FormatException.
        /// </summary>
        private static Version BuildVersionObject(string strVersion)
        {
            var parts = strVersion.Split('.');

            return new Version(
                Convert.ToInt32(parts[0]),
                Convert.ToInt32(parts[1]),
                Convert.ToInt32(parts[2]),
                Convert.ToInt32(parts[3]));
        }

        /// <summary>
        /// Each DLL is looked for beside the executable, and any file at or above the listed
        /// version passes.
        /// </summary>
        private static void CheckLdkDlls(string aDirectoryOfExecution)
        {
            Logger.Info(Resources.MsgCheckingSentinelLDKDLLs);

            CheckFileExistsAndItsVersion(Path.Combine(aDirectoryOfExecution, @"apidsp_windows_x64.dll"), BuildVersionObject("8.2.56224.60000"));
            CheckFileExistsAndItsVersion(Path.Combine(aDirectoryOfExecution, @"hasp_windows_x64_100797.dll"), BuildVersionObject("8.21.56208.60000"));
            CheckFileExistsAndItsVersion(Path.Combine(aDirectoryOfExecution, @"haspdnert_x64.dll"), BuildVersionObject("8.2.56414.60000"));
            CheckFileExistsAndItsVersion(Path.Combine(aDirectoryOfExecution, @"hasp_net_windows.DLL"), BuildVersionObject("8.2.56087.60000"));
        }

        [STAThread]
        private static void Main(string[] args)
        {       
            // The empty fallback keeps Path.Combine working, which leaves bare file names resolved
            // against the current directory.
            var executionDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            
            Logger.Info(Resources.MsgExecutableDirectoryX, executionDirectory);

            // The outer catch turns any unexpected exception into two error entries, which forces
            // the error form below.
            try
            {
                CheckLdkDlls(executionDirectory);

                var installedSentinelRuntime = FindInstalledSentinelRuntime();

                if (installedSentinelRuntime != null)
                {
                    Logger.Info(Resources.MsgVersionOfInstalledXIsX, installedSentinelRuntime.DisplayName, installedSentinelRuntime.DisplayVersion);
                }

                // The HASP queries run only when no error has been logged so far. A missing
                // Sentinel Runtime alone logs no error.
                if (!Logger.HasError)
                {                    
                    try
                    {
                        var haspApiVersion = _haspHelper.GetApiVersion();
                        Logger.Info(Resources.MsgSentinelApiVersionX, haspApiVersion);
                    }                    
                    catch (HASPException e)
                    {
                        // A missing runtime is reported only when the API version call fails, so
                        // it appears next to that failure.
                        if (installedSentinelRuntime == null)
                        {
                            Logger.Info(Resources.MsgInstalledXNotFound, SENTINEL_RUNTIME_NAME);
                        }

                        var errorMessage = e.Message;

                        Logger.Error(Resources.MsgFailedToRetrieveApiVersionX, errorMessage);
                    }

                    try
                    {
                        // This runs even after the API version call failed, so both problems get
                        // logged. A null expiry counts as protection not installed, a date before
                        // today counts as expired, and an expiry equal to today still passes.
                        var expireTime = _haspHelper.GetExpireTime(HASPHelper.Features.CanMOBILEEngineerRun);
                        
                        var currentDate = DateTime.Today;
                        
                        if (expireTime == null)
                            Logger.Error(Resources.MsgMobileEngineerProtectionIsNotInstalled);
                        else if (expireTime < currentDate)
                            Logger.Error(Resources.MsgMobileEngineerIsExpiredOnXCurrentDateIsX, expireTime.Value.ToShortDateString(), currentDate.ToShortDateString());
                    }
                    catch (HASPException e)
                    {
                        Logger.Error(Resources.MsgFailedToRetrieveLicenseInformationX, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(Resources.MsgXWasThrownX, e.GetType().Name, e.Message);                
                Logger.Error(Resources.MsgStackTraceX, e.StackTrace);               
            }

            // An error entry from any step shows MainForm, and the executable is then never
            // launched.
            if (Logger.HasError)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            else
            {
                var processInfo = new System.Diagnostics.Process();

                var strArgs = string.Empty;

                // Each argument is wrapped in quotes and joined with single spaces, so spaces
                // survive: {a, b c} becomes "a" "b c". A quote, and the backslashes before it or at
                // the end, are escaped, so {C:\dir\, say "hi"} arrives unchanged.
                foreach (var strArg in args)
                {
                    // The separator is added only once strArgs is non-empty. An empty argument
                    // still becomes "", so its position in the list is kept.
                    strArgs += (string.IsNullOrEmpty(strArgs) ? string.Empty : " ") + "\"" +
                               Regex.Replace(Regex.Replace(strArg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
                }

                processInfo.StartInfo.Arguments = strArgs;
                processInfo.StartInfo.WorkingDirectory = executionDirectory;
                // The child process gets the launcher's directory as its working directory and is
                // not waited on, so Main returns as soon as Start does.
                processInfo.StartInfo.FileName = Path.Combine(executionDirectory, MOBILE_ENGINEER_FILENAME);
                processInfo.Start();
            }
        }
    }
}
