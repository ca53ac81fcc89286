/*
 * Wraps a ZimbraArchive opened from a path or a stream and steps through its messages one at a
 * time. Export and PST conversion are passed straight to the archive. Advance must be called
 * before CurrentMessage holds a message, and Dispose releases the enumerator before the archive.
 */
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Zimbra;

namespace Archives
{
    internal class ZimbraMessageReader : IDisposable
    {
        private readonly ZimbraArchive _archive;
        private readonly IEnumerator<OutlookMessage> _messageEnumerator;
        private OutlookMessage _current;
        private bool _disposed;
        private string _currentItemName = string.Empty;

        public string CurrentItemName => _currentItemName;
        public OutlookMessage CurrentMessage => _current;

        public ZimbraMessageReader(string zimbraTarPath)
        {
            _archive = ZimbraArchive.FromFile(zimbraTarPath);
            _messageEnumerator = _archive.EnumerateMessages().GetEnumerator();
        }

        public ZimbraMessageReader(Stream zimbraTarStream, bool leaveOpen = false)
        {
            _archive = ZimbraArchive.FromStream(zimbraTarStream, leaveOpen);
            _messageEnumerator = _archive.EnumerateMessages().GetEnumerator();
        }

        public int GetItemCount()
        {
            return _archive.GetTotalItemsCount();
        }

        /// <summary>
        /// Returns false once the messages run out, setting the current message to null and the
        /// item name to empty. Each success takes the name from the string table rather than from
        /// the message.
        /// </summary>
        public bool Advance()
        {
            if (_messageEnumerator.MoveNext())
            {
                _current = _messageEnumerator.Current;
                _currentItemName = StringTables.StringTable.etp();
                return true;
            }
            _current = null;
            _currentItemName = string.Empty;
            return false;
        }

        public void ExportTo(string filePath)
        {
            _archive.ExportTo(filePath);
        }

        public async Task ExportToAsync(string filePath, CancellationToken cancellationToken = default)
        {
            // Runs the synchronous export on the thread pool; the token can only stop the task
            // from starting and does not interrupt an export already running.
            await Task.Run(() => _archive.ExportTo(filePath), cancellationToken);
        }

        public void ConvertToPst(string outputPath, string rootFolderName = "Zimbra Mailbox")
        {
            _archive.ConvertToPst(outputPath, rootFolderName);
        }

        public void Dispose()
        {
            // The flag makes a second Dispose call do nothing.
            if (_disposed) return;
            _disposed = true;

            _messageEnumerator.Dispose();
            _archive.Dispose();
        }
    }
}
