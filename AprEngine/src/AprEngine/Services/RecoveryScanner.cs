/*
 * Drives a scan. ScanAsync first builds the result with its licence notice, then WalkTree reads
 * the folder tree on a worker thread, filling the result's folders as it goes. If the file cannot
 * be opened, the carver's folder becomes the whole scan. In an extensive scan, carved items not
 * already found are added in a separate folder and marked deleted. Totals are counted last, then
 * one final progress report is sent. ToItem and ItemKey are also used by the carver, so both paths
 * build the same item kinds and the same duplicate keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;

namespace AprEngine.Services
{
    /// <summary>
    /// Scans a PST/OST through the mail library's reader: walks its folder tree, turns each message
    /// into an item of its kind, and falls back to (or, in an extensive scan, adds) the carver's finds.
    /// </summary>
    internal class RecoveryScanner
    {
        public const string RecoveredFolderName = "Recovered Deleted Items";

        private readonly ForensicCarver _carver = new ForensicCarver();

        /// <summary>
        /// progress is reported without a null check here and in WalkTree, so callers must pass
        /// one.
        /// </summary>
        public async Task<ScanResult> ScanAsync(string filePath, ScanMode mode, IProgress<ScanProgressReport> progress, CancellationToken ct)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("The data file does not exist.", filePath);
            var watch = Stopwatch.StartNew();
            var result = new ScanResult
            {
                SourceFilePath = filePath,
                FileSizeBytes = new FileInfo(filePath).Length,
                Mode = mode,
                IsEvaluationMode = !LicenseManager.IsActivated(),
                LicenseNotice = LicenseManager.IsActivated() ? string.Empty
                    : $"Evaluation mode: exports keep at most {LicenseManager.GetMaxItemsPerFolder()} items per folder."
            };

            // Returns false only when the file cannot be opened. A partly readable tree returns
            // true, with IsCorrupted set inside WalkTree.
            bool treeRead = await Task.Run(() => WalkTree(result, progress, ct), ct);
            if (!treeRead)
            {
                // Nothing of the tree could be read: the carver's finds are the scan.
                result.IsCorrupted = true;
                // Carved items keep IsDeleted false and the carver's folder name, and that folder
                // is both the root and the only entry in AllFolders.
                result.RootFolder = await _carver.CarveAsync(filePath, mode, progress, ct);
                result.AllFolders.Add(result.RootFolder);
            }
            else if (mode == ScanMode.ExtensiveScan)
            {
                var carved = await _carver.CarveAsync(filePath, mode, progress, ct);
                // known.Add both tests a key and records it, so a carved item is dropped if a
                // walked item or an earlier carved item has the same key.
                var known = new HashSet<string>(result.AllFolders.SelectMany(f => f.Items).Select(ItemKey));
                var extra = new FolderItem { Name = RecoveredFolderName };
                foreach (var item in carved.Items.Where(i => known.Add(ItemKey(i))))
                {
                    // Items found only by carving were not reachable through the tree, so they are
                    // moved under this folder's name and counted as deleted.
                    item.FolderName = extra.Name;
                    item.IsDeleted = true;
                    extra.Items.Add(item);
                }
                // When carving finds nothing new, the folder list stays as the walk left it.
                if (extra.Items.Count > 0) result.AllFolders.Add(extra);
            }

            // Totals are taken after any carved folder is added, so they include its items.
            result.TotalItemsCount = result.AllFolders.Sum(f => f.Items.Count);
            result.TotalDeletedItemsCount = result.AllFolders.Sum(f => f.Items.Count(i => i.IsDeleted));
            result.ScanDuration = watch.Elapsed;
            progress.Report(new ScanProgressReport
            {
                Percentage = 100, CurrentPhase = "Scan complete", FoldersScanned = result.AllFolders.Count,
                ItemsRecovered = result.TotalItemsCount, DeletedItemsRecovered = result.TotalDeletedItemsCount,
                BytesProcessed = result.FileSizeBytes, TotalFileBytes = result.FileSizeBytes
            });
            return result;
        }

        /// <summary>
        /// Reads the folder tree read-only (a writable file would be rewritten on dispose). Returns
        /// false when the file cannot be opened at all; marks the result corrupted when some folder
        /// came back without its own properties (the reader's placeholder for what it could not read).
        /// </summary>
        private static bool WalkTree(ScanResult result, IProgress<ScanProgressReport> progress, CancellationToken ct)
        {
            OutlookDataFile file;
            try
            {
                file = OutlookDataFile.FromFile(result.SourceFilePath, false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return false;
            }

            using (file)
            {
                // The current label is passed as the fallback, so versions not listed in
                // VersionLabel keep the label the result already held.
                result.OutlookVersionDetected = VersionLabel(file.Version, result.OutlookVersionDetected);
                // The root folder sits at index 0, followed by the folders EnumerateFolders(true)
                // gives.
                var folders = new List<DataFolder> { file.RootFolder };
                folders.AddRange(file.RootFolder.EnumerateFolders(true));
                result.IsCorrupted = folders.Any(f => f.Properties.Count == 0);

                int items = 0, deleted = 0;
                for (int i = 0; i < folders.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var source = folders[i];
                    // A folder without a display name gets an empty name.
                    var folder = new FolderItem { Name = source.DisplayName ?? string.Empty };
                    // Only a folder whose own name matches counts as deleted items. Messages in
                    // its subfolders are not flagged, because each folder's own name is compared.
                    bool inDeletedItems = string.Equals(folder.Name, KnownFolderNames.DeletedItems, StringComparison.OrdinalIgnoreCase);
                    foreach (var message in source.GetMessages())
                    {
                        var item = ToItem(message, folder.Name, inDeletedItems);
                        folder.Items.Add(item);
                        items++;
                        if (item.IsDeleted) deleted++;
                        // Reported once per message, so empty folders send no report. Percent and
                        // bytes come from the folder index, not from file offsets: with 4 folders,
                        // i = 2 reports 50% and half the file size.
                        progress.Report(new ScanProgressReport
                        {
                            Percentage = i * 100 / folders.Count, CurrentPhase = "Reading folders", CurrentFolder = folder.Name,
                            CurrentItemSubject = item.Subject, FoldersScanned = i, ItemsRecovered = items, DeletedItemsRecovered = deleted,
                            BytesProcessed = result.FileSizeBytes * i / folders.Count, TotalFileBytes = result.FileSizeBytes
                        });
                    }
                    // The root's folder object is both RootFolder and the first entry of
                    // AllFolders.
                    if (i == 0) result.RootFolder = folder;
                    result.AllFolders.Add(folder);
                }
            }
            return true;
        }

        private static string VersionLabel(FileFormatVersion version, string unicodeLabel) => version switch
        {
            FileFormatVersion.Ansi => "Outlook ANSI (97-2002)",
            FileFormatVersion.AnsiOst => "Outlook ANSI OST",
            FileFormatVersion.UnicodeOst => "Outlook Unicode OST (2013-2016)",
            FileFormatVersion.Unicode4k => "Outlook Unicode 4K pages (2013 and later)",
            _ => unicodeLabel
        };

        /// <summary>
        /// Two items count as the same when their type name, subject, round-trip timestamp and, for
        /// mail only, sender all match. For other kinds the last part is empty.
        /// </summary>
        internal static string ItemKey(OutlookItem item) =>
            $"{item.GetType().Name}\n{item.Subject}\n{item.DateTimeStamp:O}\n{(item as MailItem)?.From}";

        /// <summary>
        /// Maps a message to an item by its message class, as Export/MsgWriter.cs maps items back.
        /// </summary>
        internal static OutlookItem ToItem(OutlookMessage message, string folderName, bool deleted)
        {
            // Classes are matched case-insensitively by prefix in this order, so
            // "IPM.Contact.Custom" becomes a contact. An empty or unmatched class becomes a
            // MailItem.
            string cls = message.MessageClass ?? string.Empty;
            string? body = string.IsNullOrEmpty(message.Body) ? null : message.Body;
            // The sender's e-mail address is preferred; the display name is used only when the
            // address is empty.
            string sender = !string.IsNullOrEmpty(message.SenderEmailAddress) ? message.SenderEmailAddress : message.SenderName ?? string.Empty;
            // Computed before the branch because both appointments and mail use the To list.
            string to = Recipients(message, MailApiRecipientType.To, 0x0E04001Fu);
            OutlookItem item;
            if (cls.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                item = new CalendarItem { Organizer = sender, Attendees = to, Description = body };
            else if (cls.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                item = new ContactItem { FullName = message.GetStringProperty(0x3001001Fu) ?? message.Subject, Notes = body };
            else if (cls.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                item = new TaskItem { Description = body };
            else if (cls.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase))
                item = new JournalItem { Description = body };
            else if (cls.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                item = new NoteItem { Content = body };
            else
                item = new MailItem
                {
                    From = sender, To = to, BodyText = body,
                    Cc = Recipients(message, MailApiRecipientType.Cc, 0x0E03001Fu),
                    Bcc = Recipients(message, MailApiRecipientType.Bcc, 0x0E02001Fu),
                    BodyHtml = string.IsNullOrEmpty(message.BodyHtml) ? null : message.BodyHtml
                };

            item.Subject = message.Subject ?? string.Empty;
            // Delivery time is preferred, then submit time, then creation time. DateTime.MinValue
            // marks an item with none of the three.
            item.DateTimeStamp = message.DeliveryTime ?? message.ClientSubmitTime ?? message.CreationTime ?? DateTime.MinValue;
            item.FolderName = folderName;
            item.IsDeleted = deleted;
            item.TransportHeaders = message.TransportMessageHeaders ?? string.Empty;
            foreach (var att in message.Attachments)
            {
                item.Attachments.Add(new AttachmentItem
                {
                    FileName = !string.IsNullOrEmpty(att.FileName) ? att.FileName : att.DisplayName,
                    ContentType = att.MimeTag ?? string.Empty,
                    Data = att.Data
                });
            }
            return item;
        }

        /// <summary>
        /// The recipients of one type as "a@x; b@y", or the message's display property when it
        /// holds no recipient list (a carved message).
        /// </summary>
        private static string Recipients(OutlookMessage message, MailApiRecipientType type, uint displayTag)
        {
            // Each recipient gives its e-mail address, or its display name when the address is
            // empty.
            var list = message.Recipients.Where(r => r.RecipientType == type)
                .Select(r => !string.IsNullOrEmpty(r.EmailAddress) ? r.EmailAddress : r.DisplayName).ToList();
            // With two To recipients this gives "a@x; b@y". With no recipients of that type it
            // returns the message's display property for that field, or an empty string.
            return list.Count > 0 ? string.Join("; ", list) : message.GetStringProperty(displayTag) ?? string.Empty;
        }
    }
}
