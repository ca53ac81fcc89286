namespace Ixsazo.Mail.Clients.Sync;

public class PstSyncOptions
{
    public bool Incremental { get; set; } = true;
    /// <summary>
    /// Off by default, so deletions on the server are not removed from the local file unless
    /// requested.
    /// </summary>
    public bool MirrorDeletions { get; set; } = false;
    
    public bool IncludeSubfolders { get; set; } = true;
    public bool DownloadAttachments { get; set; } = true;

    /// <summary>
    /// Optional persisted sync-state blob from a previous run.
    /// </summary>
    public string? SavedSyncState { get; set; }
}
