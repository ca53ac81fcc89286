/*
 * Holds folder and message counts, a duration and an optional state token, and formats them as one
 * summary line.
 */
namespace Ixsazo.Mail.Clients.Sync;

public class PstSyncReport
{
    public int FoldersSynced { get; set; }
    public int MessagesAdded { get; set; }
    public int MessagesUpdated { get; set; }
    public int MessagesDeleted { get; set; }
    public string? NewSyncStateToken { get; set; }
    public TimeSpan Duration { get; set; }
    
    public override string ToString()
    {
        // F2 rounds seconds to two decimals, so a 1.5-second duration prints as 1.50s.
        return $"Synced {FoldersSynced} folders: {MessagesAdded} added, {MessagesUpdated} updated, {MessagesDeleted} deleted in {Duration.TotalSeconds:F2}s";
    }
}
