// Clean, backup, restore and backup deletion jobs of RegistryCleanerEngine, called as MainForm
// calls them. reg.exe is the stand-in from stubs/, put on PATH by the run script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ForgeRegistryCleanerPRO.Tests
{
    public class EngineTests
    {
        private static string NewKey()
        {
            return @"Software\ForgeTests\K" + Guid.NewGuid().ToString("N");
        }

        private static RegistryIssue Issue(string subKey, string valueName, IssueTargetKind kind, bool selected = true)
        {
            return new RegistryIssue
            {
                Hive = RegistryHive.CurrentUser, View = RegistryView.Default, TargetKind = kind, Selected = selected,
                SubKeyPath = subKey, ValueName = valueName, FullRegistryPath = @"HKEY_CURRENT_USER\" + subKey
            };
        }

        [Theory]
        [InlineData(RegistryCleanMode.StandardDelete)]
        [InlineData(RegistryCleanMode.Forensic3Pass)]
        public void CleanIssues_RemovesSelectedTargetsAndCountsTheRest(RegistryCleanMode mode)
        {
            string root = NewKey();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root))
            {
                k.SetValue("Tool", @"C:\Alt\tool.exe");
                k.SetValue("Keep", 7);
                using (RegistryKey child = k.CreateSubKey("Child")) child.SetValue("Data", new byte[] { 1, 2, 3 });
            }
            var issues = new[]
            {
                Issue(root, "Tool", IssueTargetKind.RegistryValue),
                Issue(root, "Gone", IssueTargetKind.RegistryValue),
                Issue(root + @"\Child", "", IssueTargetKind.RegistryKey),
                Issue(root, "Keep", IssueTargetKind.RegistryValue, selected: false),
                new RegistryIssue { Hive = (RegistryHive)12345, SubKeyPath = root, ValueName = "Tool", Selected = true }
            };
            var progress = new List<string>();
            var log = new List<string>();

            CleanResult r = RegistryCleanerEngine.CleanIssues(issues, false, mode, log.Add, (cur, tot) => progress.Add(cur + "/" + tot));

            Assert.Equal(2, r.CleanedCount);
            Assert.Equal(1, r.SkippedCount);
            Assert.Equal(1, r.FailedCount);
            Assert.Equal(new[] { "1/4", "2/4", "3/4", "4/4" }, progress);
            Assert.Contains("Wert entfernt [" + mode + @"]: HKEY_CURRENT_USER\" + root + @"\Tool", log);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(root))
            {
                Assert.Null(k.GetValue("Tool"));
                Assert.Equal(7, k.GetValue("Keep"));
                Assert.Null(k.OpenSubKey("Child"));
            }
        }

        [Fact]
        public void CleanWithBackup_WritesRegFileThatRestoreBringsBack()
        {
            string root = NewKey();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root))
            {
                k.SetValue("Tool", @"C:\Alt\tool.exe");
                k.SetValue("Count", 3);
            }
            var issues = new[] { Issue(root, "Tool", IssueTargetKind.RegistryValue), Issue(root, "Count", IssueTargetKind.RegistryValue) };

            CleanResult r = RegistryCleanerEngine.CleanIssues(issues, true, RegistryCleanMode.Overwrite1Pass, null, null);

            Assert.Equal(2, r.CleanedCount);
            string text = File.ReadAllText(r.BackupFilePath, Encoding.Unicode);
            Assert.StartsWith("Windows Registry Editor Version 5.00", text);
            Assert.Contains("\"Tool\"=\"C:\\\\Alt\\\\tool.exe\"", text);
            Assert.Equal(r.BackupFilePath, RegistryCleanerEngine.ListBackups()[0].FilePath);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(root)) Assert.Null(k.GetValue("Tool"));

            string err;
            Assert.True(RegistryCleanerEngine.RestoreBackup(r.BackupFilePath, out err), err);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(root))
            {
                Assert.Equal(@"C:\Alt\tool.exe", k.GetValue("Tool"));
                Assert.Equal(3, k.GetValue("Count"));
            }
        }

        [Fact]
        public void CleanWithBackup_WaitsForARegExeThatTakesLongerThanTenSeconds()
        {
            // A reg.exe ahead on PATH that waits 11 s before handing on to the stand-in, as the
            // export of a large key does.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "langsam_" + Guid.NewGuid().ToString("N"))).FullName;
            string path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(Path.Combine(dir, "reg.exe"), "#!/bin/sh\nsleep 11\nPATH='" + path + "'\nexec mono \"$(command -v reg.exe)\" \"$@\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + dir + "/reg.exe\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                string root = NewKey();
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root)) k.SetValue("Tool", @"C:\Alt\tool.exe");

                CleanResult r = RegistryCleanerEngine.CleanIssues(new[] { Issue(root, "Tool", IssueTargetKind.RegistryValue) },
                    true, RegistryCleanMode.StandardDelete, null, null);

                Assert.Contains("\"Tool\"=", File.ReadAllText(r.BackupFilePath, Encoding.Unicode));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CleanWithBackup_OfVanishedKeysWritesNoFile()
        {
            int before = RegistryCleanerEngine.ListBackups().Count;
            CleanResult r = RegistryCleanerEngine.CleanIssues(new[] { Issue(NewKey(), "Tool", IssueTargetKind.RegistryValue) },
                true, RegistryCleanMode.StandardDelete, null, null);

            Assert.Equal("", r.BackupFilePath);
            Assert.Equal(1, r.SkippedCount);
            Assert.Equal(before, RegistryCleanerEngine.ListBackups().Count);
        }

        [Fact]
        public void RestoreBackup_FailsForMissingAndUnreadableFiles()
        {
            string err;
            Assert.False(RegistryCleanerEngine.RestoreBackup(Path.Combine(Path.GetTempPath(), "fehlt.reg"), out err));
            Assert.Equal("Backup-Datei nicht gefunden.", err);

            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, "kein Registry-Export");
            Assert.False(RegistryCleanerEngine.RestoreBackup(bad, out err));
            Assert.Equal("reg.exe import meldete Exit-Code: 1", err);
            File.Delete(bad);
        }

        [Fact]
        public void SecureDeleteBackupFile_RemovesTheFile()
        {
            string dir = RegistryCleanerEngine.GetBackupDirectory();
            string file = Path.Combine(dir, "Loeschtest_" + Guid.NewGuid().ToString("N") + ".reg");
            File.WriteAllText(file, new string('x', 10000));

            RegistryCleanerEngine.SecureDeleteBackupFile(file, RegistryCleanMode.StandardDelete);

            Assert.False(File.Exists(file));
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        }
    }
}
