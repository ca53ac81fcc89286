namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Specifies the method used to send notifications.
/// </summary>
public enum NotificationMethod
{
	/// <summary>Notification sent by email.</summary>
	Email,

	/// <summary>Notification sent by SMS.</summary>
	Sms,

	/// <summary>Notification sent as a popup.</summary>
	Popup
}
