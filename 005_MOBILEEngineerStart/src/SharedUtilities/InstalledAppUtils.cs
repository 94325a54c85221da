/*
 * Lists programs registered for uninstall in the Windows registry and picks one driver package out
 * of them. GetInstalledApplications reads three places in turn: the per-user uninstall key, then
 * the 32-bit machine view and, on a 64-bit OS, the 64-bit machine view. Each subkey that has
 * values becomes an InstalledApplicationInfo tagged with where it was found. FindPCANDriverPackage
 * filters that list by publisher, display name and contact, then keeps the entry with the highest
 * parsed version. Registry access is reported through an optional info callback given at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace SharedUtilities
{
    /// <summary>
    /// Holds only the nested utility type, but its name hides Microsoft.Win32.Registry inside this
    /// class, which is why the current-user hive is reached through global:: below.
    /// </summary>
    public static class Registry
    {
        public class InstalledAppUtils
        {
            /// <summary>
            /// Callbacks may be null; logging goes through ?.Invoke, so a missing callback just
            /// skips the message.
            /// </summary>
            private readonly Action<string> _logInfo;
            private readonly Action<string> _logError;

            /// <summary>
            /// Leaves both callbacks null, so registry access runs without any logging.
            /// </summary>
            public InstalledAppUtils() { }
            public InstalledAppUtils(Action<string> logInfo, Action<string> logError)
            {
                _logInfo = logInfo;
                _logError = logError;
            }

            /// <summary>
            /// Matching is case-insensitive through ToLower on each field, and all three fields
            /// must be non-empty. Returns null when no entry matches.
            /// </summary>
            public InstalledApplicationInfo FindPCANDriverPackage()
            {
                List<InstalledApplicationInfo> pcanApps =
                    GetInstalledApplications()
                        .Where(s =>
                            !string.IsNullOrEmpty(s.Publisher) && s.Publisher.ToLower() == "peak-system technik gmbh"
                            && !string.IsNullOrEmpty(s.DisplayName) && s.DisplayName.ToLower().StartsWith("peak") && s.DisplayName.ToLower().Contains("driver")
                            && !string.IsNullOrEmpty(s.Contact) && s.Contact.ToLower().EndsWith("@peak-system.com"))
                        .ToList();

                // The highest Version wins, and on a tie the earlier entry stays, so list order
                // (current user, then 32-bit, then 64-bit machine view) decides. Version compares
                // part by part as numbers: 4.10.0 beats 4.3.2, although as text 4.3.2 would sort
                // higher. An entry whose DisplayVersion did not parse carries 0.0 and loses to any
                // parsed version.
                InstalledApplicationInfo latestVersion = null;
                foreach (InstalledApplicationInfo pcanApp in pcanApps)
                {
                    if (latestVersion == null)
                    {
                        latestVersion = pcanApp;
                    }
                    else if (latestVersion.Version < pcanApp.Version)
                    {
                        latestVersion = pcanApp;
                    }
                }

                return latestVersion;
            }

            /// <summary>
            /// Returns null instead of throwing when the subkey is absent, so every caller checks
            /// the result. A failed open is logged through the info callback, not the error one.
            /// </summary>
            private RegistryKey OpenSubKey(RegistryKey key, string name)
            {
                _logInfo?.Invoke("Opening registry subkey '" + name + "'.");
                RegistryKey regKey = key.OpenSubKey(name);
                if (regKey == null)
                {
                    _logInfo?.Invoke("Failed to open registry subkey '" + name + "'.");
                }
                return regKey;
            }

            /// <summary>
            /// Entries from the three places are appended in order and never de-duplicated, so a
            /// product registered in more than one place appears once per place.
            /// </summary>
            public List<InstalledApplicationInfo> GetInstalledApplications()
            {
                List<InstalledApplicationInfo> installedApplications = new List<InstalledApplicationInfo>();

                // Current User part of registry
                RegistryKey uninstallKey =
                    OpenSubKey(global::Microsoft.Win32.Registry.CurrentUser,
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall");

                // A missing key lists nothing here; the machine views below are still read.
                foreach (string keyName in uninstallKey?.GetSubKeyNames() ?? new string[0])
                {
                    using RegistryKey subKey = OpenSubKey(uninstallKey, keyName);
                    // Subkeys with no values are skipped. Missing or non-string values become
                    // empty strings, so the info fields are never null.
                    if (subKey != null && subKey.ValueCount > 0)
                    {
                        InstalledApplicationInfo info =
                            new InstalledApplicationInfo(InstalledApplicationInfo.RegistryLocations.CurrentUser,
                                subKey.GetValue("DisplayName") as string ?? string.Empty,
                                subKey.GetValue("DisplayVersion") as string ?? string.Empty,
                                subKey.GetValue("Contact") as string ?? string.Empty,
                                subKey.GetValue("Publisher") as string ?? string.Empty);
                        // Drops an entry only when all four fields are empty; one non-empty field
                        // is enough to keep it.
                        if (!info.IsEmpty)
                        {
                            installedApplications.Add(info);
                        }
                    }
                }
                uninstallKey?.Dispose();

                // Local Machine part of registry (32-bit view)
                uninstallKey =
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // On a 32-bit OS this is the only machine view, so its entries are tagged plain
                // LocalMachine below.
                uninstallKey =
                    OpenSubKey(uninstallKey,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // A missing 32-bit key lists nothing here; the 64-bit view is still read.
                foreach (string keyName in uninstallKey?.GetSubKeyNames() ?? new string[0])
                {
                    using RegistryKey subKey = OpenSubKey(uninstallKey, keyName);
                    if (subKey != null && subKey.ValueCount > 0)
                    {
                        // On a 64-bit OS this view holds the redirected (WOW) entries.
                        InstalledApplicationInfo info =
                            new InstalledApplicationInfo(Environment.Is64BitOperatingSystem
                                    ? InstalledApplicationInfo.RegistryLocations.LocalMachineWow
                                    : InstalledApplicationInfo.RegistryLocations.LocalMachine,
                                subKey.GetValue("DisplayName") as string ?? string.Empty,
                                subKey.GetValue("DisplayVersion") as string ?? string.Empty,
                                subKey.GetValue("Contact") as string ?? string.Empty,
                                subKey.GetValue("Publisher") as string ?? string.Empty);
                        if (!info.IsEmpty)
                        {
                            installedApplications.Add(info);
                        }
                    }
                }
                uninstallKey?.Dispose();

                // Local Machine part of registry (64-bit OS only)
                if (Environment.Is64BitOperatingSystem)
                {
                    uninstallKey =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    uninstallKey =
                        OpenSubKey(uninstallKey,
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // A missing 64-bit key returns what the first two places gave instead of an
                    // empty list.
                    if (uninstallKey == null)
                    {
                        return installedApplications;
                    }

                    foreach (string keyName in uninstallKey.GetSubKeyNames())
                    {
                        using RegistryKey subKey = OpenSubKey(uninstallKey, keyName);
                        if (subKey != null && subKey.ValueCount > 0)
                        {
                            InstalledApplicationInfo info =
                                new InstalledApplicationInfo(InstalledApplicationInfo.RegistryLocations
                                        .LocalMachine,
                                    subKey.GetValue("DisplayName") as string ?? string.Empty,
                                    subKey.GetValue("DisplayVersion") as string ?? string.Empty,
                                    subKey.GetValue("Contact") as string ?? string.Empty,
                                    subKey.GetValue("Publisher") as string ?? string.Empty);
                            if (!info.IsEmpty)
                            {
                                installedApplications.Add(info);
                            }
                        }
                    }
                    uninstallKey.Dispose();
                }

                return installedApplications;
            }

            /// <summary>
            /// Immutable snapshot of one uninstall subkey. Only this assembly can create it,
            /// through the internal constructor.
            /// </summary>
            public sealed class InstalledApplicationInfo
            {
                internal InstalledApplicationInfo(RegistryLocations location, string displayName, string displayVersion,
                    string contact, string publisher)
                {
                    Location = location;
                    DisplayName = displayName;
                    DisplayVersion = displayVersion;
                    Contact = contact;
                    Publisher = publisher;

                    // Version.TryParse needs two to four numeric parts, so values such as "5",
                    // "1.2 beta" or an empty string fall back to 0.0. That is the lowest value
                    // FindPCANDriverPackage can meet.
                    if (!Version.TryParse(DisplayVersion, out Version v))
                    {
                        Version = new Version(0, 0);
                    }
                    else
                    {
                        Version = v;
                    }
                }

                public RegistryLocations Location { get; }
                public string DisplayName { get; }
                public string DisplayVersion { get; }
                public string Contact { get; }
                public string Publisher { get; }
                public Version Version { get; }

                public override string ToString() => DisplayName + ", " + DisplayVersion;

                /// <summary>
                /// Version here is the parsed value, so it can differ from DisplayVersion, for
                /// example "0.0" beside text that did not parse.
                /// </summary>
                public string AllInfo => DisplayName + ", " + DisplayVersion + ", " + Publisher + ", " + Contact +
                                         ", " + Version;

                public bool IsEmpty =>
                    string.IsNullOrEmpty(DisplayName) && string.IsNullOrEmpty(DisplayVersion) &&
                    string.IsNullOrEmpty(Contact) && string.IsNullOrEmpty(Publisher);

                /// <summary>
                /// CurrentUser marks the per-user key and LocalMachine the native machine view;
                /// LocalMachineWow marks the 32-bit view on a 64-bit OS.
                /// </summary>
                public enum RegistryLocations
                {
                    CurrentUser,
                    LocalMachine,
                    LocalMachineWow
                }
            }
        }
    }
}
