using Ixsazo.Mail.Common;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// MailApi Recipient yapısı - Collaboration Objects Recipient yapısına uygun
    /// </summary>
    public class MailApiRecipient
    {
        private string _displayName = string.Empty;
        private string _emailAddress = string.Empty;
        /// <summary>
        /// New recipients default to SMTP addressing and the To line. The parameterised constructor
        /// never changes the address type.
        /// </summary>
        private string _addressType = Ixsazo.Mail.MailApi.Constants.SMTP;
        private MailApiRecipientType _recipientType = MailApiRecipientType.To;

        /// <summary>
        /// Alıcı görüntüleme adı - MailApi Recipient.Name property'sine karşılık gelir
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            set => _displayName = value;
        }

        /// <summary>
        /// Alıcı e-posta adresi - MailApi Recipient.Address property'sine karşılık gelir
        /// </summary>
        public string EmailAddress
        {
            get => _emailAddress;
            set => _emailAddress = value;
        }

        /// <summary>
        /// Alıcı adres tipi - MailApi Recipient.Type property'sine karşılık gelir
        /// </summary>
        public string AddressType
        {
            get => _addressType;
            set => _addressType = value;
        }

        /// <summary>
        /// Alıcı türü - MailApi Recipient.RecipientType property'sine karşılık gelir
        /// </summary>
        public MailApiRecipientType RecipientType
        {
            get => _recipientType;
            set => _recipientType = value;
        }

        /// <summary>
        /// Varsayılan kurucu - Boş bir MailApiRecipient oluşturur
        /// </summary>
        public MailApiRecipient()
        {
        }

        /// <summary>
        /// MailApiRecipient nesnesi oluşturur
        /// </summary>
        /// <param name="emailAddress">Alıcı e-posta adresi</param>
        /// <param name="displayName">Alıcı görüntüleme adı</param>
        /// <param name="type">Alıcı türü</param>
        public MailApiRecipient(string emailAddress, string displayName = "", MailApiRecipientType type = MailApiRecipientType.To)
        {
            // A null address becomes empty, so EmailAddress is never null after this constructor.
            EmailAddress = emailAddress ?? string.Empty;
            DisplayName = string.IsNullOrEmpty(displayName) ? EmailAddress : displayName;
            RecipientType = type;
        }

        /// <summary>
        /// MailApiRecipient nesnesinin string temsili
        /// </summary>
        public override string ToString()
        {
            return $"{DisplayName} <{EmailAddress}> ({RecipientType})";
        }
    }
}
