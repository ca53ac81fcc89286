namespace Ixsazo.Mail.Common;

/// <summary>
/// Defines a type of a recipient.
/// </summary>
public enum MailApiRecipientType
{
    /// <summary>A message originator.</summary>
    Originator,

    /// <summary>The main recipient of the message.</summary>
    To,

    /// <summary>The recipient who should receive a copy message without knowing to the others.</summary>
    Cc,

    /// <summary>The recipient who should receive a copy message knowing to the others.</summary>
    Bcc
}
