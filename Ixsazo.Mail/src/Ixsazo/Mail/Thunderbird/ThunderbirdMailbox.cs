namespace Ixsazo.Mail.Thunderbird;

/// <summary>
/// Provides high-level manipulation, organization, and migration of Mozilla Thunderbird mailboxes.
/// </summary>
public class ThunderbirdMailbox : IDisposable
{
    private readonly string _rootPath;
    private readonly bool _isFlatMode;
    private readonly ThunderbirdMailboxOptions _options;
    private bool _disposed;

    /// <summary>
    /// Gets the absolute path to the storage root or mailbox file.
    /// </summary>
    public string RootPath => _rootPath;

    /// <summary>
    /// Gets a value indicating whether this instance represents a flat, single-file mailbox
    /// rather than a markup sub-folder tree hierarchy.
    /// </summary>
    public bool IsFlatMode => _isFlatMode;

    /// <summary>
    /// Gets the configuration options currently assigned to this Thunderbird mailbox.
    /// </summary>
    public ThunderbirdMailboxOptions Options => _options;

    /// <summary>
    /// Gets the tracked folders keyed by their forward-slash separated relative path.
    /// </summary>
    public IReadOnlyDictionary<string, ThunderbirdFolder> Folders => _folders;

    /// <summary>
    /// Gets the total number of messages contained in the mailbox.
    /// </summary>
    public int TotalMessagesCount
    {
        get
        {
            // A flat mailbox is counted by reopening its file, and a tree mailbox by summing its
            // tracked folders, so the count reflects the registry as of the last refresh or folder
            // creation.
            if (_isFlatMode)
            {
                if (!File.Exists(_rootPath))
                {
                    return 0;
                }

                using var archive = Mbox.MboxArchive.FromFile(_rootPath);
                return archive.MessageCount;
            }

            int total = 0;
            foreach (var folder in _folders.Values)
            {
                total += folder.GetMessageCount();
            }
            return total;
        }
    }

    /// <summary>
    /// Folder paths are matched case-insensitively, so "inbox" and "Inbox" refer to the same entry.
    /// </summary>
    private readonly Dictionary<string, ThunderbirdFolder> _folders = new Dictionary<string, ThunderbirdFolder>(StringComparer.OrdinalIgnoreCase);

    private ThunderbirdMailbox(string rootPath, bool isFlatMode, ThunderbirdMailboxOptions? options)
    {
        _rootPath = rootPath ?? throw new ArgumentNullException(nameof(rootPath));
        _isFlatMode = isFlatMode;
        _options = options ?? new ThunderbirdMailboxOptions();

        // Only tree mailboxes scan the disk at construction; a flat mailbox has no folder
        // registry.
        if (!_isFlatMode)
        {
            RefreshFolders();
        }
    }

    /// <summary>
    /// Opens an existing Thunderbird mailbox storage location.
    /// </summary>
    /// <param name="path">The full path to a Thunderbird mbox file or a directory containing Thunderbird mbox files and .sbd sub-folders.</param>
    /// <param name="options">Optional Thunderbird mailbox configuration parameters.</param>
    /// <returns>The opened <see cref="ThunderbirdMailbox"/> instance.</returns>
    /// <exception cref="FileNotFoundException">Thrown if the path does not exist.</exception>
    public static ThunderbirdMailbox Open(string path, ThunderbirdMailboxOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path cannot be empty.", nameof(path));
        }

        // A file is checked first, so an existing file is always opened as a flat mailbox.
        if (File.Exists(path))
        {
            return new ThunderbirdMailbox(path, isFlatMode: true, options);
        }

        if (Directory.Exists(path))
        {
            return new ThunderbirdMailbox(path, isFlatMode: false, options);
        }

        throw new FileNotFoundException("Thunderbird mailbox path does not exist: " + path);
    }

    /// <summary>
    /// Creates a new Thunderbird mailbox at the target path.
    /// </summary>
    /// <param name="targetPath">The full path to a target mbox file or directory.</param>
    /// <param name="options">Optional Thunderbird mailbox configuration parameters.</param>
    /// <returns>The created <see cref="ThunderbirdMailbox"/> instance.</returns>
    public static ThunderbirdMailbox Create(string targetPath, ThunderbirdMailboxOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            throw new ArgumentException("Target path cannot be empty.", nameof(targetPath));
        }

        options ??= new ThunderbirdMailboxOptions();

        // If we should use flat mode, or target ends with .mbox file extension
        if (!options.UseSbdHierarchy || targetPath.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase))
        {
            // Create directory if parent directory doesn't exist
            string parentDir = Path.GetDirectoryName(targetPath);
            // A bare file name has no parent directory, so nothing is created for it.
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            // An existing file is kept as it is, so Create on an existing mbox does not truncate
            // it.
            if (!File.Exists(targetPath))
            {
                using (File.Create(targetPath))
                {
                }
            }

            return new ThunderbirdMailbox(targetPath, isFlatMode: true, options);
        }

        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        var tbMailbox = new ThunderbirdMailbox(targetPath, isFlatMode: false, options);

        // Write out a root virtual/real mbox archive folder under Thunderbird convention
        tbMailbox.CreateFolder("Inbox");

        return tbMailbox;
    }

    /// <summary>
    /// Creates a new folder to act as a mbox collection container in the hierarchy.
    /// </summary>
    /// <param name="relativePath">The forward-slash separated relative folder path.</param>
    public ThunderbirdFolder CreateFolder(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("Folder path cannot be empty.", nameof(relativePath));
        }

        if (_isFlatMode)
        {
            throw new InvalidOperationException("Cannot create sub-folders in a single-file flat mbox mailbox.");
        }

        string normalizedPath = relativePath.Replace('\\', '/').Trim('/');
        // Keys are stored in normalized form, so "\Inbox\Work\" and "Inbox/Work" find the same
        // folder, and a repeated call returns the tracked instance without touching the disk.
        if (_folders.TryGetValue(normalizedPath, out var existing))
        {
            return existing;
        }

        // Each part becomes an mbox file in the current directory, and every part except the last
        // also gets a "<part>.sbd" directory holding its children. For example, "Inbox/Work"
        // creates root/Inbox, root/Inbox.sbd and root/Inbox.sbd/Work.
        string[] parts = normalizedPath.Split('/');
        string currentDirectory = _rootPath;
        string currentRelative = string.Empty;
        ThunderbirdFolder? lastFolder = null;

        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            currentRelative = string.IsNullOrEmpty(currentRelative) ? part : currentRelative + "/" + part;

            // Target mbox file: e.g. /root/Inbox
            string fileName = part;
            string mboxPath = Path.Combine(currentDirectory, fileName);

            // Target sub-directory hierarchy: e.g. /root/Inbox.sbd
            string sbdPath = Path.Combine(currentDirectory, part + ".sbd");

            // Both the mbox file and its ".sbd" directory are checked at every step, because a
            // part such as ".." would otherwise let later files be created outside the root.
            if (!IsWithinRoot(mboxPath) || !IsWithinRoot(sbdPath))
            {
                throw new ArgumentException("Folder path resolves outside of the mailbox root: " + relativePath, nameof(relativePath));
            }

            // Create empty mbox file if it doesn't exist
            if (!File.Exists(mboxPath))
            {
                using (File.Create(mboxPath))
                {
                }
            }

            // Write Thunderbird metadata (.msf)
            if (_options.GenerateMsfIndex)
            {
                EnsureMsfExists(mboxPath);
            }

            // Create nested .sbd folder if this is not the terminal part
            if (i < parts.Length - 1)
            {
                if (!Directory.Exists(sbdPath))
                {
                    Directory.CreateDirectory(sbdPath);
                }
            }

            // Register tracking folder object
            if (!_folders.TryGetValue(currentRelative, out var tracked))
            {
                tracked = new ThunderbirdFolder(part, currentRelative, mboxPath, sbdPath);
                _folders[currentRelative] = tracked;

                if (lastFolder != null)
                {
                    lastFolder.AddSubFolder(tracked);
                }
            }

            // The next part is placed inside this part's ".sbd" directory, even when that
            // directory was not created because this part is the last one.
            lastFolder = tracked;
            currentDirectory = sbdPath;
        }

        // The path is non-empty after the whitespace check, so the loop runs at least once and
        // lastFolder is set.
        return lastFolder!;
    }

    /// <summary>
    /// Gets a tracked folder by its relative folder path.
    /// </summary>
    /// <param name="relativePath">The forward-slash separated folder path.</param>
    /// <returns>The tracked folder object, or <c>null</c> if not registered.</returns>
    public ThunderbirdFolder? GetFolder(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        string normalizedPath = relativePath.Replace('\\', '/').Trim('/');
        _folders.TryGetValue(normalizedPath, out var folder);
        return folder;
    }

    /// <summary>
    /// Refreshes the internal registry of folders by scanning the mbox files and .sbd sub-directories on disk.
    /// </summary>
    public void RefreshFolders()
    {
        // The registry is rebuilt from scratch, so folders removed from disk disappear from it.
        _folders.Clear();

        if (_isFlatMode)
        {
            return;
        }

        if (!Directory.Exists(_rootPath))
        {
            return;
        }

        RefreshFoldersRecursive(_rootPath, string.Empty, null);
    }

    private void RefreshFoldersRecursive(string currentDirectory, string parentRelativePath, ThunderbirdFolder? parentFolder)
    {
        var dirInfo = new DirectoryInfo(currentDirectory);
        if (!dirInfo.Exists)
        {
            return;
        }

        foreach (var file in dirInfo.GetFiles())
        {
            string ext = file.Extension.ToLowerInvariant();

            // Exclude indices and registry sidecar files from structural counts
            if (ext == ".msf" || ext == ".dat" || ext == ".json" || ext == ".sqlite")
            {
                continue;
            }

            string folderDisplayName = file.Name;
            string relativePath = string.IsNullOrEmpty(parentRelativePath) ? folderDisplayName : parentRelativePath + "/" + folderDisplayName;
            string childSbdPath = Path.Combine(currentDirectory, folderDisplayName + ".sbd");

            var folder = new ThunderbirdFolder(folderDisplayName, relativePath, file.FullName, childSbdPath);
            // Keys are built from file names exactly as they appear on disk, and lookups ignore
            // case.
            _folders[relativePath] = folder;

            if (parentFolder != null)
            {
                parentFolder.AddSubFolder(folder);
            }

            if (Directory.Exists(childSbdPath))
            {
                RefreshFoldersRecursive(childSbdPath, relativePath, folder);
            }
        }
    }

    private bool IsWithinRoot(string path)
    {
        string root = Path.GetFullPath(_rootPath);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }

        // The root is compared with a trailing separator so that a sibling such as "/data/mail2"
        // does not count as inside "/data/mail". The comparison is ordinal and case-sensitive,
        // after both paths have been made absolute so that ".." segments are resolved first.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    private void EnsureMsfExists(string mboxPath)
    {
        string msfPath = mboxPath + ".msf";
        if (!File.Exists(msfPath))
        {
            // Write standard Thunderbird MSF header
            string header = ThunderbirdConstants.MsfMagicHex + " ";
            File.WriteAllText(msfPath, header, System.Text.Encoding.ASCII);
        }
    }

    /// <summary>
    /// Appends a message to a target folder directory or single-file mbox mailbox.
    /// </summary>
    /// <param name="folderPath">The forward-slash separated folder path. If null, inserts into root inbox.</param>
    /// <param name="message">The message to append.</param>
    public void AddMessage(string? folderPath, Mail.MailApi.OutlookMessage message)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        if (_isFlatMode)
        {
            // Appending with shared read/write access adds the message at the end of the file and
            // leaves existing content untouched. In flat mode the folder argument is ignored.
            using var fs = new FileStream(_rootPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new Mbox.MboxStorageWriter(fs, new Mbox.MboxSaveOptions { LeaveOpen = true });
            writer.WriteMessage(message);
            return;
        }

        string targetPath = string.IsNullOrWhiteSpace(folderPath) ? ThunderbirdConstants.InboxFolderName : folderPath;
        // The target folder is created on demand, so adding to a new path also builds its parents.
        var folder = CreateFolder(targetPath);
        folder.AddMessage(message);

        if (_options.GenerateMsfIndex)
        {
            EnsureMsfExists(folder.MboxFilePath);
        }
    }

    /// <summary>
    /// Appends a message to the root inbox folder.
    /// </summary>
    /// <param name="message">The message to append.</param>
    public void AddMessage(Mail.MailApi.OutlookMessage message)
    {
        AddMessage(null, message);
    }

    /// <summary>
    /// Enumerates all messages across folders contained within the mailbox.
    /// </summary>
    /// <param name="folderPath">
    /// Optional relative folder path. If specified, iterates only that specific folder.
    /// If null, iterates all folders.
    /// </param>
    /// <returns>An enumerable collection of converted <see cref="Mail.MailApi.OutlookMessage"/> items.</returns>
    public IEnumerable<Mail.MailApi.OutlookMessage> EnumerateMessages(string? folderPath = null)
    {
        if (_isFlatMode)
        {
            if (!File.Exists(_rootPath))
            {
                yield break;
            }

            using var archive = Mbox.MboxArchive.FromFile(_rootPath);
            foreach (var message in archive.EnumerateMessages())
            {
                yield return message;
            }
            yield break;
        }

        // An unknown folder path yields nothing instead of throwing an error.
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            var folder = GetFolder(folderPath);
            if (folder != null)
            {
                foreach (var message in folder.EnumerateMessages())
                {
                    yield return message;
                }
            }
            yield break;
        }

        foreach (var folder in _folders.Values)
        {
            foreach (var message in folder.EnumerateMessages())
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Searches and filters messages evaluating custom predicates on lightweight summary metadata headers.
    /// </summary>
    public List<Mbox.MboxMessageSummary> FindMessages(Func<Mbox.MboxMessageSummary, bool> predicate, string? folderPath = null)
    {
        if (predicate == null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        var results = new List<Mbox.MboxMessageSummary>();

        if (_isFlatMode)
        {
            if (File.Exists(_rootPath))
            {
                using var archive = Mbox.MboxArchive.FromFile(_rootPath);
                results.AddRange(archive.EnumerateMessageInfo().Where(predicate));
            }
            return results;
        }

        // Null entries for an unknown folder are filtered out, so the non-null assertion below
        // holds.
        var foldersToSearch = string.IsNullOrWhiteSpace(folderPath) 
            ? _folders.Values.ToArray() 
            : new[] { GetFolder(folderPath) }.Where(f => f != null).ToArray();

        foreach (var folder in foldersToSearch)
        {
            if (File.Exists(folder!.MboxFilePath))
            {
                using var archive = Mbox.MboxArchive.FromFile(folder.MboxFilePath);
                results.AddRange(archive.EnumerateMessageInfo().Where(predicate));
            }
        }

        return results;
    }

    /// <summary>
    /// Performs a linear search for a string in the subject, body and sender address of all messages in the mailbox.
    /// </summary>
    public List<Mail.MailApi.OutlookMessage> Search(string query, string? folderPath = null)
    {
        // An empty or whitespace query returns no results instead of matching every message.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<Mail.MailApi.OutlookMessage>();
        }

        var results = new List<Mail.MailApi.OutlookMessage>();
        var allMessages = EnumerateMessages(folderPath);

        foreach (var msg in allMessages)
        {
            bool matches = (msg.Subject?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                           (msg.Body?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                           (msg.SenderEmailAddress?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

            if (matches)
            {
                results.Add(msg);
            }
        }

        return results;
    }

    /// <summary>
    /// Splits a large mailbox into size-segmented archive volumes.
    /// </summary>
    /// <param name="maxBytesPerChunk">Maximum size of chunk in bytes.</param>
    /// <param name="outputDir">Target output directory.</param>
    /// <param name="prefix">Chunk filename prefix.</param>
    /// <returns>List of paths to the generated chunks.</returns>
    public List<string> SplitInto(long maxBytesPerChunk, string outputDir, string prefix = "tb_vol")
    {
        if (maxBytesPerChunk <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytesPerChunk));
        }

        Directory.CreateDirectory(outputDir);

        var resultPaths = new List<string>();
        int volumeIndex = 1;
        long currentChunkBytes = 0;
        ThunderbirdMailbox? currentChunkMailbox = null;

        void StartNewVolume()
        {
            currentChunkMailbox?.Dispose();
            // Volume names are numbered from 001 with three digits, for example "tb_vol_001.sbd".
            // Each volume is a folder tree that keeps the source folder paths.
            string filePath = Path.Combine(outputDir, $"{prefix}_{volumeIndex:D3}.sbd");
            currentChunkMailbox = Create(filePath, new ThunderbirdMailboxOptions { UseSbdHierarchy = true });
            resultPaths.Add(filePath);
            volumeIndex++;
            currentChunkBytes = 0;
        }

        StartNewVolume();

        // A flat mailbox is wrapped in a single synthetic Inbox folder with an empty ".sbd" path,
        // so the same loop can read it.
        IEnumerable<ThunderbirdFolder> allFolders = _isFlatMode 
            ? new[] { new ThunderbirdFolder(ThunderbirdConstants.InboxFolderName, ThunderbirdConstants.InboxFolderName, _rootPath, "") }
            : _folders.Values;

        foreach (var folder in allFolders)
        {
            foreach (var message in folder.EnumerateMessages())
            {
                // Sizes are measured as the UTF-8 length of the EML text, not as bytes actually
                // written to the volume, so a volume on disk can differ from the limit.
                byte[] encodedBytes = System.Text.Encoding.UTF8.GetBytes(message.ToEml());
                // A new volume starts only when the current one already holds data, so a single
                // message larger than the limit still goes into a volume of its own rather than
                // causing an endless run of empty volumes. For example, with a limit of 100 and
                // messages of 60, 60 and 150 bytes, the result is three volumes of 60, 60 and 150.
                if (currentChunkBytes > 0 && (currentChunkBytes + encodedBytes.Length) > maxBytesPerChunk)
                {
                    StartNewVolume();
                }

                currentChunkMailbox!.AddMessage(folder.RelativePath, message);
                currentChunkBytes += encodedBytes.Length;
            }
        }

        // The final volume is disposed here, because StartNewVolume disposes only the previous
        // one.
        currentChunkMailbox?.Dispose();
        return resultPaths;
    }

    /// <summary>
    /// Splits a large mailbox into count-segmented archive volumes.
    /// </summary>
    public List<string> SplitByCount(int maxMessagesPerChunk, string outputDir, string prefix = "tb_part")
    {
        if (maxMessagesPerChunk <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxMessagesPerChunk));
        }

        Directory.CreateDirectory(outputDir);

        var resultPaths = new List<string>();
        int volumeIndex = 1;
        int messagesInCurrentChunk = 0;
        ThunderbirdMailbox? currentChunkMailbox = null;

        void StartNewVolume()
        {
            currentChunkMailbox?.Dispose();
            string filePath = Path.Combine(outputDir, $"{prefix}_{volumeIndex:D3}.sbd");
            currentChunkMailbox = Create(filePath, new ThunderbirdMailboxOptions { UseSbdHierarchy = true });
            resultPaths.Add(filePath);
            volumeIndex++;
            messagesInCurrentChunk = 0;
        }

        StartNewVolume();

        IEnumerable<ThunderbirdFolder> allFolders = _isFlatMode 
            ? new[] { new ThunderbirdFolder(ThunderbirdConstants.InboxFolderName, ThunderbirdConstants.InboxFolderName, _rootPath, "") }
            : _folders.Values;

        foreach (var folder in allFolders)
        {
            foreach (var message in folder.EnumerateMessages())
            {
                // The check runs before the add, so a new volume is opened only when another
                // message is actually waiting. A mailbox whose message count is an exact multiple
                // of the limit therefore gets no empty trailing volume, but an empty source still
                // yields one empty volume.
                if (messagesInCurrentChunk >= maxMessagesPerChunk)
                {
                    StartNewVolume();
                }

                currentChunkMailbox!.AddMessage(folder.RelativePath, message);
                messagesInCurrentChunk++;
            }
        }

        currentChunkMailbox?.Dispose();
        return resultPaths;
    }

    /// <summary>
    /// Merges multiple Thunderbird mailboxes into a unified single target mailbox.
    /// </summary>
    /// <param name="sourcePaths">List of source mailbox paths to merge.</param>
    /// <param name="targetPath">Output mailbox path.</param>
    /// <param name="useSbdHierarchy">If true, builds sub-folder .sbd hierarchy inside output target.</param>
    /// <param name="deduplicate">Skips duplicate messages per folder based on Message-ID (or subject) and delivery time.</param>
    public static int Merge(string[] sourcePaths, string targetPath, bool useSbdHierarchy = true, bool deduplicate = true)
    {
        if (sourcePaths == null || sourcePaths.Length == 0)
        {
            return 0;
        }

        int mergedCount = 0;
        var options = new ThunderbirdMailboxOptions { UseSbdHierarchy = useSbdHierarchy };

        using var targetMailbox = ThunderbirdMailbox.Create(targetPath, options);
        // Keys are compared case-insensitively, both for folder paths and for Message-IDs.
        var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourcePath in sourcePaths)
        {
            // Source paths that do not exist are skipped silently rather than failing the whole
            // merge.
            if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
            {
                continue;
            }

            using var sourceMailbox = Open(sourcePath);
            IEnumerable<ThunderbirdFolder> sourceFolders = sourceMailbox.IsFlatMode 
                ? new[] { new ThunderbirdFolder(ThunderbirdConstants.InboxFolderName, ThunderbirdConstants.InboxFolderName, sourceMailbox.RootPath, "") }
                : sourceMailbox.Folders.Values;

            foreach (var folder in sourceFolders)
            {
                foreach (var msg in folder.EnumerateMessages())
                {
                    if (deduplicate)
                    {
                        // The fingerprint includes the folder path, so the same message stored in
                        // two folders is kept in both. When there is no Message-ID the subject is
                        // used instead, and the time is compared only to the second.
                        string fingerprint = $"{folder.RelativePath}|{msg.InternetMessageId ?? msg.Subject}|{msg.DeliveryTime:yyyyMMddHHmmss}";
                        if (!duplicates.Add(fingerprint))
                        {
                            continue;
                        }
                    }

                    targetMailbox.AddMessage(folder.RelativePath, msg);
                    mergedCount++;
                }
            }
        }

        // The returned count covers only messages written, not those skipped as duplicates.
        return mergedCount;
    }

    /// <summary>
    /// Compacts mailbox storage archives by removing holes/fragmentation inside mbox archive bounds.
    /// </summary>
    public void Compact(string? outputPath = null)
    {
        if (_isFlatMode)
        {
            // Without an output path, compaction writes to a sibling temporary file and then
            // replaces the original with it. When an output path is given, the original file is
            // left as it is.
            string targetCompactPath = outputPath ?? (_rootPath + ".compact_tmp");
            // The archive is disposed before the original file is deleted, so its handle on the
            // file is released first.
            using (var archive = Mbox.MboxArchive.FromFile(_rootPath))
            {
                archive.Compact(targetCompactPath);
            }

            if (outputPath == null)
            {
                File.Delete(_rootPath);
                File.Move(targetCompactPath, _rootPath);
            }
        }
        else
        {
            foreach (var folder in _folders.Values)
            {
                if (File.Exists(folder.MboxFilePath))
                {
                    string tempPath = outputPath == null
                        ? folder.MboxFilePath + ".compact_tmp"
                        : Path.Combine(outputPath, Path.GetRelativePath(_rootPath, folder.MboxFilePath));
                    Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
                    using (var archive = Mbox.MboxArchive.FromFile(folder.MboxFilePath))
                    {
                        archive.Compact(tempPath);
                    }

                    if (outputPath == null)
                    {
                        File.Delete(folder.MboxFilePath);
                        File.Move(tempPath, folder.MboxFilePath);
                        // A fresh index stub is written only when none exists after the swap, and this
                        // happens regardless of the GenerateMsfIndex option.
                        EnsureMsfExists(folder.MboxFilePath);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts the Thunderbird hierarchy to a single, unified, compliant Microsoft Outlook Unicode PST archive file.
    /// </summary>
    public void ConvertToPst(string outputPstPath, bool preserveHierarchy = true, string rootFolderName = "Thunderbird Archive")
    {
        if (string.IsNullOrWhiteSpace(outputPstPath))
        {
            throw new ArgumentNullException(nameof(outputPstPath));
        }

        using var pst = DataFile.OutlookDataFile.Create(outputPstPath, Common.FileFormatVersion.Unicode, Common.FileFormat.Pst);
        var pstRoot = pst.RootFolder.AddSubFolder(rootFolderName, DataFile.KnownContainerClasses.Note);

        // A flat source, or a request not to preserve hierarchy, puts every message into a single
        // Inbox folder under the new root folder.
        if (_isFlatMode || !preserveHierarchy)
        {
            // Flat structure into root
            var subTarget = pstRoot.AddSubFolder(ThunderbirdConstants.InboxFolderName, DataFile.KnownContainerClasses.Note);
            foreach (var message in EnumerateMessages())
            {
                subTarget.AddMessage(message);
            }
        }
        else
        {
            // Mirror structural paths
            var mapping = new Dictionary<string, DataFile.DataFolder>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in _folders.Values)
            {
                var target = EnsurePstHierarchyNode(folder.RelativePath, pstRoot, mapping);
                foreach (var message in folder.EnumerateMessages())
                {
                    target.AddMessage(message);
                }
            }
        }
    }

    private static DataFile.DataFolder EnsurePstHierarchyNode(string path, DataFile.DataFolder root, Dictionary<string, DataFile.DataFolder> mapping)
    {
        // Each folder path is mapped once; parent paths are created on demand and cached, so
        // sibling folders share a single parent node.
        if (mapping.TryGetValue(path, out var existing))
        {
            return existing;
        }

        string[] parts = path.Split('/');
        var current = root;
        string currentPath = string.Empty;

        foreach (var part in parts)
        {
            currentPath = string.IsNullOrEmpty(currentPath) ? part : currentPath + "/" + part;
            if (!mapping.TryGetValue(currentPath, out var sub))
            {
                sub = current.AddSubFolder(part, DataFile.KnownContainerClasses.Note);
                mapping[currentPath] = sub;
            }
            current = sub;
        }
        return current;
    }

    /// <summary>
    /// Imports messages and folder hierarchy from a Microsoft Outlook PST/OST archive file into this Thunderbird mailbox.
    /// </summary>
    public int ImportFromPst(DataFile.OutlookDataFile pst, bool preserveHierarchy = true)
    {
        if (pst == null)
        {
            throw new ArgumentNullException(nameof(pst));
        }

        int imported = 0;
        foreach (var sub in pst.RootFolder.GetSubFolders())
        {
            ImportPstFolderRecursively(sub, null);
        }

        void ImportPstFolderRecursively(DataFile.DataFolder folder, string? parentPath)
        {
            // Display names are joined with "/" without escaping, so a name containing "/" or "\"
            // turns into extra nesting when it is passed to CreateFolder.
            string folderPath = parentPath == null ? folder.DisplayName : parentPath + "/" + folder.DisplayName;

            foreach (Mail.MailApi.OutlookMessage msg in folder.GetContents())
            {
                // Messages that cannot be extracted are skipped and are not counted.
                var outlookMsg = pst.ExtractMessage(msg);
                if (outlookMsg != null)
                {
                    // When the hierarchy is not preserved, every message goes to the Inbox folder,
                    // and the recursion below passes a null parent so paths stay flat.
                    AddMessage(preserveHierarchy ? folderPath : ThunderbirdConstants.InboxFolderName, outlookMsg);
                    imported++;
                }
            }

            foreach (var sub in folder.GetSubFolders())
            {
                ImportPstFolderRecursively(sub, preserveHierarchy ? folderPath : null);
            }
        }
        return imported;
    }

    /// <summary>
    /// Exports all messages to their individual RFC 5322 standard .eml file equivalents.
    /// </summary>
    public int ExtractToEml(string outputDir, string? folderPath = null, string prefix = "tb_msg_")
    {
        Directory.CreateDirectory(outputDir);
        int count = 0;

        foreach (var message in EnumerateMessages(folderPath))
        {
            count++;
            // Characters that are invalid in file names are removed, and the subject is then cut
            // to 40 characters. The running counter keeps names unique, for example
            // "tb_msg_000001_Hello.eml".
            string cleanSubject = string.Concat((message.Subject ?? "no_subject").Split(Path.GetInvalidFileNameChars())).Trim();
            if (cleanSubject.Length > 40)
            {
                cleanSubject = cleanSubject.Substring(0, 40);
            }

            string filename = $"{prefix}{count:D6}_{cleanSubject}.eml";
            File.WriteAllText(Path.Combine(outputDir, filename), message.ToEml(), System.Text.Encoding.UTF8);
        }

        return count;
    }

    /// <summary>
    /// Converts this Thunderbird Mailbox to a single flat standard unified Unix mbox archive file.
    /// </summary>
    public void ConvertToMbox(string outputMboxPath)
    {
        string parent = Path.GetDirectoryName(outputMboxPath);
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // FileMode.Create truncates any existing output file, so the mbox holds only this
        // mailbox's messages.
        using (var fs = new FileStream(outputMboxPath, FileMode.Create, FileAccess.Write, FileShare.Read))
        using (var writer = new Mbox.MboxStorageWriter(fs, new Mbox.MboxSaveOptions { LeaveOpen = true }))
        {
            foreach (var message in EnumerateMessages())
            {
                writer.WriteMessage(message);
            }
        }
    }

    /// <summary>
    /// Releases all resources held by this Thunderbird Mailbox instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Disposal only clears the registry. It holds no file handles, because each operation
        // opens and closes its own files.
        _disposed = true;
        _folders.Clear();
    }
}
