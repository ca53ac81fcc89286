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
