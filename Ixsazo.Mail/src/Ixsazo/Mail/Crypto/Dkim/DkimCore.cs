namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// Names of the DKIM-Signature header and its tags (RFC 6376).
/// </summary>
internal static class DkimCore
{
    /// <summary>
    /// MailMessage.DkimHeaderName holds the same text, and the two names are compared without
    /// regard to case.
    /// </summary>
    public const string DkimSignatureHeaderName = "DKIM-Signature";
    public const string CurrentDkimVersion = "1";

    public const string VersionTag = "v";
    public const string AlgorithmTag = "a";
    public const string CanonicalizationTag = "c";
    public const string DomainTag = "d";
    public const string SelectorTag = "s";
    public const string ExpirationTag = "x";
    public const string BodyHashTag = "bh";
    public const string SignedHeadersTag = "h";
    public const string SignatureTag = "b";

    /// <summary>
    /// Algorithm names as written in the a= tag.
    /// </summary>
    public const string RsaSha256Algorithm = "rsa-sha256";
    public const string RsaSha1Algorithm = "rsa-sha1";
    public const string RelaxedCanonicalization = "relaxed";

    public const string HeaderTab = "\t";
    /// <summary>
    /// Header lines end in CRLF, as in the EML that MailMessage writes.
    /// </summary>
    public const string LineBreak = "\r\n";
}

/// <summary>
/// Exception texts of the DKIM signer.
/// </summary>
internal static class DkimMessages
{
    public const string PrivateKey_EmptyPem = "The PEM private key is empty.";
    public const string Eml_Empty = "The message is empty.";
    public const string Headers_NoneToSign = "The message has none of the headers to sign.";
}
