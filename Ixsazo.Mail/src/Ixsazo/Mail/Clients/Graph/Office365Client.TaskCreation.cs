/*
 * Turns a MailApiTask into a JSON task, posts it through PostJsonAsync to a URL built from
 * BaseUserPath and a task list ID, and returns a GraphTaskInfo. Only the ID is read from the
 * response; the other fields repeat what was sent.
 */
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

    // Only a null listId falls back to the StringTable value; an empty string is used as given.
    var usedListId = listId ?? StringTable.ftj();
    var taskUrl = string.Concat(this.BaseUserPath, StringTable.gje(), usedListId, StringTable.gjf());
    // Default JsonSerializer options keep these anonymous property names as the JSON keys, e.g.
    // title and body.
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
    var root = document.RootElement;
    // A missing or null id in the response becomes StringTable.etx() rather than null.
    return new GraphTaskInfo
    {
        Id = root.TryGetProperty(StringTable.gcr(), out var idProp) ? idProp.GetString() ?? StringTable.etx() : StringTable.etx(),
        Title = task.Subject,
        Status = payload.status,
        Importance = payload.importance
    };
    }
}
