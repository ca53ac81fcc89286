namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Specifies options for exporting and creating a back up of mailbox data.
/// </summary>
[Flags]
public enum BackupOptions
{
	/// <summary>No options.</summary>
	None = 0x0000,
	
	/// <summary>Recursive (all items in all subfolders are also exported).</summary>
	Recursive = 0x0001,
	
	/// <summary>Retrieve attachments of all items.</summary>
	RetrieveAttachments = 0x0002,
	
	/// <summary>Export deleted items (that have not been permanently deleted).</summary>
	SaveDeletedItems = 0x0004,
	
	/// <summary>
	/// If a file, folder, or a message already exists on the local disk release, the backup operation is not cancelled and the existing item is left intact instead of being overwritten.
	/// </summary>
	SkipExisting = 0x0008
}
