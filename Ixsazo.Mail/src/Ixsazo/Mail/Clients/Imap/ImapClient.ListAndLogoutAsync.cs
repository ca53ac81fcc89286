/*
 * Runs four IMAP operations on the client: fetching one raw message by uid, listing folders,
 * reading message info for a folder, and logging out. Each one makes sure a session or folder is
 * in place, takes a fresh tag from NextTag, sends one command line that starts with that tag, and
 * reads the reply that ends with the same tag. Three of them check the tagged status with
 * CheckTaggedStatus before returning. The two fetch methods depend on CurrentFolder and select a
 * fixed default folder when none is selected.
 */
using System.Text.RegularExpressions;
using StringTables;

namespace Ixsazo.Mail.Clients.Imap;

public partial class ImapClient : EmailClient, IImapClient, IDisposable
{
    public async Task<string> FetchRawEmlByUidAsync(string uid,
        CancellationToken cancellationToken = default)
    {
        // Connects and logs in first when there is no authenticated session yet.
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
        // A folder must be selected before fetching by uid, so the fixed default folder is
        // selected when none is, passing false as the second argument.
        if (string.IsNullOrEmpty(CurrentFolder))
            await SelectFolderAsync(StringTable.fzo(), false, cancellationToken).ConfigureAwait(false);
        string tag = NextTag();
        string command = tag + StringTable.gaf() + uid + StringTable.gam();
        await SendLineAsync(command).ConfigureAwait(false);
        // The reply is read as a literal bound to this command's tag, and no tagged status check
        // is made in this method.
        return await ReadLiteralResponseAsync(tag).ConfigureAwait(continueOnCapturedContext: false);
    }

    public async Task<ImapFolderCollection> GetFoldersAsync(string? referenceName = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
        // With no reference name a fixed argument is sent; otherwise the escaped name is wrapped
        // on both sides by the same delimiter.
        string arg = string.IsNullOrEmpty(referenceName) ? StringTable.fyn() : (StringTable.fdw() + EscapeQuoted(referenceName) + StringTable.fdw());
        string tag = NextTag();
        string command = tag + StringTable.fyo() + arg + StringTable.fyp();
        await SendLineAsync(command).ConfigureAwait(false);
        var (lines, status) = await ReadTaggedResponseAsync(tag).ConfigureAwait(continueOnCapturedContext: false);
        // The status is checked before any line is parsed, so a failing reply returns no
        // collection.
        CheckTaggedStatus(status, StringTable.fxh(), tag);
        ImapFolderCollection folders = new ImapFolderCollection();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fyq(), StringComparison.OrdinalIgnoreCase))
            {
                // Only lines with the fixed prefix reach this parser, and a null result is skipped
                // rather than added.
                ImapFolder folder = ParseFolderListLine(line);
                if (folder != null)
                    folders.Add(folder);
            }
        }

        return folders;
    }
    
    public async Task<ImapMessageInfoCollection> FetchMessagesInfoAsync(string? folderName = null,
        CancellationToken cancellationToken = default)
    {
        // Reselects only when a name is given and differs from CurrentFolder ignoring case, so
        // "inbox" against "INBOX" keeps the current selection. With no name, the default is
        // selected only when nothing is selected yet.
        if (!string.IsNullOrEmpty(folderName) && !string.Equals(CurrentFolder, folderName, StringComparison.OrdinalIgnoreCase))
            await SelectFolderAsync(folderName, false, cancellationToken).ConfigureAwait(false);
        else if (string.IsNullOrEmpty(CurrentFolder))
            await SelectFolderAsync(StringTable.fzo(), false, cancellationToken).ConfigureAwait(false);
        string tag = NextTag();
        string command = tag + StringTable.gaa();
        await SendLineAsync(command).ConfigureAwait(false);
        var (lines, status) = await ReadTaggedResponseAsync(tag).ConfigureAwait(continueOnCapturedContext: false);
        CheckTaggedStatus(status, StringTable.gab(), tag);
        return ParseMessageInfos(lines);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
        string tag = NextTag();
        string command = tag + StringTable.fya();
        await SendLineAsync(command).ConfigureAwait(false);
        // The response lines are discarded, and only the tagged status is checked.
        var (_, status) = await ReadTaggedResponseAsync(tag).ConfigureAwait(continueOnCapturedContext: false);
        CheckTaggedStatus(status, StringTable.fwj(), tag);
    }
}
