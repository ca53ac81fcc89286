/*
 * Holds the enums and data classes that describe a scan request, its live progress, its result and
 * the rules for filtering recovered items. ScanResult stores the source path, size, timing and
 * folder tree, and derives its file name and a readable size text from those stored values.
 * FilterOptions.IsItemAllowed runs its exclusion checks in a fixed order (deleted flag, junk
 * folder name, date range, sender) and returns false at the first one that matches, true
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AprEngine.Models
{
    // ── Mail Priority ──
    public enum MailPriority
    {
        Low,
        Normal,
        High
    }

    // ── Outlook Navigation (3-Way Navigation Bar Mode) ──
    public enum NavigationCategory
    {
        Mail,
        Calendar,
        Contacts,
        Tasks,
        Notes,
        Journal
    }

    // ── Scan Modes ──
    public enum ScanMode
    {
        FastScan,
        ExtensiveScan
    }

    // ── Real-time Progress Report ──
    public class ScanProgressReport
    {
        public int Percentage { get; set; }
        public string CurrentPhase { get; set; } = string.Empty;
        public string CurrentFolder { get; set; } = string.Empty;
        public string CurrentItemSubject { get; set; } = string.Empty;
        public int FoldersScanned { get; set; }
        public int ItemsRecovered { get; set; }
        public int DeletedItemsRecovered { get; set; }
        public long BytesProcessed { get; set; }
        public long TotalFileBytes { get; set; }
    }

    // ── Scan Result Data Model ──
    public class ScanResult
    {
        public string SourceFilePath { get; set; } = string.Empty;
        public string FileName => Path.GetFileName(SourceFilePath);
        public long FileSizeBytes { get; set; }
        public DateTime ScanDate { get; set; } = DateTime.Now;
        public ScanMode Mode { get; set; }
        public bool IsCorrupted { get; set; }
        public string OutlookVersionDetected { get; set; } = "Outlook Unicode (2003-2021/365)";
        
        public string FormattedFileSize 
        {
            get 
            {
                // Each step divides by the next power of 1024 once the size reaches it, e.g. 1536
                // bytes gives 1.5 KB and 5242880 bytes gives 5.00 MB; KB shows one decimal, MB and
                // GB two.
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024) return $"{(double)FileSizeBytes / 1024:F1} KB";
                if (FileSizeBytes < 1024 * 1024 * 1024) return $"{(double)FileSizeBytes / (1024 * 1024):F2} MB";
                return $"{(double)FileSizeBytes / (1024 * 1024 * 1024):F2} GB";
            }
        }

        public FolderItem RootFolder { get; set; } = new FolderItem();
        public List<FolderItem> AllFolders { get; set; } = new List<FolderItem>();
        
        public int TotalItemsCount { get; set; }
        public int TotalDeletedItemsCount { get; set; }
        public TimeSpan ScanDuration { get; set; }

        public bool IsEvaluationMode { get; set; }
        public string LicenseNotice { get; set; } = string.Empty;
    }

    // ── Time-Filter & Exclusion settings ──
    public class FilterOptions
    {
        public bool EnableDateRange { get; set; } = false;
        public DateTime? FromDate { get; set; } = null;
        public DateTime? ToDate { get; set; } = null;

        public bool ExcludeDeletedItems { get; set; } = false;
        public bool ExcludeJunkMail { get; set; } = false;
        public List<string> ExcludedSenders { get; set; } = new List<string>();

        public bool IsItemAllowed(OutlookItem item)
        {
            if (ExcludeDeletedItems && item.IsDeleted) return false;
            // Case-insensitive substring match on the folder name, so any folder whose name
            // contains junk in any letter case is excluded, not only one named exactly Junk.
            if (ExcludeJunkMail && item.FolderName.Contains("Junk", StringComparison.OrdinalIgnoreCase)) return false;

            if (EnableDateRange)
            {
                // Both bounds are optional and inclusive, so an item stamped exactly at FromDate
                // or ToDate passes; neither bound applies while EnableDateRange is false.
                if (FromDate.HasValue && item.DateTimeStamp < FromDate.Value) return false;
                if (ToDate.HasValue && item.DateTimeStamp > ToDate.Value) return false;
            }

            if (item is MailItem mail && ExcludedSenders.Count > 0)
            {
                foreach (var excluded in ExcludedSenders)
                {
                    // Only mail items reach this check; blank entries are skipped, and any
                    // case-insensitive substring of From counts as a match, so one entry can
                    // exclude many senders.
                    if (!string.IsNullOrWhiteSpace(excluded) && mail.From.Contains(excluded, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }

            return true;
        }
    }
}
