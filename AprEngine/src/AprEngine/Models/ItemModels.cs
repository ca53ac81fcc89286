/*
 * Plain data classes that carry what a scan recovers and what the locator finds. Every recovered
 * item shares the base class's subject, timestamp, folder, deletion flag, headers and attachments,
 * and each subclass adds the fields of its item kind. A FolderItem groups items of any kind under
 * one name. The profile and discovered-file classes describe data files before any scan runs.
 */
using System;
using System.Collections.Generic;

namespace AprEngine.Models
{
    // ── Recovered items, one class per Outlook item kind ──
    public class OutlookItem
    {
        public string Subject { get; set; } = string.Empty;
        /// <summary>
        /// RecoveryScanner.ToItem fills this from the delivery time, else the submit time, else the
        /// creation time, else DateTime.MinValue.
        /// </summary>
        public DateTime DateTimeStamp { get; set; }
        public string FolderName { get; set; } = string.Empty;
        /// <summary>
        /// True for items read from a folder named as the deleted-items folder, and for carved
        /// items the scanner adds in an extensive scan.
        /// </summary>
        public bool IsDeleted { get; set; }
        public string TransportHeaders { get; set; } = string.Empty;
        /// <summary>
        /// Holds attachments in the message's order; an item without attachments keeps the empty
        /// list, never null.
        /// </summary>
        public List<AttachmentItem> Attachments { get; set; } = new List<AttachmentItem>();
    }

    /// <summary>
    /// The bodies stay null when the source has none, so the exporters' fallbacks apply.
    /// </summary>
    public class MailItem : OutlookItem
    {
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public string Cc { get; set; } = string.Empty;
        public string Bcc { get; set; } = string.Empty;
        public string? BodyText { get; set; }
        public string? BodyHtml { get; set; }
    }

    public class CalendarItem : OutlookItem
    {
        public string Organizer { get; set; } = string.Empty;
        public string Attendees { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    public class ContactItem : OutlookItem
    {
        public string FullName { get; set; } = string.Empty;
        public string? Notes { get; set; }
    }

    public class TaskItem : OutlookItem
    {
        public string? Description { get; set; }
    }

    public class JournalItem : OutlookItem
    {
        public string? Description { get; set; }
    }

    public class NoteItem : OutlookItem
    {
        public string? Content { get; set; }
    }

    public class AttachmentItem
    {
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        /// <summary>
        /// May be null; FormattedSize then reports a size of zero.
        /// </summary>
        public byte[]? Data { get; set; }

        /// <summary>Binary thresholds, as ScanResult.FormattedFileSize.</summary>
        public string FormattedSize
        {
            get
            {
                // With a null Data this gives "0 B". 1536 bytes gives 1536 / 1024 = 1.5, so "1.5
                // KB". 3,145,728 bytes gives "3.00 MB". The decimal separator follows the current
                // culture.
                long size = Data?.Length ?? 0;
                if (size < 1024) return $"{size} B";
                if (size < 1024 * 1024) return $"{(double)size / 1024:F1} KB";
                return $"{(double)size / (1024 * 1024):F2} MB";
            }
        }
    }

    public class FolderItem
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Items of different subclasses can sit in the same list.
        /// </summary>
        public List<OutlookItem> Items { get; set; } = new List<OutlookItem>();
    }

    // ── What the locator finds ──
    public class OutlookProfileInfo
    {
        public string ProfileName { get; set; } = string.Empty;
        public string OfficeVersion { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        /// <summary>
        /// Paths are distinct when compared case-insensitively, in the order the profile's sections
        /// list them.
        /// </summary>
        public List<string> DataFilePaths { get; set; } = new List<string>();
    }

    public class DiscoveredFileItem
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public DateTime LastModified { get; set; }
        /// <summary>
        /// True only for a ".ost" extension; every other discovered file has a ".pst" extension.
        /// </summary>
        public bool IsOst { get; set; }
    }
}
