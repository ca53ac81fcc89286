using System.Text.RegularExpressions;
using Ixsazo.Mail.Accounts;
using Ixsazo.Mail.Messages;
using StringTables;

namespace Ixsazo.Mail.Clients.Imap;

public partial class ImapClient : EmailClient, IImapClient, IDisposable
{
    public async Task<string> FetchRawEmlByUidAsync(string uid,
        CancellationToken cancellationToken = default)
    {
        // Pending server lines are drained first so that leftover untagged output from an earlier
        // command is not read as part of this command's reply.
        await DrainResponsesAsync(cancellationToken).ConfigureAwait(false);
        // A per-message fetch works only on a selected folder, so a default folder is selected
        // when none is current yet.
        if (string.IsNullOrEmpty(CurrentFolder))
            await SelectFolderAsync(StringTable.fzo(), false, cancellationToken).ConfigureAwait(false);
        // Each command gets a fresh tag so its tagged completion can be told apart from other
        // replies.
        string text = NextTag();
        string command = text + StringTable.gaf() + uid + StringTable.gam();
        await SendLineAsync(command).ConfigureAwait(false);
        // The message comes back as a literal, so it is read as a block until the tagged line that
        // matches this command's tag.
        return await ReadLiteralResponseAsync(text).ConfigureAwait(continueOnCapturedContext: false);
    }

    public async Task<ImapFolder> GetFolderInfoAsync(string folderName,
        CancellationToken cancellationToken = default)
    {
        await DrainResponsesAsync(cancellationToken).ConfigureAwait(false);
        string text = NextTag();
        string command = text + StringTable.fzf() + folderName + StringTable.fzg();
        await SendLineAsync(command).ConfigureAwait(false);
        var tuple = await ReadTaggedResponseAsync(text).ConfigureAwait(continueOnCapturedContext: false);
        List<string> item = tuple.Item1;
        // The tagged status is checked before any line is parsed, so a refused request never
        // yields a folder object.
        CheckTaggedStatus(tuple.Item2, StringTable.fzh() + folderName, text);
        ImapFolder imapFolder = new ImapFolder(folderName);
        // Only untagged status lines are examined; a count the server does not report keeps the
        // folder's default value.
        foreach (string item2 in item)
        {
            if (item2.StartsWith(StringTable.fzi(), StringComparison.OrdinalIgnoreCase))
            {
                Match match = Regex.Match(item2, StringTable.fzj(), RegexOptions.IgnoreCase);
                if (match.Success)
                    imapFolder.TotalMessageCount = int.Parse(match.Groups[1].Value);
                Match match2 = Regex.Match(item2, StringTable.fzk(), RegexOptions.IgnoreCase);
                if (match2.Success)
                    imapFolder.RecentMessageCount = int.Parse(match2.Groups[1].Value);
                Match match3 = Regex.Match(item2, StringTable.fzl(), RegexOptions.IgnoreCase);
                if (match3.Success)
                    imapFolder.UnseenMessageCount = int.Parse(match3.Groups[1].Value);
                Match match4 = Regex.Match(item2, StringTable.fzm(), RegexOptions.IgnoreCase);
                if (match4.Success)
                    imapFolder.UidValidity = long.Parse(match4.Groups[1].Value);
                Match match5 = Regex.Match(item2, StringTable.fzn(), RegexOptions.IgnoreCase);
                if (match5.Success)
                    imapFolder.UidNext = long.Parse(match5.Groups[1].Value);
            }
        }

        return imapFolder;
    }
    
    public async Task<ImapFolderCollection> GetFoldersAsync(string? referenceName = null,
        CancellationToken cancellationToken = default)
    {
        await DrainResponsesAsync(cancellationToken).ConfigureAwait(false);
        // With no reference name a fixed argument is sent; otherwise the name is wrapped on both
        // sides by the same delimiter.
        string arg = string.IsNullOrEmpty(referenceName) ? StringTable.fyn() : (StringTable.fdw() + referenceName + StringTable.fdw());
        string text = NextTag();
        string command = text + StringTable.fyo() + arg + StringTable.fyp();
        await SendLineAsync(command).ConfigureAwait(false);
        var tuple = await ReadTaggedResponseAsync(text).ConfigureAwait(continueOnCapturedContext: false);
        List<string> item = tuple.Item1;
        CheckTaggedStatus(tuple.Item2, StringTable.fxh(), text);
        ImapFolderCollection imapFolderCollection = new ImapFolderCollection();
        foreach (string item2 in item)
        {
            if (item2.StartsWith(StringTable.fyq(), StringComparison.OrdinalIgnoreCase))
            {
                ImapFolder imapFolder = ParseFolderListLine(item2);
                // Lines that ParseFolderListLine cannot turn into a folder come back null and are
                // skipped, not added.
                if (imapFolder != null)
                    imapFolderCollection.Add(imapFolder);
            }
        }

        return imapFolderCollection;
    }
    
    public async Task<ImapMessageInfoCollection> FetchMessagesInfoAsync(string? folderName = null,
        CancellationToken cancellationToken = default)
    {
        // Folder names are compared ignoring case, so a folder that is already selected is not
        // selected again; an empty name keeps the current folder.
        if (!string.IsNullOrEmpty(folderName) && !string.Equals(CurrentFolder, folderName, StringComparison.OrdinalIgnoreCase))
            await SelectFolderAsync(folderName, false, cancellationToken).ConfigureAwait(false);
        else if (string.IsNullOrEmpty(CurrentFolder))
            await SelectFolderAsync(StringTable.fzo(), false, cancellationToken).ConfigureAwait(false);
        string text = NextTag();
        string command = text + StringTable.gaa();
        await SendLineAsync(command).ConfigureAwait(false);
        var tuple = await ReadTaggedResponseAsync(text).ConfigureAwait(continueOnCapturedContext: false);
        List<string> item = tuple.Item1;
        CheckTaggedStatus(tuple.Item2, StringTable.gab(), text);
        return ParseMessageInfos(item);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await DrainResponsesAsync(cancellationToken).ConfigureAwait(false);
        string text = NextTag();
        string command = text + StringTable.fya();
        await SendLineAsync(command).ConfigureAwait(false);
        var tuple = await ReadTaggedResponseAsync(text).ConfigureAwait(continueOnCapturedContext: false);
        CheckTaggedStatus(tuple.Item2, StringTable.fwj(), text);
    }
}
