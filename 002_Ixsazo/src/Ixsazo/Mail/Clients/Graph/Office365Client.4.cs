using Ixsazo.Mail.Clients.Graph.AdHoc;
using Ixsazo.Mail.Clients.Graph.Mime;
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
    #region DeleteMessageAsync

    /// <summary>Deletes the specified Graph message.</summary>
    public async Task DeleteMessageAsync(string messageId, CancellationToken cancellationToken = default)
    {
        var requestUri = $"{BaseUserPath}/messages/{messageId}";
        var request = await CreateRequestAsync(HttpMethod.Delete, requestUri, cancellationToken).ConfigureAwait(false);
        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    #endregion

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
    /// <param name="userId">Mailbox user ID (email address or GUID); null uses the default user ("me").</param>
    /// <param name="messageId">Graph message ID to fetch.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>An OutlookMessage representation of the message.</returns>
    public async Task<OutlookMessage> FetchOutlookMessageAsync(
        string? userId,
        string messageId,
        CancellationToken cancellationToken = default)
    {
        // userId is not passed on; the message is always fetched from the mailbox under
        // BaseUserPath.
        var msg = await FetchMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        return msg.ToMapiMessage();
    }

    #endregion

    #region FetchMessageAsync

    /// <summary>Fetches a single message by its Graph message ID.</summary>
    public async Task<MailMessage> FetchMessageAsync(string messageId, CancellationToken cancellationToken = default)
    {
        var requestUri = $"{BaseUserPath}/messages/{messageId}{StringTable.gjp()}";
        var request = await CreateRequestAsync(HttpMethod.Get, requestUri, cancellationToken).ConfigureAwait(false);
        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // A failed raw request is not thrown here; it falls through to the metadata request, whose
        // own failure handling decides the outcome.
        if (response.IsSuccessStatusCode)
        {
            var mimeContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Raw content is used only when it is non-blank and contains one of the two expected
            // markers; anything else is treated as unusable and the message is rebuilt from its
            // metadata.
            if (!string.IsNullOrWhiteSpace(mimeContent) &&
                (mimeContent.Contains(StringTable.euj()) ||
                 mimeContent.Contains(StringTable.eui())))
            {
                return MailMessage.FromEml(mimeContent);
            }
        }

        // Fallback path: the message is rebuilt from its JSON properties, so attachments,
        // recipients and headers beyond those read below are not carried over.
        var metaUri = $"{BaseUserPath}/messages/{messageId}";
        var metaDoc = await GetJsonAsync(metaUri, cancellationToken).ConfigureAwait(false);
        var root = metaDoc.RootElement;

        var subject = root.TryGetProperty(StringTable.ezq(), out var subjectElem)
            ? subjectElem.GetString() ?? StringTable.etx()
            : StringTable.etx();

        var textBody = StringTable.etx();
        var htmlBody = StringTable.etx();
        if (root.TryGetProperty(StringTable.fad(), out var bodyElem))
        {
            // A missing or null content type falls back to a default, and any type other than the
            // one compared below is stored as plain text.
            var bodyType = bodyElem.TryGetProperty(StringTable.faw(), out var typeElem)
                ? typeElem.GetString() ?? StringTable.gjg()
                : StringTable.gjg();
            var bodyContent = bodyElem.TryGetProperty(StringTable.faz(), out var contentElem)
                ? contentElem.GetString() ?? StringTable.etx()
                : StringTable.etx();
            // The comparison ignores case, so the type string matches regardless of
            // capitalisation.
            if (bodyType.Equals(StringTable.fai(), StringComparison.OrdinalIgnoreCase))
                htmlBody = bodyContent;
            else
                textBody = bodyContent;
        }

        var fromAddress = StringTable.gjq();
        var fromName = StringTable.etx();
        // The sender address keeps its default unless the nested address property is present and
        // non-null.
        if (root.TryGetProperty(StringTable.ezt(), out var fromElem) &&
            fromElem.TryGetProperty(StringTable.faq(), out var emailElem))
        {
            fromAddress = emailElem.TryGetProperty(StringTable.far(), out var addressElem)
                ? addressElem.GetString() ?? fromAddress
                : fromAddress;
            fromName = emailElem.TryGetProperty(StringTable.exp(), out var nameElem)
                ? nameElem.GetString() ?? StringTable.etx()
                : StringTable.etx();
        }

        // The constructor body prefers text; for an HTML-only message the HTML is passed here and
        // is also set as HtmlBody below.
        var typed = new MailMessage(fromAddress, StringTable.gjr(), subject, !string.IsNullOrEmpty(textBody) ? textBody : htmlBody);
        if (!string.IsNullOrEmpty(fromName))
            typed.From.DisplayName = fromName;
        if (!string.IsNullOrEmpty(htmlBody))
            typed.HtmlBody = htmlBody;
        return typed;
    }

    #endregion

    #region GetFolderAsync

    /// <summary>Gets a mail folder by its Graph folder ID.</summary>
    public async Task<GraphFolderInfo> GetFolderAsync(string folderId, CancellationToken cancellationToken = default)
    {
        var requestUri = $"{BaseUserPath}{StringTable.gip()}{folderId}";
        var doc = await GetJsonAsync(requestUri, cancellationToken).ConfigureAwait(false);
        return ParseFolderInfo(doc.RootElement);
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
