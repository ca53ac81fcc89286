using System.Text;
using System.Text.RegularExpressions;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.DataFile;

namespace Ixsazo.Mail.Clients.Imap;

public partial class ImapClient : EmailClient, IImapClient
{
	private CancellationTokenSource? cancelSource;
	private Task? monitorTask;
	/// <summary>
	/// Ignores case, so MOVE is found however the server capitalises it.
	/// </summary>
	private readonly HashSet<string> capabilitySet = new(StringComparer.OrdinalIgnoreCase);

	// ==================== Message Flags & Operations ====================

	public void RemoveMessageFlags(int sequenceNumber, ImapMessageFlags flags)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();
		string tag = NextTag();
		// .SILENT stops the server from sending back FETCH updates, so only the tagged line is
		// expected.
		SendLine($"{tag} STORE {sequenceNumber} -FLAGS.SILENT {flags}");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"RemoveMessageFlags {sequenceNumber} {flags}", tag);
	}

	public void RemoveMessageFlags(string uniqueId, ImapMessageFlags flags)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();
		string tag = NextTag();
		SendLine($"{tag} UID STORE {uniqueId} -FLAGS.SILENT {flags}");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"RemoveMessageFlags UID {uniqueId} {flags}", tag);
	}

	public void SetMessageFlags(int sequenceNumber, ImapMessageFlags flags)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();
		string tag = NextTag();
		SendLine($"{tag} STORE {sequenceNumber} +FLAGS.SILENT {flags}");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"SetMessageFlags {sequenceNumber} {flags}", tag);
	}

	public void SetMessageFlags(string uniqueId, ImapMessageFlags flags)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();
		string tag = NextTag();
		SendLine($"{tag} UID STORE {uniqueId} +FLAGS.SILENT {flags}");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"SetMessageFlags UID {uniqueId} {flags}", tag);
	}

	// ==================== Copy and Move Operations ====================

	public void CopyMessage(int sequenceNumber, string destinationFolder)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();
		string tag = NextTag();
		SendLine($"{tag} COPY {sequenceNumber} \"{destinationFolder}\"");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"CopyMessage {sequenceNumber} to {destinationFolder}", tag);
	}

	public void CopyMessage(string uniqueId, string destinationFolder)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();
		string tag = NextTag();
		SendLine($"{tag} UID COPY {uniqueId} \"{destinationFolder}\"");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"CopyMessage UID {uniqueId} to {destinationFolder}", tag);
	}

	public void MoveMessage(int sequenceNumber, string destinationFolder)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();

		// Use MOVE if server supports it (RFC 6851), otherwise COPY + DELETE
		if (capabilitySet.Contains("MOVE"))
		{
			string tag = NextTag();
			SendLine($"{tag} MOVE {sequenceNumber} \"{destinationFolder}\"");
			string status = ReadTaggedResponse(tag).Status;
			CheckTaggedStatus(status, $"MoveMessage {sequenceNumber} to {destinationFolder}", tag);
		}
		else
		{
			// Fallback: COPY then mark as deleted
			CopyMessage(sequenceNumber, destinationFolder);
			// EXPUNGE is not limited to this message. Every message already marked \Deleted in the
			// selected folder is removed as well.
			SetMessageFlags(sequenceNumber, ImapMessageFlags.Deleted);
			CommitDeletes();
		}
	}

	public void MoveMessage(string uniqueId, string destinationFolder)
	{
		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();

		if (capabilitySet.Contains("MOVE"))
		{
			string tag = NextTag();
			SendLine($"{tag} UID MOVE {uniqueId} \"{destinationFolder}\"");
			string status = ReadTaggedResponse(tag).Status;
			CheckTaggedStatus(status, $"MoveMessage UID {uniqueId} to {destinationFolder}", tag);
		}
		else
		{
			CopyMessage(uniqueId, destinationFolder);
			SetMessageFlags(uniqueId, ImapMessageFlags.Deleted);
			CommitDeletes();
		}
	}

	// ==================== Append ====================

	/// <summary>
	/// Appends an OutlookMessage to the specified folder
	/// </summary>
	/// <param name="message">Message to append</param>
	/// <param name="folderName">Target folder name</param>
	/// <param name="flags">Optional flags (e.g., \Seen, \Flagged)</param>
	/// <returns>UID of the appended message, or empty string if not available</returns>
	public string AppendMessage(OutlookMessage message, string folderName = "INBOX", ImapMessageFlags? flags = null)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));

		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();

		// Convert message to EML format
		string emlContent = message.ToEml();
		byte[] bytes = Encoding.UTF8.GetBytes(emlContent);

		// Without flags the APPEND command carries an empty "()" list.
		string flagStr = flags != null ? flags.ToString() : "()";

		string tag = NextTag();
		// The literal size is the UTF-8 byte count, so it can exceed emlContent.Length for
		// non-ASCII text.
		SendLine($"{tag} APPEND \"{folderName}\" {flagStr} {{{bytes.Length}}}");

		// Wait for continuation response
		string cont = ReadLine();
		// The server has to send a "+" continuation before the body may be written. A tagged
		// refusal lands here and throws.
		if (!cont.StartsWith("+", StringComparison.Ordinal))
		{
			throw new ImapException($"Server didn't accept literal: {cont}", ImapStatusCode.Bad, tag);
		}

		// SendLine adds a line ending after the literal, which ends the APPEND command line.
		SendLine(emlContent); // Send the actual message data

		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, $"AppendMessage to {folderName}", tag);

		// Try to extract UID from APPENDUID response
		Match match = Regex.Match(status, @"APPENDUID \d+ (\d+)", RegexOptions.IgnoreCase);
		if (match.Success)
		{
			return match.Groups[1].Value;
		}

		return string.Empty;
	}

	/// <summary>
	/// Appends multiple OutlookMessages to the specified folder
	/// </summary>
	/// <param name="messages">Collection of messages to append</param>
	/// <param name="folderName">Target folder name</param>
	/// <returns>Append results containing successful and failed appends</returns>
	public AppendMessagesResult AppendMessages(IEnumerable<OutlookMessage> messages, string folderName = "INBOX")
	{
		// Never throws for a single message. Each failure is stored against its message and the
		// loop moves on.
		AppendMessagesResult result = new();

		foreach (OutlookMessage msg in messages)
		{
			try
			{
				string uid = AppendMessage(msg, folderName);
				result.Succeeded[msg] = uid;
			}
			catch (Exception ex)
			{
				result.Failed[msg] = ex;
			}
		}

		return result;
	}

	// ==================== Delete Operations ====================

	public void DeleteMessage(int sequenceNumber)
	{
		// This only marks the message. Nothing is removed until CommitDeletes runs EXPUNGE.
		SetMessageFlags(sequenceNumber, ImapMessageFlags.Deleted);
	}

	public void DeleteMessage(string uniqueId)
	{
		SetMessageFlags(uniqueId, ImapMessageFlags.Deleted);
	}

	public void UndeleteMessage(int sequenceNumber)
	{
		RemoveMessageFlags(sequenceNumber, ImapMessageFlags.Deleted);
	}

	public void UndeleteMessage(string uniqueId)
	{
		RemoveMessageFlags(uniqueId, ImapMessageFlags.Deleted);
	}

	/// <summary>
	/// Expunges messages marked for deletion in the selected folder
	/// </summary>
	/// <param name="folderName">Folder to expunge (must be currently selected)</param>
	public void CommitDeletes(string? folderName = null)
	{
		// Selects the folder only when a name is given and it differs, ignoring case, from
		// CurrentFolder. Otherwise EXPUNGE acts on the folder already selected.
		if (!string.IsNullOrEmpty(folderName) && !string.Equals(CurrentFolder, folderName, StringComparison.OrdinalIgnoreCase))
			SelectFolderAsync(folderName).GetAwaiter().GetResult();

		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();

		string tag = NextTag();
		SendLine(tag + " EXPUNGE");
		string status = ReadTaggedResponse(tag).Status;
		CheckTaggedStatus(status, "CommitDeletes", tag);
	}

	/// <summary>
	/// Asynchronously expunges messages marked for deletion in the selected folder
	/// </summary>
	/// <param name="folderName">Folder to expunge (must be currently selected)</param>
	/// <param name="token">Cancellation token</param>
	public async Task CommitDeletesAsync(string? folderName = null, CancellationToken token = default)
	{
		if (!string.IsNullOrEmpty(folderName) && !string.Equals(CurrentFolder, folderName, StringComparison.OrdinalIgnoreCase))
			await SelectFolderAsync(folderName, false, token).ConfigureAwait(false);

		await ConnectAndAuthenticateAsync(token).ConfigureAwait(false);

		token.ThrowIfCancellationRequested();

		string tag = NextTag();
		await SendLineAsync(tag + " EXPUNGE").ConfigureAwait(false);
		string status = (await ReadTaggedResponseAsync(tag).ConfigureAwait(false)).Status;
		CheckTaggedStatus(status, "CommitDeletes", tag);
	}

	// ==================== Monitor New Messages ====================

	/// <summary>
	/// Gets or sets the time between two polls of the monitored folder; over 7 minutes the
	/// connection idles (IMAP IDLE) between polls.
	/// </summary>
	public TimeSpan PollingInterval { get; set; } = TimeSpan.FromSeconds(30);

	private void SendCommand(string command) => SendLine(command);

	/// <summary>
	/// Starts monitoring a folder for new messages
	/// </summary>
	/// <param name="folderName">Folder to monitor</param>
	/// <param name="callback">Callback invoked when new messages are detected</param>
	/// <param name="errorCallback">Optional callback for monitoring errors</param>
	public void StartMonitoring(string folderName, ImapMonitoringEventHandler callback, ImapMonitoringErrorEventHandler? errorCallback = null)
	{
		if (callback is null)
			throw new ArgumentNullException("Callback is null!");

		ConnectAndAuthenticateAsync().GetAwaiter().GetResult();

		// Select the folder to monitor
		SelectFolderAsync(folderName).GetAwaiter().GetResult();

		// Calling this again replaces the previous source without cancelling it.
		cancelSource = new CancellationTokenSource();
        CancellationToken token = cancelSource.Token;
		
		monitorTask = Task.Run(async () =>
		{
			TimeSpan currentInterval = PollingInterval;

			while (!token.IsCancellationRequested)
			{
				try
				{
					string tag = NextTag();
					// Intervals over 7 minutes count as IDLE mode. DONE ends the previous IDLE
					// before NOOP can be sent.
					bool wasIdle = PollingInterval > TimeSpan.FromMinutes(7);
					if (wasIdle)
						SendLine("DONE");

					SendLine(tag + " NOOP");

					while (true)
					{
						string line = await ReadLineAsync().ConfigureAwait(false);

						// Each EXISTS line reports the folder's total count, not how many messages
						// are new.
						if (line.StartsWith("* ", StringComparison.OrdinalIgnoreCase) && line.EndsWith(" EXISTS", StringComparison.OrdinalIgnoreCase))
						{
							// Parse count
							string[] parts = line.Split(' ');
							// With "* 5 EXISTS", parts[1] is "5".
							await callback(this, new ImapMonitorEventArgs(int.Parse(parts[1]), folderName)).ConfigureAwait(false);
						} else if (line.StartsWith("* BAD", StringComparison.OrdinalIgnoreCase) || line.StartsWith("* NO", StringComparison.OrdinalIgnoreCase))
						{
							throw new ImapException($"Server Monitor Error: " + line);
						}

						if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase))
						{
							// check status
							CheckTaggedStatus(line.Substring(tag.Length + 1).Trim(), null, tag);
							break; // Done with this round
						}
					}

					// After the NOOP round the connection goes back into IDLE until the next poll.
					if (wasIdle)
						SendCommand($"{tag} IDLE");

					// The interval is read again each round, so a change to PollingInterval
					// applies at the next wait.
					currentInterval = PollingInterval;
					// Wait
					await Task.Delay(currentInterval, token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
					break;
				} catch (Exception ex)
				{
					if (errorCallback is not null)
						await errorCallback(this, ex);
					// A failed round waits the polling interval too, so a dropped connection is not
					// retried in a busy loop.
					try { await Task.Delay(PollingInterval, token).ConfigureAwait(false); }
					catch (OperationCanceledException) { break; }
				}
			}
		}, token);
	}

	/// <summary>
	/// Stops monitoring for new messages
	/// </summary>
	/// <param name="folderName">Optional folder name (defaults to currently selected folder)</param>
	public void StopMonitoring(string? folderName = null)
	{
		if (cancelSource != null)
		{
			cancelSource.Cancel();
			// Waits at most 2 seconds. A loop blocked on a read can outlive this call.
			try { monitorTask?.Wait(2000); } catch { /*ignore*/ }
			cancelSource.Dispose();
			cancelSource = null;
			monitorTask = null;
		}
	}

	// ==================== Backup and Restore ====================

	/// <summary>
	/// Backs up all messages from the IMAP account to a PST data file
	/// </summary>
	/// <param name="pst">Target PST file</param>
	/// <param name="targetPstFolder">Target folder within PST (null for root)</param>
	/// <param name="settings">Backup settings</param>
	/// <param name="progress">Optional progress callback (messageIndex, totalMessages)</param>
	public void Backup(OutlookDataFile pst, string? targetPstFolder = null, BackupSettings? settings = null, Action<int, int>? progress = null)
	{
		if (pst == null)
			throw new ArgumentNullException(nameof(pst));
		if (settings == null)
			settings = BackupSettings.Default;

		// Get or create target folder in PST
		DataFolder? pstTarget;
		if (string.IsNullOrEmpty(targetPstFolder))
			pstTarget = pst.RootFolder;
		else
			pstTarget = pst.RootFolder.GetSubFolder(targetPstFolder, true) ?? pst.RootFolder.AddSubFolder(targetPstFolder, "IPF.Note");

		// Get all IMAP folders
		ImapFolderCollection imapFolders = ListFolders();

		// Count total messages
		int totalMessages = 0;
		// The total comes from each folder's TotalMessageCount as ListFolders returned it.
		// Progress falls back to the running count when that total is 0.
		foreach (ImapFolder folder in imapFolders)
			totalMessages += folder.TotalMessageCount;

		int currentMessage = 0;
		// Messages that could not be copied, even after the retries; reported at the end.
		var failures = new List<Exception>();

		// Backup each folder
		foreach (ImapFolder imapFolder in imapFolders)
		{
			if (!imapFolder.Selectable)
				continue;

			// Create corresponding folder in PST
			DataFolder? pstFolder = pstTarget.GetSubFolder(imapFolder.Name, true) ?? pstTarget.AddSubFolder(imapFolder.Name, "IPF.Note");

			// Get all messages in this folder
			ImapMessageInfoCollection messageInfos = ListMessages(imapFolder.Name);

			foreach (ImapMessageInfo msgInfo in messageInfos)
			{
				try
				{
					// Fetch the full message
					OutlookMessage? msg = FetchMessage(msgInfo.SequenceNumber);
					pstFolder.AddMessage(msg);
				} catch (Exception error) {
					bool stored = false;
					if (settings.RestoreConnection)
					{
						// Retry restore conection
						for (int i = 0; i < settings.NumberOfAttemptsToRepeat; i++)
						{
							System.Threading.Thread.Sleep(settings.TimeoutBetweenAttempts);
							try {
								OutlookMessage? msg = FetchMessage(msgInfo.SequenceNumber);
								pstFolder.AddMessage(msg);
								stored = true;
								break;
							} catch {
								// retry
							}
						}
					}
					if (!stored)
						failures.Add(error);
				}

				// A message is counted whether its copy succeeded or not.
				currentMessage++;
				progress?.Invoke(currentMessage, totalMessages > 0 ? totalMessages : currentMessage);
			}
		}
		if (failures.Count > 0)
			throw new AggregateException(failures);
	}

	/// <summary>
	/// Asynchronously backs up all messages from the IMAP account to a PST data file
	/// </summary>
	/// <param name="pst">Target PST file</param>
	/// <param name="targetPstFolder">Target folder within PST (null for root)</param>
	/// <param name="settings">Backup settings</param>
	/// <param name="progress">Optional progress callback (messageIndex, totalMessages)</param>
	/// <param name="token">Cancellation token</param>
	public async Task BackupAsync(OutlookDataFile pst, string? targetPstFolder = null, BackupSettings? settings = null, Action<int, int>? progress = null, CancellationToken token = default)
	{
		if (pst == null)
			throw new ArgumentNullException(nameof(pst));
		if (settings == null)
			settings = BackupSettings.Default;

		// Get or create target folder in PST
		DataFolder? pstTarget;
		if (string.IsNullOrEmpty(targetPstFolder))
			pstTarget = pst.RootFolder;
		else
			pstTarget = pst.RootFolder.GetSubFolder(targetPstFolder, true) ?? pst.RootFolder.AddSubFolder(targetPstFolder, "IPF.Note");

		// Get all IMAP folders
		ImapFolderCollection imapFolders = ListFolders();

		// Count total messages
		int totalMessages = 0;
		foreach (ImapFolder folder in imapFolders)
			totalMessages += folder.TotalMessageCount;

		int currentMessage = 0;
		// Messages that could not be copied, even after the retries; reported at the end.
		var failures = new List<Exception>();

		// Backup each folder
		foreach (ImapFolder imapFolder in imapFolders)
		{
			if (!imapFolder.Selectable)
				continue;

			// Cancellation outside the try ends the backup with OperationCanceledException.
			token.ThrowIfCancellationRequested();

			// Create corresponding folder in PST
			DataFolder? pstFolder = pstTarget.GetSubFolder(imapFolder.Name, true) ?? pstTarget.AddSubFolder(imapFolder.Name, "IPF.Note");

			// Get all messages in this folder
			ImapMessageInfoCollection messageInfos = ListMessages(imapFolder.Name);

			foreach (ImapMessageInfo msgInfo in messageInfos)
			{
				try
				{
					// Cancellation is not caught below, so it stops the backup.
					token.ThrowIfCancellationRequested();
					// Fetch the full message
					OutlookMessage? msg = await FetchMessageAsync(msgInfo.SequenceNumber, token).ConfigureAwait(false);
					pstFolder.AddMessage(msg);
				} catch (Exception error) when (!token.IsCancellationRequested) {
					bool stored = false;
					if (settings.RestoreConnection)
					{
						// Retry restore conection
						for (int i = 0; i < settings.NumberOfAttemptsToRepeat; i++)
						{
							await Task.Delay(settings.TimeoutBetweenAttempts, token).ConfigureAwait(false);
							try {
								OutlookMessage? msg = await FetchMessageAsync(msgInfo.SequenceNumber, token).ConfigureAwait(false);
								pstFolder.AddMessage(msg);
								stored = true;
								break;
							} catch when (!token.IsCancellationRequested) {
								// retry
							}
						}
					}
					if (!stored)
						failures.Add(error);
				}

				currentMessage++;
				progress?.Invoke(currentMessage, totalMessages > 0 ? totalMessages : currentMessage);
			}
		}
		if (failures.Count > 0)
			throw new AggregateException(failures);
	}

	/// <summary>
	/// Restores messages from a PST data file to an IMAP folder
	/// </summary>
	/// <param name="pstFolder">Source PST folder</param>
	/// <param name="imapFolder">Target IMAP folder</param>
	/// <param name="progress">Optional progress callback (messageIndex, totalMessages)</param>
	public void Restore(DataFolder pstFolder, string imapFolder = "INBOX", Action<int, int>? progress = null)
	{
		if (pstFolder == null)
			throw new ArgumentNullException(nameof(pstFolder));

		// Create target folder if it doesn't exist
		if (!ExistFolder(imapFolder))
			CreateFolder(imapFolder);

		// Get all messages from PST folder
		IReadOnlyList<OutlookMessage> messages = pstFolder.GetMessages();
		// The total includes null entries, but those are neither appended nor counted, so the
		// final index can stay below the total.
		int totalMessages = messages.Count;
		int currentMessage = 0;

		// Restore each message
		foreach (OutlookMessage msg in messages)
		{
			if (msg != null)
			{
				// Unlike AppendMessages, the first failure throws and stops the restore.
				AppendMessage(msg, imapFolder);
				currentMessage++;
				progress?.Invoke(currentMessage, totalMessages);
			}
		}
	}

	/// <summary>
	/// Asynchronously restores messages from a PST data file to an IMAP folder
	/// </summary>
	/// <param name="pstFolder">Source PST folder</param>
	/// <param name="imapFolder">Target IMAP folder</param>
	/// <param name="progress">Optional progress callback (messageIndex, totalMessages)</param>
	/// <param name="token">Cancellation token</param>
	public async Task RestoreAsync(DataFolder pstFolder, string imapFolder = "INBOX", Action<int, int>? progress = null, CancellationToken token = default)
	{
		if (pstFolder == null)
			throw new ArgumentNullException(nameof(pstFolder));

		token.ThrowIfCancellationRequested();

		// Create target folder if it doesn't exist
		if (!ExistFolder(imapFolder))
			CreateFolder(imapFolder);

		// Get all messages from PST folder
		IReadOnlyList<OutlookMessage> messages = pstFolder.GetMessages();
		int totalMessages = messages.Count;
		int currentMessage = 0;

		// Restore each message
		foreach (OutlookMessage msg in messages)
		{
			if (msg != null)
			{
				token.ThrowIfCancellationRequested();
				// The source data file and its folder names are not changed here. Only the IMAP
				// side receives data.
				await AppendMessageAsync(msg, imapFolder, null, token).ConfigureAwait(false);
				currentMessage++;
				progress?.Invoke(currentMessage, totalMessages);
			}
		}
	}
}
