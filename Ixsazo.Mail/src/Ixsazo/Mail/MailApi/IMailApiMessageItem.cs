namespace Ixsazo.Mail.MailApi;

/// <summary>Common interface for typed message items (MailItem, ContactItem, etc.).</summary>
public interface IMailApiMessageItem
{
    /// <summary>Gets or sets the subject.</summary>
    string Subject { get; set; }

    /// <summary>Gets or sets the body.</summary>
    string Body { get; set; }

    /// <summary>Returns the message class string.</summary>
    string MessageClass { get; }

    /// <summary>Returns the iten type.</summary>
    MailApiItemType SupportedType { get; }

    /// <summary>Gets the underlying OutlookMessage object.</summary>
    /// <returns>Outlook message.</returns>
    OutlookMessage GetUnderlyingMessage();
}
