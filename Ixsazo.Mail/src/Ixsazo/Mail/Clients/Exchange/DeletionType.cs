namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>Specifies how to handle deleted items.</summary>
public enum DeletionType
{
	/// <summary> The item is permanently deleted. </summary>
	HardDelete,
	
	/// <summary> The item is permanently deleted. Disaster recovery and mail can be used to recover the item. </summary>
	SoftDelete,
	
	/// <summary>The item is deleted and moved to the deleted items folder. </summary>
	MoveToDeletedItems
}
