namespace Ixsazo.Mail.Tools.Verifications
{
    /// <summary>
    /// Carried by <see cref="DomainValidatingEventHandler"/>. Nothing raises it.
    /// </summary>
    public class DomainValidatingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carried by <see cref="MailServerValidatingEventHandler"/>. Nothing raises it.
    /// </summary>
    public class MailServerValidatingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carried by <see cref="SyntaxValidatingEventHandler"/>. Nothing raises it.
    /// </summary>
    public class SyntaxValidatingEventArgs : EventArgs
    {
    }
}
