namespace Ixsazo.Mail.Common;

/// <summary>Outlook file formats.</summary>
public enum FileFormat
{
    /// <summary>Personal folders.</summary>
    Pst,

    /// <summary>Offline folders.</summary>
    Ost
}
