/*
 * Data types shared by the scanner, the cleaning engine and the main window: the scan categories,
 * the risk levels, what an issue targets, the clean modes with their German display names, one
 * found issue, the result of a clean run and one backup file on disk.
 */
using System;
using Microsoft.Win32;

namespace ForgeRegistryCleanerPRO
{
    public enum ScanCategory
    {
        MissingUninstallers,
        BrokenAutostart,
        BrokenAppPaths,
        BrokenSharedDlls,
        OrphanedMuiCache,
        BrokenFileApps,
        BrokenFirewallRules,
        BrokenFonts,
        PrivacyMruTraces
    }

    public enum RiskLevel { Sicher, Mittel, Pruefen }

    public enum IssueTargetKind { RegistryKey, RegistryValue }

    /// <summary>
    /// The values 0 to 4 follow the order of the clean mode combo box, whose selected index is cast
    /// straight to this type.
    /// </summary>
    public enum RegistryCleanMode
    {
        StandardDelete = 0,
        Overwrite1Pass = 1,
        Forensic3Pass = 2,
        Forensic7PassMax = 3,
        Gutmann35Pass = 4
    }

    public static class RegistryCleanModeHelper
    {
        /// <summary>
        /// The text shown in the combo box and in the confirm dialog; the log uses the enum name.
        /// </summary>
        public static string GetDisplayName(RegistryCleanMode mode)
        {
            switch (mode)
            {
                case RegistryCleanMode.StandardDelete: return "Standard-Löschung (ohne Überschreiben)";
                case RegistryCleanMode.Overwrite1Pass: return "1x Überschreiben (Nullen) + Löschen";
                case RegistryCleanMode.Forensic3Pass: return "Forensisch 3 Durchgänge (00/FF/Zufall) + Umbenennen";
                case RegistryCleanMode.Forensic7PassMax: return "Forensisch 7 Durchgänge (Maximum) + Umbenennen";
                case RegistryCleanMode.Gutmann35Pass: return "Gutmann 35 Durchgänge (sehr langsam)";
                default: return mode.ToString();
            }
        }
    }

    /// <summary>
    /// One finding of the scanner. For a value issue FullRegistryPath is the key holding the value;
    /// for a key issue it is the key itself, and ValueName then carries a display name only.
    /// </summary>
    public class RegistryIssue
    {
        public string Id { get; set; }
        public ScanCategory Category { get; set; }
        public string CategoryLabel { get; set; }
        public IssueTargetKind TargetKind { get; set; }
        public RiskLevel Risk { get; set; }
        public RegistryHive Hive { get; set; }
        public RegistryView View { get; set; }
        public string SubKeyPath { get; set; }
        public string ValueName { get; set; }
        public string RawValueData { get; set; }
        public string FullRegistryPath { get; set; }
        public string Reason { get; set; }
        public bool Selected { get; set; }

        public string RiskLabel
        {
            get { return Risk == RiskLevel.Pruefen ? "Prüfen" : Risk.ToString(); }
        }

        /// <summary>
        /// The key path for a key, the key path plus the value name for a value, with "(Standard)"
        /// standing for the unnamed default value.
        /// </summary>
        public string TargetDisplay
        {
            get
            {
                if (TargetKind == IssueTargetKind.RegistryKey) return FullRegistryPath;
                return FullRegistryPath + "\\" + (string.IsNullOrEmpty(ValueName) ? "(Standard)" : ValueName);
            }
        }
    }

    public class CleanResult
    {
        public int CleanedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public string BackupFilePath { get; set; }
    }

    public class RegistryBackupInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime CreatedAt { get; set; }
        public long SizeBytes { get; set; }

        /// <summary>
        /// Bytes below one KB, then KB and MB with one decimal place.
        /// </summary>
        public string FormattedSize
        {
            get
            {
                if (SizeBytes < 1024) return SizeBytes + " B";
                if (SizeBytes < 1024 * 1024) return (SizeBytes / 1024.0).ToString("0.0") + " KB";
                return (SizeBytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
            }
        }
    }
}
