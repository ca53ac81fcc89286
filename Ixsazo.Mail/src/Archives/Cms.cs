using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

using Ixsazo.Mail;
using Ixsazo.Mail.Crypto;
using Ixsazo.Mail.Crypto.Smime;

namespace Archives;

/// <summary>
/// CMS(Cryptographic Message Syntax) processing utility for digital signing and encryption.
/// Provides basic functionality required for S/MIME message handling.
/// </summary>
internal static class Cms
{
    /// <summary>
    /// Uses SHA256 hash algorithm.
    /// </summary>
    private static readonly Oid SHA256Oid = new(Ixsazo.Mail.Crypto.Cms.CmsMessages.SHA256Oid, Ixsazo.Mail.Crypto.Cms.CmsMessages.SHA256Name);

    /// <summary>
    /// Uses AES256 encryption algorithm.
    /// </summary>
    private static readonly Oid AES256Oid = new(Ixsazo.Mail.Crypto.Cms.CmsMessages.AES256Oid, Ixsazo.Mail.Crypto.Cms.CmsMessages.AES256Name);

    /// <summary>
    /// Generates a digital signature.
    /// </summary>
    /// <param name="content">Data to sign</param>
    /// <param name="certificate">Certificate to use for signing (requires private key)</param>
    /// <param name="detached">Detached signature (default: true)</param>
    /// <returns>Signed CMS data</returns>
    public static byte[] SignWithCertificate(
        byte[] content,
        X509Certificate2 certificate,
        bool detached = true)
    {
        if (content == null)
            throw new ArgumentNullException(nameof(content));
        if (certificate == null)
            throw new ArgumentNullException(nameof(certificate));
        // Checked up front so a public-only certificate fails with a clear argument error instead
        // of inside ComputeSignature.
        if (!certificate.HasPrivateKey)
            throw new ArgumentException(CryptoMessages.Certificate_NeedPrivateKey, nameof(certificate));

        // EndCertOnly embeds just the signer certificate, not the chain, so verifiers must find
        // intermediates elsewhere.
        var signer = new CmsSigner(certificate)
        {
            DigestAlgorithm = SHA256Oid,
            IncludeOption = X509IncludeOption.EndCertOnly
        };

        return SignWithSigner(content, signer, detached);
    }

    /// <summary>
    /// Generates a digital signature.
    /// </summary>
    /// <param name="content">Data to sign</param>
    /// <param name="signer">CMS Signer</param>
    /// <param name="detached">Detached signature (default: true)</param>
    /// <returns>Signed CMS data</returns>
    public static byte[] SignWithSigner(
        byte[] content,
        CmsSigner signer,
        bool detached = true)
    {
        if (content == null)
            throw new ArgumentNullException(nameof(content));
        if (signer == null)
            throw new ArgumentNullException(nameof(signer));

        // Add a signing time attribute if the signer has none
        if (!signer.SignedAttributes.Cast<CryptographicAttributeObject>().Any(a => a.Values.OfType<Pkcs9SigningTime>().Any()))
        {
            // This mutates the caller's signer, so reusing one signer keeps the first signing time
            // for later messages.
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        }

        // Create signed CMS
        var cms = new SignedCms(new ContentInfo(content), detached);

        // Runs after the signing-time attribute is added because signed attributes are fixed once
        // the signature is computed.
        cms.ComputeSignature(signer);

        // Encode to DER format
        return cms.Encode();
    }

    /// <summary>
    /// Verifies a digital signature.
    /// </summary>
    /// <param name="signedData">Signed CMS data</param>
    /// <param name="detachedContent">Original data for detached signature (if signature is detached)</param>
    /// <returns>The signer certificates from the verification result</returns>
    /// <exception cref="CryptographicException">Thrown if signature verification fails</exception>
    public static X509Certificate2[] GetSignerCertificates(
        byte[] signedData,
        byte[]? detachedContent = null)
    {
        if (signedData == null)
            throw new ArgumentNullException(nameof(signedData));

        SignedCms cms;

        // A detached signature needs the original content supplied before Decode, or the digest
        // check has nothing to compare.
        if (detachedContent != null)
        {
            // Handle detached signature
            cms = new SignedCms(new ContentInfo(detachedContent), true);
        }
        else
        {
            cms = new SignedCms();
        }
        // Throws CryptographicException on malformed input before any signature check.
        cms.Decode(signedData);

        // Verify signature
        cms.CheckSignature(true);

        // Collect signer certificates
        var signers = new X509Certificate2Collection();
        foreach (SignerInfo signer in cms.SignerInfos)
        {
            // Signers identified without an embedded certificate are skipped, so the result can be
            // shorter than SignerInfos or empty.
            if (signer.Certificate != null)
            {
                signers.Add(signer.Certificate);
            }
        }

        var result = new X509Certificate2[signers.Count];
        signers.CopyTo(result, 0);
        return result;
    }

    /// <summary>
    /// Verifies a digital signature and returns the result.
    /// </summary>
    /// <param name="signedData">Signed CMS data</param>
    /// <param name="detachedContent">Original data for detached signature</param>
    /// <returns>Verification result</returns>
    public static SmimeResult VerifySignature(
        byte[] signedData,
        byte[]? detachedContent = null)
    {
        try
        {
            var signers = GetSignerCertificates(signedData, detachedContent);
            var collection = new X509Certificate2Collection();
            collection.AddRange(signers);
            return SmimeResult.Success(collection);
        }
        catch (Exception ex)
        {
            // Every exception, including argument null errors, is folded into a failed result
            // rather than thrown.
            return SmimeResult.Failed(ex);
        }
    }

    /// <summary>
    /// Encrypts data.
    /// </summary>
    /// <param name="content">Data to encrypt</param>
    /// <param name="certificates">Recipient certificates (requires public key)</param>
    /// <returns>Encrypted CMS data</returns>
    public static byte[] EncryptForRecipients(
        byte[] content,
        params X509Certificate2[] certificates)
    {
        if (content == null)
            throw new ArgumentNullException(nameof(content));
        // A null array and an empty array both get the same argument error.
        if (certificates == null || certificates.Length == 0)
            throw new ArgumentException(CryptoMessages.Certificate_NeedRecipient, nameof(certificates));

        var contentInfo = new ContentInfo(content);

        // Encrypt content with AES-256
        var alg = new AlgorithmIdentifier(AES256Oid);
        var enveloped = new EnvelopedCms(contentInfo, alg);

        // Add recipients
        var recipients = new CmsRecipientCollection();
        foreach (var cert in certificates)
        {
            // Null entries are skipped; only if all are null does the next check reject the call.
            if (cert != null)
            {
                recipients.Add(new CmsRecipient(cert));
            }
        }

        if (recipients.Count == 0)
            throw new ArgumentException(CryptoMessages.Certificate_NoValidRecipient, nameof(certificates));

        // Execute encryption
        enveloped.Encrypt(recipients);

        // Encode to DER format
        return enveloped.Encode();
    }

    /// <summary>
    /// Decrypts data.
    /// </summary>
    /// <param name="envelopedData">Encrypted CMS data</param>
    /// <param name="recipientCertificate">Recipient certificate (requires private key)</param>
    /// <returns>Plaintext</returns>
    /// <exception cref="CryptographicException">Thrown if decryption fails</exception>
    public static byte[] DecryptEnvelope(
        byte[] envelopedData,
        X509Certificate2? recipientCertificate = null)
    {
        if (envelopedData == null)
            throw new ArgumentNullException(nameof(envelopedData));

        var enveloped = new EnvelopedCms();
        enveloped.Decode(envelopedData);

        // With no certificate, Decrypt searches the current user and machine stores for a matching
        // private key.
        if (recipientCertificate != null)
        {
            // Decrypt with specific certificate
            var certs = new X509Certificate2Collection(recipientCertificate);
            enveloped.Decrypt(certs);
        }
        else
        {
            // Decrypt with context certificate
            enveloped.Decrypt();
        }

        // Returns the raw content bytes; for an envelope with no matching key Decrypt throws
        // before this.
        return enveloped.ContentInfo.Content;
    }
}
