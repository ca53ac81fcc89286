namespace Ixsazo.Mail.Clients.Imap;

/// <summary>
/// What the monitoring loop reports when the server sends an EXISTS line for the watched folder.
/// </summary>
public class ImapMonitorEventArgs : EventArgs
{
    /// <summary>Gets the number of messages now in the folder (the EXISTS count, not the number of new ones).</summary>
    public int MessageCount { get; }

    /// <summary>Gets the name of the monitored folder.</summary>
    public string FolderName { get; }

    /// <summary>Initializes a new instance of the <see cref="ImapMonitorEventArgs"/> class.</summary>
    /// <param name="count">The number of messages in the folder.</param>
    /// <param name="folderName">The monitored folder.</param>
    public ImapMonitorEventArgs(int count, string folderName)
    {
        MessageCount = count;
        FolderName = folderName;
    }
}
