namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// DKIM canonicalization algorithm for message headers and body.
/// </summary>
public enum DkimCanonicalization
{
    /// <summary>
    /// Simple canonicalization preserves the message as-is (no whitespace normalization).
    /// </summary>
    Simple,

    /// <summary>
    /// Relaxed canonicalization allows whitespace substitution and header case normalization.
    /// </summary>
    Relaxed
}
