using Ixsazo.Mail.Clients.Exchange;
using Ixsazo.Mail.Clients.Graph;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using System.Text;

namespace Ixsazo.Mail.Clients.Sync;

/// <summary>
/// Provides synchronization utilities between server mailbox folders and local PST data files.
/// </summary>
public static class ExchangeDataSynchronizer
{
    /// <summary>
    /// Synchronizes messages from a remote Exchange Web Services endpoint directly into a local PST target.
    /// </summary>
    /// <param name="ewsClient">The connected EWS client session.</param>
    /// <param name="pst">The target local OutlookDataFile instance to write to.</param>
    /// <param name="exchangeFolderUri">The remote folder distinguished name qualifier (e.g., Inbox, SentItems).</param>
    /// <param name="options">Synchronization configuration options.</param>
    /// <param name="token">Cancellation options.</param>
    /// <returns>A sync report summary of changed entities.</returns>
    public static async Task<PstSyncReport> SyncEwsToPstAsync(
        IExchangeService ewsClient,
        OutlookDataFile pst,
        string exchangeFolderUri = "inbox",
        PstSyncOptions? options = null,
        CancellationToken token = default)
    {
        if (ewsClient == null) throw new ArgumentNullException(nameof(ewsClient));
        if (pst == null) throw new ArgumentNullException(nameof(pst));
        // With no options given, the defaults apply, and whether a full or an incremental run
        // happens depends on them.
        options ??= new PstSyncOptions();

        DateTime startTime = DateTime.UtcNow;
        PstSyncReport report = new();

        // Find or create local target folder in PST
        DataFolder localFolder = ResolveLocalStandardFolder(pst, exchangeFolderUri);
        // Each sync touches exactly one folder, so this count is always 1.
        report.FoldersSynced++;

        if (options.Incremental)
        {
            // Run incremental EWS sync state loop
            SyncState state = new SyncState(exchangeFolderUri, options.SavedSyncState ?? string.Empty);
            SyncFolderResult ewsResult = await ewsClient.SyncFolderAsync(state, token).ConfigureAwait(false);

            // Process New and Updated items
            foreach (ExchangeMessageSummary item in ewsResult.NewItems)
            {
                OutlookMessage mapiMsg = await ewsClient.FetchItemAsync(item.UniqueUri, token).ConfigureAwait(false);
                LinkToServerItem(mapiMsg, item.UniqueUri);
                localFolder.AddMessage(mapiMsg);
                report.MessagesAdded++;
            }

            // Changed items are fetched in full and replace their local copy; they count toward
            // MessagesUpdated instead of MessagesAdded.
            foreach (ExchangeMessageSummary item in ewsResult.ChangedItems)
            {
                OutlookMessage mapiMsg = await ewsClient.FetchItemAsync(item.UniqueUri, token).ConfigureAwait(false);
                LinkToServerItem(mapiMsg, item.UniqueUri);
                if (AddOrUpdate(localFolder, mapiMsg)) report.MessagesUpdated++;
                else report.MessagesAdded++;
            }

            // Deletions are mirrored only when MirrorDeletions is set; the report counts the local
            // copies removed.
            if (options.MirrorDeletions && ewsResult.DeletedItems.Count > 0)
            {
                report.MessagesDeleted += DeleteLocalCopies(localFolder, ewsResult.DeletedItems);
            }

            // Keep this token and pass it back as SavedSyncState on the next incremental run, so
            // that only the changes after this point are returned.
            report.NewSyncStateToken = ewsResult.SyncObject.ItemsSyncState;
        }
        else
        {
            // Full fetch
            ExchangeMessageSummaryCollection fullSet = await ewsClient.ListMessagesAsync(exchangeFolderUri, token).ConfigureAwait(false);
            foreach (ExchangeMessageSummary item in fullSet)
            {
                OutlookMessage mapiMsg = await ewsClient.FetchItemAsync(item.UniqueUri, token).ConfigureAwait(false);
                LinkToServerItem(mapiMsg, item.UniqueUri);
                localFolder.AddMessage(mapiMsg);
                report.MessagesAdded++;
            }
        }

        // The file is saved once, after all messages are written. If a fetch fails or the token is
        // cancelled midway, this line is not reached and the method throws.
        pst.Save();
        report.Duration = DateTime.UtcNow - startTime;
        return report;
    }

    /// <summary>
    /// Synchronizes messages from a remote Microsoft Graph endpoint directly into a local PST target.
    /// </summary>
    /// <param name="graphClient">The connected Microsoft Graph REST client.</param>
    /// <param name="pst">The target local OutlookDataFile instance to write to.</param>
    /// <param name="graphFolderId">The target Graph folder ID (e.g. "inbox" or explicit GUID id).</param>
    /// <param name="options">Synchronization configuration.</param>
    /// <param name="token">Cancellation options.</param>
    /// <returns>A sync report summary of changes applied.</returns>
    public static async Task<PstSyncReport> SyncGraphToPstAsync(
        IOffice365Client graphClient,
        OutlookDataFile pst,
        string graphFolderId = "inbox",
        PstSyncOptions? options = null,
        CancellationToken token = default)
    {
        if (graphClient == null) throw new ArgumentNullException(nameof(graphClient));
        if (pst == null) throw new ArgumentNullException(nameof(pst));
        options ??= new PstSyncOptions();

        DateTime startTime = DateTime.UtcNow;
        PstSyncReport report = new();

        DataFolder localFolder = ResolveLocalStandardFolder(pst, graphFolderId);
        report.FoldersSynced++;

        if (options.Incremental)
        {
            // Here the saved state is passed through unchanged, including null; the Graph client
            // decides how to treat a first run.
            GraphDeltaResult delta = await graphClient.SyncFolderAsync(graphFolderId, options.SavedSyncState, token).ConfigureAwait(false);

            // Graph reports new and changed messages together; one that already has a local copy
            // replaces it and counts as updated, the others count as added.
            foreach (GraphMessageInfo msg in delta.NewOrUpdatedMessages)
            {
                OutlookMessage mapiMsg = await graphClient.FetchMapiMessageAsync(msg.Id, token).ConfigureAwait(false);
                LinkToServerItem(mapiMsg, msg.Id);
                if (AddOrUpdate(localFolder, mapiMsg)) report.MessagesUpdated++;
                else report.MessagesAdded++;
            }

            if (options.MirrorDeletions && delta.DeletedMessageIds.Count > 0)
            {
                report.MessagesDeleted += DeleteLocalCopies(localFolder, delta.DeletedMessageIds);
            }

            // Store the returned delta token as the next run's SavedSyncState; the Graph and EWS
            // tokens come from different services and cannot be swapped.
            report.NewSyncStateToken = delta.DeltaToken;
        }
        else
        {
            // Full list import
            List<GraphMessageInfo> fullList = await graphClient.ListMessagesAsync(graphFolderId, 100, token).ConfigureAwait(false);
            foreach (GraphMessageInfo msg in fullList)
            {
                OutlookMessage mapiMsg = await graphClient.FetchMapiMessageAsync(msg.Id, token).ConfigureAwait(false);
                LinkToServerItem(mapiMsg, msg.Id);
                localFolder.AddMessage(mapiMsg);
                report.MessagesAdded++;
            }
        }

        pst.Save();
        report.Duration = DateTime.UtcNow - startTime;
        return report;
    }

    /// <summary>
    /// Uploads all messages from a local PST folder to a remote Exchange EWS folder.
    /// </summary>
    public static async Task<int> UploadPstToEwsAsync(
        OutlookDataFile pst,
        IExchangeService ewsClient,
        StandardFolder sourcePstFolder = StandardFolder.Inbox,
        string targetExchangeFolderUri = "inbox",
        CancellationToken token = default)
    {
        // With create set to true, an empty predefined folder is made when it is missing, and the
        // upload then returns 0.
        DataFolder? pstFolder = pst.GetPredefinedFolder(sourcePstFolder, createIfNotExist: true);
        if (pstFolder == null) return 0;

        int uploaded = 0;
        // Messages are uploaded one at a time, so the count only covers appends that have
        // completed. If one append fails, the messages sent before it stay on the server.
        foreach (OutlookMessage mapi in pstFolder.GetMessages())
        {
            await ewsClient.AppendMessageAsync(targetExchangeFolderUri, mapi, token).ConfigureAwait(false);
            uploaded++;
        }
        return uploaded;
    }

    /// <summary>
    /// Uploads all messages from a local PST folder to a remote Microsoft Graph folder.
    /// </summary>
    public static async Task<int> UploadPstToGraphAsync(
        OutlookDataFile pst,
        IOffice365Client graphClient,
        StandardFolder sourcePstFolder = StandardFolder.Inbox,
        string targetGraphFolderId = "inbox",
        CancellationToken token = default)
    {
        DataFolder? pstFolder = pst.GetPredefinedFolder(sourcePstFolder, createIfNotExist: true);
        if (pstFolder == null) return 0;

        int uploaded = 0;
        foreach (OutlookMessage mapi in pstFolder.GetMessages())
        {
            await graphClient.CreateMessageAsync(targetGraphFolderId, mapi, token).ConfigureAwait(false);
            uploaded++;
        }
        return uploaded;
    }

    /// <summary>
    /// Replaces the local copy of a message (found by its Internet message id) and returns true,
    /// or adds the message when it has none and returns false.
    /// </summary>
    private static bool AddOrUpdate(DataFolder folder, OutlookMessage message)
    {
        OutlookMessage? local = string.IsNullOrEmpty(message.InternetMessageId) ? null
            : folder.GetMessages().FirstOrDefault(m => m.InternetMessageId == message.InternetMessageId);
        if (local == null)
        {
            folder.AddMessage(message);
            return false;
        }
        message.EntryId = local.EntryId;
        return folder.UpdateMessage(message);
    }

    /// <summary>
    /// Source key (PidTagSourceKey) under which a local copy keeps its server item id, as UTF-8.
    /// </summary>
    private const uint ServerItemIdTag = 0x65E00102;

    private static void LinkToServerItem(OutlookMessage message, string serverId) =>
        message.SetProperty(new MailApiProperty(ServerItemIdTag, Encoding.UTF8.GetBytes(serverId)));

    /// <summary>
    /// Removes the local copies of the given server items and returns how many were removed.
    /// </summary>
    private static int DeleteLocalCopies(DataFolder folder, List<string> serverIds)
    {
        List<OutlookMessage> copies = folder.GetMessages().Where(m => m.GetBinaryProperty(ServerItemIdTag) is byte[] id
            && serverIds.Contains(Encoding.UTF8.GetString(id))).ToList();
        copies.ForEach(copy => folder.DeleteMessage(copy));
        return copies.Count;
    }

    /// <summary>
    /// Helper to map recognized folder names to standard local PST folders, creating them if missing.
    /// </summary>
    private static DataFolder ResolveLocalStandardFolder(OutlookDataFile pst, string uriOrId)
    {
        // Matching against the well-known names ignores case, but a custom folder is created under
        // the name exactly as given, so "Archive" and "archive" end up as two separate local
        // folders.
        string lowerUri = uriOrId.ToLowerInvariant();

        // Each standard folder is created if it is missing, which lets the results be
        // dereferenced.
        if (lowerUri == ComplianceResources.WellKnownFolders.Inbox)
            return pst.GetPredefinedFolder(StandardFolder.Inbox, true)!;
        if (lowerUri == ComplianceResources.WellKnownFolders.SentItems || lowerUri == ComplianceResources.WellKnownFolders.SentMail)
            return pst.GetPredefinedFolder(StandardFolder.SentItems, true)!;
        if (lowerUri == ComplianceResources.WellKnownFolders.Drafts)
            return pst.GetPredefinedFolder(StandardFolder.Drafts, true)!;
        if (lowerUri == ComplianceResources.WellKnownFolders.DeletedItems || lowerUri == ComplianceResources.WellKnownFolders.TrashBin)
            return pst.GetPredefinedFolder(StandardFolder.DeletedItems, true)!;
        if (lowerUri == ComplianceResources.WellKnownFolders.Outbox)
            return pst.GetPredefinedFolder(StandardFolder.Outbox, true)!;

        // Resolve or create a custom child folder by name
        return pst.RootFolder.GetSubFolder(uriOrId, true) ?? pst.RootFolder.AddSubFolder(uriOrId, ComplianceResources.DataFileDefaults.ContainerMessageClass);
    }
}
