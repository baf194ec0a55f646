// Scan jobs and the path rules they rest on. The run script points HOME and MONO_REGISTRY_PATH at
// a scratch folder, so the registry written here is a throwaway one.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ForgeRegistryCleanerPRO.Tests
{
    public class ScannerTests
    {
        private const string RunMru = @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU";
        private const string TypedPaths = @"Software\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths";

        [Fact]
        public void Scan_ReportsMruTracesWithoutOrderValuesAndReportsProgress()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunMru))
            {
                run.SetValue("a", @"regedit\1");
                run.SetValue("MRUList", "a");
            }
            using (RegistryKey typed = Registry.CurrentUser.CreateSubKey(TypedPaths))
                typed.SetValue("url1", @"C:\Geheim");

            var progress = new List<int>();
            List<RegistryIssue> issues = RegistryScanner.Scan(
                new HashSet<ScanCategory> { ScanCategory.BrokenAutostart, ScanCategory.BrokenFonts, ScanCategory.PrivacyMruTraces },
                null, progress.Add, () => false);

            Assert.Equal(new[] { 33, 66, 100 }, progress);
            Assert.DoesNotContain(issues, i => i.ValueName == "MRUList");
            Assert.Contains(issues, i => i.ValueName == "url1" && i.SubKeyPath == TypedPaths);
            RegistryIssue a = issues.Single(i => i.ValueName == "a");
            Assert.Equal(ScanCategory.PrivacyMruTraces, a.Category);
            Assert.Equal(RiskLevel.Pruefen, a.Risk);
            Assert.False(a.Selected);
            Assert.Equal(@"regedit\1", a.RawValueData);
            Assert.Equal(@"HKEY_CURRENT_USER\" + RunMru + @"\a", a.TargetDisplay);
        }

        [Fact]
        public void Scan_StopsBeforeTheNextScannerOnceCancelled()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunMru))
                run.SetValue("b", "notepad\\1");
            var progress = new List<int>();
            List<RegistryIssue> issues = RegistryScanner.Scan(
                new HashSet<ScanCategory> { ScanCategory.MissingUninstallers, ScanCategory.PrivacyMruTraces },
                null, progress.Add, () => progress.Count > 0);

            Assert.Equal(new[] { 50 }, progress);
            Assert.Empty(issues);
        }

        [Fact]
        public void Scan_WithNoCategoryReturnsEmptyListWithoutProgress()
        {
            var progress = new List<int>();
            Assert.Empty(RegistryScanner.Scan(new HashSet<ScanCategory>(), null, progress.Add, null));
            Assert.Empty(progress);
        }

        [Theory]
        [InlineData("\"C:\\Program Files\\App\\a.exe\" /s", @"C:\Program Files\App\a.exe")]
        [InlineData(@"C:\Program Files\App\app.exe -min", @"C:\Program Files\App\app.exe")]
        [InlineData(@"rundll32.exe C:\x\y.dll,Run", "rundll32.exe")]
        [InlineData(@"C:\Tools\run /x", @"C:\Tools\run")]
        [InlineData(@"\??\C:\Windows\x.sys", @"C:\Windows\x.sys")]
        [InlineData("   ", "")]
        public void ExtractExecutableFromCommand_FindsTheProgramPath(string command, string expected)
        {
            Assert.Equal(expected, RegistryScanner.ExtractExecutableFromCommand(command));
        }

        [Theory]
        [InlineData(@"\\server\share\tool.exe")]
        [InlineData(@"tools\missing.exe")]
        [InlineData(@"C:\")]
        [InlineData("")]
        public void MissingChecks_RefuseUncRelativeAndShortPaths(string path)
        {
            Assert.False(RegistryScanner.IsExplicitMissingLocalFile(path));
            Assert.False(RegistryScanner.IsExplicitMissingLocalDirectory(path));
        }
    }
}
