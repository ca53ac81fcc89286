namespace Ixsazo.Mail.MailApi;

/// <summary>Formats for saving contacts.</summary>
public enum ContactSaveFormat
{
    /// <summary>Outlook MSG format.</summary>
    Msg,

    /// <summary>vCard format.</summary>
    VCard
}
