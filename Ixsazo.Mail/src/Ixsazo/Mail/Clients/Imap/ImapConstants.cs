namespace Ixsazo.Mail.Clients.Imap;

/// <summary>
/// Protocol words and patterns the IMAP client builds its commands from and checks replies against.
/// </summary>
internal static class Constants
{
    /// <summary>Container class of the data-file folders that receive IMAP messages.</summary>
    public const string FolderContainerClass = "IPF.Note";

    public const string OpAppend = "APPEND";

    /// <summary>The server's "go ahead" line before a literal is sent.</summary>
    public const string Continuation = "+";

    public const string ErrorAppendFailed = "Failed to append message to ";

    /// <summary>The UID in an "[APPENDUID validity uid]" reply.</summary>
    public const string PatternUid = @"APPENDUID \d+ (\d+)";

    /// <summary>Follows the tag: starts IDLE.</summary>
    public const string OpIdle = " IDLE";

    /// <summary>Ends IDLE.</summary>
    public const string IdleEnd = "DONE";

    public const string ErrorIdleFailed = "IDLE failed: ";

    public const string UntaggedPrefix = "* ";

    /// <summary>The sequence number in a "* n EXISTS" line.</summary>
    public const string PatternExists = @"^\* (\d+) EXISTS";

    /// <summary>The sequence number in a "* n EXPUNGE" line.</summary>
    public const string PatternExpungedNum = @"^\* (\d+) EXPUNGE";
}

/// <summary>
/// Status words and capability names of IMAP replies.
/// </summary>
internal static class ImapCommands
{
    public const string OK = "OK";

    public const string XOAUTH2 = "XOAUTH2";
}
