namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// DKIM signature validation result status.
/// </summary>
public enum DkimValidationStatus
{
    /// <summary>
    /// Signature validation succeeded.
    /// </summary>
    Success,

    /// <summary>
    /// Permanent failure (signature invalid, expired, or public key not available).
    /// </summary>
    PermFail,

    /// <summary>
    /// Temporary failure (DNS lookup failed, network error) - should retry later.
    /// </summary>
    TempFail,

    /// <summary>
    /// No DKIM signature found in message.
    /// </summary>
    MissingSignature,

    /// <summary>
    /// Message body hash does not match the signed hash.
    /// </summary>
    BodyHashMismatch,

    /// <summary>
    /// RSA signature verification failed.
    /// </summary>
    SignatureVerificationFailed,

    /// <summary>
    /// Signature expiration time has passed.
    /// </summary>
    SignatureExpired
}
