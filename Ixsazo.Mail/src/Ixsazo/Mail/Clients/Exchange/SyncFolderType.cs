namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Specifies the type of object to sync.
/// </summary>
[Flags]
public enum SyncFolderType
{
	/// <summary>Sync items (messages).</summary>
	Items = 0x0001,
	
	/// <summary>Sync folder hierarchy.</summary>
	Folders = 0x0002,
	
	/// <summary>Sync both items and folders.</summary>
	All = Items | Folders
}
