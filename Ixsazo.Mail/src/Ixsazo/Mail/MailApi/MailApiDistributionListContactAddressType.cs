namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Contact types for a message recipient.
/// </summary>
public enum MailApiDistributionListContactAddressType
{
    /// <summary>Internet email address.</summary>
    Smtp,

    /// <summary>Exchange address.</summary>
    Exchange,

    /// <summary>Fax number.</summary>
    Fax
}
