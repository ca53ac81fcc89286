namespace Ixsazo.Mail.Clients.Smtp;

/// <summary>
/// Known SMTP authentication methods that the client can use to authenticate with the
/// server. Multiple methods can be combined using a bitwise OR.
/// </summary>
[Flags]
public enum SmtpKnownAuthenticationType : long
{
    /// <summary>No authentication.</summary>
    None = 0,

    /// <summary>LOGIN authentication (AUTH LOGIN). Base64-encoded username and password.</summary>
    Login = 0x1,

    /// <summary>OAUTH2 authentication (AUTH XOAUTH2). OAuth 2.0 bearer token authentication.</summary>
    OAUTH2 = 0x2,

    /// <summary>NTLM challenge-response authentication (AUTH NTLM).</summary>
    NTLM = 0x4,

    /// <summary>PLAIN authentication (AUTH PLAIN). SASL plain-text authentication.</summary>
    Plain = 0x8,

    /// <summary>GSSAPI authentication (AUTH GSSAPI). Generic Security Services Application Program Interface.</summary>
    GSSAPI = 0x10,

    /// <summary>CRAM-MD5 authentication (AUTH CRAM-MD5). Challenge-response using HMAC-MD5.</summary>
    CramMD5 = 0x20,

    /// <summary>External authentication (AUTH EXTERNAL).</summary>
    External = 0x40,

    /// <summary>DIGEST-MD5 authentication (AUTH DIGEST-MD5).</summary>
    DigestMD5 = 0x200
}

/// <summary>
/// Specifies how outgoing SMTP messages are delivered.
/// </summary>
public enum SmtpDeliveryMethod
{
    /// <summary>
    /// Send messages directly to the SMTP server over the network. This is the standard
    /// SMTP behavior and the default delivery method.
    /// </summary>
    Network = 0,

    /// <summary>
    /// Write messages to a local directory for pickup by IIS's SMTP service at a later time.
    /// Messages are saved as .eml files in the specified directory.
    /// </summary>
    SpecifiedPickupDirectory = 1,

    /// <summary>
    /// Write messages to the IIS SMTP service's configured pickup directory. This is a
    /// special well-known location where IIS monitors for outgoing messages.
    /// </summary>
    PickupDirectoryFromIis = 2
}

/// <summary>
/// SMTP response status codes.
/// </summary>
public enum SmtpStatusCode
{
    /// <summary>Placeholder for uninitialized or unknown status codes.</summary>
    NotDefined = 0,

    /// <summary>A generic failure condition occurred while processing the command.</summary>
    GeneralFailure = -1,

    /// <summary>A system status or system help reply.</summary>
    SystemStatus = 211,

    /// <summary>Help message.</summary>
    HelpMessage = 214,

    /// <summary>Domain service is ready.</summary>
    ServiceReady = 220,

    /// <summary>Domain service is closing the transmission channel.</summary>
    ServiceClosingTransmissionChannel = 221,

    /// <summary>Authentication succeeded.</summary>
    AuthenticationSucceeded = 235,

    /// <summary>Requested mail action okay, completed.</summary>
    Ok = 250,

    /// <summary>User not local; the message will be forwarded.</summary>
    UserNotLocalWillForward = 251,

    /// <summary>User localPart cannot be verified, but the message will be delivered.</summary>
    CannotVerifyUserWillAttemptDelivery = 252,

    /// <summary>Base64-encoded server response challenge during authentication exchange.</summary>
    Base64Response = 334,

    /// <summary>Willing to accept mail input; terminates with the end-of-message indicator.</summary>
    StartMailInput = 354,

    /// <summary>Domain service not available; the channel is closing.</summary>
    ServiceNotAvailable = 421,

    /// <summary>Password transition required before the client can continue.</summary>
    PasswordTransitionNeeded = 432,

    /// <summary>Requested mail action not taken; mailbox temporarily busy.</summary>
    MailboxBusy = 450,

    /// <summary>Requested action aborted; local error in processing.</summary>
    LocalErrorInProcessing = 451,

    /// <summary>Requested action not taken; insufficient system storage.</summary>
    InsufficientStorage = 452,

    /// <summary>Client not permitted to perform the requested action.</summary>
    ClientNotPermitted = 454,

    /// <summary>Command not recognized.</summary>
    CommandUnrecognized = 500,

    /// <summary>Syntax error in the command.</summary>
    SyntaxError = 501,

    /// <summary>Command recognized but not implemented; may signal a recipient error or policy rejection.</summary>
    CommandNotImplemented = 502,

    /// <summary>Command not permitted in the current session state.</summary>
    CommandNotPermitted = 503,

    /// <summary>Unrecognized authentication type specified in the AUTH command.</summary>
    UnrecognizedAuthenticationType = 504,

    /// <summary>Authentication required before sending messages.</summary>
    AuthenticationRequired = 530,

    /// <summary>Authentication failed because the mechanism required for login is too weak.</summary>
    AuthenticationMechanismIsToWeak = 534,

    /// <summary>Authentication failed because the username or password are invalid.</summary>
    CredentialsInvalid = 535,

    /// <summary>Encryption or integrity checking is required to use the requested authentication mechanism.</summary>
    EncryptionRequiredRequestedMechanism = 538,

    /// <summary>Requested action not taken; mailbox reported as unavailable (mailbox not found, disabled, or access denied).</summary>
    MailboxUnavailable = 550,

    /// <summary>User not local; try a different forwarding path.</summary>
    UserNotLocalTryAlternatePath = 551,

    /// <summary>Requested mail action aborted; exceeded storage allocation.</summary>
    ExceededStorageAllocation = 552,

    /// <summary>Requested action not taken; mailbox name not allowed.</summary>
    MailboxNameNotAllowed = 553,

    /// <summary>Transaction failed.</summary>
    TransactionFailed = 554
}
