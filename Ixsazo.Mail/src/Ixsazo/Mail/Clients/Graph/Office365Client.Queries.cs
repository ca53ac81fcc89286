/*
 * Reads messages, attachments, contacts, calendar events, folders and To-Do tasks for the user
 * under BaseUserPath, and turns each JSON response into a list of info objects. Every method takes
 * the same path. It builds a URL from BaseUserPath, fixed StringTable pieces and the caller's
 * arguments, then fetches it with GetJsonAsync. It then looks for an array on the root under the
 * key from StringTable.gjt(). When that key is missing or is not an array, the result is an empty
 * list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using StringTables;

namespace Ixsazo.Mail.Clients.Graph;

/// <summary>
/// Microsoft Graph client for Office 365 Mail/Calendar/Contacts operations.
/// </summary>
public partial class Office365Client : IOffice365Client, IDisposable
{
    /// <summary>
    /// Gets messages from a folder.
    /// </summary>
    public async Task<List<GraphMessageInfo>> GetMessagesAsync(GraphQueryOptions? options, string folder, CancellationToken cancellationToken)
    {
        // A null options object yields the StringTable.gkp() string as the starting query, so the
        // rest of the method never works with null.
        var query = options?.ToQueryString() ?? StringTable.gkp();
        // The gkr fragment is added only when the query does not already contain the gkq text, so
        // it is never appended twice. For example, an empty query becomes fsu() followed by gkr(),
        // while a non-empty query "q" becomes "q" + fjd() + gkr(), with fjd joining the new piece
        // to what is already there.
        if (!query.Contains(StringTable.gkq()))
        {
            query += (query.Length > 0 ? StringTable.fjd() : StringTable.fsu()) + StringTable.gkr();
        }
        
        // folder is placed as is between the gip and gjb pieces, so it must already be in the form
        // the URL path needs. GetFoldersAsync builds its folder path with the same gip prefix.
        var url = BaseUserPath + StringTable.gip() + folder + StringTable.gjb() + query;
        var doc = await this.GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
        
        var messages = new List<GraphMessageInfo>();
        // Every method here reads its result array from this same gjt key on the root element.
        if (doc.RootElement.TryGetProperty(StringTable.gjt(), out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Entries keep the order in which they appear in the response array. The mapping
                // of each one is left to ParseMessageInfo.
                messages.Add(this.ParseMessageInfo(item));
            }
        }
        
        return messages;
    }
    
    /// <summary>
    /// Gets attachments for a message.
    /// </summary>
    public async Task<List<GraphAttachmentInfo>> GetAttachmentsAsync(string messageId, CancellationToken cancellationToken)
    {
        // messageId is concatenated as is between the gik and gil pieces.
        var url = BaseUserPath + StringTable.gik() + messageId + StringTable.gil();
        var doc = await this.GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
        
        var attachments = new List<GraphAttachmentInfo>();
        if (doc.RootElement.TryGetProperty(StringTable.gjt(), out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // When a property is absent or JSON null, Id and Name fall back to etx(),
                // ContentType to exn(), and ContentId to null. Size becomes 0 when absent, and
                // GetInt32 throws if the value is not a number that fits an int. IsInline is false
                // when absent, while a present non-boolean value makes GetBoolean throw.
                var attachment = new GraphAttachmentInfo
                {
                    Id = item.TryGetProperty(StringTable.gcr(), out var id) ? id.GetString() ?? StringTable.etx() : StringTable.etx(),
                    Name = item.TryGetProperty(StringTable.exp(), out var name) ? name.GetString() ?? StringTable.etx() : StringTable.etx(),
                    ContentType = item.TryGetProperty(StringTable.faw(), out var ct) ? ct.GetString() ?? StringTable.exn() : StringTable.exn(),
                    Size = item.TryGetProperty(StringTable.gju(), out var size) ? size.GetInt32() : 0,
                    IsInline = item.TryGetProperty(StringTable.gjv(), out var inline) && inline.GetBoolean(),
                    ContentId = item.TryGetProperty(StringTable.gjw(), out var cid) ? cid.GetString() : null
                };
                
                // Get content if present
                if (item.TryGetProperty(StringTable.gjx(), out var content))
                {
                    // GetString returns null for a JSON null and throws for a non-string value.
                    // Null or empty content leaves ContentBytes unset.
                    var base64 = content.GetString();
                    if (!string.IsNullOrEmpty(base64))
                    {
                        // Convert.FromBase64String throws FormatException on malformed input,
                        // which ends the whole call rather than skipping this one attachment.
                        attachment.ContentBytes = Convert.FromBase64String(base64);
                    }
                }
                
                attachments.Add(attachment);
            }
        }
        
        return attachments;
    }
    
    /// <summary>
    /// Gets contacts.
    /// </summary>
    public async Task<List<GraphContactInfo>> GetContactsAsync(int top, CancellationToken cancellationToken)
    {
        // top is written as a decimal integer between gjy and gjz with no range check, so zero or
        // negative values are sent unchanged.
        var url = $"{BaseUserPath}{StringTable.gjy()}{top}{StringTable.gjz()}";
        var doc = await this.GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
        
        var contacts = new List<GraphContactInfo>();
        if (doc.RootElement.TryGetProperty(StringTable.gjt(), out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Id and DisplayName fall back to etx(). The given name, surname, mobile phone,
                // company and job title stay null when absent.
                var contact = new GraphContactInfo
                {
                    Id = item.TryGetProperty(StringTable.gcr(), out var id) ? id.GetString() ?? StringTable.etx() : StringTable.etx(),
                    DisplayName = item.TryGetProperty(StringTable.fas(), out var dn) ? dn.GetString() ?? StringTable.etx() : StringTable.etx(),
                    GivenName = item.TryGetProperty(StringTable.gka(), out var gn) ? gn.GetString() : null,
                    Surname = item.TryGetProperty(StringTable.gkb(), out var sn) ? sn.GetString() : null,
                    MobilePhone = item.TryGetProperty(StringTable.gkc(), out var mp) ? mp.GetString() : null,
                    CompanyName = item.TryGetProperty(StringTable.gkd(), out var cn) ? cn.GetString() : null,
                    JobTitle = item.TryGetProperty(StringTable.gke(), out var jt) ? jt.GetString() : null
                };
                
                // Get first email address
                if (item.TryGetProperty(StringTable.gkf(), out var emails) && emails.ValueKind == JsonValueKind.Array && emails.GetArrayLength() > 0)
                {
                    // Only the first array entry is read, and the length check above guarantees
                    // that index 0 exists. Further addresses are ignored, and if this entry lacks
                    // the far property, EmailAddress is null.
                    var firstEmail = emails[0];
                    contact.EmailAddress = firstEmail.TryGetProperty(StringTable.far(), out var addr) ? addr.GetString() : null;
                }
                
                contacts.Add(contact);
            }
        }
        
        return contacts;
    }
    
    /// <summary>
    /// Gets calendar events.
    /// </summary>
    public async Task<List<GraphEventInfo>> GetCalendarEventsAsync(int top, CancellationToken cancellationToken)
    {
        // top is inserted between gkg and gkh without validation, the same way GetContactsAsync
        // does it.
        var url = $"{BaseUserPath}{StringTable.gkg()}{top}{StringTable.gkh()}";
        var doc = await this.GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
        
        var events = new List<GraphEventInfo>();
        if (doc.RootElement.TryGetProperty(StringTable.gjt(), out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Id, Subject and BodyPreview default to etx(), and WebLink stays null when
                // absent. IsAllDay is true only when the property is present and true.
                var evt = new GraphEventInfo
                {
                    Id = item.TryGetProperty(StringTable.gcr(), out var id) ? id.GetString() ?? StringTable.etx() : StringTable.etx(),
                    Subject = item.TryGetProperty(StringTable.ezq(), out var subj) ? subj.GetString() ?? StringTable.etx() : StringTable.etx(),
                    BodyPreview = item.TryGetProperty(StringTable.gcw(), out var body) ? body.GetString() ?? StringTable.etx() : StringTable.etx(),
                    IsAllDay = item.TryGetProperty(StringTable.gki(), out var allDay) && allDay.GetBoolean(),
                    WebLink = item.TryGetProperty(StringTable.gda(), out var link) ? link.GetString() : null
                };
                
                // Parse start time
                if (item.TryGetProperty(StringTable.gkj(), out var startProp) && 
                    startProp.TryGetProperty(StringTable.gkk(), out var startTime))
                {
                    // The time text is read from the gkk property nested inside the start object.
                    // Text that DateTimeOffset.TryParse cannot read, parsed with the current
                    // culture, leaves StartDateTime as initialized instead of throwing.
                    if (DateTimeOffset.TryParse(startTime.GetString(), out var start))
                        evt.StartDateTime = start;
                }
                
                // Parse end time
                if (item.TryGetProperty(StringTable.gkl(), out var endProp) && 
                    endProp.TryGetProperty(StringTable.gkk(), out var endTime))
                {
                    // The end is parsed separately from the start, so an event can end up with an
                    // end but no start, or the reverse.
                    if (DateTimeOffset.TryParse(endTime.GetString(), out var end))
                        evt.EndDateTime = end;
                }
                
                // Parse location
                if (item.TryGetProperty(StringTable.gkm(), out var loc) && 
                    loc.TryGetProperty(StringTable.fas(), out var locName))
                {
                    // Location is read from the nested location object using the same fas key as a
                    // contact's display name. A JSON null becomes etx(), and a missing property
                    // leaves Location as initialized.
                    evt.Location = locName.GetString() ?? StringTable.etx();
                }
                
                events.Add(evt);
            }
        }
        
        return events;
    }
    
    /// <summary>
    /// Gets folders in a parent folder.
    /// </summary>
    public async Task<List<GraphFolderInfo>> GetFoldersAsync(string? parentFolder, CancellationToken cancellationToken)
    {
        // string.IsNullOrEmpty means both null and "" select the gko path. Any other value is
        // placed between gip and gkn.
        var url = string.IsNullOrEmpty(parentFolder) 
            ? BaseUserPath + StringTable.gko()
            : BaseUserPath + StringTable.gip() + parentFolder + StringTable.gkn()
        ;
        
        var doc = await this.GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
        
        var folders = new List<GraphFolderInfo>();
        if (doc.RootElement.TryGetProperty(StringTable.gjt(), out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Each folder entry is mapped by ParseFolderInfo, in response order.
                folders.Add(this.ParseFolderInfo(item));
            }
        }
        
        return folders;
    }
    
    /// <summary>
    /// Gets tasks (To-Do).
    /// </summary>
    public async Task<List<GraphTaskInfo>> GetTasksAsync(string? listId, int top, CancellationToken cancellationToken)
    {
        // Only null is replaced with ftj(). An empty listId stays empty and leaves nothing between
        // gje and gks in the URL, unlike GetFoldersAsync, which treats "" the same as null.
        var folder = listId ?? StringTable.ftj();
        var url = $"{BaseUserPath}{StringTable.gje()}{folder}{StringTable.gks()}{top}";
        
        var doc = await this.GetJsonAsync(url, cancellationToken).ConfigureAwait(false);
        
        var tasks = new List<GraphTaskInfo>();
        if (doc.RootElement.TryGetProperty(StringTable.gjt(), out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Status falls back to fsm() and Importance to fsn() when absent or null, and Id
                // and Title fall back to etx().
                var task = new GraphTaskInfo
                {
                    Id = item.TryGetProperty(StringTable.gcr(), out var id) ? id.GetString() ?? StringTable.etx() : StringTable.etx(),
                    Title = item.TryGetProperty(StringTable.gkt(), out var title) ? title.GetString() ?? StringTable.etx() : StringTable.etx(),
                    Status = item.TryGetProperty(StringTable.gku(), out var status) ? status.GetString() ?? StringTable.fsm() : StringTable.fsm(),
                    Importance = item.TryGetProperty(StringTable.gkv(), out var imp) ? imp.GetString() ?? StringTable.fsn() : StringTable.fsn()
                };
                
                // Parse due date
                if (item.TryGetProperty(StringTable.gkw(), out var due) && 
                    due.TryGetProperty(StringTable.gkk(), out var dueTime))
                {
                    // Only the gkk property inside the due object is read. An unparseable value
                    // leaves DueDateTime as initialized.
                    if (DateTimeOffset.TryParse(dueTime.GetString(), out var dueDate))
                        task.DueDateTime = dueDate;
                }
                
                tasks.Add(task);
            }
        }
        
        return tasks;
    }
}
