namespace Ixsazo.Mail.Common;

/// <summary>Body content types supported by outlook messages.</summary>
public enum BodyContentType
{
    /// <summary>Plain text.</summary>
    PlainText,

    /// <summary>HTML.</summary>
    Html,

    /// <summary>RTF.</summary>
    Rtf
}
