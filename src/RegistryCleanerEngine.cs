/*
 * Removes selected registry keys and values, optionally backing them up first and overwriting
 * their data before deletion. CleanIssues filters the selected issues, optionally calls
 * CreateBackupForIssues, which exports each affected key through reg.exe into one .reg file, then
 * sends each issue to the key or value deletion path. The overwrite modes map through
 * BuildCleanPasses to a list of byte patterns, where a null entry means a random pass, and
 * BuildWipeValue turns each pattern into a value of the same registry type. The same pass lists
 * drive SecureDeleteBackupFile, which overwrites a backup file before removing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ForgeRegistryCleanerPRO
{
    public static class RegistryCleanerEngine
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegRenameKey(IntPtr hKey, string lpSubKeyName, string lpNewKeyName);

        /// <summary>
        /// Holds 27 fixed patterns that the Gutmann35Pass mode writes between its two groups of
        /// four random passes, giving 35 passes. Entries of three bytes are repeated cyclically
        /// over the target data.
        /// </summary>
        private static readonly byte[][] GutmannFixedPatterns = new byte[][]
        {
            new byte[] { 0x55 },                                            // P05: 01010101
            new byte[] { 0xAA },                                            // P06: 10101010
            new byte[] { 0x92, 0x49, 0x24 },                                // P07: 10010010 01001001 00100100
            new byte[] { 0x49, 0x24, 0x92 },                                // P08: 01001001 00100100 10010010
            new byte[] { 0x24, 0x92, 0x49 },                                // P09
            new byte[] { 0x00 },                                            // P10
            new byte[] { 0x11 },                                            // P11
            new byte[] { 0x22 },                                            // P12
            new byte[] { 0x33 },                                            // P13
            new byte[] { 0x44 },                                            // P14
            new byte[] { 0x55 },                                            // P15
            new byte[] { 0x66 },                                            // P16
            new byte[] { 0x77 },                                            // P17
            new byte[] { 0x88 },                                            // P18
            new byte[] { 0x99 },                                            // P19
            new byte[] { 0xAA },                                            // P20
            new byte[] { 0xBB },                                            // P21
            new byte[] { 0xCC },                                            // P22
            new byte[] { 0xDD },                                            // P23
            new byte[] { 0xEE },                                            // P24
            new byte[] { 0xFF },                                            // P25
            new byte[] { 0x92, 0x49, 0x24 },                                // P26
            new byte[] { 0x49, 0x24, 0x92 },                                // P27
            new byte[] { 0x24, 0x92, 0x49 },                                // P28
            new byte[] { 0x6D, 0xB6, 0xDB },                                // P29
            new byte[] { 0xB6, 0xDB, 0x6D },                                // P30
            new byte[] { 0xDB, 0x6D, 0xB6 }                                 // P31
        };

        // ------------------------------------------------------------------
        // Backup storage directory.
        // ------------------------------------------------------------------
        public static string GetBackupDirectory()
        {
            // The folder sits under the user's local application data. CreateDirectory runs only
            // when the folder is missing, so callers can always write into the returned path.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalreFen", "RegistryBackups");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static List<RegistryBackupInfo> ListBackups()
        {
            var list = new List<RegistryBackupInfo>();
            string dir = GetBackupDirectory();
            // GetBackupDirectory has just created the folder, so this check normally passes and an
            // empty folder simply yields an empty list.
            if (!Directory.Exists(dir)) return list;
            // Only *.reg files are listed. A file that cannot be read is skipped by the empty
            // catch instead of aborting the listing.
            foreach (string file in Directory.GetFiles(dir, "*.reg"))
            {
                try
                {
                    var fi = new FileInfo(file);
                    list.Add(new RegistryBackupInfo { FilePath = file, FileName = fi.Name, CreatedAt = fi.CreationTime, SizeBytes = fi.Length });
                }
                catch { }
            }
            // Sorts by creation time in descending order, so the newest backup comes first.
            list.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
            return list;
        }

        public static string CreateBackupForIssues(IEnumerable<RegistryIssue> issues, Action<string> log)
        {
            string dir = GetBackupDirectory();
            // The timestamp has one-second resolution, so two backups started within the same
            // second get the same file name, and the later one overwrites the earlier.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string file = Path.Combine(dir, "ForgeRegBackup_" + stamp + ".reg");

            // Deduplicates on the key path plus the view, ignoring case, so several selected
            // values under one key lead to a single export. The same path under the 32-bit and
            // 64-bit views is exported twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keys = new List<KeyValuePair<string, RegistryView>>();
            foreach (var i in issues)
            {
                if (!i.Selected) continue;
                // LocalMachine maps to HKLM and every other hive to HKCU, the prefixes reg.exe
                // accepts for export.
                string key = (i.Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + "\\" + i.SubKeyPath;
                if (seen.Add(key + "|" + i.View)) keys.Add(new KeyValuePair<string, RegistryView>(key, i.View));
            }
            // An empty string tells the caller that no backup was written. CleanIssues stores it
            // unchanged as the backup path.
            if (keys.Count == 0) return "";

            var sb = new StringBuilder();
            // The header is written once for the combined file. Each per-key export carries its
            // own header, which is stripped below.
            sb.AppendLine("Windows Registry Editor Version 5.00");
            sb.AppendLine();

            // A single temp file, named with a GUID, is reused for every export. The /y switch
            // lets reg.exe overwrite it each time.
            string tempFile = Path.Combine(Path.GetTempPath(), "forge_reg_part_" + Guid.NewGuid().ToString("N") + ".reg");
            int exported = 0;
            try
            {
                foreach (var k in keys)
                {
                    // A key path containing a double quote cannot be embedded safely in the quoted
                    // argument, so that key is not exported.
                    if (k.Key.IndexOf('"') >= 0) continue;
                    string view = k.Value == RegistryView.Registry32 && Environment.Is64BitOperatingSystem ? "/reg:32" : "/reg:64";
                    string args = $"export \"{k.Key}\" \"{tempFile}\" /y {view}";
                    int rc = RunRegExe(args);
                    if (rc == 0 && File.Exists(tempFile))
                    {
                        // reg.exe export writes UTF-16 text, so the file is read as Unicode to
                        // match.
                        string subContent = File.ReadAllText(tempFile, Encoding.Unicode);
                        int idx = subContent.IndexOf('\n');
                        if (idx > 0 && idx + 1 < subContent.Length)
                        {
                            // Drops everything up to the first newline, which is the per-file
                            // header. For "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_...]"
                            // the substring starts at "\r\n[HKEY_...]", and TrimStart removes the
                            // leading blank line.
                            sb.AppendLine(subContent.Substring(idx + 1).TrimStart(new[] { '\r', '\n' }));
                            exported++;
                        }
                    }
                }
            }
            finally
            {
                // The temp file is removed even when an export throws. A failure to delete it is
                // ignored.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
            // Returns an empty string when no key could be exported, so no file is left that
            // contains only a header.
            if (exported == 0) return "";

            // Written as Unicode, matching the header line, so reg.exe import can read the file
            // back.
            File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
            if (log != null) log("Backup erstellt (" + exported + " Registry-Bereiche gesichert): " + file);
            return file;
        }

        public static CleanResult CleanIssues(IEnumerable<RegistryIssue> issues, bool createBackupFirst, RegistryCleanMode mode, Action<string> log, Action<int, int> progress)
        {
            CleanResult result = new CleanResult();
            var list = new List<RegistryIssue>();
            // Only selected issues are processed, and the backup is built from this filtered list
            // too.
            foreach (var i in issues) { if (i.Selected) list.Add(i); }
            if (list.Count == 0) return result;

            if (createBackupFirst)
            {
                // A failed backup is logged only as a warning and does not stop the cleaning.
                // BackupFilePath then keeps its default value.
                try { result.BackupFilePath = CreateBackupForIssues(list, log); }
                catch (Exception ex) { if (log != null) log("Backup-Warnung: " + ex.Message); }
            }

            int total = list.Count;
            int done = 0;
            foreach (var issue in list)
            {
                done++;
                // Progress is reported before each item is handled. For three items the callback
                // receives (1,3), (2,3) and (3,3).
                if (progress != null) progress(done, total);
                try
                {
                    if (issue.TargetKind == IssueTargetKind.RegistryKey)
                    {
                        // A false return means the key or its parent was not found, or the path
                        // had no parent part. That case counts as skipped, not failed.
                        if (DeleteSubKeyTreeWithMode(issue.Hive, issue.View, issue.SubKeyPath, mode))
                        {
                            result.CleanedCount++;
                            if (log != null) log("Schl\u00FCssel entfernt [" + mode + "]: " + issue.TargetDisplay);
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                    }
                    else
                    {
                        if (DeleteValueWithMode(issue.Hive, issue.View, issue.SubKeyPath, issue.ValueName, mode))
                        {
                            result.CleanedCount++;
                            if (log != null) log("Wert entfernt [" + mode + "]: " + issue.TargetDisplay);
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from either delete path counts as a failure for this issue
                    // only. The loop continues with the next issue.
                    result.FailedCount++;
                    if (log != null) log("Fehler bei " + issue.TargetDisplay + ": " + ex.Message);
                }
            }
            return result;
        }

        public static bool RestoreBackup(string regFilePath, out string errorMsg)
        {
            errorMsg = "";
            if (string.IsNullOrWhiteSpace(regFilePath) || !File.Exists(regFilePath))
            {
                errorMsg = "Backup-Datei nicht gefunden.";
                return false;
            }
            try
            {
                // Imports the whole .reg file through reg.exe. Any exit code other than 0 is
                // reported as a failure, with the code included in the message.
                int rc = RunRegExe("import \"" + regFilePath + "\"");
                if (rc == 0) return true;
                errorMsg = "reg.exe import meldete Exit-Code: " + rc;
                return false;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        public static void SecureDeleteBackupFile(string filePath, RegistryCleanMode mode)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
            // StandardDelete has no passes of its own, so backup files are wiped with the
            // Forensic3Pass sequence at least.
            var passes = BuildCleanPasses(mode == RegistryCleanMode.StandardDelete ? RegistryCleanMode.Forensic3Pass : mode);
            long len = new FileInfo(filePath).Length;
            // An empty file skips the overwrite loop, but it is still renamed and deleted below.
            if (len > 0 && passes.Count > 0)
            {
                byte[] buffer = new byte[4096];
                using (var rng = RandomNumberGenerator.Create())
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    foreach (byte[] pattern in passes)
                    {
                        // Each pass rewrites the whole original length from the start. For a
                        // 10000-byte file the writes are 4096, 4096 and 1808 bytes.
                        fs.Position = 0;
                        long remaining = len;
                        if (pattern != null)
                        {
                            // A fixed pattern fills the buffer once per pass. A random pass
                            // refills it before every chunk instead.
                            for (int i = 0; i < buffer.Length; i++) buffer[i] = pattern[i % pattern.Length];
                        }
                        while (remaining > 0)
                        {
                            int chunk = (int)Math.Min(buffer.Length, remaining);
                            if (pattern == null) rng.GetBytes(buffer);
                            fs.Write(buffer, 0, chunk);
                            remaining -= chunk;
                        }
                        // Flush(true) pushes the data through to the disk before the next pass
                        // starts.
                        fs.Flush(true);
                    }
                    // After the last pass the file is truncated to zero length, so the final size
                    // no longer matches the original.
                    fs.SetLength(0);
                    fs.Flush(true);
                }
            }

            string dir = Path.GetDirectoryName(filePath);
            // The file is renamed to a random 12-character .tmp name in the same folder before
            // deletion, so the original file name does not remain attached to the deleted entry.
            string tempName = Path.Combine(dir, RandomAlphaNum(12) + ".tmp");
            File.Move(filePath, tempName);
            File.Delete(tempName);
        }

        // Delete an entire Registry subkey with the selected forensic mode.
        private static bool DeleteSubKeyTreeWithMode(RegistryHive hive, RegistryView view, string subKeyPath, RegistryCleanMode mode)
        {
            if (string.IsNullOrWhiteSpace(subKeyPath)) return false;
            // Splits at the last backslash. "Software\A\B" gives parent "Software\A" and key "B".
            // A path with no backslash or a leading one returns false, so a direct child of the
            // hive root is never deleted here.
            int idx = subKeyPath.LastIndexOf('\\');
            if (idx <= 0) return false;
            string parentPath = subKeyPath.Substring(0, idx);
            string keyName = subKeyPath.Substring(idx + 1);

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey parentKey = baseKey.OpenSubKey(parentPath, writable: true))
            {
                if (parentKey == null) return false;
                // The subkey is opened for writing only when its data will be overwritten. It is
                // closed at the end of this block, before the rename and the delete run.
                using (RegistryKey subKey = parentKey.OpenSubKey(keyName, writable: (mode != RegistryCleanMode.StandardDelete)))
                {
                    if (subKey == null) return false;
                    if (mode != RegistryCleanMode.StandardDelete)
                    {
                        WipeKeyContentsRecursive(subKey, mode);
                    }
                }

                string nameForDelete = keyName;
                // Renaming is limited to the three forensic modes. Overwrite1Pass overwrites the
                // data but deletes the key under its original name.
                if (mode == RegistryCleanMode.Forensic3Pass || mode == RegistryCleanMode.Forensic7PassMax || mode == RegistryCleanMode.Gutmann35Pass)
                {
                    string renamed = TryRenameSubKey(parentKey, keyName);
                    // If the rename fails, nameForDelete keeps the original name, so the delete
                    // still goes ahead.
                    if (!string.IsNullOrEmpty(renamed))
                    {
                        nameForDelete = renamed;
                        parentKey.Flush();
                    }
                }

                // Deletes the key together with all of its subkeys. A key that has already
                // disappeared raises no error, and the method still returns true.
                parentKey.DeleteSubKeyTree(nameForDelete, throwOnMissingSubKey: false);
                if (mode != RegistryCleanMode.StandardDelete) parentKey.Flush();
                return true;
            }
        }

        private static void WipeKeyContentsRecursive(RegistryKey key, RegistryCleanMode mode)
        {
            try
            {
                // Overwrites every value of this key before descending into its children. Any
                // error in this block stops the value wiping for this key but not the walk through
                // its subkeys.
                var valueNames = key.GetValueNames();
                foreach (string valueName in valueNames)
                {
                    OverwriteSingleValue(key, valueName, mode);
                }
                key.Flush();
            }
            catch { }

            try
            {
                var subKeyNames = key.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames)
                {
                    try
                    {
                        // Each child is opened writable and disposed after its subtree has been
                        // wiped. Its own try/catch keeps one inaccessible child from stopping its
                        // siblings.
                        using (RegistryKey child = key.OpenSubKey(subKeyName, writable: true))
                        {
                            if (child != null) WipeKeyContentsRecursive(child, mode);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Delete a single Registry value with the selected forensic mode.
        private static bool DeleteValueWithMode(RegistryHive hive, RegistryView view, string subKeyPath, string valueName, RegistryCleanMode mode)
        {
            if (string.IsNullOrWhiteSpace(subKeyPath)) return false;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, writable: true))
            {
                if (key == null) return false;
                // GetValue returns null for a value that does not exist, which is reported as
                // false and counted as skipped. A null or empty name refers to the key's default
                // value.
                object originalVal = key.GetValue(valueName);
                if (originalVal == null) return false;

                if (mode != RegistryCleanMode.StandardDelete)
                {
                    OverwriteSingleValue(key, valueName, mode);
                }

                key.DeleteValue(valueName, throwOnMissingValue: false);

                // For the forensic modes a decoy value with a random name and 32 random bytes is
                // written, flushed and removed right after the real deletion. The default value is
                // excluded by the empty-name check.
                if (mode == RegistryCleanMode.Forensic3Pass || mode == RegistryCleanMode.Forensic7PassMax || mode == RegistryCleanMode.Gutmann35Pass)
                {
                    if (!string.IsNullOrEmpty(valueName))
                    {
                        try
                        {
                            // The decoy name length is the original length clamped to 8–24. A
                            // 3-character name gives 8, and a 40-character name gives 24.
                            string tempName = RandomAlphaNum(Math.Max(8, Math.Min(24, valueName.Length)));
                            byte[] tmpPayload = new byte[32];
                            using (var rng = RandomNumberGenerator.Create())
                                rng.GetBytes(tmpPayload);
                            key.SetValue(tempName, tmpPayload, RegistryValueKind.Binary);
                            key.Flush();
                            key.DeleteValue(tempName, false);
                        }
                        catch { }
                    }
                }

                if (mode != RegistryCleanMode.StandardDelete) key.Flush();
                return true;
            }
        }

        private static void OverwriteSingleValue(RegistryKey key, string valueName, RegistryCleanMode mode)
        {
            try
            {
                // Reads the raw stored text without expanding environment variables, so the
                // replacement for an ExpandString has the same length as the stored data.
                object original = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (original == null) return;
                // The original kind is reused for every pass, so the value keeps its type while it
                // is being overwritten.
                RegistryValueKind kind = key.GetValueKind(valueName);
                var passes = BuildCleanPasses(mode);
                using (var rng = RandomNumberGenerator.Create())
                {
                    foreach (byte[] pattern in passes)
                    {
                        object wipe = BuildWipeValue(original, kind, pattern, rng);
                        // BuildWipeValue returns null for kinds it does not handle, and such
                        // values are left unchanged before the delete.
                        if (wipe != null)
                        {
                            key.SetValue(valueName, wipe, kind);
                            // Flushing after each pass asks for every intermediate value to be
                            // written to the hive file, not only the last one.
                            key.Flush();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A null entry marks a random pass. The pass counts are 1, 3, 7 and 35. StandardDelete,
        /// and any mode without a case, yields an empty list.
        /// </summary>
        private static List<byte[]> BuildCleanPasses(RegistryCleanMode mode)
        {
            var list = new List<byte[]>();
            switch (mode)
            {
                case RegistryCleanMode.Overwrite1Pass:
                    list.Add(new[] { (byte)0x00 });
                    break;
                case RegistryCleanMode.Forensic3Pass:
                    list.Add(new[] { (byte)0x00 });
                    list.Add(new[] { (byte)0xFF });
                    list.Add(null);
                    break;
                case RegistryCleanMode.Forensic7PassMax:
                    list.Add(new[] { (byte)0x00 });
                    list.Add(new[] { (byte)0xFF });
                    list.Add(new[] { (byte)0x00 });
                    list.Add(new[] { (byte)0xFF });
                    list.Add(new[] { (byte)0xAA });
                    list.Add(null);
                    list.Add(null);
                    break;
                case RegistryCleanMode.Gutmann35Pass:
                    for (int i = 0; i < 4; i++) list.Add(null);
                    foreach (byte[] fp in GutmannFixedPatterns) list.Add(fp);
                    for (int i = 0; i < 4; i++) list.Add(null);
                    break;
            }
            return list;
        }

        private static object BuildWipeValue(object existing, RegistryValueKind kind, byte[] pattern, RandomNumberGenerator rng)
        {
            switch (kind)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    {
                        // Keeps the original length, with a minimum of 1. A fixed pattern uses
                        // only its first byte, mapped to a single repeated character.
                        string s = existing as string ?? "";
                        int len = Math.Max(1, s.Length);
                        if (pattern == null) return RandomAlphaNum(len);
                        char c = PatternToSafeChar(pattern[0]);
                        return new string(c, len);
                    }
                case RegistryValueKind.MultiString:
                    {
                        string[] arr = existing as string[];
                        // A null or empty multi-string is replaced by a single entry "0000".
                        if (arr == null || arr.Length == 0) return new[] { "0000" };
                        var wiped = new string[arr.Length];
                        for (int i = 0; i < arr.Length; i++)
                        {
                            int len = Math.Max(1, (arr[i] ?? "").Length);
                            wiped[i] = pattern == null ? RandomAlphaNum(len) : new string(PatternToSafeChar(pattern[0]), len);
                        }
                        return wiped;
                    }
                case RegistryValueKind.DWord:
                    if (pattern == null)
                    {
                        byte[] b = new byte[4];
                        rng.GetBytes(b);
                        return BitConverter.ToInt32(b, 0);
                    }
                    else
                    {
                        byte[] b = new byte[4];
                        // Repeats the pattern across the four bytes. The three-byte pattern
                        // 0x92,0x49,0x24 gives the bytes 92 49 24 92.
                        for (int i = 0; i < 4; i++) b[i] = pattern[i % pattern.Length];
                        return BitConverter.ToInt32(b, 0);
                    }
                case RegistryValueKind.QWord:
                    if (pattern == null)
                    {
                        byte[] b = new byte[8];
                        rng.GetBytes(b);
                        return BitConverter.ToInt64(b, 0);
                    }
                    else
                    {
                        byte[] b = new byte[8];
                        for (int i = 0; i < 8; i++) b[i] = pattern[i % pattern.Length];
                        return BitConverter.ToInt64(b, 0);
                    }
                case RegistryValueKind.Binary:
                    {
                        byte[] blob = existing as byte[];
                        // Keeps the original blob length. An empty or missing blob is replaced by
                        // 16 bytes.
                        int len = (blob != null && blob.Length > 0) ? blob.Length : 16;
                        byte[] outBuf = new byte[len];
                        if (pattern == null)
                        {
                            rng.GetBytes(outBuf);
                        }
                        else
                        {
                            for (int i = 0; i < len; i++) outBuf[i] = pattern[i % pattern.Length];
                        }
                        return outBuf;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps a pattern byte onto a 34-character alphabet by remainder. For example, 0x00 becomes
        /// '0' and 0xFF becomes 255 % 34 = 17, which is 'H'.
        /// </summary>
        private static char PatternToSafeChar(byte b)
        {
            const string chars = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            return chars[b % chars.Length];
        }

        private static string TryRenameSubKey(RegistryKey parentKey, string currentSubKeyName)
        {
            try
            {
                // The new name is "Z_" followed by random characters, with the original name
                // length clamped to 8–20.
                string newName = "Z_" + RandomAlphaNum(Math.Max(8, Math.Min(20, currentSubKeyName.Length)));
                // RegRenameKey works on the native handle of the open parent key and returns 0 on
                // success. Any other result or an exception makes the method return null.
                int r = RegRenameKey(parentKey.Handle.DangerousGetHandle(), currentSubKeyName, newName);
                if (r == 0) return newName;
            }
            catch { }
            return null;
        }

        private static string RandomAlphaNum(int len)
        {
            byte[] bytes = new byte[len];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            const string ch = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            char[] chars = new char[len];
            // Each random byte is reduced modulo 62 to pick a letter or a digit.
            for (int i = 0; i < len; i++) chars[i] = ch[bytes[i] % ch.Length];
            return new string(chars);
        }

        private static int RunRegExe(string arguments)
        {
            // Runs reg.exe without a shell or console window, so its exit code can be read
            // directly.
            var psi = new ProcessStartInfo
            {
                FileName = "reg.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var p = Process.Start(psi))
            {
                // -1 stands for a process that could not be started. Otherwise the method waits
                // until reg.exe has finished, so a large export or import is not cut short, and
                // returns its exit code.
                if (p == null) return -1;
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
