/*
 * Walks a fixed set of registry locations, one scanner per enabled category, and collects a
 * RegistryIssue for each entry whose referenced local file or folder is provably absent, plus the
 * stored history values for the MRU category. Scan builds the scanners in a fixed order, runs them
 * one after another and reports percent progress after each one. All scanners append to one shared
 * issue list and one case-insensitive id set, so an entry hit twice is reported once. The helper
 * predicates decide "missing" conservatively: anything that is not a drive-letter path on a ready
 * drive is never reported. Command lines, icon specs and raw values are first reduced to a plain
 * path by the extraction and normalisation helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ForgeRegistryCleanerPRO
{
    public static class RegistryScanner
    {
        /// <summary>
        /// Returns issues in the order the scanners ran, and within each scanner in registry
        /// enumeration order. enabledCategories must not be null, since Contains is called on it
        /// directly, while progressCallback and isCancelled are null-checked before use.
        /// Cancellation is checked only between scanners, so a running scanner finishes before the
        /// loop stops, and the partial list is still returned.
        /// </summary>
        public static List<RegistryIssue> Scan(HashSet<ScanCategory> enabledCategories, Action<string> statusCallback, Action<int> progressCallback, Func<bool> isCancelled)
        {
            var issues = new List<RegistryIssue>();
            // Shared by all scanners. Ids start with a category prefix and, for most categories,
            // carry hive and view, so only a repeated hit on the same target is dropped.
            // OrdinalIgnoreCase matches the registry's case-insensitive key and value names.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Scanners are deferred as closures over issues and seenIds, so total is known before
            // the first one runs and progress can be computed as a fraction.
            var tasks = new List<Action>();

            if (enabledCategories.Contains(ScanCategory.MissingUninstallers))
                tasks.Add(() => ScanUninstallers(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.BrokenAutostart))
                tasks.Add(() => ScanAutostart(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.BrokenAppPaths))
                tasks.Add(() => ScanAppPaths(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.BrokenSharedDlls))
                tasks.Add(() => ScanSharedDlls(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.OrphanedMuiCache))
                tasks.Add(() => ScanMuiCache(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.BrokenFileApps))
                tasks.Add(() => ScanApplications(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.BrokenFirewallRules))
                tasks.Add(() => ScanFirewallRules(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.BrokenFonts))
                tasks.Add(() => ScanFonts(issues, seenIds));
            if (enabledCategories.Contains(ScanCategory.PrivacyMruTraces))
                tasks.Add(() => ScanPrivacyMru(issues, seenIds));

            // With no category enabled, total is 0 and the loop body never runs. In that case
            // progress is never reported and an empty list comes back.
            int total = tasks.Count;
            for (int i = 0; i < total; i++)
            {
                // A cancel request arriving during a scanner takes effect here, before the next
                // one starts; that scanner's progress was already reported.
                if (isCancelled != null && isCancelled()) break;
                // An exception escaping a scanner is swallowed so the remaining categories still
                // run. Issues the scanner added before the throw stay in the list.
                try { tasks[i](); } catch { }
                // Progress is the share of scanners finished, truncated by the int cast: with
                // three scanners the values are 33, 66 and 100.
                if (progressCallback != null && total > 0)
                    progressCallback((int)((i + 1) * 100.0 / total));
            }

            return issues;
        }

        // ===== DEINSTALLATION =====
        private static void ScanUninstallers(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // On a 64-bit OS both registry views are read, because 32-bit installers register in
            // the redirected WOW6432 branch. The view is part of each id, so hits in the two views
            // stay separate issues. A 32-bit OS has only the 32-bit view.
            if (Environment.Is64BitOperatingSystem)
            {
                ScanUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKEY_LOCAL_MACHINE",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", issues, seenIds);
                ScanUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE (WOW6432)",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", issues, seenIds);
            }
            else
            {
                ScanUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", issues, seenIds);
            }
            // Per-user installs are read from the current user's hive in its default view.
            ScanUninstallHive(RegistryHive.CurrentUser, RegistryView.Default, "HKEY_CURRENT_USER",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", issues, seenIds);
        }

        /// <summary>
        /// Reports an uninstall entry only when three things hold: it has a display name, it is not
        /// flagged as a system component, and one of the two stale cases below applies. The inner
        /// try keeps one unreadable subkey from ending the enumeration. A failure to open the root
        /// just yields no issues for this hive.
        /// </summary>
        private static void ScanUninstallHive(RegistryHive hive, RegistryView view, string hiveLabel, string root,
            List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var rootKey = baseKey.OpenSubKey(root, false))
                {
                    // A missing Uninstall key, for example in a user hive without per-user
                    // installs, is not an error.
                    if (rootKey == null) return;
                    foreach (string name in rootKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (var subKey = rootKey.OpenSubKey(name, false))
                            {
                                // A subkey that vanished or cannot be opened between enumeration
                                // and open is skipped.
                                if (subKey == null) continue;

                                string displayName = GetStr(subKey, "DisplayName");
                                if (string.IsNullOrWhiteSpace(displayName))
                                    continue; // Hotfixes etc. ohne Namen überspringen

                                int sysComp = 0;
                                // GetStr turns a DWORD 1 into "1", which parses. An absent value
                                // gives "", leaving sysComp at 0, so the entry stays in scope.
                                int.TryParse(GetStr(subKey, "SystemComponent"), out sysComp);
                                if (sysComp == 1) continue;

                                // InstallLocation is only expanded and unquoted. The uninstall
                                // command and the icon spec are reduced to bare paths by their own
                                // helpers below.
                                string installLocation = NormalizeLocalPath(GetStr(subKey, "InstallLocation"));
                                string uninstallString = GetStr(subKey, "UninstallString");
                                string displayIcon = GetStr(subKey, "DisplayIcon");

                                // Any occurrence of msiexec in the command marks the entry as
                                // Windows Installer managed. Its uninstall command names msiexec
                                // itself rather than a program file, so case A is skipped and only
                                // case B can flag it.
                                bool isMsi = uninstallString.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
                                string uninstallExePath = ExtractExecutableFromCommand(uninstallString);
                                string iconPath = CleanIconPath(displayIcon);

                                bool stale = false;
                                string reason = "";

                                // Fall A: Deinstallationsprogramm fehlt (nur für Nicht-MSI)
                                if (!isMsi && !string.IsNullOrEmpty(uninstallExePath) &&
                                    IsExplicitMissingLocalFile(uninstallExePath))
                                {
                                    if (string.IsNullOrEmpty(installLocation) ||
                                        !Directory.Exists(installLocation))
                                    {
                                        stale = true;
                                        reason = "Uninstaller-Datei fehlt: " + uninstallExePath;
                                    }
                                }
                                // Fall B: Install-Ordner fehlt
                                else if (!string.IsNullOrEmpty(installLocation) &&
                                    IsExplicitMissingLocalDirectory(installLocation))
                                {
                                    // Case B is reached only when case A did not apply. A gone
                                    // install folder alone is not enough: the display icon must
                                    // also be absent or missing. For example, DisplayIcon
                                    // "D:\Shared\app.exe,0" with D:\Shared\app.exe present keeps
                                    // the entry.
                                    if (string.IsNullOrEmpty(iconPath) || IsExplicitMissingLocalFile(iconPath))
                                    {
                                        stale = true;
                                        reason = "Installationsordner existiert nicht mehr: " + installLocation;
                                    }
                                }

                                if (stale)
                                {
                                    // SubKeyPath is relative to the hive. fullPath uses the label,
                                    // which is not a real hive name when it carries the WOW6432
                                    // suffix, so Hive, View and SubKeyPath are what identify the
                                    // key.
                                    string subKeyPath = root + "\\" + name;
                                    string fullPath = hiveLabel + "\\" + subKeyPath;
                                    string id = "UNINST|" + hive + "|" + view + "|" + subKeyPath;
                                    if (seenIds.Add(id))
                                    {
                                        // The whole subkey is the target, and ValueName carries
                                        // the display name rather than a value name.
                                        issues.Add(new RegistryIssue
                                        {
                                            Id = id,
                                            Category = ScanCategory.MissingUninstallers,
                                            CategoryLabel = "Deinstallation",
                                            TargetKind = IssueTargetKind.RegistryKey,
                                            Risk = RiskLevel.Sicher,
                                            Hive = hive,
                                            View = view,
                                            SubKeyPath = subKeyPath,
                                            ValueName = displayName,
                                            RawValueData = uninstallString,
                                            FullRegistryPath = fullPath,
                                            Reason = "[" + displayName + "] " + reason,
                                            Selected = true
                                        });
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ===== AUTOSTART =====
        private static void ScanAutostart(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // RunOnce entries are checked exactly like Run entries.
            string[] runKeys = new string[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"
            };

            // For each key the user hive is scanned first, then the machine hive in one or both
            // views, which fixes the order of autostart issues.
            foreach (string runKey in runKeys)
            {
                ScanRunKey(RegistryHive.CurrentUser, RegistryView.Default, "HKEY_CURRENT_USER", runKey, issues, seenIds);
                if (Environment.Is64BitOperatingSystem)
                {
                    ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry64, "HKEY_LOCAL_MACHINE", runKey, issues, seenIds);
                    ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE (WOW6432)", runKey, issues, seenIds);
                }
                else
                {
                    ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE", runKey, issues, seenIds);
                }
            }
        }

        /// <summary>
        /// Each value of a Run key is a command line, and only its executable part is checked.
        /// There is no per-value try block, so an exception on one value ends the scan of this key,
        /// keeping the issues found before it.
        /// </summary>
        private static void ScanRunKey(RegistryHive hive, RegistryView view, string hiveLabel, string subKey,
            List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var run = baseKey.OpenSubKey(subKey, false))
                {
                    if (run == null) return;
                    foreach (string valueName in run.GetValueNames())
                    {
                        // GetValue expands REG_EXPAND_SZ data by default, and
                        // ExtractExecutableFromCommand expands variables again, so %ProgramFiles%
                        // style commands resolve to real paths.
                        object v = run.GetValue(valueName);
                        if (v == null) continue;
                        // Whitespace-only data trims to empty and is skipped, as are values with
                        // no data.
                        string cmd = v.ToString().Trim();
                        if (string.IsNullOrEmpty(cmd)) continue;

                        string exePath = ExtractExecutableFromCommand(cmd);
                        // Commands whose executable is bare, such as "rundll32.exe ...", are not
                        // rooted and never count as missing.
                        if (string.IsNullOrEmpty(exePath) || !IsExplicitMissingLocalFile(exePath)) continue;

                        // The issue targets a single value, so fullPath stops at the key while the
                        // id adds the value name.
                        string fullPath = hiveLabel + "\\" + subKey;
                        string id = "RUN|" + hive + "|" + view + "|" + subKey + "|" + valueName;
                        if (seenIds.Add(id))
                        {
                            issues.Add(new RegistryIssue
                            {
                                Id = id,
                                Category = ScanCategory.BrokenAutostart,
                                CategoryLabel = "Autostart",
                                TargetKind = IssueTargetKind.RegistryValue,
                                Risk = RiskLevel.Sicher,
                                Hive = hive,
                                View = view,
                                SubKeyPath = subKey,
                                ValueName = valueName,
                                RawValueData = cmd,
                                FullRegistryPath = fullPath,
                                Reason = "Autostart-Programmdatei fehlt: " + exePath,
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        // ===== APP PATHS =====
        private static void ScanAppPaths(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // The current user's App Paths are scanned on every OS. The machine-wide ones are
            // scanned in both views on a 64-bit OS, and in the 32-bit view otherwise.
            ScanAppPathsHive(RegistryHive.CurrentUser, RegistryView.Default, "HKEY_CURRENT_USER",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", issues, seenIds);

            if (Environment.Is64BitOperatingSystem)
            {
                ScanAppPathsHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKEY_LOCAL_MACHINE",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", issues, seenIds);
                ScanAppPathsHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE (WOW6432)",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", issues, seenIds);
            }
            else
            {
                ScanAppPathsHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", issues, seenIds);
            }
        }

        /// <summary>
        /// Each App Paths subkey names a program and stores its full path in the key's default
        /// value. The whole subkey is reported when that path is a missing local file.
        /// </summary>
        private static void ScanAppPathsHive(RegistryHive hive, RegistryView view, string hiveLabel,
            string root, List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var appPaths = baseKey.OpenSubKey(root, false))
                {
                    if (appPaths == null) return;
                    foreach (string name in appPaths.GetSubKeyNames())
                    {
                        try
                        {
                            using (var sub = appPaths.OpenSubKey(name, false))
                            {
                                if (sub == null) continue;
                                // An empty name reads the key's unnamed default value.
                                string target = GetStr(sub, "");
                                if (string.IsNullOrWhiteSpace(target)) continue;

                                // The default value may be quoted or followed by arguments, so it
                                // goes through the same command parser as autostart entries.
                                string targetPath = ExtractExecutableFromCommand(target);
                                if (string.IsNullOrEmpty(targetPath)) continue;
                                if (!IsExplicitMissingLocalFile(targetPath)) continue;

                                string subKeyPath = root + "\\" + name;
                                string fullPath = hiveLabel + "\\" + subKeyPath;
                                string id = "APPP|" + hive + "|" + view + "|" + subKeyPath;

                                if (seenIds.Add(id))
                                {
                                    issues.Add(new RegistryIssue
                                    {
                                        Id = id,
                                        Category = ScanCategory.BrokenAppPaths,
                                        CategoryLabel = "App-Pfade",
                                        TargetKind = IssueTargetKind.RegistryKey,
                                        Risk = RiskLevel.Sicher,
                                        Hive = hive,
                                        View = view,
                                        SubKeyPath = subKeyPath,
                                        ValueName = name,
                                        RawValueData = target,
                                        FullRegistryPath = fullPath,
                                        Reason = "App-Paths-Ziel fehlt: " + targetPath,
                                        Selected = true
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ===== SHARED DLLS =====
        private static void ScanSharedDlls(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // Uses the same view selection as uninstall entries: both machine views on 64-bit, the
            // 32-bit view otherwise.
            if (Environment.Is64BitOperatingSystem)
            {
                ScanSharedDllHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKEY_LOCAL_MACHINE",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", issues, seenIds);
                ScanSharedDllHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE (WOW6432)",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", issues, seenIds);
            }
            else
            {
                ScanSharedDllHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKEY_LOCAL_MACHINE",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", issues, seenIds);
            }
        }

        /// <summary>
        /// In SharedDLLs the value names are the file paths and the data is a reference count. The
        /// name, not the data, is therefore checked, and the data is only kept as RawValueData.
        /// </summary>
        private static void ScanSharedDllHive(RegistryHive hive, RegistryView view, string hiveLabel,
            string subKey, List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.OpenSubKey(subKey, false))
                {
                    if (key == null) return;
                    foreach (string path in key.GetValueNames())
                    {
                        // The unnamed default value has an empty name and is not a file entry.
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        string normalized = NormalizeLocalPath(path);
                        if (!IsExplicitMissingLocalFile(normalized)) continue;

                        string fullPath = hiveLabel + "\\" + subKey;
                        // The id uses the raw value name. Spellings of one file that differ by
                        // more than case, e.g. with and without an environment variable, give
                        // separate issues.
                        string id = "SDLL|" + hive + "|" + view + "|" + path;
                        if (seenIds.Add(id))
                        {
                            issues.Add(new RegistryIssue
                            {
                                Id = id,
                                Category = ScanCategory.BrokenSharedDlls,
                                CategoryLabel = "Shared DLLs",
                                TargetKind = IssueTargetKind.RegistryValue,
                                Risk = RiskLevel.Sicher,
                                Hive = hive,
                                View = view,
                                SubKeyPath = subKey,
                                ValueName = path,
                                RawValueData = Convert.ToString(key.GetValue(path)),
                                FullRegistryPath = fullPath,
                                Reason = "Referenzierte DLL/Datei fehlt: " + normalized,
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        // ===== MUI CACHE =====
        private static void ScanMuiCache(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // Cached display names of programs, keyed by executable path plus a suffix.
            const string muiCachePath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (var muiCache = baseKey.OpenSubKey(muiCachePath, false))
                {
                    if (muiCache == null) return;
                    foreach (string valueName in muiCache.GetValueNames())
                    {
                        if (string.IsNullOrWhiteSpace(valueName)) continue;
                        // Names starting with @ are resource references rather than file paths,
                        // and LangID is a bookkeeping value; both are skipped.
                        if (valueName.StartsWith("@")) continue;
                        if (valueName.Equals("LangID", StringComparison.OrdinalIgnoreCase)) continue;

                        string path = valueName;
                        // The suffix is cut off to get the executable:
                        // "C:\Tools\x.exe.FriendlyAppName" becomes "C:\Tools\x.exe". idx > 0
                        // ignores a match at position 0, and a name with neither suffix is checked
                        // whole.
                        int idx = path.IndexOf(".FriendlyAppName", StringComparison.OrdinalIgnoreCase);
                        if (idx > 0) path = path.Substring(0, idx);
                        else
                        {
                            int idx2 = path.IndexOf(".ApplicationCompany", StringComparison.OrdinalIgnoreCase);
                            if (idx2 > 0) path = path.Substring(0, idx2);
                        }
                        path = NormalizeLocalPath(path);
                        if (!IsExplicitMissingLocalFile(path)) continue;

                        string fullPath = @"HKEY_CURRENT_USER\" + muiCachePath;
                        // The id is the full value name, so the FriendlyAppName and
                        // ApplicationCompany entries of one missing program become two separate
                        // issues.
                        string id = "MUI|" + valueName;
                        if (seenIds.Add(id))
                        {
                            issues.Add(new RegistryIssue
                            {
                                Id = id,
                                Category = ScanCategory.OrphanedMuiCache,
                                CategoryLabel = "MUI-Cache",
                                TargetKind = IssueTargetKind.RegistryValue,
                                Risk = RiskLevel.Sicher,
                                Hive = RegistryHive.CurrentUser,
                                View = RegistryView.Default,
                                SubKeyPath = muiCachePath,
                                ValueName = valueName,
                                RawValueData = Convert.ToString(muiCache.GetValue(valueName)),
                                FullRegistryPath = fullPath,
                                Reason = "Anwendung existiert nicht mehr: " + path,
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        // ===== OPEN-WITH APPS =====
        private static void ScanApplications(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // Only the 64-bit machine view is read here, and the id built in ScanApplicationsHive
            // omits the view.
            ScanApplicationsHive(RegistryHive.CurrentUser, RegistryView.Default, "HKEY_CURRENT_USER",
                @"Software\Classes\Applications", issues, seenIds);
            ScanApplicationsHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKEY_LOCAL_MACHINE",
                @"SOFTWARE\Classes\Applications", issues, seenIds);
        }

        /// <summary>
        /// A registered application counts as broken when its shell\open\command default value
        /// names a missing local executable. Subkeys without that command are skipped, not
        /// reported.
        /// </summary>
        private static void ScanApplicationsHive(RegistryHive hive, RegistryView view, string hiveLabel,
            string root, List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var appsKey = baseKey.OpenSubKey(root, false))
                {
                    if (appsKey == null) return;
                    foreach (string appName in appsKey.GetSubKeyNames())
                    {
                        try
                        {
                            // The command key is opened from the base key with the full relative
                            // path, so the intermediate keys are not opened one by one. If any of
                            // them is missing, the result is null.
                            string openCmdPath = root + "\\" + appName + "\\shell\\open\\command";
                            using (var openCmd = baseKey.OpenSubKey(openCmdPath, false))
                            {
                                if (openCmd == null) continue;
                                string cmd = GetStr(openCmd, "");
                                string exePath = ExtractExecutableFromCommand(cmd);
                                if (string.IsNullOrEmpty(exePath)) continue;
                                if (!IsExplicitMissingLocalFile(exePath)) continue;

                                string subKeyPath = root + "\\" + appName;
                                string fullPath = hiveLabel + "\\" + subKeyPath;
                                // Unlike most other ids this one has no view, so it is unique per
                                // hive and subkey only.
                                string id = "APPS|" + hive + "|" + subKeyPath;
                                if (seenIds.Add(id))
                                {
                                    // Risk is Mittel here, above the Sicher used for uninstall and
                                    // autostart entries, yet the entry is still selected by
                                    // default.
                                    issues.Add(new RegistryIssue
                                    {
                                        Id = id,
                                        Category = ScanCategory.BrokenFileApps,
                                        CategoryLabel = "Öffnen-mit-Apps",
                                        TargetKind = IssueTargetKind.RegistryKey,
                                        Risk = RiskLevel.Mittel,
                                        Hive = hive,
                                        View = view,
                                        SubKeyPath = subKeyPath,
                                        ValueName = appName,
                                        RawValueData = cmd,
                                        FullRegistryPath = fullPath,
                                        Reason = "Zugehörige Anwendung fehlt: " + exePath,
                                        Selected = true
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ===== FIREWALL RULES =====
        private static void ScanFirewallRules(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // Each firewall rule is one value whose data is a pipe-separated list of fields. Only
            // rules with an App field naming a missing local program are reported, unselected and
            // with Mittel risk.
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var fwRules = baseKey.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", false))
                {
                    if (fwRules == null) return;
                    foreach (string valueName in fwRules.GetValueNames())
                    {
                        object raw = fwRules.GetValue(valueName);
                        if (raw == null) continue;
                        string rule = raw.ToString();
                        int appIdx = rule.IndexOf("|App=", StringComparison.OrdinalIgnoreCase);
                        if (appIdx < 0) continue;

                        // 5 is the length of "|App=". Example: for
                        // "v2.30|Action=Allow|App=C:\Old\tool.exe|Name=Tool|", start lands after
                        // the equals sign and end at the next pipe, so appPath is
                        // "C:\Old\tool.exe". Without a following pipe, the rest of the string is
                        // taken.
                        int start = appIdx + 5;
                        int end = rule.IndexOf('|', start);
                        // An empty App field makes end equal start, so the rest of the rule, e.g.
                        // "|Name=Tool|", is taken. It is not drive-rooted and therefore never
                        // counts as missing.
                        string appPath = end > start ? rule.Substring(start, end - start) : rule.Substring(start);
                        appPath = NormalizeLocalPath(appPath);
                        if (!IsExplicitMissingLocalFile(appPath)) continue;

                        string fullPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
                        string id = "FW|" + valueName;
                        if (seenIds.Add(id))
                        {
                            issues.Add(new RegistryIssue
                            {
                                Id = id,
                                Category = ScanCategory.BrokenFirewallRules,
                                CategoryLabel = "Firewall-Regeln",
                                TargetKind = IssueTargetKind.RegistryValue,
                                Risk = RiskLevel.Mittel,
                                Hive = RegistryHive.LocalMachine,
                                View = RegistryView.Registry64,
                                SubKeyPath = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
                                ValueName = valueName,
                                RawValueData = rule,
                                FullRegistryPath = fullPath,
                                Reason = "Firewall-Zielprogramm fehlt: " + appPath,
                                Selected = false
                            });
                        }
                    }
                }
            }
            catch { }
        }

        // ===== FONTS =====
        private static void ScanFonts(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // Resolved once before the loop; relative font file names in the registry are resolved
            // against this folder.
            string fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var fonts = baseKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", false))
                {
                    // Only the 64-bit machine view is read for fonts.
                    if (fonts == null) return;
                    foreach (string valueName in fonts.GetValueNames())
                    {
                        string file = GetStr(fonts, valueName);
                        if (string.IsNullOrWhiteSpace(file)) continue;

                        // Bare file names such as "arial.ttf" are combined with the Fonts folder,
                        // while rooted values pointing elsewhere are used as they are. Quotes and
                        // variables are handled before the rooted test so that "%WINDIR%\x.ttf"
                        // counts as rooted.
                        string clean = Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));
                        string fontPath = Path.IsPathRooted(clean) ? clean : Path.Combine(fontsFolder, clean);
                        if (!IsExplicitMissingLocalFile(fontPath)) continue;

                        string fullPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
                        string id = "FONT|" + valueName;
                        if (seenIds.Add(id))
                        {
                            issues.Add(new RegistryIssue
                            {
                                Id = id,
                                Category = ScanCategory.BrokenFonts,
                                CategoryLabel = "Schriftarten",
                                TargetKind = IssueTargetKind.RegistryValue,
                                Risk = RiskLevel.Sicher,
                                Hive = RegistryHive.LocalMachine,
                                View = RegistryView.Registry64,
                                SubKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts",
                                ValueName = valueName,
                                RawValueData = file,
                                FullRegistryPath = fullPath,
                                Reason = "Schriftartdatei fehlt: " + fontPath,
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        // ===== PRIVACY MRU TRACES =====
        private static void ScanPrivacyMru(List<RegistryIssue> issues, HashSet<string> seenIds)
        {
            // History lists of the Run dialog, typed Explorer paths and Explorer searches.
            string[] mruPaths = new string[]
            {
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery"
            };

            // The try block is per list, so a failure on one list does not skip the others; a
            // missing list key just moves on to the next.
            foreach (string mruPath in mruPaths)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                    using (var mruKey = baseKey.OpenSubKey(mruPath, false))
                    {
                        if (mruKey == null) continue;
                        foreach (string valueName in mruKey.GetValueNames())
                        {
                            // Every remaining value is reported without any file check, since
                            // these are traces rather than broken references. The default value
                            // and the MRUList/MRUListEx order values are left out.
                            if (string.IsNullOrEmpty(valueName)) continue;
                            if (valueName.Equals("MRUList", StringComparison.OrdinalIgnoreCase)) continue;
                            if (valueName.Equals("MRUListEx", StringComparison.OrdinalIgnoreCase)) continue;
                            string val = Convert.ToString(mruKey.GetValue(valueName));
                            string fullPath = @"HKEY_CURRENT_USER\" + mruPath;
                            string id = "MRU|" + mruPath + "|" + valueName;
                            if (seenIds.Add(id))
                            {
                                // Unlike the reference checks above, these are listed with Pruefen
                                // risk and unselected.
                                issues.Add(new RegistryIssue
                                {
                                    Id = id,
                                    Category = ScanCategory.PrivacyMruTraces,
                                    CategoryLabel = "Verlauf / MRU",
                                    TargetKind = IssueTargetKind.RegistryValue,
                                    Risk = RiskLevel.Pruefen,
                                    Hive = RegistryHive.CurrentUser,
                                    View = RegistryView.Default,
                                    SubKeyPath = mruPath,
                                    ValueName = valueName,
                                    RawValueData = val,
                                    FullRegistryPath = fullPath,
                                    Reason = "Gespeicherte Verlaufs-/Suchspur",
                                    Selected = false
                                });
                            }
                        }
                    }
                }
                catch { }
            }
        }

        // ===== HELPERS =====

        public static bool IsExplicitMissingLocalFile(string path)
        {
            // Returns true only when the file is certain to be absent; every doubtful case returns
            // false, so nothing is reported on guesswork. Null or blank input, paths shorter than
            // four characters, UNC paths, relative or non drive-letter paths and paths on a drive
            // that is not ready all give false.
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = NormalizeLocalPath(path);
            // Four characters is the shortest drive path with a name, e.g. "C:\a"; "C:\" alone is
            // a root and is never reported.
            if (p.Length < 4) return false;
            if (p.StartsWith(@"\\")) return false; // UNC/Netzwerk immer überspringen
            if (!(char.IsLetter(p[0]) && p[1] == ':' && p[2] == '\\')) return false; // nur echte lokale Pfade
            // A drive that is absent or not ready, such as an empty card reader, makes the result
            // false, so paths on it are left alone.
            if (!IsDriveReady(p.Substring(0, 3))) return false;
            if (File.Exists(p)) return false;

            // WOW64-aware: 64-Bit-Pfad kann für 32-Bit-Registry unter System32 liegen oder umgekehrt
            string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string sysx86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            // System32 and SysWOW64 hold the 64-bit and 32-bit system files, so a path written for
            // one view may name a file present in the other. Example: if
            // "C:\Windows\System32\foo.dll" is missing but "C:\Windows\SysWOW64\foo.dll" exists,
            // the result is false. On a 32-bit OS both folders are the same and the swap re-checks
            // the same path.
            if (!string.IsNullOrEmpty(sys32) && !string.IsNullOrEmpty(sysx86))
            {
                if (p.StartsWith(sys32 + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    string alt = sysx86 + p.Substring(sys32.Length);
                    if (File.Exists(alt)) return false;
                }
                else if (p.StartsWith(sysx86 + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    string alt = sys32 + p.Substring(sysx86.Length);
                    if (File.Exists(alt)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same guards as the file check, without the System32 swap. Returns true only for
        /// an absent folder on a ready local drive.
        /// </summary>
        public static bool IsExplicitMissingLocalDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = NormalizeLocalPath(path);
            if (p.Length < 4) return false;
            if (p.StartsWith(@"\\")) return false; // UNC überspringen
            if (!(char.IsLetter(p[0]) && p[1] == ':' && p[2] == '\\')) return false;
            if (!IsDriveReady(p.Substring(0, 3))) return false;
            return !Directory.Exists(p);
        }

        /// <summary>
        /// DriveInfo throws for a root that is not a valid drive letter. That is treated as not
        /// ready, which makes both callers return false.
        /// </summary>
        private static bool IsDriveReady(string root)
        {
            try
            {
                DriveInfo di = new DriveInfo(root);
                return di.IsReady;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reduces a command line to the path of the program it starts, with variables expanded and
        /// quotes and the \??\ prefix removed; blank input returns "". A leading quoted part wins.
        /// Otherwise the earliest known extension ends the path, which handles unquoted paths with
        /// spaces; as a last resort the first space-delimited token is used.
        /// </summary>
        public static string ExtractExecutableFromCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return "";
            string cmd = Environment.ExpandEnvironmentVariables(command.Trim());

            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                // end > 1 rejects an empty pair of quotes, which then falls through to the
                // extension search. Example: "\"C:\Program Files\App\a.exe\" /s" gives C:\Program
                // Files\App\a.exe.
                if (end > 1) return NormalizeLocalPath(cmd.Substring(1, end - 1));
            }

            // Aggressive Erkennung: frühestmögliche Extension finden
            string[] extensions = new string[] { ".exe", ".bat", ".cmd", ".vbs", ".msc", ".cpl", ".dll" };
            // The earliest match across all extensions is chosen, and the extension is kept in the
            // result. Example: "C:\Program Files\App\app.exe -min" gives "C:\Program
            // Files\App\app.exe", and "rundll32.exe C:\x\y.dll,Run" gives "rundll32.exe" because
            // .exe comes first. idx > 0 ignores a command that starts with an extension.
            int bestIdx = -1;
            int bestExtLen = 0;
            foreach (string ext in extensions)
            {
                int idx = cmd.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                if (idx > 0 && (bestIdx < 0 || idx < bestIdx))
                {
                    bestIdx = idx;
                    bestExtLen = ext.Length;
                }
            }
            if (bestIdx > 0)
            {
                return NormalizeLocalPath(cmd.Substring(0, bestIdx + bestExtLen));
            }

            // Without a known extension the path ends at the first space, e.g. "C:\Tools\run /x"
            // gives "C:\Tools\run". A command with no space is returned whole.
            int space = cmd.IndexOf(' ');
            string first = space > 0 ? cmd.Substring(0, space) : cmd;
            return NormalizeLocalPath(first);
        }

        /// <summary>
        /// Strips the icon index from a DisplayIcon value: "C:\App\app.exe,0" or
        /// "C:\App\app.exe,-101" becomes "C:\App\app.exe". The tail after the last comma is cut
        /// only if it parses as an integer, so a comma inside a path with no index stays.
        /// </summary>
        private static string CleanIconPath(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return "";
            string s = displayIcon.Trim();
            int comma = s.LastIndexOf(',');
            if (comma > 0)
            {
                string tail = s.Substring(comma + 1).Trim();
                int idx;
                if (int.TryParse(tail, out idx)) s = s.Substring(0, comma);
            }
            return NormalizeLocalPath(s);
        }

        /// <summary>
        /// Paths pass through here before a file check. Surrounding whitespace and double quotes
        /// are trimmed, environment variables are expanded, and the \??\ prefix of NT object paths
        /// is dropped, e.g. "\??\C:\Windows\x.sys" becomes "C:\Windows\x.sys". Blank input returns
        /// "", so callers can test with IsNullOrEmpty.
        /// </summary>
        private static string NormalizeLocalPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            string n = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'));
            if (n.StartsWith(@"\??\")) n = n.Substring(4);
            return n.Trim();
        }

        /// <summary>
        /// Reads a value as text, returning "" for an absent value so callers need no null checks.
        /// An empty name reads the key's default value, and numbers come back in decimal form.
        /// </summary>
        private static string GetStr(RegistryKey key, string name)
        {
            object o = key.GetValue(name);
            return o == null ? "" : o.ToString();
        }
    }
}
