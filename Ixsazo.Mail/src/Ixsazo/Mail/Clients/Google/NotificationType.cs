namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Specifies the type of notification.
/// </summary>
public enum NotificationType
{
	/// <summary>Notification sent when an event is created.</summary>
	EventCreation,

	/// <summary>Notification sent when an event is changed.</summary>
	EventChange,

	/// <summary>Notification sent when an event is cancelled.</summary>
	EventCancellation,

	/// <summary>Notification sent when an event invitation is responded to.</summary>
	EventResponse,

	/// <summary>Notification sent with agenda information.</summary>
	Agenda
}
