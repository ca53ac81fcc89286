namespace Ixsazo.Mail.Crypto
{
    /// <summary>
    /// Exception texts of the certificate checks.
    /// </summary>
    internal static class CryptoMessages
    {
        public const string Certificate_NeedPrivateKey = "The certificate must have a private key.";
        public const string Certificate_NoPrivateKey = "The certificate has no RSA private key.";
        public const string Certificate_NeedRecipient = "At least one recipient certificate is required.";
        public const string Certificate_NoValidRecipient = "None of the recipient certificates is valid.";
    }
}

namespace Ixsazo.Mail.Crypto.Cms
{
    /// <summary>
    /// Algorithm identifiers used for CMS signing and encryption.
    /// </summary>
    internal static class CmsMessages
    {
        public const string SHA256Oid = "2.16.840.1.101.3.4.2.1";
        public const string SHA256Name = "sha256";
        public const string AES256Oid = "2.16.840.1.101.3.4.1.42";
        public const string AES256Name = "aes256";
    }
}
