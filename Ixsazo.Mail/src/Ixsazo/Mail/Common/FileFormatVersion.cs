namespace Ixsazo.Mail.Common;

/// <summary>Outlook file format versions.</summary>
public enum FileFormatVersion
{
    /// <summary>The lowest version number of the unicode formats (Outlook 2003 and later).</summary>
    Office2003 = 20,

    /// <summary>Outlook 2003-2010/365 unicode PST.</summary>
    Unicode = 0x17,

    /// <summary>Outlook 97-2002 ANSI PST.</summary>
    Ansi = 14,

    /// <summary>Outlook 2003-2010/365 ANSI OST.</summary>
    AnsiOst = 15,

    /// <summary>Outlook 2013-2016 unicode OST.</summary>
    UnicodeOst = 21,

    /// <summary>Outlook 2013-2016 unicode with 4K pages PST.</summary>
    Unicode4k = 36
}
