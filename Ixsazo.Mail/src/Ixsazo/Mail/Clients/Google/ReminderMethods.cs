namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Specifies the method used to remind a user.
/// </summary>
public enum ReminderMethods
{
	/// <summary>
	/// A reminder sent by email.
	/// </summary>
	Email,

	/// <summary>
	/// A reminder sent by SMS.
	/// </summary>
	Sms,

	/// <summary>
	/// A reminder sent as a popup.
	/// </summary>
	Popup
}
