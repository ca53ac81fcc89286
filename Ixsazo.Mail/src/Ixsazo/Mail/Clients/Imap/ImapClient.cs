using System.Text.RegularExpressions;
using Ixsazo.Mail.MailApi;
using StringTables;

namespace Ixsazo.Mail.Clients.Imap;

/// <summary>
/// Provides functionality for conneting to and working with IMAP mailboxes.
/// </summary>
public partial class ImapClient : EmailClient, IImapClient, IDisposable
{
    private int tagCounter = 1;
    private readonly object syncLock = new();

    private string currentFolderName = string.Empty;
    private bool readOnly;
    private ImapMailboxInfo? cachedMailboxInfo;
    private bool authenticated;

    /// <summary>
    /// Gets the default port that the IMAP email client will connect to.
    /// </summary>
    public override int DefaultPort => 143;

    /// <summary>
    /// Gets the default SSL port that the IMAP email client will connect to.
    /// </summary>
    public override int DefaultSslPort => 993;

    /// <summary>
    /// Gets the name of the currently selected mailbox folder.
    /// </summary>
    public string CurrentFolder
    {
        get => currentFolderName;
        private set => currentFolderName = value;
    }

    /// <summary>
    /// Gets a value indicating whether the currently selected folder is in read-only mode.
    /// </summary>
    public bool ReadOnly
    {
        get => readOnly;
        private set => readOnly = value;
    }

    /// <summary>
    /// Gets structured information about the user's mailbox folders.
    /// </summary>
    public ImapMailboxInfo MailboxInfo => cachedMailboxInfo ??= DetectMailboxInfo();

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapClient"/> class.
    /// </summary>
    public ImapClient()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapClient"/> class with the specified host.
    /// </summary>
    /// <param name="host">The IMAP server host address.</param>
    public ImapClient(string host) : base(host)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapClient"/> class with the specified host and port.
    /// </summary>
    /// <param name="host">The IMAP server host address.</param>
    /// <param name="port">The port number.</param>
    public ImapClient(string host, int port) : base(host, port)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapClient"/> class with the specified host and authentication credentials.
    /// </summary>
    /// <param name="host">The IMAP server host address.</param>
    /// <param name="username">The account username.</param>
    /// <param name="password">The account password.</param>
    public ImapClient(string host, string username, string password) : base(host, username, password)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapClient"/> class with the specified network configuration and credentials.
    /// </summary>
    /// <param name="host">The IMAP server host address.</param>
    /// <param name="port">The port number.</param>
    /// <param name="username">The account username.</param>
    /// <param name="password">The account password.</param>
    public ImapClient(string host, int port, string username, string password) : base(host, port, username, password)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapClient"/> class with the specified network configuration, credentials, and security options.
    /// </summary>
    /// <param name="host">The IMAP server host address.</param>
    /// <param name="port">The port number.</param>
    /// <param name="username">The account username.</param>
    /// <param name="password">The account password.</param>
    /// <param name="securityOptions">The SSL/TLS or authentication security options.</param>
    public ImapClient(string host, int port, string username, string password, SecurityOptions securityOptions)
        : base(host, port, username, password, securityOptions)
    {
    }

    /// <summary>
    /// Generates the next sequential command tag used to match tagged IMAP responses.
    /// </summary>
    private string NextTag()
    {
        return $"{StringTable.fxz()}{Interlocked.Increment(ref tagCounter).ToString(StringTable.fid())}";
    }

    /// <summary>
    /// Verifies if the configured authentication credentials are valid by connecting and authenticating with the IMAP server.
    /// </summary>
    public bool ValidateCredentials()
    {
        try
        {
            EnsureAuthenticated();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Asynchronously verifies if the configured authentication credentials are valid by connecting and authenticating with the IMAP server.
    /// </summary>
    /// <param name="token">Cancellation token to cancel the asynchronous operation.</param>
    public async Task<bool> ValidateCredentialsAsync(CancellationToken token = default)
    {
        try
        {
            await EnsureAuthenticatedAsync(token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends an NOOP command to keep the IMAP connection alive.
    /// </summary>
    public void Noop()
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fya()}");
        var (_, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fwj(), tag);
    }

    /// <summary>
    /// Asynchronously sends an NOOP command to keep the IMAP connection alive.
    /// </summary>
    /// <param name="token">Cancellation token to cancel the operation.</param>
    public async Task NoopAsync(CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string tag = NextTag();
        SendLine(tag + StringTable.fya());
        var (_, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.fwj(), tag);
    }

    /// <summary>
    /// Queries the IMAP server for advertised capabilities (e.g., IDLE, SORT, THREAD, QUOTA).
    /// </summary>
    /// <returns>An array of supported capability keywords.</returns>
    public string[] ClientCapabilities()
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyb()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fyc(), tag);

        capabilitySet.Clear();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fyd(), StringComparison.OrdinalIgnoreCase))
            {
                string capsStr = line.Substring(12);
                foreach (string cap in capsStr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    capabilitySet.Add(cap.Trim());
                }
            }
        }

        return [.. capabilitySet];
    }

    /// <summary>
    /// Asynchronously queries the IMAP server for advertised capabilities.
    /// </summary>
    /// <param name="token">Cancellation token to cancel the operation.</param>
    /// <returns>An array of supported capability keywords.</returns>
    public async Task<string[]> ClientCapabilitiesAsync(CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyb()}");
        var (lines, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.fyc(), tag);

        capabilitySet.Clear();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fyd(), StringComparison.OrdinalIgnoreCase))
            {
                string capsStr = line.Substring(12);
                foreach (string cap in capsStr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    capabilitySet.Add(cap.Trim());
                }
            }
        }

        return capabilitySet.ToArray();
    }

    private void EnsureAuthenticated()
    {
        if (IsConnected && authenticated)
        {
            return;
        }

        // A connection whose login failed is dropped, so that the login starts again.
        if (IsConnected) Disconnect();
        authenticated = false;
        Connect();
        string greeting = ReadLine();
        if (!greeting.StartsWith(StringTable.fye(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ImapException($"{StringTable.fyf()}{greeting}", ImapStatusCode.Bad, StringTable.etx());
        }

        if (SecurityOptions == SecurityOptions.SSLExplicit || SecurityOptions == SecurityOptions.Auto)
        {
            bool tlsStarted = false;
            try
            {
                string tag = NextTag();
                SendLine($"{tag}{StringTable.fyg()}");
                var (_, status) = ReadTaggedResponse(tag);

                if (status.StartsWith(StringTable.fyh(), StringComparison.OrdinalIgnoreCase))
                {
                    tlsStarted = true;
                    UpgradeToTls();
                }
                else if (SecurityOptions == SecurityOptions.SSLExplicit)
                {
                    CheckTaggedStatus(status, StringTable.fyg(), tag);
                }
            }
            catch
            {
                if (SecurityOptions == SecurityOptions.SSLExplicit || tlsStarted)
                {
                    throw;
                }
            }
        }

        if (TokenProvider != null && !string.IsNullOrEmpty(Username))
        {
            string token = TokenProvider.GetAccessToken(false);
            string oauthString = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{StringTable.fvx()}{Username}{StringTable.fyi()}{token}{StringTable.fvz()}"));
            string tag = NextTag();
            SendLine($"{tag}{StringTable.fyj()}{oauthString}");
            var (_, status) = ReadTaggedResponse(tag);
            CheckTaggedStatus(status, StringTable.fyk(), tag);
        }
        else if (!string.IsNullOrEmpty(Username))
        {
            string tag = NextTag();
            SendLine($"{tag}{StringTable.fyl()}{EscapeQuoted(Username)}{StringTable.fym()}{EscapeQuoted(Password)}{StringTable.fdw()}");
            var (_, status) = ReadTaggedResponse(tag);
            CheckTaggedStatus(status, StringTable.fvr(), tag);
        }

        authenticated = true;
    }

    private async Task EnsureAuthenticatedAsync(CancellationToken token = default)
    {
        if (IsConnected && authenticated)
        {
            return;
        }

        if (IsConnected) Disconnect();
        authenticated = false;
        await ConnectAsync(token);
        string greeting = await ReadLineAsync();
        if (!greeting.StartsWith(StringTable.fye(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ImapException($"{StringTable.fyf()}{greeting}", ImapStatusCode.Bad, StringTable.etx());
        }

        if (SecurityOptions == SecurityOptions.SSLExplicit || SecurityOptions == SecurityOptions.Auto)
        {
            bool tlsStarted = false;
            try
            {
                string tag = NextTag();
                SendLine(tag + StringTable.fyg());
                var (_, status) = await ReadTaggedResponseAsync(tag);
                if (status.StartsWith(StringTable.fyh(), StringComparison.OrdinalIgnoreCase))
                {
                    tlsStarted = true;
                    await UpgradeToTlsAsync(token);
                }
                else if (SecurityOptions == SecurityOptions.SSLExplicit)
                {
                    CheckTaggedStatus(status, StringTable.fyg(), tag);
                }
            }
            catch
            {
                if (SecurityOptions == SecurityOptions.SSLExplicit || tlsStarted)
                {
                    throw;
                }
            }
        }

        if (TokenProvider != null && !string.IsNullOrEmpty(Username))
        {
            string accessToken = await TokenProvider.GetAccessTokenAsync(false, token);
            string oauthString = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{StringTable.fvx()}{Username}{StringTable.fyi()}{accessToken}{StringTable.fvz()}"));
            string tag = NextTag();
            SendLine($"{tag}{StringTable.fyj()}{oauthString}");
            var (_, status) = await ReadTaggedResponseAsync(tag);
            CheckTaggedStatus(status, StringTable.fyk(), tag);
        }
        else if (!string.IsNullOrEmpty(Username))
        {
            string tag = NextTag();
            SendLine($"{tag}{StringTable.fyl()}{EscapeQuoted(Username)}{StringTable.fym()}{EscapeQuoted(Password)}{StringTable.fdw()}");
            var (_, status) = await ReadTaggedResponseAsync(tag);
            CheckTaggedStatus(status, StringTable.fvr(), tag);
        }

        authenticated = true;
    }

    /// <summary>
    /// Lists the folders in the user's IMAP mailbox.
    /// </summary>
    /// <param name="parentFolder">Optional parent folder name. If null or empty, lists root-level folders.</param>
    /// <returns>A collection of mailbox folders.</returns>
    public ImapFolderCollection ListFolders(string? parentFolder = null)
    {
        EnsureAuthenticated();
        string listArg = string.IsNullOrEmpty(parentFolder) ? StringTable.fyn() : StringTable.fdw() + EscapeQuoted(parentFolder) + StringTable.fdw();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyo()}{listArg}{StringTable.fyp()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fxh(), tag);

        ImapFolderCollection folders = new();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fyq(), StringComparison.OrdinalIgnoreCase))
            {
                ImapFolder? folder = ParseFolderListLine(line);
                if (folder != null)
                {
                    folders.Add(folder);
                }
            }
        }

        return folders;
    }

    /// <summary>
    /// Asynchronously lists the folders in the user's IMAP mailbox.
    /// </summary>
    /// <param name="parentFolder">Optional parent folder name. If null or empty, lists root-level folders.</param>
    /// <param name="token">Cancellation token to cancel the operation.</param>
    /// <returns>A collection of mailbox folders.</returns>
    public async Task<ImapFolderCollection> ListFoldersAsync(string? parentFolder = null, CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string listArg = string.IsNullOrEmpty(parentFolder) ? StringTable.fyn() : StringTable.fdw() + EscapeQuoted(parentFolder) + StringTable.fdw();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyo()}{listArg}{StringTable.fyp()}");
        var (lines, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.fxh(), tag);

        ImapFolderCollection folders = new();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fyq(), StringComparison.OrdinalIgnoreCase))
            {
                ImapFolder? folder = ParseFolderListLine(line);
                if (folder != null)
                {
                    folders.Add(folder);
                }
            }
        }

        return folders;
    }

    /// <summary>
    /// Selects the specified mailbox folder, making it the current folder for message listing and operations.
    /// </summary>
    /// <param name="folderName">The folder name to select (e.g., "INBOX").</param>
    /// <param name="readOnly">If true, selects the folder in read-only mode.</param>
    /// <returns>The selected <see cref="ImapFolder"/> with details about its size and attributes.</returns>
    public ImapFolder SelectFolder(string folderName, bool readOnly = false)
    {
        if (string.IsNullOrWhiteSpace(folderName))
        {
            throw new ArgumentException(StringTable.fjk(), StringTable.fyr());
        }

        EnsureAuthenticated();
        string command = readOnly ? StringTable.fyt() : StringTable.fys();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.ffx()}{command}{StringTable.fyu()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, command + StringTable.ffx() + folderName, tag);

        CurrentFolder = folderName;
        ReadOnly = readOnly || status.Contains(StringTable.fyv(), StringComparison.OrdinalIgnoreCase);

        ImapFolder folder = new ImapFolder(folderName)
        {
            ReadOnly = ReadOnly
        };

        ApplyFolderStatus(lines, folder);
        return folder;
    }

    /// <summary>
    /// Unselects the current mailbox folder.
    /// </summary>
    /// <param name="doNotExpunge">Reserved; currently has no effect.</param>
    public void UnselectFolder(bool doNotExpunge = false)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyw()}");
        var (_, status) = ReadTaggedResponse(tag);
        if (status.StartsWith(StringTable.fyh(), StringComparison.OrdinalIgnoreCase))
        {
            CurrentFolder = string.Empty;
            ReadOnly = false;
        }
    }

    /// <summary>
    /// Asynchronously unselects the current mailbox folder.
    /// </summary>
    /// <param name="doNotExpunge">Reserved; currently has no effect.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    public async Task UnselectFolderAsync(bool doNotExpunge = false, CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyw()}");
        var (_, status) = await ReadTaggedResponseAsync(tag);
        if (status.StartsWith(StringTable.fyh(), StringComparison.OrdinalIgnoreCase))
        {
            CurrentFolder = string.Empty;
            ReadOnly = false;
        }
    }

    /// <summary>
    /// Checks if a mailbox folder exists on the IMAP server.
    /// </summary>
    /// <param name="folderName">The name of the folder to check.</param>
    /// <returns><c>true</c> if the folder exists, <c>false</c> otherwise.</returns>
    public bool ExistFolder(string folderName)
    {
        try
        {
            EnsureAuthenticated();
            string tag = NextTag();
            SendLine($"{tag}{StringTable.fyx()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
            var (lines, status) = ReadTaggedResponse(tag);
            return status.StartsWith(StringTable.fyh(), StringComparison.OrdinalIgnoreCase) && lines.Any(l => l.StartsWith(StringTable.fyq(), StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Asynchronously checks if a mailbox folder exists on the IMAP server.
    /// </summary>
    /// <param name="folderName">The name of the folder to check.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    /// <returns><c>true</c> if the folder exists, <c>false</c> otherwise.</returns>
    public async Task<bool> ExistFolderAsync(string folderName, CancellationToken token = default)
    {
        try
        {
            await EnsureAuthenticatedAsync(token);
            string tag = NextTag();
            SendLine($"{tag}{StringTable.fyx()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
            var (lines, status) = await ReadTaggedResponseAsync(tag);
            return status.StartsWith(StringTable.fyh(), StringComparison.OrdinalIgnoreCase) && lines.Any(l => l.StartsWith(StringTable.fyq(), StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a new mailbox folder on the IMAP server.
    /// </summary>
    /// <param name="folderName">The name of the folder to create.</param>
    public void CreateFolder(string folderName)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyy()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
        var (_, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fyz() + folderName, tag);
    }

    /// <summary>
    /// Asynchronously creates a new mailbox folder on the IMAP server.
    /// </summary>
    /// <param name="folderName">The name of the folder to create.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    public async Task CreateFolderAsync(string folderName, CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fyy()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
        var (_, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.fyz() + folderName, tag);
    }

    /// <summary>
    /// Deletes a mailbox folder on the IMAP server.
    /// </summary>
    /// <param name="folderName">The name of the folder to delete.</param>
    public void DeleteFolder(string folderName)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fza()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
        var (_, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fzb() + folderName, tag);
    }

    /// <summary>
    /// Asynchronously deletes a mailbox folder on the IMAP server.
    /// </summary>
    /// <param name="folderName">The name of the folder to delete.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    public async Task DeleteFolderAsync(string folderName, CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fza()}{EscapeQuoted(folderName)}{StringTable.fdw()}");
        var (_, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.fzb() + folderName, tag);
    }

    /// <summary>
    /// Renames a mailbox folder on the IMAP server.
    /// </summary>
    /// <param name="folderName">The current name of the folder.</param>
    /// <param name="newFolderName">The new name for the folder.</param>
    public void RenameFolder(string folderName, string newFolderName)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fzc()}{EscapeQuoted(folderName)}{StringTable.fym()}{EscapeQuoted(newFolderName)}{StringTable.fdw()}");
        var (_, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fzd() + folderName + StringTable.fze() + newFolderName, tag);
    }

    /// <summary>
    /// Gets information about a folder using STATUS command.
    /// </summary>
    /// <param name="folderName">The folder name.</param>
    /// <returns>An <see cref="ImapFolder"/> containing folder stats.</returns>
    public ImapFolder GetFolderInfo(string folderName)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fzf()}{EscapeQuoted(folderName)}{StringTable.fzg()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.fzh() + folderName, tag);

        ImapFolder folder = new(folderName);
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fzi(), StringComparison.OrdinalIgnoreCase))
            {
                Match msgMatch = Regex.Match(line, StringTable.fzj(), RegexOptions.IgnoreCase);
                if (msgMatch.Success) folder.TotalMessageCount = int.Parse(msgMatch.Groups[1].Value);

                Match recentMatch = Regex.Match(line, StringTable.fzk(), RegexOptions.IgnoreCase);
                if (recentMatch.Success) folder.RecentMessageCount = int.Parse(recentMatch.Groups[1].Value);

                Match unseenMatch = Regex.Match(line, StringTable.fzl(), RegexOptions.IgnoreCase);
                if (unseenMatch.Success) folder.UnseenMessageCount = int.Parse(unseenMatch.Groups[1].Value);

                Match uidValMatch = Regex.Match(line, StringTable.fzm(), RegexOptions.IgnoreCase);
                if (uidValMatch.Success) folder.UidValidity = long.Parse(uidValMatch.Groups[1].Value);

                Match uidNextMatch = Regex.Match(line, StringTable.fzn(), RegexOptions.IgnoreCase);
                if (uidNextMatch.Success) folder.UidNext = long.Parse(uidNextMatch.Groups[1].Value);
            }
        }

        return folder;
    }

    /// <summary>
    /// Asynchronously gets information about a folder using STATUS command.
    /// </summary>
    /// <param name="folderName">The folder name.</param>
    /// <param name="token">Cancellation token to cancel the operation.</param>
    /// <returns>An <see cref="ImapFolder"/> containing folder stats.</returns>
    public async Task<ImapFolder> GetFolderInfoAsync(string folderName, CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        string tag = NextTag();
        SendLine($"{tag}{StringTable.fzf()}{EscapeQuoted(folderName)}{StringTable.fzg()}");
        var (lines, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.fzh() + folderName, tag);

        ImapFolder folder = new(folderName);
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.fzi(), StringComparison.OrdinalIgnoreCase))
            {
                Match msgMatch = Regex.Match(line, StringTable.fzj(), RegexOptions.IgnoreCase);
                if (msgMatch.Success) folder.TotalMessageCount = int.Parse(msgMatch.Groups[1].Value);

                Match recentMatch = Regex.Match(line, StringTable.fzk(), RegexOptions.IgnoreCase);
                if (recentMatch.Success) folder.RecentMessageCount = int.Parse(recentMatch.Groups[1].Value);

                Match unseenMatch = Regex.Match(line, StringTable.fzl(), RegexOptions.IgnoreCase);
                if (unseenMatch.Success) folder.UnseenMessageCount = int.Parse(unseenMatch.Groups[1].Value);

                Match uidValMatch = Regex.Match(line, StringTable.fzm(), RegexOptions.IgnoreCase);
                if (uidValMatch.Success) folder.UidValidity = long.Parse(uidValMatch.Groups[1].Value);

                Match uidNextMatch = Regex.Match(line, StringTable.fzn(), RegexOptions.IgnoreCase);
                if (uidNextMatch.Success) folder.UidNext = long.Parse(uidNextMatch.Groups[1].Value);
            }
        }

        return folder;
    }

    private ImapMailboxInfo DetectMailboxInfo()
    {
        ImapMailboxInfo info = new();
        try
        {
            var folders = ListFolders(null);
            foreach (var f in folders)
            {
                string name = f.Name.ToUpperInvariant();
                if (name == StringTable.fzo())
                    info.Inbox = f;
                else if (name.Contains(StringTable.fzp()))
                    info.SentMessages = f;
                else if (name.Contains(StringTable.fzq()))
                    info.DraftMessages = f;
                else if (name.Contains(StringTable.fzr()) || name.Contains(StringTable.fzs()))
                    info.Trash = f;
                else if (name.Contains(StringTable.fzt()) || name.Contains(StringTable.fzu()))
                    info.JunkMessages = f;
                else if (name.Contains(StringTable.fzv()))
                    info.ArchivedMessages = f;
                else if (name.Contains(StringTable.fzw()) || name.Contains(StringTable.fzx()))
                    info.FlaggedMessages = f;
                else if (name.Contains(StringTable.fzy()))
                    info.Important = f;
                else if (name.Contains(StringTable.fzz()))
                    info.AllMessages = f;
            }
        }
        catch { }
        return info;
    }

    /// <summary>
    /// Lists messages in the specified mailbox folder, selecting the folder if necessary.
    /// </summary>
    /// <param name="folderName">The folder name to list messages from. If null or empty, uses the current folder.</param>
    /// <returns>A collection of message information objects.</returns>
    public ImapMessageInfoCollection ListMessages(string? folderName = null)
    {
        if (!string.IsNullOrEmpty(folderName) && !string.Equals(CurrentFolder, folderName, StringComparison.OrdinalIgnoreCase))
        {
            SelectFolder(folderName, false);
        }
        else if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }

        string tag = NextTag();
        SendLine($"{tag}{StringTable.gaa()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.gab(), tag);
        return ParseMessageInfos(lines);
    }

    /// <summary>
    /// Asynchronously lists messages in the specified mailbox folder.
    /// </summary>
    /// <param name="folderName">The folder name to list messages from. If null or empty, uses the current folder.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    /// <returns>A collection of message information objects.</returns>
    public async Task<ImapMessageInfoCollection> ListMessagesAsync(string? folderName = null, CancellationToken token = default)
    {
        if (!string.IsNullOrEmpty(folderName) && !string.Equals(CurrentFolder, folderName, StringComparison.OrdinalIgnoreCase))
        {
            await SelectFolderAsync(folderName, false, token);
        }
        else if (string.IsNullOrEmpty(CurrentFolder))
        {
            await SelectFolderAsync(StringTable.fzo(), false, token);
        }

        string tag = NextTag();
        SendLine($"{tag}{StringTable.gaa()}");
        var (lines, status) = await ReadTaggedResponseAsync(tag);
        CheckTaggedStatus(status, StringTable.gab(), tag);
        return ParseMessageInfos(lines);
    }

    /// <summary>
    /// Fetches a specific message by its sequence number.
    /// </summary>
    public ImapMessageInfo ListMessage(int sequenceNumber)
    {
        EnsureAuthenticated();
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gac()}{sequenceNumber}{StringTable.gad()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, $"{StringTable.gae()}{sequenceNumber}", tag);
        return ParseMessageInfos(lines).FirstOrDefault() ?? new ImapMessageInfo(sequenceNumber, StringTable.etx(), 0L, StringTable.etx());
    }

    /// <summary>
    /// Fetches a specific message by its unique ID.
    /// </summary>
    public ImapMessageInfo ListMessage(string uniqueId)
    {
        EnsureAuthenticated();
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gaf()}{uniqueId}{StringTable.gad()}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.gag() + uniqueId, tag);
        return ParseMessageInfos(lines).FirstOrDefault() ?? new ImapMessageInfo(0, uniqueId, 0L, StringTable.etx());
    }

    /// <summary>
    /// Searches for messages matching the specified IMAP search criteria and returns a list of sequence numbers.
    /// </summary>
    /// <param name="criteria">The search criteria (e.g., "ALL", "UNSEEN", "FROM \"sender@example.com\"").</param>
    /// <returns>An array of message sequence numbers.</returns>
    public int[] Search(string criteria)
    {
        EnsureAuthenticated();
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gah()}{criteria}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.gai() + criteria, tag);

        List<int> sequenceNumbers = new();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.gaj(), StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = line.Substring(8).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    if (int.TryParse(part, out int seq))
                    {
                        sequenceNumbers.Add(seq);
                    }
                }
            }
        }
        return sequenceNumbers.ToArray();
    }

    /// <summary>
    /// Searches for messages matching the specified IMAP search criteria and returns a list of unique IDs (UIDs).
    /// </summary>
    /// <param name="criteria">The search criteria (e.g., "ALL", "UNSEEN", "FROM \"sender@example.com\"").</param>
    /// <returns>An array of message UIDs.</returns>
    public string[] SearchUid(string criteria)
    {
        EnsureAuthenticated();
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gak()}{criteria}");
        var (lines, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, StringTable.gal() + criteria, tag);

        List<string> uids = new();
        foreach (string line in lines)
        {
            if (line.StartsWith(StringTable.gaj(), StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = line.Substring(8).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                uids.AddRange(parts);
            }
        }
        return uids.ToArray();
    }

    /// <summary>
    /// Fetches and downloads a complete message by its sequence number, returning it as an Outlook Message.
    /// </summary>
    /// <param name="sequenceNumber">Message sequence number.</param>
    /// <returns>Parsed <see cref="OutlookMessage"/>.</returns>
    public OutlookMessage FetchMessage(int sequenceNumber)
    {
        string rawEml = FetchRawEml(sequenceNumber);
        return OutlookMessage.FromEml(rawEml);
    }

    /// <summary>
    /// Asynchronously fetches and downloads a complete message by its sequence number.
    /// </summary>
    /// <param name="sequenceNumber">Message sequence number.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    /// <returns>Parsed <see cref="OutlookMessage"/>.</returns>
    public async Task<OutlookMessage> FetchMessageAsync(int sequenceNumber, CancellationToken token = default)
    {
        string rawEml = await FetchRawEmlAsync(sequenceNumber, token);
        return OutlookMessage.FromEml(rawEml);
    }

    /// <summary>
    /// Fetches and downloads a complete message by its unique ID, returning it as an Outlook Message.
    /// </summary>
    /// <param name="uniqueId">Message unique identifier.</param>
    /// <returns>Parsed <see cref="OutlookMessage"/>.</returns>
    public OutlookMessage FetchMessage(string uniqueId)
    {
        string rawEml = FetchRawEml(uniqueId);
        return OutlookMessage.FromEml(rawEml);
    }

    /// <summary>
    /// Asynchronously fetches and downloads a complete message by its unique ID.
    /// </summary>
    /// <param name="uniqueId">Message unique identifier.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    /// <returns>Parsed <see cref="OutlookMessage"/>.</returns>
    public async Task<OutlookMessage> FetchMessageAsync(string uniqueId, CancellationToken token = default)
    {
        string rawEml = await FetchRawEmlAsync(uniqueId, token);
        return OutlookMessage.FromEml(rawEml);
    }

    /// <summary>
    /// Fetches the raw RFC822 EML source of a message by its sequence number.
    /// </summary>
    /// <param name="sequenceNumber">Message sequence number.</param>
    /// <returns>The raw EML string.</returns>
    public string FetchRawEml(int sequenceNumber)
    {
        EnsureAuthenticated();
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gac()}{sequenceNumber}{StringTable.gam()}");
        return ReadLiteralResponse(tag);
    }

    /// <summary>
    /// Fetches the raw RFC822 EML source of a message by its unique ID.
    /// </summary>
    /// <param name="uniqueId">Message unique identifier.</param>
    /// <returns>The raw EML string.</returns>
    public string FetchRawEml(string uniqueId)
    {
        EnsureAuthenticated();
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            SelectFolder(StringTable.fzo(), false);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gaf()}{uniqueId}{StringTable.gam()}");
        return ReadLiteralResponse(tag);
    }

    /// <summary>
    /// Asynchronously fetches the raw RFC822 EML source of a message by its unique ID.
    /// </summary>
    /// <param name="uniqueId">Message unique identifier.</param>
    /// <param name="token">Optional cancellation token to cancel the asynchronous operation.</param>
    /// <returns>The raw EML string.</returns>
    public async Task<string> FetchRawEmlAsync(string uniqueId, CancellationToken token = default)
    {
        await EnsureAuthenticatedAsync(token);
        if (string.IsNullOrEmpty(CurrentFolder))
        {
            await SelectFolderAsync(StringTable.fzo(), false, token);
        }
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gaf()}{uniqueId}{StringTable.gam()}");
        return await ReadLiteralResponseAsync(tag);
    }

    /// <summary>
    /// Stores (adds) IMAP flags/keywords to a specific message (by sequence number).
    /// </summary>
    /// <param name="sequenceNumber">Message sequence number.</param>
    /// <param name="flags">Flags to set/add.</param>
    public void AddMessageFlags(int sequenceNumber, ImapMessageFlags flags)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gan()}{sequenceNumber}{StringTable.gao()}{flags}");
        var (_, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, $"{StringTable.gap()}{sequenceNumber}{StringTable.gao()}{flags}", tag);
    }

    /// <summary>
    /// Stores (adds) IMAP flags/keywords to a specific message (by UID).
    /// </summary>
    /// <param name="uniqueId">Message unique identifier.</param>
    /// <param name="flags">Flags to set/add.</param>
    public void AddMessageFlags(string uniqueId, ImapMessageFlags flags)
    {
        EnsureAuthenticated();
        string tag = NextTag();
        SendLine($"{tag}{StringTable.gaq()}{uniqueId}{StringTable.gao()}{flags}");
        var (_, status) = ReadTaggedResponse(tag);
        CheckTaggedStatus(status, $"{StringTable.gar()}{uniqueId}{StringTable.gao()}{flags}", tag);
    }
}
