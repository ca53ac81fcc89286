using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Archives;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Zimbra
{
    /// <summary>
    ///     Represents a writer for creating Zimbra .TGZ backup archives.
    ///     Provides functionality to write messages and directory structures in the .TGZ format.
    /// </summary>
    public class ZimbraWriter : IDisposable
    {
        /// <summary>
        /// Disposing the writer disposes the gzip layer and then this stream, unless the caller
        /// passed leaveOpen.
        /// </summary>
        private readonly Stream _stream;
        private readonly bool _leaveOpen;
        private readonly GZipStream _gzipStream;
        private bool _disposed = false;
        /// <summary>
        /// Starts at 1 because the next message's file name prefix uses it. TotalItemsAdded
        /// subtracts that 1 again. AddFile also advances it, but AddFolder does not.
        /// </summary>
        private int _itemCount = 1;

        /// <summary>
        ///     Gets the total number of items added to the archive.
        /// </summary>
        public int TotalItemsAdded { get => _itemCount - 1; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ZimbraWriter"/> class
        ///     that creates a .TGZ file at the specified path.
        /// </summary>
        /// <param name="tgzFilePath"> The path where the .TGZ file will be created. </param>
        /// <exception cref="ArgumentNullException"/>
        public ZimbraWriter(string tgzFilePath) : this(new FileStream(tgzFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
        { }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ZimbraWriter"/> class
        ///     that writes to the specified stream.
        /// </summary>
        /// <param name="stream"> The destination stream. </param>
        /// <param name="leaveOpen"> Whether to leave the stream open when disposing. </param>
        /// <exception cref="ArgumentNullException"/>
        public ZimbraWriter(Stream stream, bool leaveOpen = false)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _leaveOpen = leaveOpen;
            // The gzip layer is always built with leaveOpen so it never closes the caller's
            // stream. Dispose alone decides that, based on _leaveOpen.
            _gzipStream = new GZipStream(_stream, CompressionLevel.Optimal, leaveOpen: true);
        }

        /// <summary>
        ///     Adds a message to the archive with specified folder destination.
        /// </summary>
        /// <param name="folderPath"> The folder path within the archive. </param>
        /// <param name="message"> The message to add. </param>
        public void AddMessage(string folderPath, OutlookMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            // A null folder path becomes "Inbox". An all-slash path trims to empty, and the file
            // is then placed at the archive root.
            folderPath = (folderPath ?? "Inbox").Trim('/', '\\').Replace('\\', '/');
            // Invalid file-name characters are removed by splitting on them and joining the
            // pieces. A null subject yields "Message"; an empty subject yields an empty name part.
            var safeSubject = string.Concat(message.Subject?.Split(Path.GetInvalidFileNameChars()) ?? ["Message"]);
            // Cut to 30 characters, so a 45-character subject keeps only its first 30.
            if (safeSubject.Length > 30) safeSubject = safeSubject[..30];
            // The counter appears twice, so the third message with subject "Hi" becomes
            // "3_3_Hi.eml". This keeps names unique even when subjects repeat.
            var fileName = $"{_itemCount}_{_itemCount}_{safeSubject}.eml";
            _itemCount++;
            var outputPath = string.IsNullOrEmpty(folderPath) ? fileName : folderPath + "/" + fileName;
            var emlContent = message.ToEml();
            var emlBytes = Encoding.UTF8.GetBytes(emlContent);
            WriteFile(outputPath, emlBytes, '0');
        }

        /// <summary>
        ///     Adds a message to the archive in the specified folder.
        /// </summary>
        /// <param name="message"> The message to add. </param>
        /// <param name="folderPath"> The folder path within the archive. </param>
        public void AddMessage(OutlookMessage message, string folderPath = "Inbox")
            => AddMessage(folderPath, message);

        /// <summary>
        ///     Adds a file to the archive.
        /// </summary>
        /// <param name="relativePath"> The relative path within the archive. </param>
        /// <param name="content"> The file content. </param>
        public void AddFile(string relativePath, byte[] content)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) throw new ArgumentNullException(nameof(relativePath));
            content ??= [];

            // Paths are stored with forward slashes and no leading or trailing separator, so
            // "\\a\\b.txt" becomes "a/b.txt".
            var normalizedPath = relativePath.Trim('/', '\\').Replace('\\', '/');
            WriteFile(normalizedPath, content, '0');
            _itemCount++;
        }

        /// <summary>
        ///     Adds a directory to the archive.
        /// </summary>
        /// <param name="folderPath"> The folder path to add. </param>
        public void AddFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return;

            // A directory entry carries a trailing slash and type '5' with zero size. A blank path
            // is ignored and no entry is written.
            var normalizedPath = folderPath.Trim('/', '\\').Replace('\\', '/') + "/";
            WriteFile(normalizedPath, Array.Empty<byte>(), '5'); // Directory flag
        }

        /// <summary>
        ///     Writes a file entry in TAR format.
        /// </summary>
        /// <param name="path"> The file path. </param>
        /// <param name="data"> The file content. </param>
        /// <param name="flag"> The file type flag ('0' for file, '5' for directory). </param>
        private void WriteFile(string path, byte[] data, char flag)
        {
            var fileTime = DateTime.UtcNow;
            var header = new TarHeader();
            header.Name = path;
            // Size is the byte count of the encoded content, not the character count, because the
            // data is already encoded.
            header.Size = data.Length;
            header.TypeFlag = flag;
            header.ModifiedTime = fileTime;

            header.Write(_gzipStream);

            // Empty content writes only the header. No data block or padding follows, which
            // matches a zero size.
            if (data.Length > 0)
            {
                _gzipStream.Write(data, 0, data.Length);

                // Pad to 512-byte boundary
                var padding = (512 - (data.Length % 512)) % 512;
                // For example, 1300 bytes of data take 724 bytes of padding to reach 2048. An
                // exact multiple of 512 needs no padding.
                if (padding > 0)
                {
                    var padBuffer = new byte[padding];
                    _gzipStream.Write(padBuffer, 0, padding);
                }
            }
        }

        /// <summary>
        ///     Flushes all pending data to the output stream.
        /// </summary>
        public void Flush()
        {
            // Once disposed, Flush returns at once.
            if (_disposed) return;

            _gzipStream.Flush();
        }

        /// <summary>
        ///     Releases all resources used by the <see cref="ZimbraWriter"/>.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Write end-of-archive marker
            var endMarker = new byte[1024];
            // Two zero-filled 512-byte blocks mark the end of the tar data. They are written once,
            // here, so entries added after a Flush still come before them.
            _gzipStream.Write(endMarker, 0, endMarker.Length);
            // Flush must run before _disposed is set; otherwise its guard would skip it.
            Flush();
            _disposed = true;

            // Disposing the gzip stream writes the gzip trailer, and the underlying stream must
            // still be open for that.
            _gzipStream.Dispose();
            if (!_leaveOpen) _stream.Dispose();
        }
    }
}
