/*
 * Status values named after IMAP response conditions and response codes; NotDefined is the zero
 * default.
 */
namespace Ixsazo.Mail.Clients.Imap;

public enum ImapStatusCode
{
    NotDefined,
    Ok,
    No,
    Bad,
    Preauth,
    Bye,
    Alert,
    BadCharset,
    Capability,
    Parse,
    PermanentFlags,
    ReadOnly,
    ReadWrite,
    TryCreate,
    UIDNext,
    UIDValidity,
    Unseen,
    Unsolicited,
}
