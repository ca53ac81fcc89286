namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// DKIM hash algorithm for signature generation.
/// </summary>
public enum DkimHashAlgorithm
{
    /// <summary>
    /// RSA with SHA-256 (recommended).
    /// </summary>
    Sha256,

    /// <summary>
    /// RSA with SHA-1 (legacy, not recommended for new deployments).
    /// </summary>
    Sha1
}
