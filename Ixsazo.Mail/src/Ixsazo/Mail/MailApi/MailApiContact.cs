/*
 * Models a contact item and converts it between three forms: the property tags of an
 * OutlookMessage, vCard text, and in-memory property sets. The message constructor reads each
 * field from one or two string tags and falls back to empty strings. GetUnderlyingMessage writes
 * the same tags back and skips empty values, so a message can make a round trip through the class.
 * ToVCard builds vCard lines from the property sets using EscapeVCard. FromVCardString reads those
 * lines back with SplitVCard and UnescapeVCard, but covers fewer fields than ToVCard writes. Every
 * constructor chains to the parameterless one, and the property sets start as fresh objects from
 * their field initializers.
 */
using Ixsazo.Mail.MailApi;
using StringTables;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// Represents a Contact item in MailApi (vCard / Outlook Contact).
    /// </summary>
    public class MailApiContact : MailApiMessageItemBase
    {
        /// <summary>
        /// Every other constructor reaches this one, directly or through another constructor, so
        /// each contact starts with the contact message class; the message constructor may replace
        /// it later.
        /// </summary>
        public MailApiContact()
        {
            MessageClass = StringTable.ContactMessageClass();
        }

        /// <summary>
        /// Creates a contact with basic details.
        /// </summary>
        public MailApiContact(string displayName, string electronicAddress) : this()
        {
            // Field initializers run before any constructor body, so NameInfo and the other
            // property sets already exist when this body writes into them.
            NameInfo.DisplayName = displayName;
            // Email1 is built even when electronicAddress is null or empty, and it takes the
            // display name and the SMTP address type.
            ElectronicAddresses.Email1 = new MailApiContactElectronicAddress(electronicAddress, displayName, StringTable.SMTP_AddressType());
            // Subject mirrors the display name, which is also what FromVCardString does after it
            // reads the FN line.
            Subject = displayName;
        }

        /// <summary>
        /// Creates a contact with display name, email address, and company.
        /// </summary>
        public MailApiContact(string displayName, string electronicAddress, string companyName) : this(displayName, electronicAddress)
        {
            // Runs after the two-argument constructor has set the name, Email1 and Subject, so
            // only the company is added here.
            ProfessionalInfo.CompanyName = companyName;
        }

        /// <summary>
        /// Creates a contact with display name, email address, company, and business title or phone number.
        /// </summary>
        public MailApiContact(string displayName, string electronicAddress, string companyName, string titleOrPhone) : this(displayName, electronicAddress, companyName)
        {
            // The single argument is stored both as the job title and as the primary telephone
            // number, so after this constructor both fields hold the same string.
            ProfessionalInfo.Title = titleOrPhone;
            Telephones.PrimaryTelephoneNumber = titleOrPhone;
        }

        /// <summary>
        /// Wraps an OutlookMessage containing contact MAPI properties to extract contact details.
        /// </summary>
        public MailApiContact(OutlookMessage message) : this()
        {
            // Checked before any property is read, since every following statement dereferences
            // message.
            if (message == null)
                throw new ArgumentNullException(StringTable.MessageCannotBeNull());

            Subject = message.Subject;
            Body = message.Body;
            BodyHtml = message.BodyHtml;
            BodyRtf = message.BodyRtf;
            // A null, empty or whitespace-only class on the message falls back to the contact
            // class, so a blank class is not kept.
            MessageClass = string.IsNullOrWhiteSpace(message.MessageClass) ? StringTable.ContactMessageClass() : message.MessageClass;
            // The entry id becomes ItemId, and GetUnderlyingMessage passes it back as EntryId.
            ItemId = message.EntryId;

            // Parse Name Info
            NameInfo.DisplayName = message.GetStringProperty(0x3001001Fu) ?? message.Subject;
            // Like the display name above, which falls back to Subject, each of these name fields
            // reads one tag, and a null result becomes an empty string rather than null.
            NameInfo.GivenName = message.GetStringProperty(0x3A06001Fu) ?? string.Empty;
            NameInfo.Surname = message.GetStringProperty(0x3A11001Fu) ?? string.Empty;
            NameInfo.MiddleName = message.GetStringProperty(0x3A44001Fu) ?? string.Empty;
            NameInfo.DisplayNamePrefix = message.GetStringProperty(0x3A45001Fu) ?? string.Empty;
            NameInfo.Generation = message.GetStringProperty(0x3A05001Fu) ?? string.Empty;
            NameInfo.Nickname = message.GetStringProperty(0x3A4F001Fu) ?? string.Empty;
            NameInfo.Initials = message.GetStringProperty(0x3A0A001Fu) ?? string.Empty;
            // This line must stay after the DisplayName assignment because its fallback reads that
            // value; if both the tag and DisplayName are null, FileUnder stays null.
            NameInfo.FileUnder = message.GetStringProperty(0x8005001Fu) ?? NameInfo.DisplayName;

            // Parse Professional Info
            ProfessionalInfo.CompanyName = message.GetStringProperty(0x3A16001Fu) ?? string.Empty;
            // As with the company name above, each professional field reads a single tag and
            // becomes an empty string when it gets null; GetUnderlyingMessage writes them back
            // under the same tags.
            ProfessionalInfo.Title = message.GetStringProperty(0x3A17001Fu) ?? string.Empty;
            ProfessionalInfo.DepartmentName = message.GetStringProperty(0x3A18001Fu) ?? string.Empty;
            ProfessionalInfo.OfficeLocation = message.GetStringProperty(0x3A19001Fu) ?? string.Empty;
            ProfessionalInfo.ManagerName = message.GetStringProperty(0x3A4E001Fu) ?? string.Empty;
            ProfessionalInfo.Assistant = message.GetStringProperty(0x3A30001Fu) ?? string.Empty;
            ProfessionalInfo.Profession = message.GetStringProperty(0x3A46001Fu) ?? string.Empty;

            // Parse Telephone Info
            Telephones.PrimaryTelephoneNumber = message.GetStringProperty(0x3A1A001Fu) ?? string.Empty;
            // The telephone numbers read one tag each with an empty-string fallback; ToVCard turns
            // all of them except the assistant number into TEL lines.
            Telephones.BusinessTelephoneNumber = message.GetStringProperty(0x3A08001Fu) ?? string.Empty;
            Telephones.Business2TelephoneNumber = message.GetStringProperty(0x3A1B001Fu) ?? string.Empty;
            Telephones.HomeTelephoneNumber = message.GetStringProperty(0x3A09001Fu) ?? string.Empty;
            Telephones.Home2TelephoneNumber = message.GetStringProperty(0x3A2F001Fu) ?? string.Empty;
            Telephones.MobileTelephoneNumber = message.GetStringProperty(0x3A1C001Fu) ?? string.Empty;
            Telephones.CompanyMainTelephoneNumber = message.GetStringProperty(0x3A57001Fu) ?? string.Empty;
            Telephones.AssistantTelephoneNumber = message.GetStringProperty(0x3A2E001Fu) ?? string.Empty;

            // Parse Electronic Addresses
            string email1 = message.GetStringProperty(0x8083001Fu) ?? message.SenderEmailAddress;
            // When the first email tag is null the sender's address is used instead; if that is
            // also null or empty, Email1 keeps whatever value the property set started with.
            if (!string.IsNullOrEmpty(email1))
                ElectronicAddresses.Email1 = new MailApiContactElectronicAddress(email1, NameInfo.DisplayName, StringTable.SMTP_AddressType());

            // Email2 and Email3 have no sender fallback. Each is set only when its tag holds a
            // non-empty string, and both take the contact's display name and the SMTP type.
            string email2 = message.GetStringProperty(0x8093001Fu) ?? string.Empty;
            if (!string.IsNullOrEmpty(email2))
                ElectronicAddresses.Email2 = new MailApiContactElectronicAddress(email2, NameInfo.DisplayName, StringTable.SMTP_AddressType());

            string email3 = message.GetStringProperty(0x80A3001Fu) ?? string.Empty;
            if (!string.IsNullOrEmpty(email3))
                ElectronicAddresses.Email3 = new MailApiContactElectronicAddress(email3, NameInfo.DisplayName, StringTable.SMTP_AddressType());

            string fax = message.GetStringProperty(0x3A24001Fu) ?? string.Empty;
            // The fax number is stored as an electronic address; the object initializer replaces
            // the SMTP type passed to the constructor with the fax type. GetUnderlyingMessage
            // writes the number back to the same tag, and ToVCard emits it as a work-fax TEL line.
            if (!string.IsNullOrEmpty(fax))
                ElectronicAddresses.BusinessFax = new MailApiContactElectronicAddress(fax, NameInfo.DisplayName, StringTable.SMTP_AddressType()) { AddressType = StringTable.FaxContactAddressType() };

            // Parse Physical Addresses
            PhysicalAddresses.WorkAddress.Street = message.GetStringProperty(0x3A5D001Fu) ?? message.GetStringProperty(0x8045001Fu) ?? string.Empty;
            // Each work-address field tries one tag and then a second one, and becomes empty only
            // when both give null. For example, a message that has only the second city tag still
            // yields that city. GetUnderlyingMessage writes back only to the first tag of each
            // pair.
            PhysicalAddresses.WorkAddress.City = message.GetStringProperty(0x3A27001Fu) ?? message.GetStringProperty(0x8046001Fu) ?? string.Empty;
            PhysicalAddresses.WorkAddress.StateOrProvince = message.GetStringProperty(0x3A28001Fu) ?? message.GetStringProperty(0x8047001Fu) ?? string.Empty;
            PhysicalAddresses.WorkAddress.PostalCode = message.GetStringProperty(0x3A2A001Fu) ?? message.GetStringProperty(0x8048001Fu) ?? string.Empty;
            PhysicalAddresses.WorkAddress.Country = message.GetStringProperty(0x3A26001Fu) ?? message.GetStringProperty(0x8049001Fu) ?? string.Empty;

            // The home-address fields have a single tag each with no second fallback, and a null
            // result becomes an empty string.
            PhysicalAddresses.HomeAddress.Street = message.GetStringProperty(0x801A001Fu) ?? string.Empty;
            PhysicalAddresses.HomeAddress.City = message.GetStringProperty(0x801B001Fu) ?? string.Empty;
            PhysicalAddresses.HomeAddress.StateOrProvince = message.GetStringProperty(0x801C001Fu) ?? string.Empty;
            PhysicalAddresses.HomeAddress.PostalCode = message.GetStringProperty(0x801D001Fu) ?? string.Empty;
            PhysicalAddresses.HomeAddress.Country = message.GetStringProperty(0x801E001Fu) ?? string.Empty;

            // Parse Personal Info
            PersonalInfo.SpouseName = message.GetStringProperty(0x3A48001Fu) ?? string.Empty;
            // Spouse name and home page use the same pattern of one tag with an empty-string
            // fallback.
            PersonalInfo.PersonalHomePage = message.GetStringProperty(0x3A0B001Fu) ?? string.Empty;
            
            // Dates come from a separate getter that returns a nullable value. Birthday and
            // Anniversary are assigned only when it has one, so a missing tag leaves the property
            // set's starting value.
            DateTime? birthdayDt = message.GetDateTimeProperty(0x3A420040u);
            if (birthdayDt.HasValue) PersonalInfo.Birthday = birthdayDt.Value;

            DateTime? anniversaryDt = message.GetDateTimeProperty(0x3A410040u);
            if (anniversaryDt.HasValue) PersonalInfo.Anniversary = anniversaryDt.Value;

            // Extract profile picture (attachment)
            MailApiAttachment photoAttachment = message.Attachments.FirstOrDefault(a => a.FileName.Contains(StringTable.ContactPhotoFileNameMarker(), StringComparison.OrdinalIgnoreCase) || a.MimeTag.StartsWith(StringTable.ImageMimePrefix()));
            // photoAttachment is the first attachment, in list order, whose file name contains the
            // photo marker (ignoring case) or whose MIME tag starts with the image prefix. It
            // becomes Photo only when it holds at least one byte; otherwise Photo stays null.
            if (photoAttachment != null && photoAttachment.Data.Length > 0)
            {
                // The format is recorded as JPEG whatever the attachment's MIME tag says; ToVCard
                // later chooses the PNG or JPEG photo type from this value.
                Photo = new MailApiContactPhoto(photoAttachment.Data, MailApiContactPhotoImageFormat.Jpeg);
            }

            // The photo attachment is kept as Photo only; GetUnderlyingMessage adds it back once.
            foreach (var attach in message.Attachments)
            {
                // When no photo was taken, every attachment is copied, including a matching
                // candidate with empty data. Otherwise only the chosen attachment is left out.
                if (Photo == null || attach != photoAttachment) Attachments.Add(attach);
            }

            foreach (var recip in message.Recipients)
            {
                // Recipients are added in the message's order; GetUnderlyingMessage adds them back
                // to a new message in the same way.
                Recipients.Add(recip);
            }
        }
        /// <summary>
        /// The setters replace a whole property set. Every method in this class reads these sets
        /// without null checks, so they are expected to stay non-null.
        /// </summary>
        public MailApiContactNamePropertySet NameInfo { get => nameInfo; set => nameInfo = value; }
        public MailApiContactElectronicAddressPropertySet ElectronicAddresses { get => electronicAddresses; set => electronicAddresses = value; }
        public MailApiContactTelephonePropertySet Telephones { get => telephones; set => telephones = value; }
        public MailApiContactPhysicalAddressPropertySet PhysicalAddresses { get => physicalAddresses; set => physicalAddresses = value; }
        public MailApiContactProfessionalPropertySet ProfessionalInfo { get => professionalInfo; set => professionalInfo = value; }
        public MailApiContactPersonalInfoPropertySet PersonalInfo { get => personalInfo; set => personalInfo = value; }
        public MailApiContactOtherPropertySet OtherFields { get => otherFields; set => otherFields = value; }
        /// <summary>
        /// Photo is the only member here that starts out null; each writer checks both Photo and
        /// its Data before using them.
        /// </summary>
        public MailApiContactPhoto Photo { get => photo; set => photo = value; }

        // Backing fields
        private MailApiContactNamePropertySet nameInfo = new MailApiContactNamePropertySet();
        /// <summary>
        /// Each set is created by its initializer, before any constructor body runs, so
        /// constructors and the vCard parser can write into the sets at once.
        /// </summary>
        private MailApiContactElectronicAddressPropertySet electronicAddresses = new MailApiContactElectronicAddressPropertySet();
        private MailApiContactTelephonePropertySet telephones = new MailApiContactTelephonePropertySet();
        private MailApiContactPhysicalAddressPropertySet physicalAddresses = new MailApiContactPhysicalAddressPropertySet();
        private MailApiContactProfessionalPropertySet professionalInfo = new MailApiContactProfessionalPropertySet();
        private MailApiContactPersonalInfoPropertySet personalInfo = new MailApiContactPersonalInfoPropertySet();
        private MailApiContactOtherPropertySet otherFields = new MailApiContactOtherPropertySet();
        /// <summary>
        /// Stays null until the message constructor finds a non-empty photo attachment or a caller
        /// assigns one.
        /// </summary>
        private MailApiContactPhoto photo;

        /// <summary>
        /// Reports this item as a contact, independent of the MessageClass string it carries.
        /// </summary>
        public override MailApiItemType SupportedType => MailApiItemType.Contact;

        /// <summary>
        /// Builds a new OutlookMessage from the current property sets. Each field is written under
        /// the tag the message constructor reads it from (the first tag of each work-address pair),
        /// then the photo, the attachments and the recipients are added.
        /// </summary>
        public override OutlookMessage GetUnderlyingMessage()
        {
            // The display name names the message unless it is null or whitespace, in which case
            // Subject is used.
            string accountName = !string.IsNullOrWhiteSpace(NameInfo.DisplayName) ? NameInfo.DisplayName : Subject;
            // Email1 may be null, so the address passed in falls back to an empty string.
            // MessageClass is always set to the contact class here, even when the item carried a
            // different class from its source message.
            var msg = new OutlookMessage(ElectronicAddresses.Email1?.EmailAddress ?? string.Empty, StringTable.Empty(), accountName, Body)
            {
                MessageClass = StringTable.ContactMessageClass(),
                EntryId = ItemId
            };

            // BodyHtml and BodyRtf are assigned only when non-empty, so otherwise the new message
            // keeps whatever its constructor set.
            if (!string.IsNullOrEmpty(BodyHtml)) msg.BodyHtml = BodyHtml;
            if (!string.IsNullOrEmpty(BodyRtf)) msg.BodyRtf = BodyRtf;

            // Add Name Info
            msg.SetProperty(new MailApiProperty(0x3001001Fu, NameInfo.DisplayName));
            // The display name is written without any check, even when it is null. Every other
            // name field is written only when non-empty, so the empty strings the reading
            // constructor produced do not become empty properties.
            if (!string.IsNullOrEmpty(NameInfo.GivenName)) msg.SetProperty(new MailApiProperty(0x3A06001Fu, NameInfo.GivenName));
            if (!string.IsNullOrEmpty(NameInfo.Surname)) msg.SetProperty(new MailApiProperty(0x3A11001Fu, NameInfo.Surname));
            if (!string.IsNullOrEmpty(NameInfo.MiddleName)) msg.SetProperty(new MailApiProperty(0x3A44001Fu, NameInfo.MiddleName));
            if (!string.IsNullOrEmpty(NameInfo.DisplayNamePrefix)) msg.SetProperty(new MailApiProperty(0x3A45001Fu, NameInfo.DisplayNamePrefix));
            if (!string.IsNullOrEmpty(NameInfo.Generation)) msg.SetProperty(new MailApiProperty(0x3A05001Fu, NameInfo.Generation));
            if (!string.IsNullOrEmpty(NameInfo.Nickname)) msg.SetProperty(new MailApiProperty(0x3A4F001Fu, NameInfo.Nickname));
            if (!string.IsNullOrEmpty(NameInfo.Initials)) msg.SetProperty(new MailApiProperty(0x3A0A001Fu, NameInfo.Initials));

            // FileUnder falls back to the display name. For example, FileUnder "" with DisplayName
            // "Ann Lee" writes "Ann Lee"; when both are empty, no tag is written.
            string fileUnder = !string.IsNullOrEmpty(NameInfo.FileUnder) ? NameInfo.FileUnder : NameInfo.DisplayName;
            if (!string.IsNullOrEmpty(fileUnder)) msg.SetProperty(new MailApiProperty(0x8005001Fu, fileUnder));

            // Add Professional Info
            if (!string.IsNullOrEmpty(ProfessionalInfo.CompanyName)) msg.SetProperty(new MailApiProperty(0x3A16001Fu, ProfessionalInfo.CompanyName));
            // As with the company name, each professional field is skipped when it is null or
            // empty.
            if (!string.IsNullOrEmpty(ProfessionalInfo.Title)) msg.SetProperty(new MailApiProperty(0x3A17001Fu, ProfessionalInfo.Title));
            if (!string.IsNullOrEmpty(ProfessionalInfo.DepartmentName)) msg.SetProperty(new MailApiProperty(0x3A18001Fu, ProfessionalInfo.DepartmentName));
            if (!string.IsNullOrEmpty(ProfessionalInfo.OfficeLocation)) msg.SetProperty(new MailApiProperty(0x3A19001Fu, ProfessionalInfo.OfficeLocation));
            if (!string.IsNullOrEmpty(ProfessionalInfo.ManagerName)) msg.SetProperty(new MailApiProperty(0x3A4E001Fu, ProfessionalInfo.ManagerName));
            if (!string.IsNullOrEmpty(ProfessionalInfo.Assistant)) msg.SetProperty(new MailApiProperty(0x3A30001Fu, ProfessionalInfo.Assistant));
            if (!string.IsNullOrEmpty(ProfessionalInfo.Profession)) msg.SetProperty(new MailApiProperty(0x3A46001Fu, ProfessionalInfo.Profession));

            // Add Telephone Info
            if (!string.IsNullOrEmpty(Telephones.PrimaryTelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A1A001Fu, Telephones.PrimaryTelephoneNumber));
            // Each telephone number, the assistant number included, is written only when
            // non-empty, under the tag it was read from.
            if (!string.IsNullOrEmpty(Telephones.BusinessTelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A08001Fu, Telephones.BusinessTelephoneNumber));
            if (!string.IsNullOrEmpty(Telephones.Business2TelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A1B001Fu, Telephones.Business2TelephoneNumber));
            if (!string.IsNullOrEmpty(Telephones.HomeTelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A09001Fu, Telephones.HomeTelephoneNumber));
            if (!string.IsNullOrEmpty(Telephones.Home2TelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A2F001Fu, Telephones.Home2TelephoneNumber));
            if (!string.IsNullOrEmpty(Telephones.MobileTelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A1C001Fu, Telephones.MobileTelephoneNumber));
            if (!string.IsNullOrEmpty(Telephones.CompanyMainTelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A57001Fu, Telephones.CompanyMainTelephoneNumber));
            if (!string.IsNullOrEmpty(Telephones.AssistantTelephoneNumber)) msg.SetProperty(new MailApiProperty(0x3A2E001Fu, Telephones.AssistantTelephoneNumber));

            // Add Electronic Addresses
            if (ElectronicAddresses.Email1 != null && !string.IsNullOrEmpty(ElectronicAddresses.Email1.EmailAddress))
            {
                // Only Email1 writes three tags: the address, a display name and an address type.
                msg.SetProperty(new MailApiProperty(0x8083001Fu, ElectronicAddresses.Email1.EmailAddress));
                // The display name stored on the address wins; a null value falls back to the
                // contact's display name.
                msg.SetProperty(new MailApiProperty(0x8084001Fu, ElectronicAddresses.Email1.DisplayName ?? NameInfo.DisplayName));
                // A null address type falls back to SMTP, so the type tag always gets a value
                // whenever Email1 is written.
                msg.SetProperty(new MailApiProperty(0x8082001Fu, ElectronicAddresses.Email1.AddressType ?? StringTable.SMTP_AddressType()));
            }

            // Email2 and Email3 write only their address, so reading the message back rebuilds
            // them with the contact's display name and the SMTP type.
            if (ElectronicAddresses.Email2 != null && !string.IsNullOrEmpty(ElectronicAddresses.Email2.EmailAddress))
                msg.SetProperty(new MailApiProperty(0x8093001Fu, ElectronicAddresses.Email2.EmailAddress));

            if (ElectronicAddresses.Email3 != null && !string.IsNullOrEmpty(ElectronicAddresses.Email3.EmailAddress))
                msg.SetProperty(new MailApiProperty(0x80A3001Fu, ElectronicAddresses.Email3.EmailAddress));

            // Only the fax's address string is written; its fax address type is not stored in any
            // tag, and HomeFax has no tag in this method.
            if (ElectronicAddresses.BusinessFax != null && !string.IsNullOrEmpty(ElectronicAddresses.BusinessFax.EmailAddress))
                msg.SetProperty(new MailApiProperty(0x3A24001Fu, ElectronicAddresses.BusinessFax.EmailAddress));

            // Add Physical Work Address
            if (!string.IsNullOrEmpty(PhysicalAddresses.WorkAddress.Street)) msg.SetProperty(new MailApiProperty(0x3A5D001Fu, PhysicalAddresses.WorkAddress.Street));
            // The work-address fields go only to the first tag of each pair the message
            // constructor tries, and empty fields are skipped.
            if (!string.IsNullOrEmpty(PhysicalAddresses.WorkAddress.City)) msg.SetProperty(new MailApiProperty(0x3A27001Fu, PhysicalAddresses.WorkAddress.City));
            if (!string.IsNullOrEmpty(PhysicalAddresses.WorkAddress.StateOrProvince)) msg.SetProperty(new MailApiProperty(0x3A28001Fu, PhysicalAddresses.WorkAddress.StateOrProvince));
            if (!string.IsNullOrEmpty(PhysicalAddresses.WorkAddress.PostalCode)) msg.SetProperty(new MailApiProperty(0x3A2A001Fu, PhysicalAddresses.WorkAddress.PostalCode));
            if (!string.IsNullOrEmpty(PhysicalAddresses.WorkAddress.Country)) msg.SetProperty(new MailApiProperty(0x3A26001Fu, PhysicalAddresses.WorkAddress.Country));

            // Add Physical Home Address, under the tags the message constructor reads it from
            if (!string.IsNullOrEmpty(PhysicalAddresses.HomeAddress.Street)) msg.SetProperty(new MailApiProperty(0x801A001Fu, PhysicalAddresses.HomeAddress.Street));
            // The home-address fields are written one tag each and skipped when empty.
            if (!string.IsNullOrEmpty(PhysicalAddresses.HomeAddress.City)) msg.SetProperty(new MailApiProperty(0x801B001Fu, PhysicalAddresses.HomeAddress.City));
            if (!string.IsNullOrEmpty(PhysicalAddresses.HomeAddress.StateOrProvince)) msg.SetProperty(new MailApiProperty(0x801C001Fu, PhysicalAddresses.HomeAddress.StateOrProvince));
            if (!string.IsNullOrEmpty(PhysicalAddresses.HomeAddress.PostalCode)) msg.SetProperty(new MailApiProperty(0x801D001Fu, PhysicalAddresses.HomeAddress.PostalCode));
            if (!string.IsNullOrEmpty(PhysicalAddresses.HomeAddress.Country)) msg.SetProperty(new MailApiProperty(0x801E001Fu, PhysicalAddresses.HomeAddress.Country));

            // Add Personal Info
            if (!string.IsNullOrEmpty(PersonalInfo.SpouseName)) msg.SetProperty(new MailApiProperty(0x3A48001Fu, PersonalInfo.SpouseName));
            // The home page is skipped when empty; the dates below are written as DateTime values
            // only when they hold one.
            if (!string.IsNullOrEmpty(PersonalInfo.PersonalHomePage)) msg.SetProperty(new MailApiProperty(0x3A0B001Fu, PersonalInfo.PersonalHomePage));
            if (PersonalInfo.Birthday.HasValue) msg.SetProperty(new MailApiProperty(0x3A420040u, PersonalInfo.Birthday.Value));
            if (PersonalInfo.Anniversary.HasValue) msg.SetProperty(new MailApiProperty(0x3A410040u, PersonalInfo.Anniversary.Value));

            // Add profile photo as attachment
            if (Photo != null && Photo.Data != null && Photo.Data.Length > 0)
            {
                // The photo is written with a fixed file name and MIME type from StringTable and
                // is added before any other attachment. Because the message constructor picks the
                // first matching attachment, this order lets a round trip recover this photo.
                var photoAttach = new MailApiAttachment(StringTable.ContactPhotoAttachmentFileName(), Photo.Data, StringTable.ContactPhotoAttachmentMimeType());
                msg.Attachments.Add(photoAttach);
            }

            foreach (var attach in Attachments)
            {
                // The remaining attachments follow the photo in their stored order.
                msg.Attachments.Add(attach);
            }

            foreach (var recip in Recipients)
            {
                // Recipients are copied in order, completing the message.
                msg.Recipients.Add(recip);
            }

            // The message is freshly built on every call, so changes made to it do not flow back
            // into this contact.
            return msg;
        }

        /// <summary>
        /// Saves the contact to a VCF/VCard or MAPI/MessageClass-compliant representation.
        /// </summary>
        public void Save(string filePath, ContactSaveFormat saveFormat)
        {
            // The vCard path is taken when the format asks for it, or when the path ends with the
            // vCard extension (ignoring case) whatever format was requested.
            if (saveFormat == ContactSaveFormat.VCard || filePath.EndsWith(StringTable.VCard_Extension(), StringComparison.OrdinalIgnoreCase))
            {
                // File.WriteAllText creates or overwrites the file, and Encoding.UTF8 writes a
                // byte-order mark before the text.
                File.WriteAllText(filePath, ToVCard(), System.Text.Encoding.UTF8);
            }
            else
            {
                // Any other case delegates to the one-argument Save overload.
                Save(filePath);
            }
        }

        /// <summary>
        /// Saves the contact stream to a VCF/VCard or MAPI representation.
        /// </summary>
        public void Save(Stream stream, ContactSaveFormat saveFormat)
        {
            // With a stream there is no extension to check, so only the format decides the output.
            if (saveFormat == ContactSaveFormat.VCard)
            {
                // leaveOpen keeps the caller's stream open after the writer is disposed, so the
                // caller still owns and must close it.
                using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8, 1024, leaveOpen: true))
                {
                    writer.Write(ToVCard());
                    // Flush pushes the buffered text into the stream before the writer is
                    // disposed, which leaves the stream positioned after the vCard.
                    writer.Flush();
                }
            }
            else
            {
                // Non-vCard formats delegate to the one-argument stream overload.
                Save(stream);
            }
        }

        /// <summary>
        /// Generates a vCard representation of the contact.
        /// </summary>
        public string ToVCard()
        {
            // Builds the card line by line in a fixed order: header, names, organisation, emails,
            // phones, addresses, URL, birthday, note, photo, revision time and end marker. Each
            // text value passes through EscapeVCard.
            var sb = new System.Text.StringBuilder();
            // The begin, version and profile lines come first, taken from StringTable.
            sb.AppendLine(StringTable.VCard_Begin());
            sb.AppendLine(StringTable.VCard_Version());
            sb.AppendLine(StringTable.VCard_Profile());

            // The display name falls back to the given name and surname joined by
            // StringTable.Space() and trimmed. For example, an empty DisplayName with given name
            // "Ann" and an empty surname gives "Ann".
            string displayNameToUse = string.IsNullOrWhiteSpace(NameInfo.DisplayName) ? (NameInfo.GivenName + StringTable.Space() + NameInfo.Surname).Trim() : NameInfo.DisplayName;
            // If the name is still blank, a non-null Subject is used; only a null Subject falls
            // through to the unknown-contact name.
            if (string.IsNullOrWhiteSpace(displayNameToUse)) displayNameToUse = Subject ?? StringTable.UnknownContactName();

            sb.AppendLine($"{StringTable.VCard_FN()}{EscapeVCard(displayNameToUse)}");
            // The N line is always written with all five components, even when they are empty, in
            // the order surname, given name, middle name, prefix and generation, which
            // FromVCardString maps back by position.
            sb.AppendLine($"{StringTable.VCard_N()}{EscapeVCard(NameInfo.Surname)}{StringTable.Semicolon()}{EscapeVCard(NameInfo.GivenName)}{StringTable.Semicolon()}{EscapeVCard(NameInfo.MiddleName)}{StringTable.Semicolon()}{EscapeVCard(NameInfo.DisplayNamePrefix)}{StringTable.Semicolon()}{EscapeVCard(NameInfo.Generation)}");

            // Nickname, role and the address, URL and birthday lines are written here but are not
            // parsed by FromVCardString.
            if (!string.IsNullOrEmpty(NameInfo.Nickname))
                sb.AppendLine($"{StringTable.VCard_Nickname()}{EscapeVCard(NameInfo.Nickname)}");

            // ORG is written when either the company or the department is present, with the other
            // component left empty.
            if (!string.IsNullOrEmpty(ProfessionalInfo.CompanyName) || !string.IsNullOrEmpty(ProfessionalInfo.DepartmentName))
                sb.AppendLine($"{StringTable.VCard_Org()}{EscapeVCard(ProfessionalInfo.CompanyName)}{StringTable.Semicolon()}{EscapeVCard(ProfessionalInfo.DepartmentName)}");

            // Title is written on its own line only when non-empty.
            if (!string.IsNullOrEmpty(ProfessionalInfo.Title))
                sb.AppendLine($"{StringTable.VCard_Title()}{EscapeVCard(ProfessionalInfo.Title)}");

            // Profession goes out on the role line.
            if (!string.IsNullOrEmpty(ProfessionalInfo.Profession))
                sb.AppendLine($"{StringTable.VCard_Role()}{EscapeVCard(ProfessionalInfo.Profession)}");

            // Emails
            if (ElectronicAddresses.Email1 != null && !string.IsNullOrEmpty(ElectronicAddresses.Email1.EmailAddress))
                sb.AppendLine($"{StringTable.VCard_Email()}{EscapeVCard(ElectronicAddresses.Email1.EmailAddress)}");
            
            // Email2 and Email3 use their own prefixes; each email line is written only when its
            // address is non-empty.
            if (ElectronicAddresses.Email2 != null && !string.IsNullOrEmpty(ElectronicAddresses.Email2.EmailAddress))
                sb.AppendLine($"{StringTable.VCard_Email2()}{EscapeVCard(ElectronicAddresses.Email2.EmailAddress)}");

            if (ElectronicAddresses.Email3 != null && !string.IsNullOrEmpty(ElectronicAddresses.Email3.EmailAddress))
                sb.AppendLine($"{StringTable.VCard_Email3()}{EscapeVCard(ElectronicAddresses.Email3.EmailAddress)}");

            // Phones
            if (!string.IsNullOrEmpty(Telephones.PrimaryTelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelVoice()}{EscapeVCard(Telephones.PrimaryTelephoneNumber!)}");
            // Business and Business2 share one work-voice prefix, and Home and Home2 share one
            // home-voice prefix, so the second number of each pair is not marked apart from the
            // first.
            if (!string.IsNullOrEmpty(Telephones.BusinessTelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelWorkVoice()}{EscapeVCard(Telephones.BusinessTelephoneNumber!)}");
            if (!string.IsNullOrEmpty(Telephones.Business2TelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelWorkVoice()}{EscapeVCard(Telephones.Business2TelephoneNumber!)}");
            if (!string.IsNullOrEmpty(Telephones.MobileTelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelCellVoice()}{EscapeVCard(Telephones.MobileTelephoneNumber!)}");
            if (!string.IsNullOrEmpty(Telephones.HomeTelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelHomeVoice()}{EscapeVCard(Telephones.HomeTelephoneNumber!)}");
            if (!string.IsNullOrEmpty(Telephones.Home2TelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelHomeVoice()}{EscapeVCard(Telephones.Home2TelephoneNumber!)}");
            if (!string.IsNullOrEmpty(Telephones.CompanyMainTelephoneNumber))
                sb.AppendLine($"{StringTable.VCard_TelMain()}{EscapeVCard(Telephones.CompanyMainTelephoneNumber!)}");
            // The fax numbers are stored as electronic addresses but are written out as TEL lines
            // with the work-fax and home-fax prefixes.
            if (ElectronicAddresses.BusinessFax != null && !string.IsNullOrEmpty(ElectronicAddresses.BusinessFax.EmailAddress))
                sb.AppendLine($"{StringTable.VCard_TelWorkFax()}{EscapeVCard(ElectronicAddresses.BusinessFax.EmailAddress)}");
            if (ElectronicAddresses.HomeFax != null && !string.IsNullOrEmpty(ElectronicAddresses.HomeFax.EmailAddress))
                sb.AppendLine($"{StringTable.VCard_TelHomeFax()}{EscapeVCard(ElectronicAddresses.HomeFax.EmailAddress)}");

            // Addresses
            var work = PhysicalAddresses.WorkAddress;
            // An address line is written only when street, city or country is present. A state or
            // postal code alone does not produce a line; when the line is written, all five
            // components appear in the order street, city, state, postal code, country.
            if (!string.IsNullOrEmpty(work.Street) || !string.IsNullOrEmpty(work.City) || !string.IsNullOrEmpty(work.Country))
                sb.AppendLine($"{StringTable.VCard_AdrWork()}{EscapeVCard(work.Street)}{StringTable.Semicolon()}{EscapeVCard(work.City)}{StringTable.Semicolon()}{EscapeVCard(work.StateOrProvince)}{StringTable.Semicolon()}{EscapeVCard(work.PostalCode)}{StringTable.Semicolon()}{EscapeVCard(work.Country)}");

            var home = PhysicalAddresses.HomeAddress;
            // The home address follows the same rule and component order as the work address.
            if (!string.IsNullOrEmpty(home.Street) || !string.IsNullOrEmpty(home.City) || !string.IsNullOrEmpty(home.Country))
                sb.AppendLine($"{StringTable.VCard_AdrHome()}{EscapeVCard(home.Street)}{StringTable.Semicolon()}{EscapeVCard(home.City)}{StringTable.Semicolon()}{EscapeVCard(home.StateOrProvince)}{StringTable.Semicolon()}{EscapeVCard(home.PostalCode)}{StringTable.Semicolon()}{EscapeVCard(home.Country)}");

            var other = PhysicalAddresses.OtherAddress;
            // OtherAddress is written when set by a caller; neither reader in this class fills it.
            if (!string.IsNullOrEmpty(other.Street) || !string.IsNullOrEmpty(other.City) || !string.IsNullOrEmpty(other.Country))
                sb.AppendLine($"{StringTable.VCard_AdrOther()}{EscapeVCard(other.Street)}{StringTable.Semicolon()}{EscapeVCard(other.City)}{StringTable.Semicolon()}{EscapeVCard(other.StateOrProvince)}{StringTable.Semicolon()}{EscapeVCard(other.PostalCode)}{StringTable.Semicolon()}{EscapeVCard(other.Country)}");

            // The personal home page becomes the URL line.
            if (!string.IsNullOrEmpty(PersonalInfo.PersonalHomePage))
                sb.AppendLine($"{StringTable.VCard_URL()}{EscapeVCard(PersonalInfo.PersonalHomePage)}");

            // The birthday uses StringTable's date format; the anniversary has no line in this
            // output.
            if (PersonalInfo.Birthday.HasValue)
                sb.AppendLine($"{StringTable.VCard_Bday()}{PersonalInfo.Birthday.Value.ToString(StringTable.DateFormat_yMd())}");

            // Body takes precedence over PersonalInfo.Notes; if both are null or empty, no NOTE
            // line is written.
            string outputBody = !string.IsNullOrEmpty(Body) ? Body : !string.IsNullOrEmpty(PersonalInfo.Notes) ? PersonalInfo.Notes : StringTable.Empty();
            if (!string.IsNullOrEmpty(outputBody))
                sb.AppendLine($"{StringTable.VCard_Note()}{EscapeVCard(outputBody)}");

            // Photo
            if (Photo != null && Photo.Data != null && Photo.Data.Length > 0)
            {
                // The photo type is PNG only for the Png format; every other value, including the
                // JPEG set by the message constructor, writes the JPEG type.
                string format = Photo.PhotoImageFormat == MailApiContactPhotoImageFormat.Png ? StringTable.VCard_Photo_PNG() : StringTable.VCard_Photo_JPEG();
                // The whole image is Base64-encoded into a single line that is not folded.
                string base64Data = Convert.ToBase64String(Photo.Data);
                sb.AppendLine($"{StringTable.VCard_Photo_Prefix()}{format}{StringTable.VCard_Photo_Encoding()}{base64Data}");
            }

            // REV carries the current UTC time, so two calls on the same contact give different
            // text.
            sb.AppendLine($"{StringTable.VCard_Rev()}{DateTime.UtcNow.ToString(StringTable.DateFormat_yMdTHmmssZ())}");
            sb.AppendLine(StringTable.VCard_End());
            // Every line, including the last, ends with Environment.NewLine through AppendLine.
            return sb.ToString();
        }

        /// <summary>
        /// Escapes special characters in vCard text (commas, semicolons, backslashes).
        /// </summary>
        public static string EscapeVCard(string text)
        {
            // Null and empty input both give an empty string, which is why ToVCard can pass unset
            // fields without checking them.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Backslashes are replaced first so that the escape sequences inserted by the later
            // replacements are not escaped again. CRLF is replaced before CR and LF alone, so a
            // CRLF pair becomes one newline escape instead of two.
            return text.Replace(StringTable.Backslash(), StringTable.EscapedBackslash())
                       .Replace(StringTable.Semicolon(), StringTable.EscapedSemicolon())
                       .Replace(StringTable.Comma(), StringTable.EscapedComma())
                       .Replace(StringTable.LineFeed_Cr(), StringTable.Backslash_N())
                       .Replace(StringTable.Cr(), StringTable.Backslash_N())
                       .Replace(StringTable.LineFeed(), StringTable.Backslash_N());
        }

        /// <summary>
        /// Reverses <see cref="EscapeVCard"/> in one pass, so an escaped backslash followed by
        /// an "n" reads back as a backslash and an "n", not as a line break.
        /// </summary>
        private static string UnescapeVCard(string text)
        {
            // Each pair maps an escape sequence to its text. A newline escape always reads back as
            // a single line feed, so a CR or CRLF in the original text returns as LF.
            var escapes = new[]
            {
                (Escaped: StringTable.EscapedBackslash(), Text: StringTable.Backslash()),
                (Escaped: StringTable.EscapedSemicolon(), Text: StringTable.Semicolon()),
                (Escaped: StringTable.EscapedComma(), Text: StringTable.Comma()),
                (Escaped: StringTable.Backslash_N(), Text: StringTable.LineFeed())
            };
            // One alternation regex finds every escape in a single left-to-right scan, and the
            // callback looks up the matched text's replacement. Replacement text is never
            // rescanned, and if two pairs shared the same escaped text, the first listed would
            // win.
            return Regex.Replace(text, string.Join("|", escapes.Select(e => Regex.Escape(e.Escaped))), m => escapes.First(e => e.Escaped == m.Value).Text);
        }

        /// <summary>
        /// Splits a structured vCard value at the semicolons that no backslash escapes; before a
        /// separator, backslashes come in pairs that escape each other.
        /// </summary>
        private static string[] SplitVCard(string value) => Regex.Split(value, @"(?<=(?<!\\)(?:\\\\)*);");

        /// <summary>
        /// Creates a MailApiContact from a vCard (.vcf) file.
        /// </summary>
        public static MailApiContact FromVCard(string filePath)
        {
            // Checked first so that a missing file raises FileNotFoundException carrying the path,
            // before any read is tried.
            if (!File.Exists(filePath))
                throw new FileNotFoundException(StringTable.VCardFileNotFound(), filePath);

            // File.ReadAllText detects a byte-order mark and otherwise decodes the file as UTF-8.
            string content = File.ReadAllText(filePath);
            // All parsing happens in FromVCardString; this method only supplies the text.
            return FromVCardString(content);
        }

        /// <summary>
        /// Parses a vCard string into a MailApiContact.
        /// </summary>
        public static MailApiContact FromVCardString(string vcfContent)
        {
            // Starts from the parameterless constructor, so the contact already has the contact
            // message class and empty property sets.
            var contact = new MailApiContact();
            // The reader is disposed on return, since the return statement sits inside the using
            // block.
            using (var reader = new StringReader(vcfContent))
            {
                string? line;
                // Lines are handled one at a time; a value folded across several lines is read
                // only from its first line.
                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming drops leading and trailing whitespace, including a trailing
                    // carriage return, before any prefix test.
                    line = line.Trim();
                    // The branches are tried in order, and the first prefix that matches, compared
                    // without regard to case, wins. Lines matching none of them are skipped.
                    if (line.StartsWith(StringTable.VCard_FN(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The value is taken from offset 3 onward, trimmed and unescaped, and
                        // Subject is kept equal to it.
                        contact.NameInfo.DisplayName = UnescapeVCard(line.Substring(3).Trim());
                        contact.Subject = contact.NameInfo.DisplayName;
                    }
                    else if (line.StartsWith(StringTable.VCard_N(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix is assumed to be two characters long. The split runs on the
                        // semicolons that no backslash escapes, and each part is unescaped. The
                        // fields map in order to surname, given, middle, prefix and generation,
                        // and any extra parts are ignored.
                        var parts = SplitVCard(line.Substring(2));
                        // For example, a value of Doe;Ann;;Dr; splits into five parts, so the
                        // surname is Doe, the given name is Ann, the middle name and generation
                        // are empty and the prefix is Dr.
                        if (parts.Length > 0) contact.NameInfo.Surname = UnescapeVCard(parts[0].Trim());
                        if (parts.Length > 1) contact.NameInfo.GivenName = UnescapeVCard(parts[1].Trim());
                        if (parts.Length > 2) contact.NameInfo.MiddleName = UnescapeVCard(parts[2].Trim());
                        if (parts.Length > 3) contact.NameInfo.DisplayNamePrefix = UnescapeVCard(parts[3].Trim());
                        if (parts.Length > 4) contact.NameInfo.Generation = UnescapeVCard(parts[4].Trim());
                    }
                    else if (line.StartsWith(StringTable.VCard_Org(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The value is split like the N line. For example, a value of
                        // Acme\;West;Sales splits only at the second semicolon, so the company is
                        // Acme;West after unescaping and the department is Sales.
                        var parts = SplitVCard(line.Substring(4));
                        if (parts.Length > 0) contact.ProfessionalInfo.CompanyName = UnescapeVCard(parts[0].Trim());
                        if (parts.Length > 1) contact.ProfessionalInfo.DepartmentName = UnescapeVCard(parts[1].Trim());
                    }
                    else if (line.StartsWith(StringTable.VCard_Title(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The title value is taken from offset 6, trimmed and unescaped.
                        contact.ProfessionalInfo.Title = UnescapeVCard(line.Substring(6).Trim());
                    }
                    else if (line.StartsWith(StringTable.VCard_EmailPrefix(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a colon after the first character counts; everything after the
                        // first colon is the address, so parameters before it are ignored.
                        int colonIdx = line.IndexOf(':');
                        if (colonIdx > 0)
                        {
                            // The address is trimmed but not unescaped.
                            string email = line.Substring(colonIdx + 1).Trim();
                            // The first address fills Email1 and the second fills Email2; later
                            // email lines are dropped. Each takes the display name read so far, so
                            // an email line that comes before FN gets an empty or null name.
                            if (contact.ElectronicAddresses.Email1 == null || string.IsNullOrEmpty(contact.ElectronicAddresses.Email1.EmailAddress))
                                contact.ElectronicAddresses.Email1 = new MailApiContactElectronicAddress(email, contact.NameInfo.DisplayName, StringTable.SMTP_AddressType());
                            else if (contact.ElectronicAddresses.Email2 == null || string.IsNullOrEmpty(contact.ElectronicAddresses.Email2.EmailAddress))
                                contact.ElectronicAddresses.Email2 = new MailApiContactElectronicAddress(email, contact.NameInfo.DisplayName, StringTable.SMTP_AddressType());
                        }
                    }
                    else if (line.StartsWith(StringTable.VCard_Tel(), StringComparison.OrdinalIgnoreCase))
                    {
                        // As with email, the value is everything after the first colon, once one
                        // exists past the first character.
                        int colonIdx = line.IndexOf(':');
                        if (colonIdx > 0)
                        {
                            string phone = line.Substring(colonIdx + 1).Trim();
                            // The whole line is tested for the cell marker, then work, then home,
                            // and the first match decides the field. Another line of the same type
                            // overwrites the earlier number, so Business2 and Home2 are never
                            // filled here.
                            if (line.Contains(StringTable.TypeCellLower(), StringComparison.OrdinalIgnoreCase))
                                contact.Telephones.MobileTelephoneNumber = phone;
                            else if (line.Contains(StringTable.TypeWork(), StringComparison.OrdinalIgnoreCase))
                                contact.Telephones.BusinessTelephoneNumber = phone;
                            else if (line.Contains(StringTable.TypeHome(), StringComparison.OrdinalIgnoreCase))
                                contact.Telephones.HomeTelephoneNumber = phone;
                            else
                                contact.Telephones.PrimaryTelephoneNumber = phone;
                        }
                    }
                    else if (line.StartsWith(StringTable.VCard_Note(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The offset of five assumes "NOTE:". The escaped newline, commas,
                        // semicolons and backslashes are turned back into what they stand for.
                        contact.Body = UnescapeVCard(line.Substring(5)).Trim();
                    }
                }

                // When no FN line gave a name, the name is rebuilt from the given name and
                // surname, as ToVCard does, and Subject is kept in step.
                if (string.IsNullOrEmpty(contact.NameInfo.DisplayName))
                {
                    // The trim removes the separator when a part is empty; when both parts are
                    // empty the name ends up empty.
                    contact.NameInfo.DisplayName = (contact.NameInfo.GivenName + StringTable.Space() + contact.NameInfo.Surname).Trim();
                    contact.Subject = contact.NameInfo.DisplayName;
                }

                // Fields that no line supplied keep the starting values of their property sets.
                return contact;
            }
        }
    }
}
