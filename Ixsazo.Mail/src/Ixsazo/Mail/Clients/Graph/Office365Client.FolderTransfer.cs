using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StringTables;

namespace Ixsazo.Mail.Clients.Graph;

/// <summary>
/// Microsoft Graph API client for Ixsazo.Mail that implements the Microsoft Graph REST API directly.
/// This client provides modern Graph API capabilities while maintaining compatibility with the Ixsazo.Mail API.
/// </summary>
public partial class Office365Client : IOffice365Client, IDisposable
{
    #region DeleteMessageAsync (folder-scoped)

    /// <summary>Deletes a message from the specified folder via Microsoft Graph.</summary>
    public async Task DeleteMessageAsync(string? folderId, string messageId, CancellationToken cancellationToken = default)
    {
        var effectiveFolder = folderId ?? StringTable.ftj();
        var requestUri = $"{BaseUserPath}{StringTable.gje()}{effectiveFolder}{StringTable.gjn()}{messageId}";
        var request = await CreateRequestAsync(HttpMethod.Delete, requestUri, cancellationToken).ConfigureAwait(false);
        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    #endregion

    #region ExportFolderAsync

    /// <summary>
    /// Lists up to <paramref name="maxCount"/> messages, fetches each one and writes it
    /// into a new Unicode PST file. Returns the number of exported messages.
    /// </summary>
    public async Task<int> ExportFolderAsync(
        string folderName,
        string filePath,
        int maxCount,
        Action<int, int>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Only the file path is checked; a null, empty or whitespace path is rejected before any
        // request is sent or file is created.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentNullException(StringTable.eyq());

        // maxCount becomes the Graph page size, so at most that many messages are exported even if
        // the folder holds more.
        var messages = await ListMessagesAsync(folderName, new GraphQueryOptions { Top = maxCount }, cancellationToken).ConfigureAwait(false);

        // The archive file is created before the loop, so a cancellation or failed fetch part-way
        // leaves a file holding only the messages added so far.
        using var dataFile = OutlookDataFile.Create(filePath, FileFormatVersion.Unicode, FileFormat.Pst);
        var targetFolder = dataFile.RootFolder.AddSubFolder(StringTable.gjo() + folderName, StringTable.etw());
        var exportedCount = 0;
        // The progress total is fixed from the listed messages, so the callback reports (done,
        // total) with done running from 1 up to total.
        var totalCount = messages.Count;

        foreach (var info in messages)
        {
            // Cancellation is checked once per message, between fetches, so a message already
            // fetched is still added before the next check.
            cancellationToken.ThrowIfCancellationRequested();
            var message = await FetchMessageAsync(info.Id, cancellationToken).ConfigureAwait(false);
            targetFolder.AddMessage(message.ToMapiMessage());
            exportedCount++;
            progressCallback?.Invoke(exportedCount, totalCount);
        }

        return exportedCount;
    }

    #endregion

    #region FetchOutlookMessageAsync

    /// <summary>
    /// Fetches a single message by its Graph message ID.
    /// Returns an OutlookMessage for interoperability with the rest of Ixsazo.Mail.
    /// </summary>
    /// <param name="userId">Mailbox user ID (email address or GUID); null uses this client's <see cref="TargetUserId"/>.</param>
    /// <param name="messageId">Graph message ID to fetch.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>An OutlookMessage representation of the message.</returns>
    public async Task<OutlookMessage> FetchOutlookMessageAsync(
        string? userId,
        string messageId,
        CancellationToken cancellationToken = default)
    {
        // A given userId fetches from that user's mailbox through a client for that user.
        var client = userId == null ? this : ForUser(userId);
        var msg = await client.FetchMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        return msg.ToMapiMessage();
    }

    #endregion

    #region ImportMessagesAsync

    /// <summary>
    /// Reads all messages from an existing PST file and creates them in the given folder.
    /// Returns the number of imported messages.
    /// </summary>
    public async Task<int> ImportMessagesAsync(
        string filePath,
        string folderName,
        Action<int, int>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // The file is checked up front so a missing archive fails with its path before the archive
        // is opened.
        if (!File.Exists(filePath))
            throw new FileNotFoundException(StringTable.gjs(), filePath);

        using var dataFile = OutlookDataFile.FromFile(filePath, true);
        var messages = new List<MailMessage>();
        // All messages are gathered into memory before any upload, which fixes the progress total
        // but holds the whole archive's messages at once.
        CollectMessages(dataFile.RootFolder, messages);

        var importedCount = 0;
        var totalCount = messages.Count;

        foreach (var message in messages)
        {
            // Messages created before a cancellation or a failed create stay in the target folder;
            // the count returned covers only completed creates.
            cancellationToken.ThrowIfCancellationRequested();
            await CreateMessageAsync(folderName, message, cancellationToken).ConfigureAwait(false);
            importedCount++;
            progressCallback?.Invoke(importedCount, totalCount);
        }

        return importedCount;
    }

    #endregion
}
