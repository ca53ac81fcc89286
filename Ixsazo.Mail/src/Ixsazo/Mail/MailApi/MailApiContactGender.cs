namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Gneders of a contact.
/// </summary>
public enum MailApiContactGender
{
    /// <summary>Unknown or unspecified.</summary>
    Unspecified = 0,

    /// <summary>Female.</summary>
    Female = 1,

    /// <summary>Male.</summary>
    Male = 2
}
