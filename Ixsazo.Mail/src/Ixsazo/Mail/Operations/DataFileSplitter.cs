using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Operations;

/// <summary>
/// Provides functionality to split an PST into multiple smaller PST files.
/// </summary>
public static class DataFileSplitter
{
    // What an empty part holds before any message: header, maps, default folders, index trees
    private const long MinPst2013 = 32768;

    /// <summary>
    /// Splits the source into files named prefix_1.pst, prefix_2.pst and so on, returning their
    /// paths in creation order. Values under 1 MB are read as megabytes, so 500 means 500 MB, and
    /// larger values as bytes.
    /// </summary>
    public static List<string> SplitInto(OutlookDataFile sourcePst, long chunkSize, string path, string? partFileNamePrefix = null)
    {
        if (sourcePst == null) throw new ArgumentNullException(nameof(sourcePst));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path cannot be empty.", nameof(path));
        
        long actualChunkSize = chunkSize;
        // A chunkSize of 0 stays 0 and a negative one stays negative after scaling, so both reach
        // the check below and throw.
        if (actualChunkSize < 1024L * 1024L)
        {
            actualChunkSize *= 1024L * 1024L;
        }

        // This still holds after scaling because a size of 1 is already 1 MB once multiplied.
        if (actualChunkSize < 1024L * 1024L) throw new ArgumentException("Chunk size must be at least 1 MB.", nameof(chunkSize));


        string outputDirectory;
        string prefix = partFileNamePrefix ?? string.Empty;

        // Determine if path is a directory or a file
        // If it's an existing directory, treat as directory.
        // Or if it doesn't end with extension.
        if (System.IO.Directory.Exists(path) || !path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
        {
            // A path without a .pst extension is treated as a directory even if it does not exist
            // yet; CreateDirectory below makes it.
            outputDirectory = path;
            if (string.IsNullOrEmpty(prefix))
            {
                // Use source file name if available, sanitized.
                // If not, use store display name, sanitized.
                if (!string.IsNullOrEmpty(sourcePst.FilePath))
                {
                     // Takes the source file name as given, without sanitizing, because it already
                     // came from a valid path.
                     prefix = Path.GetFileNameWithoutExtension(sourcePst.FilePath);
                }
                else if (!string.IsNullOrEmpty(sourcePst.Store?.DisplayName))
                {
                    prefix = SanitizeFileName(sourcePst.Store.DisplayName);
                }
                else
                {
                    prefix = "OutlookFile";
                }
            }
        }
        else
        {
            // Path is a full file path.
            outputDirectory = Path.GetDirectoryName(path) ?? ".";
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = Path.GetFileNameWithoutExtension(path);
            }
        }

        Directory.CreateDirectory(outputDirectory);

        List<string> splitPaths = new List<string>();
        int fileIndex = 1;

        // The first part is created before any message is read, so an empty source still yields
        // one file in the returned list.
        string currentFile = Path.Combine(outputDirectory, $"{prefix}_{fileIndex}.pst");
        var currentPst = OutlookDataFile.Create(currentFile, sourcePst.Version, Common.FileFormat.Pst);
        splitPaths.Add(currentFile);

        // Size accounting starts from the empty-file baseline, so the first chunk holds about
        // chunkSize minus 32768 bytes of estimated content.
        long currentSize = MinPst2013; // Default to min PST size
        int currentMessageCount = 0;

        try
        {
        // Strategy: Iterate over all Top Level Folders in the source root.
        // Under each top-level folder, we iterate recursively and copy messages.
        // When limit is reached, we close current file and open a new one; the folder structure
        // for the current messages is re-created in the new file as messages are added.
        DataFolder root = sourcePst.RootFolder;

        var topLevelFolders = root.GetSubFolders().ToList();
        var rootMessages = root.GetMessages().ToList();
        
        // Special case: If root has NO messages but has subfolders (e.g. "Split Backup" root),
        // we skip the root itself and process its subfolders.
        var isVirtualRoot = (string.Equals(root.DisplayName, "Split Backup", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(root.DisplayName, "Top of Outlook data file", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(root.DisplayName, "Root - Mailbox", StringComparison.OrdinalIgnoreCase)) 
                            && rootMessages.Count == 0 && topLevelFolders.Count > 0;

        // A named container root with no messages of its own is skipped, and its children become
        // the top of each part's folder path. Otherwise the root itself maps onto the target root
        // with an empty path.
        if (isVirtualRoot)
        {
            foreach (var topFolder in topLevelFolders)
            {
                var initialPath = new List<string> { topFolder.DisplayName };
                
                ProcessMessagesRecursively(sourcePst, topFolder, initialPath,
                    ref currentPst, ref currentSize, ref currentMessageCount,
                    actualChunkSize, outputDirectory, prefix, ref fileIndex, splitPaths);
            }
        }
        else
        {
            // Real root with messages. Just process it.
            ProcessMessagesRecursively(sourcePst, root, new List<string>(), 
                ref currentPst, ref currentSize, ref currentMessageCount, 
                actualChunkSize, outputDirectory, prefix, ref fileIndex, splitPaths);
        }

        // Only the last part is saved here; earlier parts are saved and disposed at the moment
        // they roll over.
        currentPst.Save();
        }
        finally
        {
            // Disposes whichever part is current, including one opened by a rollover inside the
            // recursion, because currentPst is passed by ref.
            currentPst.Dispose();
        }

        return splitPaths;
    }

    public static List<string> SplitInto(OutlookDataFile sourcePst, int chunkSizeMb, string path, string? partFileNamePrefix = null)
    {
        // Multiplying by 1024L promotes to long before the multiply, so large megabyte counts do
        // not overflow int. The result is always at least 1 MB for a positive input, so the byte
        // overload never rescales it.
        return SplitInto(sourcePst, chunkSizeMb * 1024L * 1024L, path, partFileNamePrefix);
    }

    /// <summary>
    /// Walks messages first and then subfolders, depth first, sharing one target file and its
    /// counters through ref. A rollover is visible to every caller up the stack.
    /// </summary>
    private static void ProcessMessagesRecursively(
        OutlookDataFile sourcePst,
        DataFolder sourceFolder,
        List<string> currentTargetPath,
        ref OutlookDataFile targetPst,
        ref long targetPstSize,
        ref int targetMessageCount,
        long chunkSize,
        string outputDirectory,
        string filePrefix,
        ref int fileIndex,
        List<string> splitPaths)
    {
        // 1. Process messages in current folder
        var messages = sourceFolder.GetMessages();
        // The folder (about 1.25 KB) counts once in each part that holds its messages.
        long folderSize = currentTargetPath.Count > 0 ? 1280L : 0L;
        bool folderCounted = false;
        foreach (var message in messages)
        {
            long messageSize = EstimateMessageSize(message) + (folderCounted ? 0 : folderSize);

            // Check if we need to split NOW (before adding this message)
            if (targetMessageCount > 0 && (targetPstSize + messageSize) > chunkSize)
            {
                targetPst.Save();
                targetPst.Dispose(); // Release handle
                fileIndex++;
                string nextFile = Path.Combine(outputDirectory, $"{filePrefix}_{fileIndex}.pst");
                
                // The new part starts with no folders. EnsureFolderStructure rebuilds only the
                // path of the folder being copied, so a folder's messages can span parts under the
                // same path.
                targetPst = OutlookDataFile.Create(nextFile, sourcePst.Version, Common.FileFormat.Pst);
                splitPaths.Add(nextFile);
                // Resets to the same baseline as the first part so every chunk is measured the
                // same way.
                targetPstSize = MinPst2013; // Reset base size
                targetMessageCount = 0;
                if (folderCounted) messageSize += folderSize;

                // EnsureFolderStructure re-creates the needed folders as we add messages.
            }

            // Called for every message, so folders with no messages are never created in any part.
            var folderInTarget = EnsureFolderStructure(targetPst, currentTargetPath, sourceFolder.ContainerClass);
            var newMessage = CloneMessage(message);
            folderInTarget.AddMessage(newMessage);

            targetPstSize += messageSize;
            targetMessageCount++;
            folderCounted = true;
        }

        // 2. Process sub-folders
        foreach (var subFolder in sourceFolder.GetSubFolders())
        {
            // Clone path for new context
            var newPath = new List<string>(currentTargetPath) { subFolder.DisplayName };
            
            ProcessMessagesRecursively(sourcePst, subFolder, newPath, 
                ref targetPst, ref targetPstSize, ref targetMessageCount, 
                chunkSize, outputDirectory, filePrefix, ref fileIndex, splitPaths);
        }
    }

    /// <summary>
    /// Finds or creates each path segment under the target root, or under a named container folder
    /// when one exists. Existing folders are matched by name and reused, so repeated calls do not
    /// duplicate folders.
    /// </summary>
    private static DataFolder EnsureFolderStructure(OutlookDataFile pst, List<string> pathSegments, string containerClass)
    {
        DataFolder current = pst.RootFolder;

        // If the target has a top-level container folder, use it as the root for the path unless
        // the path already starts with that folder.
        DataFolder splitBackup = current.GetSubFolder("Top of Outlook data file", true) ?? 
                                 current.GetSubFolder("Split Backup", true) ?? 
                                 current.GetSubFolder("Root - Mailbox", true);
        if (splitBackup != null &&
            !(pathSegments.Count > 0 && string.Equals(pathSegments[0], splitBackup.DisplayName, StringComparison.OrdinalIgnoreCase)))
        {
            current = splitBackup;
        }

        foreach (var segment in pathSegments)
        {
            var existing = current.GetSubFolder(segment, true);
            if (existing == null)
            {
                // Only newly created folders get containerClass. Intermediate segments take the
                // class of the leaf folder being copied, not their own source class.
                existing = current.AddSubFolder(segment, containerClass);
            }
            current = existing;
        }

        return current;
    }

    /// <summary>
    /// Estimates the bytes the writer adds for the message. Plain strings count 2 bytes per
    /// char, HTML and RTF count UTF-8 bytes, and recipients and attachments add fixed overheads.
    /// Attachment bytes count twice: the writer stores them in the attachment object and in the
    /// message's attachment blob (0x0E130102).
    /// </summary>
    private static long EstimateMessageSize(OutlookMessage message)
    {
        // Base overhead: the message object, its subnode list, recipient table, contents-table row
        // and index entries
        long size = 1024;

        // Sum up property sizes; the sender is written twice, as sender and as sent-representing
        size += (message.Subject?.Length ?? 0) * 2;
        size += (message.SenderName?.Length ?? 0) * 4;
        size += (message.SenderEmailAddress?.Length ?? 0) * 4;
        size += (message.Body?.Length ?? 0) * 2;

        if (!string.IsNullOrEmpty(message.BodyHtml))
            size += Encoding.UTF8.GetByteCount(message.BodyHtml);
        
        if (!string.IsNullOrEmpty(message.BodyRtf))
            size += Encoding.UTF8.GetByteCount(message.BodyRtf);

        // Recipients
        foreach (var r in message.Recipients)
        {
            size += 256 + (r.DisplayName?.Length ?? 0) * 2 + (r.EmailAddress?.Length ?? 0) * 2;
        }

        // Attachments: the object and table row; the bytes twice, with block trailers and index
        // entries (1/64)
        foreach (var att in message.Attachments)
        {
            long length = att.Data?.Length ?? 0;
            size += 1024 + 2 * length + length / 64 + (att.DisplayName?.Length ?? 0) * 2 + (att.FileName?.Length ?? 0) * 2;
        }

        // Round up to a multiple of 64
        size = (size + 63) & ~63;
        
        // Empty or tiny messages still count as 1024, so a chunk never holds an unbounded number
        // of them.
        return Math.Max(size, 1024); // Minimum 1KB per message
    }

    /// <summary>
    /// Builds a detached copy so it can be added to a different file. The body fields, recipients,
    /// attachment bytes and properties are all copied into new objects.
    /// </summary>
    public static OutlookMessage CloneMessage(OutlookMessage source)
    {
        var clone = new OutlookMessage(
            source.SenderEmailAddress,
            "SMTP", // Assuming SMTP
            source.Subject,
            source.Body
        );

        clone.SenderName = source.SenderName;
        clone.MessageClass = source.MessageClass;
        clone.Importance = source.Importance;
        clone.Sensitivity = source.Sensitivity;
        clone.Flags = source.Flags;
        clone.DeliveryTime = source.DeliveryTime;
        clone.ClientSubmitTime = source.ClientSubmitTime;

        if (!string.IsNullOrEmpty(source.BodyHtml))
            clone.BodyHtml = source.BodyHtml;

        if (!string.IsNullOrEmpty(source.BodyRtf))
            clone.BodyRtf = source.BodyRtf;

        // Copy other properties
        foreach (var kvp in source.Properties)
        {
            // Skip the entry id (PidTagEntryId), it is regenerated
            if (kvp.Key == 0x0FFF0102u) continue;
            // Raw properties are applied after the typed fields, so a matching tag in Properties
            // overwrites the value set above.
            clone.SetProperty(new MailApiProperty(kvp.Value.Tag, kvp.Value.Value));
        }

        foreach (var recipient in source.Recipients)
        {
            clone.Recipients.Add(new MailApiRecipient(
                recipient.EmailAddress,
                recipient.DisplayName,
                recipient.RecipientType
            )
            {
                AddressType = recipient.AddressType
            });
        }

        foreach (var attachment in source.Attachments)
        {
            // Copy data
            byte[] data = attachment.Data != null ? (byte[])attachment.Data.Clone() : Array.Empty<byte>();
            
            var newAttachment = new MailApiAttachment(
                attachment.FileName,
                data,
                attachment.MimeTag
            )
            {
                DisplayName = attachment.DisplayName,
                Extension = attachment.Extension
            };
            
            foreach (var prop in attachment.Properties.Values)
            {
                newAttachment.SetProperty(new MailApiProperty(prop.Tag, prop.Value));
            }
            
            clone.Attachments.Add(newAttachment);
        }

        return clone;
    }
    
    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            if (Array.IndexOf(invalid, c) >= 0)
                sb.Append('_');
            else
                sb.Append(c);
        }
        // Trim spaces
        string result = sb.ToString().Trim();
        // A name made only of spaces still yields a usable prefix.
        return string.IsNullOrEmpty(result) ? "OutlookFile" : result;
    }
}
