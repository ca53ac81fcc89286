/*
 * Models an Internet message and converts it between EML text, a parsed MIME tree and the MAPI
 * message type. Reading goes through the nested MimeEntity, which splits bytes into unfolded
 * headers, body bytes and parts. Parse then maps the known headers onto properties, and ReadEntity
 * walks the parts to fill the bodies and attachments. Writing goes the other way: ToEml writes the
 * headers and then RenderBody, built from RenderContent, RenderText and RenderAttachment, with
 * boundaries hashed from the content. The S/MIME methods sign or envelope those rendered bytes
 * through Cms and share _signedContent with the writer and reader; the DKIM methods sign and
 * verify the ToEml output and keep the signature header in Headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.Crypto.Dkim;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Mime;

/// <summary>
/// An Internet message (RFC 5322 with MIME): addresses, a text and an HTML body, attachments and
/// extra headers. It is read from and written to EML text.
/// </summary>
public class MailMessage
{
    /// <summary>
    /// File name given to a new detached signature; IsDetachedSignature finds the attachment by its
    /// MIME tag, not by this name.
    /// </summary>
    private const string SignatureFileName = "smime.p7s";
    /// <summary>
    /// Used for both Encrypt's envelope and the opaque signature; IsEncrypted and Decrypt tell them
    /// apart by the signed-data mark in the MIME tag, and ReadEntity gives this name to an unnamed
    /// pkcs7-mime part so a read envelope is found again.
    /// </summary>
    private const string EnvelopeFileName = "smime.p7m";
    /// <summary>
    /// ToEml writes this header first and skips it in the later header loop, and Parse stores its
    /// value without DecodeWords, so the signature text is kept as it was read.
    /// </summary>
    private const string DkimHeaderName = "DKIM-Signature";

    /// <summary>
    /// The signed MIME entity of a detached S/MIME signature, written verbatim as the first part
    /// of multipart/signed.
    /// </summary>
    private byte[]? _signedContent;

    /// <summary>
    /// ToEml writes a From header only when the address is not empty.
    /// </summary>
    public MailAddress From { get; set; } = new MailAddress(string.Empty);
    public MailAddressCollection To { get; } = new MailAddressCollection();
    public MailAddressCollection CC { get; } = new MailAddressCollection();
    /// <summary>
    /// Bcc is carried through MAPI conversion and Decrypt, but ToEml writes no Bcc header.
    /// </summary>
    public MailAddressCollection Bcc { get; } = new MailAddressCollection();
    /// <summary>
    /// ToEml always writes it, as an encoded word when it holds anything outside printable ASCII;
    /// Parse decodes encoded words.
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// The plain-text body.
    /// </summary>
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// The HTML body.
    /// </summary>
    public string HtmlBody { get; set; } = string.Empty;

    /// <summary>
    /// The message has an HTML body; with no HtmlBody, Body is taken as HTML.
    /// </summary>
    public bool IsBodyHtml { get; set; }

    /// <summary>
    /// The origination date; no Date header is written while it is unset.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Written and read as the raw header value: Parse only trims it, and no angle brackets are
    /// added or removed.
    /// </summary>
    public string MessageId { get; set; } = string.Empty;
    /// <summary>
    /// Holds the files and also the S/MIME parts, that is, a detached signature (found by its
    /// pkcs7-signature tag) or the single smime.p7m part made by Encrypt or opaque signing.
    /// </summary>
    public List<MailApiAttachment> Attachments { get; } = new List<MailApiAttachment>();

    /// <summary>
    /// Headers other than the address, subject, date, id and content headers.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public MailMessage()
    {
    }

    /// <param name="to">One address, or several separated by ';' or ','.</param>
    public MailMessage(string from, string to, string subject, string body)
    {
        From = new MailAddress(from);
        To.Add(to);
        // A null subject or body becomes an empty string; from and to are passed on as given.
        Subject = subject ?? string.Empty;
        Body = body ?? string.Empty;
    }

    #region Load and save

    /// <summary>
    /// The text is turned into UTF-8 bytes and parsed like a stream, so each part's charset is then
    /// applied to those bytes.
    /// </summary>
    public static MailMessage FromEml(string eml)
    {
        if (eml == null) throw new ArgumentNullException(nameof(eml));
        return Parse(Encoding.UTF8.GetBytes(eml));
    }

    /// <summary>
    /// Reads an RFC 822 message from the stream.
    /// </summary>
    public static MailMessage Load(Stream stream)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        // The whole stream is copied into memory because the parser works on one byte array with
        // offsets into it. The stream is read to its end but not disposed.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Parse(buffer.ToArray());
    }

    public void Save(string path, MessageFormat format)
    {
        // FileMode.Create replaces an existing file at the path.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        Save(stream, format);
    }

    /// <summary>
    /// EML is written here; the other formats go through the MAPI message.
    /// </summary>
    public void Save(Stream stream, MessageFormat format)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        // EML is written as the UTF-8 bytes of ToEml; GetBytes adds no byte order mark.
        if (format == MessageFormat.Eml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(ToEml());
            stream.Write(bytes, 0, bytes.Length);
        }
        else
        {
            // Every other format goes through ToMapiMessage, so its output holds only what that
            // conversion copies.
            ToMapiMessage().Save(stream, format);
        }
    }

    /// <summary>
    /// Writes the message as EML text. The output depends only on the message, so two renderings
    /// of the same message are equal (a DKIM signature over one verifies against the other).
    /// </summary>
    public string ToEml()
    {
        var sb = new StringBuilder();
        // Writing the DKIM signature here, and skipping it in the later loop, places it exactly
        // once, ahead of the headers it covers.
        foreach (var header in Headers.Where(h => h.Key.Equals(DkimHeaderName, StringComparison.OrdinalIgnoreCase)))
            sb.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        if (!string.IsNullOrEmpty(From.Address))
            sb.Append("From: ").Append(FormatAddress(From)).Append("\r\n");
        if (To.Count > 0)
            sb.Append("To: ").Append(string.Join(", ", To.Select(FormatAddress))).Append("\r\n");
        if (CC.Count > 0)
            sb.Append("Cc: ").Append(string.Join(", ", CC.Select(FormatAddress))).Append("\r\n");
        // Subject is written even when empty, so every rendering has a Subject header.
        sb.Append("Subject: ").Append(EncodeWord(Subject)).Append("\r\n");
        // default(DateTime) means unset. A message read without a parsable Date stays at default
        // and gets no Date header.
        if (Date != default)
            sb.Append("Date: ").Append(FormatDate(Date)).Append("\r\n");
        if (!string.IsNullOrEmpty(MessageId))
            sb.Append("Message-ID: ").Append(MessageId).Append("\r\n");
        // The remaining custom headers follow in the order the dictionary gives them. Structural
        // names are skipped, so an entry in Headers cannot duplicate a header that the properties
        // write.
        foreach (var header in Headers)
        {
            if (header.Key.Equals(DkimHeaderName, StringComparison.OrdinalIgnoreCase) || IsStructuralHeader(header.Key))
                continue;
            sb.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        }
        // MIME-Version is always written here, which is why Parse ignores it and
        // IsStructuralHeader skips it.
        sb.Append("MIME-Version: 1.0\r\n");
        // RenderBody supplies the Content-* headers, the blank line and the body, so the header
        // block above ends without a blank line.
        sb.Append(RenderBody());
        return sb.ToString();
    }

    /// <summary>
    /// The content entity; with a detached signature, the multipart/signed around the signed
    /// entity, so that an envelope over it keeps the signature.
    /// </summary>
    private string RenderBody()
    {
        // multipart/signed is written only when both the stored signed entity and a detached
        // signature attachment exist; with just one of them, RenderContent runs and leaves out any
        // detached signature.
        if (_signedContent == null || !Attachments.Any(IsDetachedSignature))
            return RenderContent(Attachments);
        var sb = new StringBuilder();
        var signature = Attachments.First(IsDetachedSignature);
        // The boundary hashes the signed entity and the signature, so it changes only when either
        // of them changes.
        string boundary = MakeBoundary(_signedContent, signature.Data);
        sb.Append("Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
        sb.Append("--").Append(boundary).Append("\r\n");
        // The stored entity goes back unchanged; it has to match the signed bytes exactly, or
        // CheckSignature fails after a reload.
        sb.Append(Encoding.UTF8.GetString(_signedContent)).Append("\r\n");
        sb.Append("--").Append(boundary).Append("\r\n");
        // Only the first detached signature is written; RenderAttachment gives it its own headers
        // and a base64 body.
        sb.Append(RenderAttachment(signature));
        sb.Append("--").Append(boundary).Append("--\r\n");
        return sb.ToString();
    }

    #endregion

    #region MAPI conversion

    public static MailMessage FromMapiMessage(OutlookMessage outlookMessage)
    {
        if (outlookMessage == null) throw new ArgumentNullException(nameof(outlookMessage));

        // Validate and prepare the sender address
        string fromAddress = !string.IsNullOrEmpty(outlookMessage.SenderEmailAddress)
            ? outlookMessage.SenderEmailAddress
            : "user@example.com"; // Per RFC 5322, sender is required, so provide a default

        MailMessage mailMessage = new MailMessage();

        // Set required From field according to RFC 5322
        mailMessage.From = new MailAddress(fromAddress, outlookMessage.SenderName);

        // Set subject (required field)
        mailMessage.Subject = outlookMessage.Subject ?? string.Empty;

        // Set body content
        mailMessage.Body = outlookMessage.Body ?? string.Empty;
        // HTML sets HtmlBody and IsBodyHtml while Body keeps the plain text, so both alternatives
        // are rendered.
        if (!string.IsNullOrEmpty(outlookMessage.BodyHtml))
        {
            mailMessage.HtmlBody = outlookMessage.BodyHtml;
            mailMessage.IsBodyHtml = true;
        }

        // Add recipients from collection
        foreach (MailApiRecipient recipient in outlookMessage.Recipients)
        {
            // Recipients without an email address are dropped, and any type other than Cc or Bcc
            // is taken as To.
            if (!string.IsNullOrEmpty(recipient.EmailAddress))
            {
                MailAddress mailAddress = new MailAddress(recipient.EmailAddress, recipient.DisplayName);

                if (recipient.RecipientType == MailApiRecipientType.Cc)
                {
                    mailMessage.CC.Add(mailAddress);
                }
                else if (recipient.RecipientType == MailApiRecipientType.Bcc)
                {
                    mailMessage.Bcc.Add(mailAddress);
                }
                else // To
                {
                    mailMessage.To.Add(mailAddress);
                }
            }
        }

        // Add attachments
        foreach (MailApiAttachment attachment in outlookMessage.Attachments)
        {
            mailMessage.Attachments.Add(attachment);
        }

        mailMessage.MessageId = outlookMessage.InternetMessageId ?? string.Empty;
        // With no submit time the delivery time is used; with neither, the date stays unset and no
        // Date header is written.
        mailMessage.Date = outlookMessage.ClientSubmitTime ?? outlookMessage.DeliveryTime ?? default;
        return mailMessage;
    }

    public OutlookMessage ToMapiMessage()
    {
        var message = new OutlookMessage
        {
            SenderEmailAddress = From.Address,
            SenderName = From.DisplayName,
            Subject = Subject,
            Body = Body
        };
        // When HtmlText returns Body itself (IsBodyHtml with an empty HtmlBody), the reference
        // test clears the plain body, so the same text is not stored both as HTML and as plain
        // text.
        string? html = HtmlText;
        if (!string.IsNullOrEmpty(html))
        {
            message.BodyHtml = html;
            if (ReferenceEquals(html, Body)) message.Body = string.Empty;
        }
        foreach (var address in To) message.Recipients.Add(new MailApiRecipient(address.Address, address.DisplayName, MailApiRecipientType.To));
        foreach (var address in CC) message.Recipients.Add(new MailApiRecipient(address.Address, address.DisplayName, MailApiRecipientType.Cc));
        foreach (var address in Bcc) message.Recipients.Add(new MailApiRecipient(address.Address, address.DisplayName, MailApiRecipientType.Bcc));
        foreach (var attachment in Attachments) message.Attachments.Add(attachment);
        // The stored signed entity goes along with the detached signature attachment copied above.
        if (_signedContent != null) message.SetSignedContent(_signedContent);
        if (!string.IsNullOrEmpty(MessageId)) message.InternetMessageId = MessageId;
        // Both times get the date, so FromMapiMessage reads it back whichever one it checks first.
        if (Date != default)
        {
            message.ClientSubmitTime = Date;
            message.DeliveryTime = Date;
        }
        // Custom headers, a DKIM signature included, are joined into one transport header block,
        // each line ending in CRLF.
        if (Headers.Count > 0)
            message.TransportMessageHeaders = string.Concat(Headers.Select(h => h.Key + ": " + h.Value + "\r\n"));
        return message;
    }

    #endregion

    #region S/MIME and DKIM

    /// <summary>
    /// The message carries an S/MIME signature, detached or opaque.
    /// </summary>
    public bool IsSigned => Attachments.Any(a => IsDetachedSignature(a) || IsOpaqueSigned(a));

    /// <summary>
    /// The message is an S/MIME envelope.
    /// </summary>
    public bool IsEncrypted => Attachments.Any(a => a.FileName.Equals(EnvelopeFileName, StringComparison.OrdinalIgnoreCase) && !IsOpaqueSigned(a));

    /// <summary>
    /// Signs the bytes of RenderContent, which leave out any existing detached signature. The
    /// message is changed in place and returned.
    /// </summary>
    public MailMessage AttachSignature(X509Certificate2? certificate, bool detached = true)
    {
        if (certificate == null) throw new ArgumentNullException(nameof(certificate));
        byte[] content = Encoding.UTF8.GetBytes(RenderContent(Attachments));
        return ApplySignature(content, Cms.SignWithCertificate(content, certificate, detached), detached);
    }

    /// <summary>
    /// Same as the certificate overload, with the signing settings taken from the caller's
    /// CmsSigner.
    /// </summary>
    public MailMessage AttachSignature(CmsSigner signer, bool detached = true)
    {
        if (signer == null) throw new ArgumentNullException(nameof(signer));
        byte[] content = Encoding.UTF8.GetBytes(RenderContent(Attachments));
        return ApplySignature(content, Cms.SignWithSigner(content, signer, detached), detached);
    }

    /// <summary>
    /// Detached signing keeps the content and stores the exact signed bytes so RenderBody can wrap
    /// them; opaque signing replaces all content with the signed-data blob.
    /// </summary>
    private MailMessage ApplySignature(byte[] content, byte[] signature, bool detached)
    {
        if (detached)
        {
            // A later change to the bodies or attachments does not update these bytes, and
            // RenderBody keeps writing them, so a signature should be added only once the content
            // is final.
            _signedContent = content;
            Attachments.Add(new MailApiAttachment(SignatureFileName, signature, "application/pkcs7-signature"));
        }
        else
        {
            // The opaque blob already holds the content, so both bodies and every attachment are
            // cleared and only the blob is written, as the lone pkcs7-mime part that RenderContent
            // puts at the top level.
            _signedContent = null;
            Body = string.Empty;
            HtmlBody = string.Empty;
            IsBodyHtml = false;
            Attachments.Clear();
            Attachments.Add(new MailApiAttachment(EnvelopeFileName, signature, "application/pkcs7-mime; smime-type=signed-data"));
        }
        return this;
    }

    /// <summary>
    /// The signed MIME entity of a detached signature, or null.
    /// </summary>
    public byte[]? GetSignedContent() => _signedContent;

    /// <summary>
    /// Takes effect only together with a detached signature attachment; without one, RenderBody
    /// ignores it.
    /// </summary>
    public void SetSignedContent(byte[] content) => _signedContent = content;

    /// <summary>
    /// Verifies the signature and gives the signers' certificates; a broken signature throws
    /// CryptographicException.
    /// </summary>
    public X509Certificate2[] CheckSignature()
    {
        // A detached signature is checked only when the signed entity is stored. Otherwise the
        // method tries an opaque signature and then throws.
        var detached = Attachments.FirstOrDefault(IsDetachedSignature);
        if (detached != null && _signedContent != null)
            return Cms.GetSignerCertificates(detached.Data, _signedContent);
        var opaque = Attachments.FirstOrDefault(IsOpaqueSigned);
        if (opaque != null)
            return Cms.GetSignerCertificates(opaque.Data);
        throw new CryptographicException("The message is not signed.");
    }

    /// <summary>
    /// Replaces the content by an S/MIME envelope for the recipients' certificates.
    /// </summary>
    public MailMessage Encrypt(X509Certificate2[] certificates)
    {
        // RenderBody rather than RenderContent is enveloped, so an existing detached signature
        // travels inside as multipart/signed; signing therefore has to come before encryption.
        byte[] content = Encoding.UTF8.GetBytes(RenderBody());
        byte[] envelope = Cms.EncryptForRecipients(content, certificates);
        // All content is replaced by the envelope. Addresses, subject and headers stay outside it,
        // and ToEml still writes them.
        _signedContent = null;
        Body = string.Empty;
        HtmlBody = string.Empty;
        IsBodyHtml = false;
        Attachments.Clear();
        Attachments.Add(new MailApiAttachment(EnvelopeFileName, envelope, "application/pkcs7-mime; smime-type=enveloped-data"));
        return this;
    }

    /// <summary>
    /// Opens the envelope with the certificate's private key and gives a new message with the
    /// decrypted content; this message is not changed.
    /// </summary>
    public MailMessage Decrypt(X509Certificate2? certificate = null)
    {
        // The envelope is the smime.p7m part that is not marked as opaque signed data.
        var envelope = Attachments.FirstOrDefault(a => a.FileName.Equals(EnvelopeFileName, StringComparison.OrdinalIgnoreCase) && !IsOpaqueSigned(a))
            ?? throw new CryptographicException("The message is not encrypted.");
        byte[] content = Cms.DecryptEnvelope(envelope.Data, certificate);
        // Addresses, subject, date, id and custom headers come from the outer message because they
        // were outside the envelope. Bodies and attachments come only from the decrypted entity.
        var result = new MailMessage
        {
            From = new MailAddress(From.Address, From.DisplayName),
            Subject = Subject,
            Date = Date,
            MessageId = MessageId
        };
        foreach (var a in To) result.To.Add(a);
        foreach (var a in CC) result.CC.Add(a);
        foreach (var a in Bcc) result.Bcc.Add(a);
        foreach (var h in Headers) result.Headers[h.Key] = h.Value;
        // The decrypted bytes are one MIME entity as RenderBody wrote it. ReadEntity restores the
        // bodies and attachments, and for multipart/signed also the signed entity.
        var entity = MimeEntity.Parse(content);
        result.ReadEntity(entity);
        return result;
    }

    /// <summary>
    /// Signs the EML rendering and keeps the DKIM-Signature header in Headers.
    /// </summary>
    public MailMessage SignWithDkim(DkimSigner signer)
    {
        if (signer == null) throw new ArgumentNullException(nameof(signer));
        // The old signature is removed first, so it is neither covered by the new one nor kept
        // beside it.
        Headers.Remove(DkimHeaderName);
        string signed = signer.Sign(ToEml());
        // The signed text is parsed only to take the new header back out in its raw folded form;
        // ToEml writes that form unchanged, so VerifyDkim renders the same header text.
        var entity = MimeEntity.Parse(Encoding.UTF8.GetBytes(signed));
        Headers[DkimHeaderName] = entity.RawHeader(DkimHeaderName) ?? string.Empty;
        return this;
    }

    /// <summary>
    /// Verification renders ToEml again, so it passes only while every signed part of the message
    /// is unchanged.
    /// </summary>
    public DkimValidationResult VerifyDkim(RSA publicKey) => DkimVerifier.Verify(ToEml(), publicKey);

    public DkimValidationResult VerifyDkim(X509Certificate2 certificate) => DkimVerifier.Verify(ToEml(), certificate);

    /// <summary>
    /// Matched as a prefix of the MIME tag, so parameters after the type make no difference.
    /// </summary>
    private static bool IsDetachedSignature(MailApiAttachment a)
        => a.MimeTag.StartsWith("application/pkcs7-signature", StringComparison.OrdinalIgnoreCase)
           || a.MimeTag.StartsWith("application/x-pkcs7-signature", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched anywhere in the tag, as in smime-type=signed-data; Encrypt's envelope carries
    /// enveloped-data and does not match.
    /// </summary>
    private static bool IsOpaqueSigned(MailApiAttachment a)
        => a.MimeTag.IndexOf("signed-data", StringComparison.OrdinalIgnoreCase) >= 0;

    #endregion

    #region Writing

    /// <summary>
    /// Null means no HTML. With an empty HtmlBody and IsBodyHtml set, Body itself is returned as
    /// the same instance, which callers detect with ReferenceEquals.
    /// </summary>
    private string? HtmlText => !string.IsNullOrEmpty(HtmlBody) ? HtmlBody : (IsBodyHtml && !string.IsNullOrEmpty(Body) ? Body : null);

    /// <summary>
    /// Names that the properties or the renderer write. Bcc is included, so a Bcc entry in Headers
    /// is never written.
    /// </summary>
    private static bool IsStructuralHeader(string name)
        => name.Equals("From", StringComparison.OrdinalIgnoreCase) || name.Equals("To", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Cc", StringComparison.OrdinalIgnoreCase) || name.Equals("Bcc", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Subject", StringComparison.OrdinalIgnoreCase) || name.Equals("Date", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Message-ID", StringComparison.OrdinalIgnoreCase) || name.Equals("MIME-Version", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders the content headers and body of the message (text, HTML and the given attachments)
    /// as one MIME entity; the bytes are what an S/MIME signature or envelope covers.
    /// </summary>
    private string RenderContent(IEnumerable<MailApiAttachment> attachments)
    {
        // Detached signatures are never part of the content, so signing a second time does not
        // cover the first signature.
        var files = attachments.Where(a => !IsDetachedSignature(a)).ToList();
        string? html = HtmlText;
        // When the HTML is Body itself, there is no separate plain-text part.
        string? text = ReferenceEquals(html, Body) ? null : Body;

        string body;
        // With no HTML, a text/plain entity is written, even for an empty body; HTML alone gives
        // text/html; both give multipart/alternative with the plain text first.
        if (html == null)
            body = RenderText(text ?? string.Empty, "text/plain");
        else if (string.IsNullOrEmpty(text))
            body = RenderText(html, "text/html");
        else
        {
            string boundary = MakeBoundary(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(html));
            // Each delimiter brings its own line break, so a text part keeps its last one.
            body = "Content-Type: multipart/alternative; boundary=\"" + boundary + "\"\r\n\r\n"
                   + "--" + boundary + "\r\n" + RenderText(text, "text/plain")
                   + "\r\n--" + boundary + "\r\n" + RenderText(html, "text/html")
                   + "\r\n--" + boundary + "--\r\n";
        }
        if (files.Count == 0) return body;
        // A lone pkcs7-mime part with no body is written as the entity itself instead of inside
        // multipart/mixed; this is how an envelope or opaque signature becomes the top-level
        // content.
        if (files.Count == 1 && string.IsNullOrEmpty(text) && html == null && files[0].MimeTag.StartsWith("application/pkcs7-mime", StringComparison.OrdinalIgnoreCase))
            return RenderAttachment(files[0]);

        // The mixed boundary hashes the rendered body followed by the data of every attachment.
        string mixed = MakeBoundary(new[] { Encoding.UTF8.GetBytes(body) }.Concat(files.Select(f => f.Data)).ToArray());
        var sb = new StringBuilder();
        sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(mixed).Append("\"\r\n\r\n");
        // The body already ends in CRLF. The added CRLF is the line break that belongs to the next
        // delimiter, which the reader strips, so the body's own break is kept.
        sb.Append("--").Append(mixed).Append("\r\n").Append(body).Append("\r\n");
        foreach (var file in files)
            sb.Append("--").Append(mixed).Append("\r\n").Append(RenderAttachment(file));
        sb.Append("--").Append(mixed).Append("--\r\n");
        return sb.ToString();
    }

    private static string RenderText(string text, string mediaType)
    {
        // 7bit is used only when every char is ASCII and no line is longer than 900 chars. For
        // example, "café" holds é (233), so it is written as quoted-printable UTF-8.
        bool plain = text.All(c => c < 128) && !text.Split('\n').Any(l => l.Length > 900);
        var sb = new StringBuilder();
        sb.Append("Content-Type: ").Append(mediaType).Append("; charset=").Append(plain ? "us-ascii" : "utf-8").Append("\r\n");
        sb.Append("Content-Transfer-Encoding: ").Append(plain ? "7bit" : "quoted-printable").Append("\r\n\r\n");
        // Any mix of CRLF, CR and LF becomes CRLF. For example, "a\rb\nc" turns into "a\nb\nc" and
        // then into "a\r\nb\r\nc".
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        sb.Append(plain ? normalized : QuotedPrintableEncode(Encoding.UTF8.GetBytes(normalized)));
        // This final CRLF ends the entity. DecodeText removes exactly one trailing CRLF, so the
        // text reads back as it was set.
        sb.Append("\r\n");
        return sb.ToString();
    }

    private static string RenderAttachment(MailApiAttachment attachment)
    {
        // The name falls back to the display name, then to attachment.bin.
        string name = !string.IsNullOrWhiteSpace(attachment.FileName) ? attachment.FileName
            : !string.IsNullOrWhiteSpace(attachment.DisplayName) ? attachment.DisplayName : "attachment.bin";
        // A non-ASCII name becomes an encoded word, and quotes in a plain name are escaped before
        // the name is put in quotes.
        string quoted = "\"" + EncodeWord(name).Replace("\"", "\\\"") + "\"";
        var sb = new StringBuilder();
        sb.Append("Content-Type: ").Append(string.IsNullOrWhiteSpace(attachment.MimeTag) ? "application/octet-stream" : attachment.MimeTag).Append("; name=").Append(quoted).Append("\r\n");
        sb.Append("Content-Transfer-Encoding: base64\r\n");
        sb.Append("Content-Disposition: attachment; filename=").Append(quoted).Append("\r\n\r\n");
        string data = Convert.ToBase64String(attachment.Data ?? Array.Empty<byte>());
        // Base64 is cut into lines of 76 chars, each ending in CRLF. For example, 100 bytes give
        // 136 chars, written as lines of 76 and 60.
        for (int i = 0; i < data.Length; i += 76)
            sb.Append(data, i, Math.Min(76, data.Length - i)).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// A boundary made from the content it separates, so it is stable across renderings.
    /// </summary>
    private static string MakeBoundary(params byte[][] parts)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var part in parts) sha.AppendData(part ?? Array.Empty<byte>());
        // Parts are hashed one after another with no separator, and the first 12 bytes of the
        // SHA-256 become 24 hex digits after "=_". Quoted-printable output never has '_' after
        // '=', and base64 never contains '_'.
        return "=_" + Convert.ToHexString(sha.GetHashAndReset(), 0, 12);
    }

    /// <summary>
    /// A display name that is empty or equal to the address is dropped. An ASCII name is quoted
    /// with its quotes escaped, and any other name becomes an encoded word.
    /// </summary>
    private static string FormatAddress(MailAddress address)
        => string.IsNullOrWhiteSpace(address.DisplayName) || address.DisplayName == address.Address
            ? address.Address
            : (address.DisplayName.All(c => c < 128) ? "\"" + address.DisplayName.Replace("\"", "\\\"") + "\"" : EncodeWord(address.DisplayName)) + " <" + address.Address + ">";

    /// <summary>
    /// Written in UTC, as the date is read back, so a read or MAPI-converted message renders the
    /// same Date header as the original (a DKIM signature over it still verifies).
    /// </summary>
    private static string FormatDate(DateTime date)
    {
        // An Unspecified kind is taken as local time before the conversion. A date read by Parse
        // is already UTC and comes out unchanged.
        var offset = (date.Kind == DateTimeKind.Utc ? new DateTimeOffset(date) : new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Local))).ToUniversalTime();
        // After the conversion the offset is zero, so the zone text, with its colon removed, reads
        // +0000.
        string zone = offset.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", string.Empty);
        return offset.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + zone;
    }

    /// <summary>
    /// An RFC 2047 encoded word for text that is not plain ASCII.
    /// </summary>
    private static string EncodeWord(string text)
    {
        // Empty text or text of printable ASCII only passes through. Anything else, a tab or line
        // break included, becomes one base64 encoded word over the whole UTF-8 text.
        if (string.IsNullOrEmpty(text) || text.All(c => c >= 32 && c < 127)) return text ?? string.Empty;
        return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
    }

    private static string QuotedPrintableEncode(byte[] data)
    {
        var sb = new StringBuilder();
        int lineLength = 0;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            // Only CRLF pairs are hard line breaks; RenderText has already turned every break into
            // CRLF.
            if (b == '\r' && i + 1 < data.Length && data[i + 1] == '\n')
            {
                sb.Append("\r\n");
                lineLength = 0;
                i++;
                continue;
            }
            // A space or tab right before a line break or at the end is encoded, so it is not lost
            // as trailing white space.
            bool atLineEnd = i + 1 == data.Length || data[i + 1] == '\r';
            // Printable ASCII other than '=' stays literal. Every other byte becomes =XX; a UTF-8
            // é, for example, becomes =C3=A9.
            string token = (b >= 33 && b <= 126 && b != '=') || ((b == ' ' || b == '\t') && !atLineEnd)
                ? ((char)b).ToString()
                : "=" + b.ToString("X2", CultureInfo.InvariantCulture);
            // A soft break "=" CRLF goes before any token that would pass 75 chars, so an encoded
            // line, with its '=', stays within 76; a token is never split.
            if (lineLength + token.Length > 75)
            {
                sb.Append("=\r\n");
                lineLength = 0;
            }
            sb.Append(token);
            lineLength += token.Length;
        }
        return sb.ToString();
    }

    #endregion

    #region Reading

    private static MailMessage Parse(byte[] data)
    {
        var entity = MimeEntity.Parse(data);
        var message = new MailMessage();
        // Headers are read in entity order. Repeated To, Cc or Bcc headers add up, while a
        // repeated Subject, Date, Message-ID or custom header keeps the last value.
        foreach (var (name, value) in entity.Headers)
        {
            switch (name.ToLowerInvariant())
            {
                case "from":
                    // From takes the first address in the list; an empty From gives no address and
                    // keeps the default.
                    var from = ParseAddresses(value).FirstOrDefault();
                    if (from != null) message.From = from;
                    break;
                case "to":
                    foreach (var a in ParseAddresses(value)) message.To.Add(a);
                    break;
                case "cc":
                    foreach (var a in ParseAddresses(value)) message.CC.Add(a);
                    break;
                case "bcc":
                    foreach (var a in ParseAddresses(value)) message.Bcc.Add(a);
                    break;
                case "subject":
                    message.Subject = DecodeWords(value);
                    break;
                case "date":
                    if (TryParseDate(value, out var date)) message.Date = date;
                    break;
                case "message-id":
                    message.MessageId = value.Trim();
                    break;
                case "mime-version":
                    break;
                default:
                    // Content-* headers are left to ReadEntity. Other headers go to Headers with
                    // encoded words decoded, except the DKIM signature, which is stored as
                    // unfolded.
                    if (!name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        message.Headers[name] = name.Equals(DkimHeaderName, StringComparison.OrdinalIgnoreCase) ? value : DecodeWords(value);
                    break;
            }
        }
        // Bodies and attachments are read from the whole entity tree once the headers are done.
        message.ReadEntity(entity);
        return message;
    }

    /// <summary>
    /// Takes bodies and attachments from an entity and its parts.
    /// </summary>
    private void ReadEntity(MimeEntity entity)
    {
        string mediaType = entity.MediaType;
        // The first part's raw bytes are kept as the signed entity, and its contents are read like
        // any other part; the signature part becomes an attachment because of its media type.
        if (mediaType == "multipart/signed" && entity.Parts.Count >= 2)
        {
            _signedContent = entity.Parts[0].Raw;
            ReadEntity(entity.Parts[0]);
            foreach (var part in entity.Parts.Skip(1)) ReadEntity(part);
            return;
        }
        // Nested multiparts are flattened: every leaf part is read into this one message.
        if (mediaType.StartsWith("multipart/", StringComparison.Ordinal))
        {
            foreach (var part in entity.Parts) ReadEntity(part);
            return;
        }

        string? fileName = entity.FileName;
        // A part is an attachment if it has a file name, an attachment disposition, or a type
        // other than text/plain or text/html.
        bool attachment = fileName != null
                          || (entity.Header("Content-Disposition") ?? string.Empty).TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
                          || !(mediaType == "text/plain" || mediaType == "text/html");
        // Only the first HTML body and the first plain body are taken; later ones fall through to
        // the else branch and become attachments.
        if (!attachment && mediaType == "text/html" && string.IsNullOrEmpty(HtmlBody))
        {
            HtmlBody = entity.DecodeText();
            IsBodyHtml = true;
        }
        else if (!attachment && mediaType == "text/plain" && string.IsNullOrEmpty(Body))
        {
            Body = entity.DecodeText();
        }
        else
        {
            // For pkcs7-mime, the full Content-Type minus its name parameters is kept, so
            // smime-type survives for IsOpaqueSigned and IsEncrypted; other parts keep only the
            // media type.
            string type = entity.Header("Content-Type") is string ct && mediaType.StartsWith("application/pkcs7-mime", StringComparison.Ordinal)
                ? ct.Split(';').Select(p => p.Trim()).Where(p => !p.StartsWith("name", StringComparison.OrdinalIgnoreCase)).Aggregate((a, b) => a + "; " + b)
                : mediaType;
            // An unnamed part is named after the current attachment count, such as attachment0 for
            // the first, and an unnamed pkcs7-mime part becomes smime.p7m.
            string name = fileName ?? (mediaType.StartsWith("application/pkcs7-mime", StringComparison.Ordinal) ? EnvelopeFileName : "attachment" + Attachments.Count);
            Attachments.Add(new MailApiAttachment(name, entity.DecodeBytes(), type));
        }
    }

    private static List<MailAddress> ParseAddresses(string value)
    {
        var result = new List<MailAddress>();
        var current = new StringBuilder();
        bool quoted = false;
        int angle = 0;
        // The appended comma flushes the last item like all the others.
        foreach (char c in value + ",")
        {
            if (c == '"') quoted = !quoted;
            else if (c == '<' && !quoted) angle++;
            else if (c == '>' && !quoted && angle > 0) angle--;
            // Commas and semicolons split only outside quotes and angle brackets, so a quoted
            // display name that holds a comma stays in one address.
            if ((c == ',' || c == ';') && !quoted && angle == 0)
            {
                string item = current.ToString().Trim();
                current.Clear();
                if (item.Length == 0) continue;
                int lt = item.LastIndexOf('<');
                int gt = item.LastIndexOf('>');
                // With angle brackets, the text in the last pair is the address, and the text
                // before it, unquoted and decoded, is the display name; without them, the whole
                // item is the address.
                if (lt >= 0 && gt > lt)
                {
                    string display = DecodeWords(item.Substring(0, lt).Trim().Trim('"').Replace("\\\"", "\""));
                    result.Add(new MailAddress(item.Substring(lt + 1, gt - lt - 1).Trim(), display));
                }
                else
                {
                    result.Add(new MailAddress(item));
                }
                continue;
            }
            current.Append(c);
        }
        return result;
    }

    private static bool TryParseDate(string value, out DateTime date)
    {
        string text = value.Trim();
        int comment = text.IndexOf('(');
        // A comment in parentheses is cut off, but only when it does not start the value.
        if (comment > 0) text = text.Substring(0, comment).Trim();
        int comma = text.IndexOf(',');
        // A day-name prefix is dropped when its comma falls within the first five chars.
        if (comma >= 0 && comma < 5) text = text.Substring(comma + 1).Trim();
        string[] formats = { "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz", "d MMM yyyy HH:mm:ss", "d MMM yy HH:mm:ss zzz" };
        // A numeric zone such as +0100 becomes +01:00 for the zzz pattern, and a GMT, UT, UTC or Z
        // suffix becomes +00:00.
        string normalized = System.Text.RegularExpressions.Regex.Replace(text, @"([+-]\d\d)(\d\d)$", "$1:$2");
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+(GMT|UT|UTC|Z)$", " +00:00");
        // If no exact format fits, the original untrimmed value is tried with the general parser.
        if (DateTimeOffset.TryParseExact(normalized, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var offset)
            || DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out offset))
        {
            // The result is always UTC, which FormatDate writes back unchanged.
            date = offset.UtcDateTime;
            return true;
        }
        date = default;
        return false;
    }

    /// <summary>
    /// Decodes RFC 2047 encoded words; white space between two encoded words is dropped.
    /// </summary>
    internal static string DecodeWords(string value)
    {
        if (string.IsNullOrEmpty(value) || !value.Contains("=?")) return value ?? string.Empty;
        // The groups are the charset, B or Q, the payload, and any white space followed by another
        // encoded word; that white space is part of the match and so is dropped.
        var regex = new System.Text.RegularExpressions.Regex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=(\s+(?==\?))?");
        return regex.Replace(value, m =>
        {
            var encoding = GetEncoding(m.Groups[1].Value);
            string payload = m.Groups[3].Value;
            try
            {
                byte[] bytes = char.ToUpperInvariant(m.Groups[2].Value[0]) == 'B'
                    ? Convert.FromBase64String(payload)
                    : QuotedPrintableDecode(payload.Replace('_', ' '));
                return encoding.GetString(bytes);
            }
            catch (FormatException)
            {
                // An invalid base64 payload leaves the encoded word as written.
                return m.Value;
            }
        });
    }

    internal static Encoding GetEncoding(string? charset)
    {
        if (string.IsNullOrWhiteSpace(charset)) return Encoding.UTF8;
        string name = charset.Trim().Trim('"');
        int star = name.IndexOf('*');
        // A language suffix after '*' is cut off before the charset is looked up.
        if (star > 0) name = name.Substring(0, star);
        try
        {
            // us-ascii is read as UTF-8, which covers it, and an unknown charset name also falls
            // back to UTF-8.
            return name.Equals("us-ascii", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Encoding.GetEncoding(name);
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8;
        }
    }

    internal static byte[] QuotedPrintableDecode(string text)
    {
        var output = new List<byte>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '=')
            {
                // Soft line breaks, '=' before CRLF or before a bare LF, are dropped.
                if (i + 2 < text.Length && text[i + 1] == '\r' && text[i + 2] == '\n') { i += 2; continue; }
                if (i + 1 < text.Length && text[i + 1] == '\n') { i += 1; continue; }
                // =XX with two hex digits gives that byte; any other '=' is kept as a literal
                // byte.
                if (i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    output.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                    continue;
                }
            }
            // Other chars below 256 are taken as bytes one to one, and higher chars are written as
            // their UTF-8 bytes.
            if (c < 256) output.Add((byte)c);
            else output.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
        }
        return output.ToArray();
    }

    /// <summary>
    /// One MIME entity: its unfolded headers, its raw bytes and, for a multipart, its parts.
    /// </summary>
    private sealed class MimeEntity
    {
        /// <summary>
        /// Unfolded values, with continuation lines joined by a space, are kept in header order.
        /// </summary>
        public List<(string Name, string Value)> Headers { get; } = new List<(string, string)>();
        public byte[] Raw { get; private set; } = Array.Empty<byte>();
        public byte[] BodyBytes { get; private set; } = Array.Empty<byte>();
        public List<MimeEntity> Parts { get; } = new List<MimeEntity>();
        /// <summary>
        /// The same headers with the folding kept as written, for RawHeader.
        /// </summary>
        private readonly List<(string Name, string Value)> _rawHeaders = new List<(string, string)>();

        /// <summary>
        /// Header gives the last header of that name, RawHeader the first; a missing name yields
        /// the tuple default, whose Value is null.
        /// </summary>
        public string? Header(string name) => Headers.LastOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        public string? RawHeader(string name) => _rawHeaders.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        public string MediaType
        {
            get
            {
                // A missing or empty Content-Type counts as text/plain.
                string type = (Header("Content-Type") ?? "text/plain").Split(';')[0].Trim().ToLowerInvariant();
                return type.Length == 0 ? "text/plain" : type;
            }
        }

        public string? Parameter(string headerName, string parameter)
        {
            string? header = Header(headerName);
            if (header == null) return null;
            // Skip(1) passes over the media type before the parameters.
            foreach (string piece in SplitParameters(header).Skip(1))
            {
                int eq = piece.IndexOf('=');
                if (eq <= 0) continue;
                string key = piece.Substring(0, eq).Trim();
                string value = piece.Substring(eq + 1).Trim();
                if (key.Equals(parameter, StringComparison.OrdinalIgnoreCase))
                    return DecodeWords(Unquote(value));
                if (key.Equals(parameter + "*", StringComparison.OrdinalIgnoreCase))
                {
                    // RFC 2231: charset'language'percent-encoded
                    string[] segments = value.Split('\'');
                    if (segments.Length == 3)
                        return GetEncoding(segments[0]).GetString(QuotedPrintableDecode(segments[2].Replace('%', '=')));
                    return Unquote(value);
                }
            }
            return null;
        }

        /// <summary>
        /// The disposition's filename wins over the Content-Type name.
        /// </summary>
        public string? FileName => Parameter("Content-Disposition", "filename") ?? Parameter("Content-Type", "name");

        public byte[] DecodeBytes()
        {
            string encoding = (Header("Content-Transfer-Encoding") ?? string.Empty).Trim().ToLowerInvariant();
            if (encoding == "base64")
            {
                string text = Encoding.ASCII.GetString(BodyBytes);
                var clean = new StringBuilder(text.Length);
                foreach (char c in text)
                    if (char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=') clean.Append(c);
                string b64 = clean.ToString().TrimEnd('=');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                try { return Convert.FromBase64String(b64); }
                catch (FormatException) { return BodyBytes; }
            }
            if (encoding == "quoted-printable")
                return QuotedPrintableDecode(Encoding.Latin1.GetString(BodyBytes));
            return BodyBytes;
        }

        public string DecodeText()
        {
            string text = GetEncoding(Parameter("Content-Type", "charset")).GetString(DecodeBytes());
            // One trailing CRLF is removed; otherwise all trailing LFs are trimmed.
            return text.EndsWith("\r\n", StringComparison.Ordinal) ? text.Substring(0, text.Length - 2) : text.TrimEnd('\n');
        }

        public static MimeEntity Parse(byte[] data)
        {
            // Raw keeps the whole input, which for the first part of multipart/signed is the exact
            // signed entity.
            var entity = new MimeEntity { Raw = data };
            int pos = 0;
            string? name = null;
            var value = new StringBuilder();
            var raw = new StringBuilder();
            while (pos < data.Length)
            {
                int end = Array.IndexOf(data, (byte)'\n', pos);
                int next = end < 0 ? data.Length : end + 1;
                string line = Encoding.UTF8.GetString(data, pos, (end < 0 ? data.Length : end) - pos).TrimEnd('\r');
                // The first empty line ends the headers, and the body starts after it.
                if (line.Length == 0)
                {
                    pos = next;
                    break;
                }
                if ((line[0] == ' ' || line[0] == '\t') && name != null)
                {
                    // The unfolded value joins continuation lines with a space, while the raw
                    // value keeps each CRLF and the line as written.
                    value.Append(' ').Append(line.Trim());
                    raw.Append("\r\n").Append(line);
                }
                else
                {
                    entity.Flush(name, value, raw);
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        name = line.Substring(0, colon).Trim();
                        string rest = line.Substring(colon + 1);
                        value.Append(rest.Trim());
                        // Only one space after the colon is dropped from the raw value.
                        raw.Append(rest.StartsWith(' ') ? rest.Substring(1) : rest);
                    }
                    else
                    {
                        // A line without a colon ends the current header and is otherwise ignored.
                        name = null;
                    }
                }
                pos = next;
            }
            entity.Flush(name, value, raw);
            // With no blank line, pos has reached the end and the body is empty.
            entity.BodyBytes = data.AsSpan(Math.Min(pos, data.Length)).ToArray();

            if (entity.MediaType.StartsWith("multipart/", StringComparison.Ordinal))
            {
                string? boundary = entity.Parameter("Content-Type", "boundary");
                if (!string.IsNullOrEmpty(boundary))
                    entity.SplitParts(boundary);
            }
            return entity;
        }

        private void Flush(string? name, StringBuilder value, StringBuilder raw)
        {
            if (name != null)
            {
                Headers.Add((name, value.ToString()));
                _rawHeaders.Add((name, raw.ToString()));
            }
            value.Clear();
            raw.Clear();
        }

        private void SplitParts(string boundary)
        {
            byte[] body = BodyBytes;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var starts = new List<(int Start, int LineStart, bool Close)>();
            int pos = 0;
            while (pos < body.Length)
            {
                int end = Array.IndexOf(body, (byte)'\n', pos);
                int next = end < 0 ? body.Length : end + 1;
                // A delimiter counts only at the start of a line and followed by nothing, or by
                // "--" for the closing one; surrounding white space is trimmed away first.
                if (body.AsSpan(pos).StartsWith(delimiter))
                {
                    var rest = Encoding.ASCII.GetString(body, pos + delimiter.Length, Math.Max(0, (end < 0 ? body.Length : end) - pos - delimiter.Length)).Trim();
                    if (rest.Length == 0 || rest == "--")
                        starts.Add((next, pos, rest == "--"));
                }
                pos = next;
            }
            // Text before the first delimiter and after the closing one is ignored. Each part runs
            // from the line after its delimiter to the start of the next delimiter line, or to the
            // end of the body when no delimiter follows.
            for (int i = 0; i < starts.Count; i++)
            {
                if (starts[i].Close) break;
                int partEnd = i + 1 < starts.Count ? starts[i + 1].LineStart : body.Length;
                // The line break before a delimiter belongs to the delimiter.
                if (partEnd > starts[i].Start && body[partEnd - 1] == '\n') partEnd--;
                if (partEnd > starts[i].Start && body[partEnd - 1] == '\r') partEnd--;
                // For example, the bytes "hi\r\n" before "--b" give the part "hi".
                int length = Math.Max(0, partEnd - starts[i].Start);
                Parts.Add(Parse(body.AsSpan(starts[i].Start, length).ToArray()));
            }
        }

        /// <summary>
        /// Splits on ';' outside double quotes; the quotes stay in each piece for Unquote.
        /// </summary>
        private static IEnumerable<string> SplitParameters(string header)
        {
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in header)
            {
                if (c == '"') quoted = !quoted;
                if (c == ';' && !quoted)
                {
                    yield return current.ToString();
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            yield return current.ToString();
        }

        /// <summary>
        /// Strips one pair of surrounding quotes and unescapes \" inside them.
        /// </summary>
        private static string Unquote(string value)
            => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value.Substring(1, value.Length - 2).Replace("\\\"", "\"") : value;
    }

    #endregion
}

/// <summary>
/// A message that was sent.
/// </summary>
public class MailMessageEventArgs : EventArgs
{
    public MailMessageEventArgs(MailMessage message)
    {
        Message = message;
    }

    public MailMessage Message { get; }
}

/// <summary>
/// A message that could not be sent, with the reason.
/// </summary>
public class FailedMailMessageEventArgs : MailMessageEventArgs
{
    /// <summary>
    /// The message goes to the base class, so handlers of both event kinds read it through Message.
    /// </summary>
    public FailedMailMessageEventArgs(MailMessage message, Exception exception) : base(message)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
