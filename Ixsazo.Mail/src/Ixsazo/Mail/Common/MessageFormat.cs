namespace Ixsazo.Mail.Common;

/// <summary>MIME message format.</summary>
public enum MessageFormat
{
    /// <summary>The MIME message format based on RFC 2822.</summary>
    Eml,

    /// <summary>The Outlook MSG (compound file) message format.</summary>
    Msg,

    /// <summary>The plain text message format.</summary>
    Txt,

    /// <summary>The MAPI message format.</summary>
    Tnef
}
