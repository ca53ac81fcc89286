namespace Ixsazo.Mail.MailApi;

/// <summary>Formats for saving appointments.</summary>
public enum AppointmentSaveFormat
{
    /// <summary>Outlook MSG format.</summary>
    Msg,

    /// <summary>iCalendar format.</summary>
    Ics
}
