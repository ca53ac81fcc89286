namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Defines an attendee status value.
/// </summary>
public enum MailApiCalendarBusyStatus
{
    /// <summary>Undefined.</summary>
    NotDefined = -1,

    /// <summary>Attendee is free.</summary>
    Free,

    /// <summary>Attendee is tentatively busy.</summary>
    Tentative,

    /// <summary>Attendee is busy.</summary>
    Busy,

    /// <summary>Attendee is out of office.</summary>
    OutOfOffice
}
