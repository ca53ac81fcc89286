/*
 * Plain data holders for folder synchronization: SyncState carries a folder URI with item and
 * folder sync-state strings, and SyncFolderResult gathers folder and item changes along with a
 * SyncState object.
 */
using System.Collections.Generic;

namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Represents the current state of a sync operation for a folder
/// </summary>
public class SyncState
{
	public string FolderUri { get; set; } = string.Empty;
	public string ItemsSyncState { get; set; } = string.Empty;
	public string FoldersSyncState { get; set; } = string.Empty;
	/// <summary>
	/// This list is get-only, so callers add to it rather than replace it; it starts empty
	/// whichever constructor is used.
	/// </summary>
	public List<string> IgnoredItems { get; } = [];
	public SyncFolderType SyncType { get; set; } = SyncFolderType.All;

	public SyncState() { }

	public SyncState(string folderUri) => FolderUri = folderUri;

	public SyncState(string folderUri, string itemsSyncState)
	{
		FolderUri = folderUri;
		ItemsSyncState = itemsSyncState;
	}
}

/// <summary>
/// Represents the result of a sync operation
/// </summary>
public class SyncFolderResult
{
	public ExchangeFolderCollection NewFolders { get; } = [];
	public ExchangeFolderCollection ChangedFolders { get; } = [];
	public List<string> DeletedFolders { get; } = [];
	public ExchangeMessageSummaryCollection NewItems { get; } = [];
	public ExchangeMessageSummaryCollection ChangedItems { get; } = [];
	public List<string> DeletedItems { get; } = [];
	public Dictionary<string, bool> ReadFlagChanged { get; } = [];
	public SyncState SyncObject { get; set; } = new();

	/// <summary>
	/// True when any of the seven change collections has an entry; SyncObject is not considered, so
	/// a result carrying only a new sync state reports false.
	/// </summary>
	public bool HasChanges => NewFolders.Count > 0 ||
					  ChangedFolders.Count > 0 ||
					  DeletedFolders.Count > 0 ||
					  NewItems.Count > 0 ||
					  ChangedItems.Count > 0 ||
					  DeletedItems.Count > 0 ||
					  ReadFlagChanged.Count > 0;
}
