namespace Ixsazo.Mail.Crypto
{
    /// <summary>
    /// Exception texts of the certificate checks.
    /// </summary>
    internal static class CryptoMessages
    {
        /// <summary>
        /// These texts are const, so their values are copied into each use at compile time.
        /// </summary>
        public const string Certificate_NeedPrivateKey = "The certificate must have a private key.";
        public const string Certificate_NoPrivateKey = "The certificate has no RSA private key.";
        public const string Certificate_NeedRecipient = "At least one recipient certificate is required.";
        public const string Certificate_NoValidRecipient = "None of the recipient certificates is valid.";
    }
}
