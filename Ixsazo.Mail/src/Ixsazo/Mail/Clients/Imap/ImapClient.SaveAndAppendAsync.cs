using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Text.RegularExpressions;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Clients.Imap;

/// <summary>
/// Represents IMAP client for message retrieving via IMAP protocol.
/// </summary>
public partial class ImapClient : EmailClient, IImapClient, IDisposable
{
    #region Public methods

    /// <summary>
    /// Saves messages from e-mail account into DataFile
    /// </summary>
    /// <param name="datafile">Datafile to save messages</param>
    /// <param name="backupSettings">Backup and restore settings</param>
    /// <param name="folderPath">Folder path to save messages ("" - root folder)</param>
    /// <param name="cancellationToken">A cancellation token to cancel an asynchronous operation</param>
    /// <param name="fetchProgress">
    /// Fetch progress delegate (called after every message processed:
    /// <list type="bullet">
    /// <item><c>current</c> - processed messages count</item>
    /// <item><c>total</c> - total messages to process count</item>
    /// </list>
    /// )
    /// </param>
    public async Task SaveToFileAsync(OutlookDataFile datafile, BackupSettings? backupSettings, string folderPath,
        CancellationToken cancellationToken = default, Action<int, int>? fetchProgress = null)
    {
        if (datafile == null) throw new ArgumentNullException(nameof(datafile));

        backupSettings ??= BackupSettings.Default;

        // A non-empty path is reused if it already exists in the data file, so repeated backups
        // fill the same folder instead of adding duplicates.
        DataFolder root = string.IsNullOrEmpty(folderPath) ?
            datafile.RootFolder :
            datafile.RootFolder.GetSubFolder(folderPath, true) ??
            datafile.RootFolder.AddSubFolder(folderPath, Constants.FolderContainerClass);

        var folders = await ListFoldersAsync(null, cancellationToken).ConfigureAwait(false);
        int totalCount = 0, count = 0;
        // The total covers every listed folder, including unselectable ones that are skipped
        // below, so the final count can stay below the total.
        foreach (var f in folders) totalCount += f.TotalMessageCount;
        // Messages that could not be stored, even after the retries; reported at the end.
        var failures = new List<Exception>();

        foreach (var folder in folders)
        {
            if (!folder.Selectable) continue;

            var subfolder = root.GetSubFolder(folder.Name, true) ?? root.AddSubFolder(folder.Name, Constants.FolderContainerClass);
            var messages = await ListMessagesAsync(folder.Name, cancellationToken).ConfigureAwait(false);

            foreach (var message in messages)
            {
                Exception? failure = null;
                // A failure of the fetch or the store only marks the message for retry;
                // cancellation reaches the caller.
                try
                {
                    var msg = await FetchMessageAsync(message.SequenceNumber, cancellationToken).ConfigureAwait(false);
                    subfolder.AddMessage(msg);
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                {
                    failure = error;
                }

                if (failure != null && backupSettings.RestoreConnection)
                {
                    // With zero attempts or RestoreConnection off, a failed message is skipped
                    // and reported at the end; if every retry fails it is reported too.
                    for (int attempts = 0; attempts < backupSettings.NumberOfAttemptsToRepeat; attempts++)
                    {
                        // The delay comes before each retry, so the first retry already waits;
                        // cancelling during the delay ends the whole backup.
                        await Task.Delay(backupSettings.TimeoutBetweenAttempts, cancellationToken).ConfigureAwait(false);
                        try
                        {
                            var msg = await FetchMessageAsync(message.SequenceNumber, cancellationToken).ConfigureAwait(false);
                            subfolder.AddMessage(msg);
                            failure = null;
                            break;
                        }
                        catch (Exception) when (!cancellationToken.IsCancellationRequested)
                        {
                        }
                    }
                }
                if (failure != null)
                    failures.Add(failure);

                // Progress advances for every message, stored or not. With no counts from the
                // folder list the total falls back to the current count, e.g. 5 of 5.
                count++;
                fetchProgress?.Invoke(count, totalCount > 0 ? totalCount : count);
            }
        }
        if (failures.Count > 0)
            throw new AggregateException(failures);
    }

    /// <summary>
    /// Appends message to IMAP-server
    /// </summary>
    /// <param name="message">Message to append</param>
    /// <param name="folderPath">Folder path</param>
    /// <param name="flags">Message flags</param>
    /// <param name="cancellationToken">A cancellation token to cancel an asynchronous operation</param>
    public async Task<string> AppendMessageAsync(OutlookMessage message, string folderPath,
        ImapMessageFlags? flags = null, CancellationToken cancellationToken = default)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));

        // Connects and logs in first when the client is not connected yet.
        await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);

        string messageText = message.ToEml();
        // The literal size in braces must count UTF-8 bytes, not characters; a non-ASCII body
        // would otherwise make the server read a short or long literal and lose sync.
        byte[] messageData = Encoding.UTF8.GetBytes(messageText);
        string imapFlags = flags != null ? flags.ToString() : "()";

        string tag = NextTag();

        // Backslashes are escaped before quotes so the quote escapes are not doubled; CR and LF
        // are dropped because the quoted string must stay on one line. A null path is sent as an
        // empty quoted name.
        string? quotedFolderPath = folderPath?.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", string.Empty).Replace("\n", string.Empty);

        await SendLineAsync(
            $"{tag} {Constants.OpAppend} \"{quotedFolderPath}\" {imapFlags} {{{messageData.Length}}}")
            .ConfigureAwait(false);

        string response = await ReadLineAsync().ConfigureAwait(false);
        // The server must answer with a continuation before the literal is sent; any other reply
        // means it refused the command and nothing of the message has been written.
        if (!response.StartsWith(Constants.Continuation, StringComparison.Ordinal))
        {
            throw new ImapException($"Failed to append message: {response}", ImapStatusCode.Bad, tag);
        }

        await SendLineAsync(messageText).ConfigureAwait(false);

        var (_, result) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);

        CheckTaggedStatus(result, Constants.ErrorAppendFailed + folderPath, tag);

        // Extract the message UID from the response
        Match uidMatch = Regex.Match(result, Constants.PatternUid, RegexOptions.IgnoreCase);
        // An empty string is returned when the tagged reply carries no UID, so callers cannot rely
        // on a UID being present.
        string messageUid = uidMatch.Success ? uidMatch.Groups[1].Value : string.Empty;

        return messageUid;
    }

    /// <summary>
    /// Appends multiple messages to IMAP-server in batch
    /// </summary>
    /// <param name="messages">Collection of messages to append</param>
    /// <param name="folderPath">Folder path to append messages to</param>
    /// <param name="cancellationToken">A cancellation token to cancel an asynchronous operation</param>
    /// <returns>A result containing successfully appended messages with their UIDs and any errors that occurred</returns>
    public async Task<AppendMessagesResult> AppendMessagesAsync(IEnumerable<OutlookMessage> messages, string folderPath,
        CancellationToken cancellationToken = default)
    {
        AppendMessagesResult result = new AppendMessagesResult();
        // Messages are appended one by one on the same connection; a failure is recorded and the
        // loop continues, so one bad message does not stop the batch.
        foreach (var message in messages)
        {
            try
            {
                string uid = await AppendMessageAsync(message, folderPath, null, cancellationToken).ConfigureAwait(false);
                // Messages are used as dictionary keys, so appending the same message object twice
                // leaves only the last outcome.
                result.Succeeded[message] = uid;
            }
            catch (Exception ex)
            {
                result.Failed[message] = ex;
            }
        }

        return result;
    }

    #endregion

    #region Private methods

    private sealed partial class AsyncWorkers
    {
        internal async Task ProcessIdleNotificationsAsync()
        {
            try
            {
                string tag = Owner.NextTag();
                await Owner.SendLineAsync(tag + Constants.OpIdle).ConfigureAwait(false);

                string response = await Owner.ReadLineAsync().ConfigureAwait(false);
                if (!response.StartsWith(Constants.Continuation, StringComparison.Ordinal))
                {
                    throw new ImapException(Constants.ErrorIdleFailed + response, ImapStatusCode.Bad, tag);
                }

                while (!Token.IsCancellationRequested)
                {
                    string? line = await Owner.ReadLineAsync().ConfigureAwait(false);
                    // Only untagged lines are examined; empty lines and tagged replies are ignored
                    // while idling.
                    if (!string.IsNullOrEmpty(line) && line.StartsWith(Constants.UntaggedPrefix, StringComparison.Ordinal))
                    {
                        var match = Regex.Match(line, Constants.PatternExists, RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            // Only the sequence number is known from an EXISTS or EXPUNGE line, so
                            // the other fields stay empty or zero.
                            var newMessageInfo = new ImapMessageInfo(int.Parse(match.Groups[1].Value), string.Empty, 0, string.Empty);
                            Callback.Invoke(Owner, new ImapMonitoringEventArgs(FolderName, [newMessageInfo], null));
                        }

                        var expungedMatch = Regex.Match(line, Constants.PatternExpungedNum, RegexOptions.IgnoreCase);
                        if (expungedMatch.Success)
                        {
                            var expungedMessageInfo = new ImapMessageInfo(int.Parse(expungedMatch.Groups[1].Value), string.Empty, 0, string.Empty);
                            Callback.Invoke(Owner, new ImapMonitoringEventArgs(FolderName, null, [expungedMessageInfo]));
                        }
                    }
                }

                // End IDLE mode
                await Owner.SendLineAsync(Constants.IdleEnd).ConfigureAwait(false);
                // The tagged reply to IDLE arrives only after DONE, and it is read so it does not
                // linger for the next command.
                await Owner.ReadTaggedResponseAsync(tag).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // Errors are not rethrown; without an error callback they are lost.
                ErrorCallback?.Invoke(Owner, error);
            }
        }
    }

    #endregion

    /// <summary>
    /// What <see cref="AsyncWorkers.ProcessIdleNotificationsAsync"/> reads. Nothing in the library
    /// creates or starts a worker.
    /// </summary>
    private sealed partial class AsyncWorkers
    {
        internal ImapClient Owner { get; init; }

        internal CancellationToken Token { get; init; }

        internal string FolderName { get; init; }

        internal EventHandler<ImapMonitoringEventArgs> Callback { get; init; }

        internal ImapMonitoringErrorEventHandler? ErrorCallback { get; init; }
    }

}
