namespace Ixsazo.Mail.Common;

/// <summary>
/// Defines the message state.
/// </summary>
/// <remarks>
/// IMessage object allows to get and set the following detailed states of the message.
/// A message can be a combination of these states. 
/// For example, the following states can be combined for an unsent message that has been modified:
/// 0x00000008|0x00000001|0x00000020 = MSGFLAG_UNSENT|MSGFLAG_READ|MSGFLAG_FROMME.
/// </remarks>
[Flags]
public enum MailApiMessageFlags
{
    /// <summary>Undefined state (NDR message).</summary>
    None=0,

    /// <summary>The message has been read.</summary>
    Read=1,

    /// <summary>The message content has not been modified since it was created by the client.</summary>
    Unmodified=2,

    /// <summary>The clients can submit the message.</summary>
    Submit=4,

    /// <summary>The message is created by the client or been retrieved from a file.</summary>
    Unsent=8,

    /// <summary>The message contains attachments.</summary>
    HasAttachment=16,

    /// <summary>The message is sent from the sender.</summary>
    FromMe=32,

    /// <summary>The message is an FAI.</summary>
    Associated=64,

    /// <summary>The resend message is resent.</summary>
    Resent=128,

    /// <summary>The message has a pending read receipt message (RR).</summary>
    RNPending=256,

    /// <summary>The message has a pending non-read receipt message (NRN).</summary>
    NRNPending=512,

    /// <summary>The message has been read.</summary>
    MSGFLAG_READ=1,

    /// <summary>The message content has not been modified since it was created by the client.</summary>
    MSGFLAG_UNMODIFIED=2,

    /// <summary>The clients can submit the message.</summary>
    MSGFLAG_SUBMIT=4,

    /// <summary>The message is created by the client or been retrieved from a file.</summary>
    MSGFLAG_UNSENT=8,

    /// <summary>The message contains attachments.</summary>
    MSGFLAG_HASATTACH=16,

    /// <summary>The message is sent from the sender they.</summary>
    MSGFLAG_FROMME=32,

    /// <summary>The message is an FAI message.</summary>
    MSGFLAG_ASSOCIATED=64,

    /// <summary>The resend message is resent.</summary>
    MSGFLAG_RESEND=128,

    /// <summary>The RR message is pending.</summary>
    MSGFLAG_RN_PENDING=256,

    /// <summary>The NRN message is pending.</summary>
    MSGFLAG_NRN_PENDING=512
}
