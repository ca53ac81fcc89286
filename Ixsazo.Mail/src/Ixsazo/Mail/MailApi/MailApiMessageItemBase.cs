/*
 * Holds the fields shared by MailApi item types (subject, bodies, message class, categories,
 * recipients, attachments and the like) as plain backing fields behind get/set properties, with no
 * validation or change tracking. Subclasses supply SupportedType and GetUnderlyingMessage, which
 * turns the current property values into an OutlookMessage. Both Save overloads call it and hand
 * off to that message's Save, so a save reflects the values at the moment of the call. Dispose
 * empties the recipient and attachment lists once and leaves every other field as it is.
 */
using System;
using System.Collections.Generic;
using Ixsazo.Mail.Common;
using System.IO;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// MailApi yapısına uyumlu proxy için temel mesaj item sınıfı.
    /// </summary>
    public abstract class MailApiMessageItemBase : IMailApiMessageItem, IDisposable
    {
        /// <summary>
        /// String fields start empty except the two optional bodies, which start null, and the
        /// lists start empty so callers can add to them right away.
        /// </summary>
        private string _subject = string.Empty;
        private string _body = string.Empty;
        private string? _bodyHtml;
        private string? _bodyRtf;
        /// <summary>
        /// Base default only; each subclass constructor shown replaces it with its own message
        /// class before any other state is set.
        /// </summary>
        private string _messageClass = Ixsazo.Mail.MailApi.Constants.IPM_NOTE;
        private string _itemId = string.Empty;
        /// <summary>
        /// Sensitivity is left at its enum's zero value, while importance starts at Normal.
        /// </summary>
        private MailApiSensitivity _sensitivity;
        private MailApiImportance _importance = MailApiImportance.Normal;
        private List<string> _categories = new();
        private List<string> _companies = new();
        private string _billing = string.Empty;
        private string _mileage = string.Empty;
        private List<MailApiRecipient> _recipients = new();
        private List<MailApiAttachment> _attachments = new();

        /// <summary>
        /// Desteklenen MailApi item tipi
        /// </summary>
        public abstract MailApiItemType SupportedType { get; }

        /// <summary>
        /// Alt sınıfların ortak içerik aktarımı için kullandığı yardımcı
        /// </summary>
        public abstract OutlookMessage GetUnderlyingMessage();

        /// <inheritdoc />
        public virtual string Subject
        {
            get => _subject;
            set => _subject = value;
        }

        /// <inheritdoc />
        public virtual string Body
        {
            get => _body;
            set => _body = value;
        }

        /// <inheritdoc />
        public virtual string? BodyHtml
        {
            get => _bodyHtml;
            set => _bodyHtml = value;
        }

        /// <inheritdoc />
        public virtual string? BodyRtf
        {
            get => _bodyRtf;
            set => _bodyRtf = value;
        }

        /// <inheritdoc />
        public virtual string MessageClass
        {
            get => _messageClass;
            set => _messageClass = value;
        }

        /// <inheritdoc />
        public string ItemId
        {
            get => _itemId;
            set => _itemId = value;
        }

        /// <inheritdoc />
        public MailApiSensitivity Sensitivity
        {
            get => _sensitivity;
            set => _sensitivity = value;
        }

        /// <inheritdoc />
        public MailApiImportance Importance
        {
            get => _importance;
            set => _importance = value;
        }

        /// <inheritdoc />
        public List<string> Categories
        {
            get => _categories;
            set => _categories = value;
        }

        /// <inheritdoc />
        public List<string> Companies
        {
            get => _companies;
            set => _companies = value;
        }

        /// <inheritdoc />
        public string Billing
        {
            get => _billing;
            set => _billing = value;
        }

        /// <inheritdoc />
        public string Mileage
        {
            get => _mileage;
            set => _mileage = value;
        }

        /// <inheritdoc />
        public List<MailApiRecipient> Recipients
        {
            get => _recipients;
            set => _recipients = value;
        }

        /// <inheritdoc />
        public List<MailApiAttachment> Attachments
        {
            get => _attachments;
            set => _attachments = value;
        }

        /// <summary>
        /// Builds a new OutlookMessage through the subclass's GetUnderlyingMessage on every call
        /// and lets it write to the path; the file format is whatever that Save overload chooses.
        /// </summary>
        public virtual void Save(string filePath)
        {
            GetUnderlyingMessage().Save(filePath);
        }

        /// <summary>
        /// Same as the path overload, but writes into the caller's stream and names
        /// MessageFormat.Msg explicitly.
        /// </summary>
        public virtual void Save(Stream stream)
        {
            GetUnderlyingMessage().Save(stream, MessageFormat.Msg);
        }

        /// <summary>
        /// Lets Dispose run its body at most once; later calls do nothing.
        /// </summary>
        private bool _disposed = false;

        public virtual void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                // Clears whichever lists the properties hold at that moment, including lists a
                // caller assigned through the setters.
                Attachments.Clear();
                Recipients.Clear();
            }
        }
    }
}
