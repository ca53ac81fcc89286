namespace Ixsazo.Mail.Thunderbird;

/// <summary>
/// Fixed names and markers of a Thunderbird mail store.
/// </summary>
internal static class ThunderbirdConstants
{
    /// <summary>
    /// First line of a Mork summary (.msf) file, written into a new index stub.
    /// </summary>
    public const string MsfMagicHex = "// <!-- <mdb:mork:z v=\"1.4\"/> -->";

    /// <summary>
    /// Folder that receives messages added without a folder path, and the folder a flat mailbox
    /// stands for.
    /// </summary>
    public const string InboxFolderName = "Inbox";
}
