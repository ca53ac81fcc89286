namespace Ixsazo.Mail.Crypto.Smime;

/// <summary>
/// Options for creating signatures
/// </summary>
public class SignatureOptions
{
    /// <summary>
    /// Whether the signature is detached (default: true)
    /// </summary>
    public bool Detached { get; set; } = true;
}
