namespace Ixsazo.Mail.Clients.Graph;

using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StringTables;

/// <summary>
/// Microsoft Graph/Exchange client implementation.
/// </summary>
public partial class Office365Client : IOffice365Client, IDisposable
{
    /// <summary>
    /// Creates a new mail folder.
    /// </summary>
    /// <param name="displayName">The folder display name.</param>
    /// <param name="parentFolderId">The parent folder ID (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Created folder information.</returns>
    public async Task<GraphFolderInfo> CreateFolderAsync(string displayName, string? parentFolderId, CancellationToken cancellationToken)
    {
        // A null or empty parentFolderId both select the top-level folder path. Otherwise the
        // parent ID is placed between two fixed path segments, so the new folder is created as a
        // child of that folder.
        var folderUrl = string.IsNullOrEmpty(parentFolderId)
            ? string.Concat(this.BaseUserPath, StringTable.gja())
            : string.Concat(this.BaseUserPath, StringTable.gip(), parentFolderId, StringTable.giz());
        // The serializer keeps anonymous member names as written, so the JSON key is exactly
        // "displayName".
        var requestBody = JsonSerializer.Serialize(new { displayName });
        var document = await this.PostJsonAsync(folderUrl, requestBody, cancellationToken).ConfigureAwait(false);
        return this.ParseFolderInfo(document.RootElement);
    }

    /// <summary>
    /// Creates a new draft message in a folder.
    /// </summary>
    /// <param name="folderId">The folder ID to create the message in.</param>
    /// <param name="message">The message content.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Created message information.</returns>
    public async Task<GraphMessageInfo> CreateMessageAsync(string folderId, Mime.MailMessage message, CancellationToken cancellationToken)
    {
        // The check comes first so a null message fails with ArgumentNullException before any of
        // its members are read.
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        var messagesUrl = string.Concat(this.BaseUserPath, StringTable.gip(), folderId, StringTable.gjb());
        // A non-empty HtmlBody always wins and is sent as "html". For example, HtmlBody "" with
        // Body "Hi" sends contentType "text" and content "Hi". From must be set, because its
        // Address is read without a check. An empty To list produces an empty toRecipients array.
        var requestBody = JsonSerializer.Serialize(new
        {
            subject = message.Subject,
            body = new
            {
                contentType = string.IsNullOrEmpty(message.HtmlBody) ? "text" : "html",
                content = string.IsNullOrEmpty(message.HtmlBody) ? message.Body : message.HtmlBody
            },
            from = new
            {
                emailAddress = new { address = message.From.Address, name = message.From.DisplayName }
            },
            toRecipients = message.To.Select(to => new
            {
                emailAddress = new { address = to.Address, name = to.DisplayName }
            }).ToArray()
        });
        var document = await this.PostJsonAsync(messagesUrl, requestBody, cancellationToken).ConfigureAwait(false);
        return this.ParseMessageInfo(document.RootElement);
    }

    /// <summary>
    /// Creates a new draft message in a folder.
    /// </summary>
    /// <param name="folderId">The folder ID to create the message in.</param>
    /// <param name="message">The message content.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Created message information.</returns>
    public async Task<GraphMessageInfo> CreateMessageAsync(string folderId, MailApi.OutlookMessage message, CancellationToken cancellationToken)
    {
        // The check must run before ToMailMessage is called, so a null message is reported as an
        // argument error.
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        // The converted message goes through the MailMessage overload, so both overloads build the
        // same request.
        return await this.CreateMessageAsync(folderId, message.ToMailMessage(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a task.
    /// </summary>
    /// <param name="task">The task.</param>
    /// <param name="listId">The task list ID (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Created task information.</returns>
    private async Task<GraphTaskInfo> CreateTaskInternalAsync(MailApi.MailApiTask task, string? listId, CancellationToken cancellationToken)
    {
    if (task == null)
    {
        throw new ArgumentNullException(nameof(task));
    }

    // Only a null listId falls back to the default list. An empty string is kept, which leaves an
    // empty segment in the URL.
    var usedListId = listId ?? StringTable.ftj();
    var taskUrl = string.Concat(this.BaseUserPath, StringTable.gje(), usedListId, StringTable.gjf());
    var payload = new
    {
        title = task.Subject,
        body = new
        {
            content = task.Body,
            contentType = StringTable.gjg()
        },
        importance = task.Priority switch
        {
            MailApi.MailApiTaskPriority.High => StringTable.gji(),
            MailApi.MailApiTaskPriority.Low => StringTable.gjh(),
            _ => StringTable.fsn()
        },
        status = task.Status == MailApi.MailApiTaskStatus.Complete ? StringTable.gjj() : StringTable.fsm()
    };
    var requestBody = JsonSerializer.Serialize(payload);
    var document = await this.PostJsonAsync(taskUrl, requestBody, cancellationToken).ConfigureAwait(false);
    var doc = document.RootElement;
    // Only Id comes from the server reply. Title, Status and Importance repeat the values that
    // were sent. If "id" is missing or JSON null, the same fallback string is used in both cases.
    return new GraphTaskInfo
    {
        Id = doc.TryGetProperty(StringTable.gcr(), out var idProp) ? idProp.GetString() ?? StringTable.etx() : StringTable.etx(),
        Title = task.Subject,
        Status = payload.status,
        Importance = payload.importance
    };
    }

    /// <summary>
    /// Deletes an attachment of a message.
    /// </summary>
    /// <param name="messageId">The message ID.</param>
    /// <param name="attachmentId">The attachment ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task DeleteAttachmentAsync(string messageId, string attachmentId, CancellationToken cancellationToken)
    {
        // The IDs are inserted into the path exactly as given.
        var attachmentUrl = $"{this.BaseUserPath}{StringTable.gik()}{messageId}{StringTable.gjk()}{attachmentId}";
        var request = await this.CreateRequestAsync(HttpMethod.Delete, attachmentUrl, cancellationToken).ConfigureAwait(false);
        var response = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException. The response body is never read.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes a contact.
    /// </summary>
    /// <param name="contactId">The contact ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task DeleteContactAsync(string contactId, CancellationToken cancellationToken)
    {
        // The contact ID is appended directly to the fixed contacts path.
        var contactUrl = string.Concat(this.BaseUserPath, StringTable.gjl(), contactId);
        var request = await this.CreateRequestAsync(HttpMethod.Delete, contactUrl, cancellationToken).ConfigureAwait(false);
        var response = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes a calendar event.
    /// </summary>
    /// <param name="eventId">The event ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task DeleteEventAsync(string eventId, CancellationToken cancellationToken)
    {
        // The event ID is appended directly to the fixed events path.
        var eventUrl = string.Concat(this.BaseUserPath, StringTable.gjm(), eventId);
        var request = await this.CreateRequestAsync(HttpMethod.Delete, eventUrl, cancellationToken).ConfigureAwait(false);
        var response = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes a mail folder.
    /// </summary>
    /// <param name="folderId">The folder ID to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task DeleteFolderAsync(string folderId, CancellationToken cancellationToken)
    {
        // This uses the same folder path prefix as CreateFolderAsync, with no trailing segment, so
        // it addresses the folder itself.
        var folderUrl = string.Concat(this.BaseUserPath, StringTable.gip(), folderId);
        var request = await this.CreateRequestAsync(HttpMethod.Delete, folderUrl, cancellationToken).ConfigureAwait(false);
        var response = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}
