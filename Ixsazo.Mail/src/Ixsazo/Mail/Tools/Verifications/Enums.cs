/*
 * Handler signatures for three validation events, plus enums for validation depth, outcome codes
 * and message error kinds.
 */
namespace Ixsazo.Mail.Tools.Verifications
{
    public delegate void DomainValidatingEventHandler(object sender, DomainValidatingEventArgs e);

    public delegate void MailServerValidatingEventHandler(object sender, MailServerValidatingEventArgs e);

    public delegate void SyntaxValidatingEventHandler(object sender, SyntaxValidatingEventArgs e);

    /// <summary>
    /// SyntaxAndDomain follows Syntax = 0 and so equals 1, the same as Domain; each pair shares one
    /// value.
    /// </summary>
    public enum ValidationPolicy
    {
        SyntaxOnly,
        Syntax = 0x00,
        SyntaxAndDomain,
        Domain = 0x01
    }

    /// <summary>
    /// Success is zero and every failure is negative.
    /// </summary>
    public enum ValidationResponseCode
    {
        ValidationSuccess = 0x00,
        SyntaxValidationFailed = -1,
        DomainValidationFailed = -2,
        MailServerValidationError = -3,
    }

    public enum MessageValidationErrorType
    {
        MessageStructureError,
        EmailAddressError,
        TransferEncodingError,
        EmptyMessageClassError,
        UnknownFormat
    }
}
