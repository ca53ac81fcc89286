/*
 * Exports scanned items either as one file per item, in subfolders named after each item's folder,
 * or as one repaired PST. ExportScanResult first flattens every folder's items through the filter,
 * the deleted-items option and a per-folder cap from LicenseManager. It then either hands the
 * whole list to PstWriter or loops over it, choosing a unique file name from the naming convention
 * and dispatching to the writer for the chosen format. The text formats are built in a
 * StringBuilder and written in one call, and MSG goes through MsgWriter on the thread pool.
 * Progress is reported after each item, and cancellation is checked between items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using AprEngine.Services;

namespace Export
{
    internal class OutlookExporter
    {
        public async Task<int> ExportScanResult(
            ScanResult scanResult,
            ExportOptions options,
            IProgress<ExportProgressReport>? progress,
            CancellationToken ct)
        {
            // Office365 and LiveExchange may run without an output directory; every other format
            // needs one. A missing directory is created.
            if (string.IsNullOrWhiteSpace(options.OutputDirectory) && options.Format != ExportFormat.Office365 && options.Format != ExportFormat.LiveExchange)
            {
                throw new ArgumentException("Output destination directory cannot be empty.", nameof(options.OutputDirectory));
            }

            if (!string.IsNullOrWhiteSpace(options.OutputDirectory) && !Directory.Exists(options.OutputDirectory))
            {
                Directory.CreateDirectory(options.OutputDirectory);
            }

            // Unless the engine is activated, a cap above 10 is lowered to 10.
            int osMaxItemsPerFolder = LicenseManager.GetMaxItemsPerFolder();
            bool recInitFallback = LicenseManager.IsActivated();
            if (osMaxItemsPerFolder > 10 && recInitFallback == false)
            {
                osMaxItemsPerFolder = 10;
            }

            // Flatten items based on options & folder quotas
            var flatList = new List<OutlookItem>();
            // Only items that pass the filter and the deleted-items option count towards the cap.
            // The first osMaxItemsPerFolder of them in each folder are kept in folder order, and
            // the rest of that folder is skipped.
            foreach (var folder in scanResult.AllFolders)
            {
                int count = 0;
                foreach (var item in folder.Items)
                {
                    if (!options.Filter.IsItemAllowed(item)) continue;
                    if (!options.RecoverDeletedItems && item.IsDeleted) continue;

                    if (count >= osMaxItemsPerFolder) break;
                    flatList.Add(item);
                    count++;
                }
            }

            int totalItems = flatList.Count;
            // With nothing to export, 0 is returned before any subfolder or file is written.
            if (totalItems == 0) return 0;

            int processed = 0;

            // PST export puts every item in one file and returns the flattened count.
            if (options.Format == ExportFormat.PST)
            {
                await RepackRepairedPstAsync(scanResult, flatList, options, progress, ct);
                return totalItems;
            }

            foreach (var item in flatList)
            {
                ct.ThrowIfCancellationRequested();

                // Build structural folder subdirectory
                string folderPath = Path.Combine(options.OutputDirectory!, SanitizeFileName(item.FolderName));
                // Items are grouped by their sanitized FolderName, so two folders whose names
                // sanitize alike share one directory.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // Compute filename & extension
                string safeName = SanitizeFileName(item, options.NamingConvention);
                string extension = GetFileExtension(options.Format);
                string destFile = Path.Combine(folderPath, safeName + extension);

                // An existing file is never overwritten: Report.eml is followed by Report_1.eml,
                // then Report_2.eml. This also gives every MBOX item its own file.
                int suffix = 1;
                while (File.Exists(destFile))
                {
                    destFile = Path.Combine(folderPath, $"{safeName}_{suffix++}{extension}");
                }

                // Write actual file
                await ExportItem(item, destFile, options.Format, ct);

                processed++;
                // The percentage is truncated, so 1 of 3 items reports 33.
                int percent = (int)((processed / (double)totalItems) * 100);
                progress?.Report(new ExportProgressReport
                {
                    Percentage = percent,
                    ExportedItemsCount = processed,
                    TotalItemsCount = totalItems,
                    CurrentStatus = $"Exporting {options.Format}: {item.Subject}",
                    CurrentFilePath = destFile
                });

                // Every tenth item pauses 20 ms, and the delay also throws if ct is cancelled.
                if (processed % 10 == 0)
                {
                    await Task.Delay(20, ct);
                }
            }

            return processed;
        }

        /// <summary>
        /// EML is both its own case and the fallback for any format without a writer here.
        /// </summary>
        public async Task ExportItem(OutlookItem item, string destPath, ExportFormat format, CancellationToken ct = default)
        {
            switch (format)
            {
                case ExportFormat.MSG:
                    await WriteMsgAsync(item, destPath, ct);
                    break;
                case ExportFormat.PDF:
                    await WritePdfAsync(item, destPath, ct);
                    break;
                case ExportFormat.HTML:
                    await WriteHtmlAsync(item, destPath, ct);
                    break;
                case ExportFormat.RTF:
                    await WriteRtfAsync(item, destPath, ct);
                    break;
                case ExportFormat.MBOX:
                    await WriteMboxAsync(item, destPath, ct);
                    break;
                case ExportFormat.EML:
                default:
                    await WriteEmlAsync(item, destPath, ct);
                    break;
            }
        }

        /// <summary>
        /// A mail's HTML body is used as is, and other items get their text HTML-encoded in one
        /// paragraph. The GUID keeps the boundary distinct for each file.
        /// </summary>
        private async Task WriteEmlAsync(OutlookItem item, string destPath, CancellationToken ct)
        {
            var mail = item as MailItem;
            string bodyHtml = mail?.BodyHtml ?? $"<p>{WebUtility.HtmlEncode(BodyOf(item))}</p>";
            string boundary = $"====_Outlook_Boundary_{Guid.NewGuid():N}_====";

            var sb = new StringBuilder();
            sb.AppendLine("MIME-Version: 1.0");
            // A missing From or To gets a fixed placeholder address, so neither header is empty.
            sb.AppendLine($"From: {(mail != null && !string.IsNullOrWhiteSpace(mail.From) ? mail.From : "Outlook Recovery <noreply@outlook.com>")}");
            sb.AppendLine($"To: {(mail != null && !string.IsNullOrWhiteSpace(mail.To) ? mail.To : "user@corporate-exchange.com")}");
            if (mail != null && !string.IsNullOrWhiteSpace(mail.Cc))
            {
                sb.AppendLine($"Cc: {mail.Cc}");
            }

            sb.AppendLine($"Subject: {item.Subject}");
            sb.AppendLine($"Date: {item.DateTimeStamp:R}");
            sb.AppendLine($"X-APR-Folder: {item.FolderName}");
            sb.AppendLine($"X-APR-Deleted: {item.IsDeleted}");

            // Without attachments the message is a single HTML part, and the blank line ends the
            // headers.
            if (item.Attachments.Count == 0)
            {
                // Standard path: pure HTML part
                sb.AppendLine("Content-Type: text/html; charset=utf-8");
                sb.AppendLine();
                sb.AppendLine(bodyHtml);
            }
            else
            {
                // Multipart MIME generation with Base64 attachment data
                sb.AppendLine($"Content-Type: multipart/mixed; boundary=\"{boundary}\"");
                sb.AppendLine();

                // Part 1: The HTML Body
                sb.AppendLine($"--{boundary}");
                sb.AppendLine("Content-Type: text/html; charset=utf-8");
                sb.AppendLine("Content-Transfer-Encoding: 8bit");
                sb.AppendLine();
                sb.AppendLine(bodyHtml);
                sb.AppendLine();

                // Part 2+: Encoded Attachments
                foreach (var att in item.Attachments)
                {
                    sb.AppendLine($"--{boundary}");
                    string contentType = string.IsNullOrWhiteSpace(att.ContentType) ? "application/octet-stream" : att.ContentType;
                    string safeFileName = SanitizeFileName(att.FileName);

                    sb.AppendLine($"Content-Type: {contentType}; name=\"{safeFileName}\"");
                    sb.AppendLine($"Content-Disposition: attachment; filename=\"{safeFileName}\"");
                    sb.AppendLine("Content-Transfer-Encoding: base64");
                    sb.AppendLine();

                    // Real data is base64-encoded with a line break every 76 characters. An
                    // attachment without data gets a short base64 text describing it instead.
                    if (att.Data != null && att.Data.Length > 0)
                    {
                        // Encode actual recovered PST attachment streams
                        string b64 = Convert.ToBase64String(att.Data, Base64FormattingOptions.InsertLineBreaks);
                        sb.AppendLine(b64);
                    }
                    else
                    {
                        // Synthesize placeholder b64 payload for preview structure viewing
                        byte[] placeholderData = Encoding.UTF8.GetBytes($"Attachment: {att.FileName}\r\nSize: {att.FormattedSize}");
                        string placeholderB64 = Convert.ToBase64String(placeholderData, Base64FormattingOptions.InsertLineBreaks);
                        sb.AppendLine(placeholderB64);
                    }
                    sb.AppendLine();
                }

                sb.AppendLine($"--{boundary}--");
            }

            // Written as UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(destPath, sb.ToString(), new UTF8Encoding(false), ct);
        }

        /// <summary>
        /// Attachments are saved in a folder next to the page named after it, so Report.html gets
        /// Report_files, and they are linked by relative path.
        /// </summary>
        private async Task WriteHtmlAsync(OutlookItem item, string destPath, CancellationToken ct)
        {
            var mail = item as MailItem;
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'/>");
            sb.AppendLine($"<title>{WebUtility.HtmlEncode(item.Subject)}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: Segoe UI, -apple-system, sans-serif; margin: 30px; background: #fdfdfd; color: #222; }");
            sb.AppendLine(".header-card { background: #f5f6f8; border: 1px solid #e1e4e8; border-radius: 6px; padding: 20px; margin-bottom: 25px; }");
            sb.AppendLine(".field-label { font-weight: bold; width: 90px; display: inline-block; color: #555; }");
            sb.AppendLine(".subject { font-size: 20px; font-weight: 600; color: #0078d4; margin-bottom: 12px; }");
            sb.AppendLine(".badge-deleted { background: #d9383a; color: white; padding: 3px 8px; border-radius: 4px; font-size: 11px; margin-left: 10px; }");
            sb.AppendLine(".attachments-box { margin-top: 15px; padding-top: 12px; border-top: 1px dashed #ccc; }");
            sb.AppendLine(".att-pill { display: inline-block; background: #e8edf3; padding: 4px 10px; border-radius: 4px; margin-right: 8px; font-size: 12px; }");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<div class='header-card'>");
            sb.AppendLine($"<div class='subject'>{WebUtility.HtmlEncode(item.Subject)}{(item.IsDeleted ? "<span class='badge-deleted'>RECOVERED DELETED</span>" : "")}</div>");
            sb.AppendLine($"<div><span class='field-label'>From:</span> {WebUtility.HtmlEncode(mail?.From ?? "N/A")}</div>");
            sb.AppendLine($"<div><span class='field-label'>To:</span> {WebUtility.HtmlEncode(mail?.To ?? "N/A")}</div>");
            if (!string.IsNullOrWhiteSpace(mail?.Cc))
            {
                sb.AppendLine($"<div><span class='field-label'>Cc:</span> {WebUtility.HtmlEncode(mail.Cc)}</div>");
            }

            sb.AppendLine($"<div><span class='field-label'>Date:</span> {WebUtility.HtmlEncode(item.DateTimeStamp.ToString("F"))}</div>");
            sb.AppendLine($"<div><span class='field-label'>Folder:</span> {WebUtility.HtmlEncode(item.FolderName)}</div>");

            if (item.Attachments.Count > 0)
            {
                string? dir = Path.GetDirectoryName(destPath);
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(destPath);
                string attachDir = Path.Combine(dir ?? "", fileNameWithoutExt + "_files");

                sb.AppendLine("<div class='attachments-box'><b>Attachments:</b> ");
                foreach (var att in item.Attachments)
                {
                    string safeFileName = SanitizeFileName(att.FileName);
                    try
                    {
                        if (!Directory.Exists(attachDir))
                        {
                            Directory.CreateDirectory(attachDir);
                        }

                        string attSavePath = Path.Combine(attachDir, safeFileName);
                        // A file already present under that name is kept, so two attachments with
                        // the same sanitized name both link to the first one saved.
                        if (att.Data != null && att.Data.Length > 0 && !File.Exists(attSavePath))
                        {
                            await File.WriteAllBytesAsync(attSavePath, att.Data, ct);
                        }
                    }
                    catch
                    {
                        // The link is written even if the attachment could not be saved
                    }

                    string relativeLink = fileNameWithoutExt + "_files/" + safeFileName;
                    sb.AppendLine($"<a class='att-pill' href='{WebUtility.HtmlEncode(relativeLink)}' download='{WebUtility.HtmlEncode(safeFileName)}' style='text-decoration:none;color:#0078d4;'>📎 {WebUtility.HtmlEncode(att.FileName)} ({WebUtility.HtmlEncode(att.FormattedSize)})</a>");
                }
                sb.AppendLine("</div>");
            }
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='body-content'>");
            // A mail's HTML body is inserted raw; other text is encoded into one paragraph.
            sb.AppendLine(mail?.BodyHtml ?? $"<p>{WebUtility.HtmlEncode(BodyOf(item))}</p>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body></html>");
            // Encoding.UTF8 writes a byte order mark before the page.
            await File.WriteAllTextAsync(destPath, sb.ToString(), Encoding.UTF8, ct);
        }

        private async Task WriteRtfAsync(OutlookItem item, string destPath, CancellationToken ct)
        {
            var mail = item as MailItem;
            var sb = new StringBuilder();
            sb.AppendLine(@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat{\fonttbl{\f0\fnil\fcharset0 Segoe UI;}}");
            sb.AppendLine(@"{\colortbl ;\red0\green120\blue212;\red217\green56\blue58;\red80\green80\blue80;}");
            sb.AppendLine(@"\viewkind4\uc1 \pard\sa200\sl276\slmult1");

            sb.AppendLine($@"\cf1\b\fs32 {EscapeRtf(item.Subject)}\cf0\b0\fs22\par");
            if (item.IsDeleted)
            {
                sb.AppendLine(@"\cf2\b [RECOVERED DELETED ITEM]\cf0\b0\par");
            }

            sb.AppendLine($@"\cf3\b From:\cf0\b0  {EscapeRtf(mail?.From ?? "N/A")}\par");
            sb.AppendLine($@"\cf3\b To:\cf0\b0  {EscapeRtf(mail?.To ?? "N/A")}\par");
            sb.AppendLine($@"\cf3\b Date:\cf0\b0  {EscapeRtf(item.DateTimeStamp.ToString("F"))}\par");
            sb.AppendLine($@"\cf3\b Folder:\cf0\b0  {EscapeRtf(item.FolderName)}\par");
            sb.AppendLine(@"\hr\par");

            // Body is emitted as plain text
            sb.AppendLine($@"\fs24 {EscapeRtf(BodyOf(item))}\par");
            sb.AppendLine("}");

            await File.WriteAllTextAsync(destPath, sb.ToString(), Encoding.ASCII, ct);
        }

        /// <summary>
        /// Writes a one-page PDF of five objects as plain text: subject, header lines and a preview
        /// of the body in Helvetica.
        /// </summary>
        private async Task WritePdfAsync(OutlookItem item, string destPath, CancellationToken ct)
        {
            var mail = item as MailItem;
            var sb = new StringBuilder();
            sb.AppendLine("%PDF-1.4");
            sb.AppendLine("% APR Engine - Advanced PST Recovery (Written by Jordan Avery)");
            // Each object's byte offset for the xref table, counted in the ASCII bytes written.
            var offsets = new List<int>();
            // Offsets are measured from the builder itself, so the newline AppendLine adds is
            // counted at whatever length it has.
            int Written() => Encoding.ASCII.GetByteCount(sb.ToString());
            offsets.Add(Written());
            sb.AppendLine("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj");
            offsets.Add(Written());
            sb.AppendLine("2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj");
            offsets.Add(Written());
            sb.AppendLine("3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >> endobj");

            string stream = $"BT /F1 16 Tf 50 740 Td ({EscapePdf(item.Subject)}) Tj " +
                            $"0 -24 Td /F1 10 Tf (From: {EscapePdf(mail?.From ?? "N/A")}) Tj " +
                            $"0 -16 Td (To: {EscapePdf(mail?.To ?? "N/A")}) Tj " +
                            $"0 -16 Td (Date: {EscapePdf(item.DateTimeStamp.ToString("g"))}) Tj " +
                            $"0 -16 Td (Folder: {EscapePdf(item.FolderName)}) Tj " +
                            $"0 -28 Td (Message Preview:) Tj ";

            // Get first few lines of body
            string[] lines = BodyOf(item).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // At most 16 non-empty body lines are drawn: lineCount is 16 when the seventeenth line
            // arrives, and the check breaks.
            int lineCount = 0;
            foreach (string line in lines)
            {
                if (lineCount++ > 15) break;
                stream += $"0 -14 Td ({EscapePdf(line.Trim())}) Tj ";
            }
            stream += "ET";

            offsets.Add(Written());
            // /Length is the ASCII byte count of the content stream, without the newline
            // AppendLine adds after it.
            sb.AppendLine($"4 0 obj << /Length {Encoding.ASCII.GetByteCount(stream)} >> stream");
            sb.AppendLine(stream);
            sb.AppendLine("endstream endobj");
            offsets.Add(Written());
            sb.AppendLine("5 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj");
            int xref = Written();
            // Each xref line is exactly 20 bytes (10-digit offset, space, 5-digit generation,
            // space, flag, space, \n), which is why these lines use Append with \n rather than
            // AppendLine.
            sb.Append("xref\n0 6\n0000000000 65535 f \n");
            foreach (int offset in offsets) sb.Append($"{offset:D10} 00000 n \n");
            sb.AppendLine($"trailer << /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");

            await File.WriteAllTextAsync(destPath, sb.ToString(), Encoding.ASCII, ct);
        }

        private async Task WriteMsgAsync(OutlookItem item, string destPath, CancellationToken ct)
        {
            // SaveAsMsg is synchronous, so ct only prevents it from starting.
            await Task.Run(() => MsgWriter.SaveAsMsg(item, destPath), ct);
        }

        private async Task WriteMboxAsync(OutlookItem item, string destPath, CancellationToken ct)
        {
            // .mbox files are append-only RFC 822 containers. Open/append safely.
            var mail = item as MailItem;
            // The envelope line uses the invariant culture, so day and month names are English on
            // any machine.
            var sb = new StringBuilder();

            // Unix mbox envelope "From " header
            sb.AppendLine($"From {mail?.From ?? "MAILER-DAEMON"} {item.DateTimeStamp.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"From: {mail?.From ?? "user@corporate-exchange.com"}");
            sb.AppendLine($"To: {mail?.To ?? "recipient@corporate-exchange.com"}");
            sb.AppendLine($"Subject: {item.Subject}");
            sb.AppendLine($"Date: {item.DateTimeStamp:R}");
            sb.AppendLine("Content-Type: text/plain; charset=utf-8");
            sb.AppendLine();
            // A body line starting with "From " would read as the next message's envelope.
            sb.AppendLine(Regex.Replace(BodyOf(item), "^From ", ">From ", RegexOptions.Multiline));
            sb.AppendLine();

            // Appending creates the file when it does not exist, and the text is UTF-8 without a
            // byte order mark.
            await File.AppendAllTextAsync(destPath, sb.ToString(), new UTF8Encoding(false), ct);
        }

        private async Task RepackRepairedPstAsync(
            ScanResult scanResult,
            List<OutlookItem> items,
            ExportOptions options,
            IProgress<ExportProgressReport>? progress,
            CancellationToken ct)
        {
            // The repaired file is named after the scanned source, so mailbox.pst exports
            // mailbox_Repaired.pst.
            string baseName = Path.GetFileNameWithoutExtension(scanResult.SourceFilePath) + "_Repaired";
            string repairedPath = Path.Combine(options.OutputDirectory!, baseName + ".pst");

            // Perform standard structural repack
            await PstWriter.ExportAsync(scanResult, items, repairedPath, options, progress, ct);

            // If Compact And Save is requested, extract attachment payloads to `_Attachments`
            if (options.PstOption == PstSaveOption.CompactAndSave)
            {
                string attachPath = Path.Combine(options.OutputDirectory!, baseName + "_Attachments");
                if (!Directory.Exists(attachPath))
                {
                    Directory.CreateDirectory(attachPath);
                }

                // Attachments with the same name get a numbered suffix; a file of an earlier export
                // to this folder is overwritten, as the repaired PST is.
                var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    foreach (var att in item.Attachments)
                    {
                        string safeName = SanitizeFileName(att.FileName);
                        string attFile = Path.Combine(attachPath, safeName);
                        int suffix = 1;
                        while (!written.Add(attFile))
                        {
                            attFile = Path.Combine(attachPath, $"{Path.GetFileNameWithoutExtension(safeName)}_{suffix++}{Path.GetExtension(safeName)}");
                        }
                        // An attachment without data still gets a small text file describing it,
                        // so every attachment appears in the folder.
                        if (att.Data != null && att.Data.Length > 0)
                        {
                            await File.WriteAllBytesAsync(attFile, att.Data, ct);
                        }
                        else
                        {
                            await File.WriteAllTextAsync(attFile, $"Attachment: {att.FileName}\r\nParent Subject: {item.Subject}\r\nSize: {att.FormattedSize}", ct);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After sanitizing, the subject is capped at 60 characters and the sender at 25. An
        /// unknown convention falls back to subject plus day-month-year. On Windows, subject "Q3:
        /// plan?" under "Subject" gives "Q3_ plan_".
        /// </summary>
        private string SanitizeFileName(OutlookItem item, string convention)
        {
            var mail = item as MailItem;
            string safeSubject = SanitizeFileName(item.Subject);
            if (string.IsNullOrWhiteSpace(safeSubject)) safeSubject = "Untitled";
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            string dateDdMmYyyy = item.DateTimeStamp.ToString("dd-MM-yyyy");
            string dateYyyyMmDd = item.DateTimeStamp.ToString("yyyy-MM-dd");
            string dateMmDdYyyy = item.DateTimeStamp.ToString("MM-dd-yyyy");

            string rawSender = mail?.From ?? "Sender";
            string safeSender = SanitizeFileName(rawSender);
            if (safeSender.Length > 25) safeSender = safeSender.Substring(0, 25);

            return convention switch
            {
                "Subject" => safeSubject,
                "Subject + Date(DD-MM-YYYY)" => $"{safeSubject}_{dateDdMmYyyy}",
                "Date(YYYY-MM-DD) + Subject" => $"{dateYyyyMmDd}_{safeSubject}",
                "From + Subject + Date(YYYY-MM-DD)" => $"{safeSender}_{safeSubject}_{dateYyyyMmDd}",
                "Date(DD-MM-YYYY) + From + Subject" => $"{dateDdMmYyyy}_{safeSender}_{safeSubject}",
                "Date(YYYY-MM-DD) + From + Subject" => $"{dateYyyyMmDd}_{safeSender}_{safeSubject}",
                "Date(MM-DD-YYYY) + Subject + From" => $"{dateMmDdYyyy}_{safeSubject}_{safeSender}",
                _ => $"{safeSubject}_{dateDdMmYyyy}"
            };
        }

        private string GetFileExtension(ExportFormat format)
        {
            return format switch
            {
                ExportFormat.PST => ".pst",
                ExportFormat.MSG => ".msg",
                ExportFormat.EML => ".eml",
                ExportFormat.PDF => ".pdf",
                ExportFormat.HTML => ".html",
                ExportFormat.RTF => ".rtf",
                ExportFormat.MBOX => ".mbox",
                _ => ".eml"
            };
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_' and trims the ends.
        /// The set depends on the platform: Windows replaces ':' and '?', while other systems may
        /// keep them.
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName.Trim();
        }

        /// <summary>
        /// The item's own text, as Export/MsgWriter.cs takes it: a mail's body, an appointment's,
        /// task's or journal item's description, a contact's notes, a note's content, else the subject.
        /// </summary>
        private static string BodyOf(OutlookItem item)
        {
            // A failed cast gives null, so the chain moves on to the next type's field and ends at
            // the subject.
            return (item as MailItem)?.BodyText ?? (item as CalendarItem)?.Description ?? (item as TaskItem)?.Description ??
                (item as ContactItem)?.Notes ?? (item as JournalItem)?.Description ?? (item as NoteItem)?.Content ?? item.Subject;
        }

        private string EscapeRtf(string text)
        {
            // Line breaks become \par; characters past ASCII become \uN? (signed UTF-16 unit, then
            // the one substitute character that \uc1 announces).
            var sb = new StringBuilder();
            foreach (char c in text.Replace("\r\n", "\n"))
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n' || c == '\r') sb.Append("\\par ");
                else if (c > 0x7F) sb.Append("\\u").Append((short)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private string EscapePdf(string text)
        {
            // Backslashes are doubled first, so those added before parentheses are not doubled
            // again: "a(b)" becomes "a\(b\)".
            return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
