using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents a Google contact
    /// </summary>
    public class GoogleContact
    {
        /// <summary>
        /// All text fields start empty rather than null, so ToString and the conversion never pass
        /// null strings.
        /// </summary>
        private string id = string.Empty;
        private string displayName = string.Empty;
        private string givenName = string.Empty;
        private string familyName = string.Empty;
        private string emailAddress = string.Empty;
        private string phoneNumber = string.Empty;
        private string jobTitle = string.Empty;
        private string companyName = string.Empty;
        /// <summary>
        /// Null means no photo; the conversion to MailApiContact does not carry the photo across.
        /// </summary>
        private byte[]? photoData;

        /// <summary>
        /// Gets or sets the identifier
        /// </summary>
        public string Id
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// Gets or sets the display name
        /// </summary>
        public string DisplayName
        {
            get => displayName;
            set => displayName = value;
        }

        /// <summary>
        /// Gets or sets the given name (first name)
        /// </summary>
        public string GivenName
        {
            get => givenName;
            set => givenName = value;
        }

        /// <summary>
        /// Gets or sets the family name (last name)
        /// </summary>
        public string FamilyName
        {
            get => familyName;
            set => familyName = value;
        }

        /// <summary>
        /// Gets or sets the email address
        /// </summary>
        public string EmailAddress
        {
            get => emailAddress;
            set => emailAddress = value;
        }

        /// <summary>
        /// Gets or sets the phone number
        /// </summary>
        public string PhoneNumber
        {
            get => phoneNumber;
            set => phoneNumber = value;
        }

        /// <summary>
        /// Gets or sets the job title
        /// </summary>
        public string JobTitle
        {
            get => jobTitle;
            set => jobTitle = value;
        }

        /// <summary>
        /// Gets or sets the company name
        /// </summary>
        public string CompanyName
        {
            get => companyName;
            set => companyName = value;
        }

        /// <summary>
        /// Gets or sets the photo data
        /// </summary>
        public byte[]? PhotoData
        {
            // The array is stored as given, so later changes by the caller show through this
            // property.
            get => photoData;
            set => photoData = value;
        }

        /// <summary>
        /// Converts this GoogleContact to a MailApiContact
        /// </summary>
        /// <returns>A MailApiContact containing the contact information</returns>
        public MailApiContact ToMapiContact() 
            => new(DisplayName, EmailAddress, CompanyName, JobTitle)
            {
                NameInfo = 
                { 
                    GivenName = this.GivenName, 
                    Surname = this.FamilyName
                }, 
                Telephones = 
                { 
                    PrimaryTelephoneNumber = this.PhoneNumber, 
                    MobileTelephoneNumber = this.PhoneNumber 
                }
            };

        /// <summary>
        /// Returns a string representation of the contact
        /// </summary>
        /// <returns>String representation of the contact</returns>
        public override string ToString() => $"{DisplayName} <{EmailAddress}> - {CompanyName}";
    }
}
