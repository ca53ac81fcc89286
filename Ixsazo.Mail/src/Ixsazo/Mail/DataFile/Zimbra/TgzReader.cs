/*
 * Walks a Zimbra tar or tar.gz export entry by entry and returns the message entries as
 * MailMessage objects. They come either one at a time through ReadNextMessage and the Current
 * properties, or all at once through the ExportTo overloads. InitializeReader checks the stream
 * for the gzip signature and builds a TarReader over either a GZipStream or the raw stream. Reset
 * disposes that chain, rewinds the base stream and builds the chain again. Every ExportTo overload
 * calls Reset first, so each starts from the beginning. itemCount is shared state: both reading
 * paths increment it and Reset clears it.
 */
namespace Ixsazo.Mail.DataFile.Zimbra
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Archives;
    using Ixsazo.Mail.MailApi;
    using Ixsazo.Mail.Mime;
    using StringTables;

    /// <summary>
    /// 提供读取 Zimbra 导出的 .tgz (tar.gz) 归档，并将其中的邮件转换为内存邮件对象，或写入 Outlook 数据文件的能力。
    /// </summary>
    /// <remarks>
    /// <para>
    /// Zimbra 的邮件账户导出通常会生成 .tgz 文件。该文件本质上是一个 tar 包经过 gzip 压缩后的产物。
    /// 本类支持处理 gzip 压缩的 tar 流以及未经压缩的 tar 流，并能够根据归档中的目录结构将
    /// 每一封邮件解析为 <see cref="MailMessage" /> 对象。
    /// </para>
    /// <para>
    /// 调用顺序固定为：构造 → <see cref="ReadNextMessage" /> 反复读取 → （可选）<see cref="Reset" /> 重新遍历 → <see cref="Dispose" />。
    /// 一旦读取到流尾（即 <see cref="ReadNextMessage" /> 返回 <see langword="false" />），游标位置就处于 EOF，需要先调用 <see cref="Reset" /> 再继续读取。
    /// </para>
    /// </remarks>
    public class TgzReader : IDisposable
    {
        /// <summary>
        /// Never replaced. Reset rewinds this stream in place, so rewinding needs a seekable
        /// stream.
        /// </summary>
        private readonly Stream baseStream;
        /// <summary>
        /// True only when the constructor opened the file itself. A stream passed in by the caller
        /// stays open after Dispose.
        /// </summary>
        private readonly bool ownsStream;
        /// <summary>
        /// Null when the stream is read as plain, uncompressed tar.
        /// </summary>
        private Stream? gzipStream;
        private TarReader? tarReader;
        /// <summary>
        /// Counts every tar entry read since the last Reset, not only messages.
        /// </summary>
        private int itemCount;
        private bool disposed;

        /// <summary>
        /// 获取最近一次通过 <see cref="ReadNextMessage" /> 读取到的邮件对象。
        /// 当尚未读取或已到达流尾时返回 <see langword="null" />。
        /// </summary>
        public MailMessage? CurrentMessage { get; private set; }

        /// <summary>
        /// 获取最近一次读取到的邮件所在的文件夹路径（例如 <c>"Inbox"</c> 或 <c>"Project/Archive"</c>）。
        /// </summary>
        public string? CurrentDirectory { get; private set; }

        /// <summary>
        /// 获取最近一次读取到的、位于归档中的原始文件名。
        /// </summary>
        public string? CurrentItemName { get; private set; }

        /// <summary>
        /// 通过文件路径打开一个 Zimbra .tgz 归档。
        /// </summary>
        /// <param name="fileName">归档文件的完整路径或相对路径。</param>
        /// <exception cref="ArgumentNullException"><paramref name="fileName" /> 为 <see langword="null" /> 或空字符串。</exception>
        /// <exception cref="FileNotFoundException">指定的文件不存在。</exception>
        public TgzReader(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException(StringTable.evy(), StringTable.flz());
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(StringTable.fma(), fileName);
            }
            this.baseStream = File.OpenRead(fileName);
            this.ownsStream = true;
            this.InitializeReader();
        }

        /// <summary>
        /// 通过打开的流构造读取器，方便从内存流或网络流中读取归档。
        /// </summary>
        /// <param name="stream">包含 .tgz 归档数据的可读流。</param>
        /// <exception cref="ArgumentNullException"><paramref name="stream" /> 为 <see langword="null" />。</exception>
        public TgzReader(Stream stream)
        {
            this.baseStream = stream ?? throw new ArgumentNullException(StringTable.etq(), StringTable.fmb());
            this.ownsStream = false;
            this.InitializeReader();
        }

        /// <summary>
        /// For a seekable stream, the first two bytes are read and the position is restored; 0x1F
        /// 0x8B is the gzip signature. A non-seekable stream cannot be read ahead this way, so it
        /// is assumed to be gzip.
        /// </summary>
        private void InitializeReader()
        {
            bool isGzip = false;
            if (this.baseStream.CanSeek)
            {
                long position = this.baseStream.Position;
                int firstByte = this.baseStream.ReadByte();
                int secondByte = this.baseStream.ReadByte();
                this.baseStream.Position = position;
                isGzip = firstByte == 0x1F && secondByte == 0x8B;
            }
            else
            {
                isGzip = true;
            }

            if (isGzip)
            {
                // The GZipStream leaves baseStream open (last argument true), so Reset can rewind
                // and reuse it. The TarReader owns the GZipStream and closes it in its own
                // Dispose.
                this.gzipStream = new System.IO.Compression.GZipStream(this.baseStream, System.IO.Compression.CompressionMode.Decompress, true);
                this.tarReader = new TarReader(this.gzipStream, false);
            }
            else
            {
                // For plain tar, the TarReader must not close baseStream, because this class still
                // needs it.
                this.tarReader = new TarReader(this.baseStream, true);
            }
        }

        /// <summary>
        /// 读取归档中的下一封邮件所对应的电子邮件条目。
        /// </summary>
        /// <returns>成功读取到邮件时返回 <see langword="true" />（此时可通过 <see cref="CurrentMessage" /> 等属性访问数据）；
        /// 到达流尾时返回 <see langword="false" />。</returns>
        public bool ReadNextMessage()
        {
            ThrowIfDisposed();
            if (this.tarReader == null)
            {
                return false;
            }

            TarEntry? entry;
            // Entries whose names do not end with the StringTable.eub() suffix (compared ignoring
            // case) are counted and skipped, directory entries included. Only a matching entry
            // ends the loop.
            do
            {
                entry = this.tarReader.ReadEntry();
                if (entry == null)
                {
                    // At the end of the archive all three Current properties are cleared, so
                    // values from the previous message do not remain.
                    this.CurrentMessage = null;
                    this.CurrentDirectory = null;
                    this.CurrentItemName = null;
                    return false;
                }
                this.itemCount++;
            }
            while (!entry.Name.EndsWith(StringTable.eub(), StringComparison.OrdinalIgnoreCase));

            // Example: for an entry "Project/Archive/<name>", the item name is "<name>" and the
            // directory is "Project/Archive". Path.GetDirectoryName may return backslashes, so
            // they are turned back into slashes. An entry at the archive root gets an empty
            // directory, which is replaced with StringTable.etp().
            this.CurrentItemName = Path.GetFileName(entry.Name);
            this.CurrentDirectory = Path.GetDirectoryName(entry.Name)?.Replace('\\', '/');
            if (string.IsNullOrEmpty(this.CurrentDirectory))
            {
                this.CurrentDirectory = StringTable.etp();
            }

            using MemoryStream messageStream = new MemoryStream(entry.Data);
            // TarReader already holds the whole entry in memory. The MemoryStream only wraps that
            // array for MailMessage.Load and is disposed after loading.
            this.CurrentMessage = MailMessage.Load(messageStream);
            return true;
        }

        /// <summary>
        /// 返回当前归档内已被扫描过的条目总数（包括目录条目）。
        /// </summary>
        public int GetTotalItemsCount() => this.itemCount;

        /// <summary>
        /// 将归档内容解压并还原到指定目标目录，保留归档内的目录层级。
        /// </summary>
        /// <param name="targetPath">用于存放解压结果的目录路径。目录不存在时会自动创建。</param>
        /// <exception cref="ArgumentNullException"><paramref name="targetPath" /> 为 <see langword="null" />、空或仅包含空白。</exception>
        public void ExportTo(string targetPath) => this.ExportToAsync(targetPath, CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// 异步版本的 <see cref="ExportTo(string)" />。
        /// </summary>
        /// <param name="targetPath">用于存放解压结果的目录路径。</param>
        /// <param name="token">可用于中止操作的取消令牌。</param>
        /// <returns>一个表示异步解压过程的 <see cref="Task" />。</returns>
        public async Task ExportToAsync(string targetPath, CancellationToken token = default)
        {
            this.ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentNullException(StringTable.eyc(), StringTable.fuz());
            }

            Directory.CreateDirectory(targetPath);
            // Rewinds to the first entry. Reset throws NotSupportedException for a non-seekable
            // stream, after the target directory has already been created.
            this.Reset();

            string basePath = Path.GetFullPath(targetPath);
            // basePrefix ends with a separator, so the prefix test below does not accept a sibling
            // path such as "/out2" when the base is "/out".
            string basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

            TarEntry? entry;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                entry = this.tarReader?.ReadEntry();
                if (entry == null)
                {
                    break;
                }

                // Every entry is counted here, including ones skipped by the checks below.
                this.itemCount++;

                string relativePath = entry.Name.TrimStart('/', '\\');
                // GetFullPath collapses ".." segments, so the check below compares the resolved
                // destination.
                string outputPath = Path.GetFullPath(Path.Combine(basePath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                // Example: with base "/out", the entry "../x" resolves to "/x". That path neither
                // starts with "/out/" nor equals "/out", so the entry is skipped without an error.
                // An entry that resolves to the base itself passes.
                if (!outputPath.StartsWith(basePrefix, StringComparison.Ordinal)
                    && !string.Equals(Path.TrimEndingDirectorySeparator(outputPath), Path.TrimEndingDirectorySeparator(basePath), StringComparison.Ordinal))
                {
                    continue;
                }

                // A directory entry only creates its folder. For a file, the parent folder is
                // created here, because the archive need not list a directory before its contents.
                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(outputPath);
                    continue;
                }

                string? directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Existing files are overwritten, and zero-size entries produce empty files.
                await File.WriteAllBytesAsync(outputPath, entry.Data, token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// 将归档中的每一封邮件依序写入到 Outlook 数据文件（.pst/.ost）的指定根文件夹下，原有的目录结构被映射为子文件夹。
        /// </summary>
        /// <param name="pst">用于接收邮件的 Outlook 数据文件。</param>
        /// <param name="rootFolderName">在 Outlook 数据文件中创建的顶层文件夹名（默认为 "Zimbra Migration"）。</param>
        public void ExportTo(OutlookDataFile pst, string rootFolderName = "Zimbra Migration")
            => this.ExportToAsync(pst, rootFolderName, CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// 异步版本的 <see cref="ExportTo(OutlookDataFile, string)" />。
        /// </summary>
        /// <param name="pst">用于接收邮件的 Outlook 数据文件。</param>
        /// <param name="rootFolderName">在 Outlook 数据文件中创建的顶层文件夹名。</param>
        /// <param name="token">可用于中止操作的取消令牌。</param>
        /// <exception cref="ArgumentNullException"><paramref name="pst" /> 为 <see langword="null" />。</exception>
        public async Task ExportToAsync(OutlookDataFile pst, string rootFolderName = "Zimbra Migration", CancellationToken token = default)
        {
            this.ThrowIfDisposed();
            if (pst == null)
            {
                throw new ArgumentNullException(StringTable.eyr());
            }

            // Rewinds so every message is exported; throws NotSupportedException if the stream
            // cannot seek.
            this.Reset();

            // An existing subfolder with this name is reused. Otherwise one is created, with
            // StringTable.etw() as the second argument.
            DataFolder rootFolder = pst.RootFolder.GetSubFolder(rootFolderName, true) ?? pst.RootFolder.AddSubFolder(rootFolderName, StringTable.etw());
            // Maps archive directory paths, ignoring case, to their DataFolder, so the folder
            // chain is resolved once per directory rather than once per message.
            Dictionary<string, DataFolder> folderCache = new Dictionary<string, DataFolder>(StringComparer.OrdinalIgnoreCase);

            // The blocking read loop runs on a thread-pool thread. The token is checked after each
            // read, so the message read when cancellation arrives is not added.
            await Task.Run(() =>
            {
                while (this.ReadNextMessage())
                {
                    token.ThrowIfCancellationRequested();

                    if (this.CurrentMessage != null)
                    {
                        string directory = string.IsNullOrWhiteSpace(this.CurrentDirectory) ? StringTable.etp() : this.CurrentDirectory;
                        if (!folderCache.TryGetValue(directory, out DataFolder? folder))
                        {
                            folder = GetOrCreateFolder(rootFolder, directory);
                            folderCache[directory] = folder;
                        }

                        // Each MailMessage is converted to an OutlookMessage before it is added to
                        // the folder.
                        OutlookMessage message = this.CurrentMessage.ToMapiMessage();
                        folder.AddMessage(message);
                    }
                }
            }, token).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Example: the path "Project/Archive" under the root gives root → Project → Archive, with
        /// each level reused if it exists or created if not. Empty segments from doubled or
        /// trailing separators are dropped, so an empty path returns parent itself.
        /// </summary>
        private static DataFolder GetOrCreateFolder(DataFolder parent, string path)
        {
            string[] parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            DataFolder current = parent;

            foreach (string part in parts)
            {
                DataFolder? subFolder = current.GetSubFolder(part, true);
                if (subFolder == null)
                {
                    subFolder = current.AddSubFolder(part, StringTable.etw());
                }
                current = subFolder;
            }
            return current;
        }

        /// <summary>
        /// 将读取游标重置到归档起始位置，使同一 <see cref="TgzReader" /> 实例可以再次遍历全部邮件。
        /// </summary>
        /// <exception cref="NotSupportedException">底层流不支持 <see cref="Stream.Seek(long, SeekOrigin)" /> 操作。</exception>
        /// <exception cref="ObjectDisposedException">当前实例已被释放。</exception>
        public void Reset()
        {
            this.ThrowIfDisposed();
            if (!this.baseStream.CanSeek)
            {
                throw new NotSupportedException(StringTable.fmc());
            }

            // In the gzip case, disposing tarReader also closes gzipStream. In the plain tar case,
            // neither call closes baseStream.
            this.tarReader?.Dispose();
            this.gzipStream?.Dispose();
            // Rewinds to absolute position 0, the start of the whole stream. InitializeReader then
            // checks for the gzip signature again and rebuilds the chain.
            this.baseStream.Position = 0;
            this.itemCount = 0;
            this.InitializeReader();
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(StringTable.fmd());
            }
        }

        /// <summary>
        /// 释放读取器持有的资源，必要时同时关闭底层流。
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                // Disposal order: the TarReader first (which closes a GZipStream it owns), then
                // the GZipStream, then baseStream only if this class opened it.
                this.tarReader?.Dispose();
                this.gzipStream?.Dispose();
                if (this.ownsStream)
                {
                    this.baseStream.Dispose();
                }
                this.disposed = true;
            }
        }
    }
}
