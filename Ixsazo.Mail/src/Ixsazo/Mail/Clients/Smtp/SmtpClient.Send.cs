#nullable enable
namespace Ixsazo.Mail.Clients.Smtp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.MailApi;

public partial class SmtpClient
{
    /// <summary>
    /// Sends a mail message to recipients
    /// </summary>
    /// <param name="from">The sender address to send the email from</param>
    /// <param name="recipients">The recipients to email a user</param>
    /// <param name="subject">The mail message subject</param>
    /// <param name="body">The mail message body</param>
    public void Send(string from, string recipients, string subject, string body)
    {
        MailMessage message = new MailMessage(from, recipients, subject, body);
        this.Send(message);
    }

    /// <summary>
    /// Sends a mail message to recipients asynchronously
    /// </summary>
    /// <param name="from">The sender address to send the email from</param>
    /// <param name="recipients">The recipients to email a user</param>
    /// <param name="subject">The mail message subject</param>
    /// <param name="body">The mail message body</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task SendAsync(string from, string recipients, string subject, string body, CancellationToken token = default)
    {
        MailMessage message = new MailMessage(from, recipients, subject, body);
        await this.SendAsync(message, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a mail message to recipients
    /// </summary>
    /// <param name="message">The mail message to send</param>
    public void Send(MailMessage message)
    {
        if (message == null)
        { throw new ArgumentNullException(nameof(message)); }

        SendMessagesResult result = this.Send(new[] { message });
        if (result.Failed.TryGetValue(message, out Exception? error))
        { ExceptionDispatchInfo.Throw(error); }
    }

    /// <summary>
    /// Sends a mail message to recipients asynchronously
    /// </summary>
    /// <param name="message">The mail message to send</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task SendAsync(MailMessage message, CancellationToken token = default)
    {
        if (message == null)
        { throw new ArgumentNullException(nameof(message)); }

        SendMessagesResult result = await this.SendAsync(new[] { message }, token).ConfigureAwait(false);
        if (result.Failed.TryGetValue(message, out Exception? error))
        { ExceptionDispatchInfo.Throw(error); }
    }

    /// <summary>
    /// Sends a mail message to recipients from an OutlookMessage object
    /// </summary>
    /// <param name="message">The OutlookMessage to send</param>
    public void Send(OutlookMessage message)
    {
        if (message == null)
        { throw new ArgumentNullException(nameof(message)); }

        this.Send(ConvertOutlookMessage(message));
    }

    /// <summary>
    /// Sends a mail message to recipients from an OutlookMessage object asynchronously
    /// </summary>
    /// <param name="message">The OutlookMessage to send</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task SendAsync(OutlookMessage message, CancellationToken token = default)
    {
        if (message == null)
        { throw new ArgumentNullException(nameof(message)); }

        await this.SendAsync(ConvertOutlookMessage(message), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends multiple mail messages to recipients
    /// </summary>
    /// <param name="messages">The mail message to send</param>
    public SendMessagesResult Send(params MailMessage[] messages) => this.Send((IEnumerable<MailMessage>)messages);

    /// <summary>
    /// Sends multiple mail messages to recipients asynchronously
    /// </summary>
    /// <param name="token">An optional cancellation stop token</param>
    /// <param name="messages">The mail message to send</param>
    public async Task<SendMessagesResult> SendAsync(CancellationToken token, params MailMessage[] messages) => await this.SendAsync(messages, token).ConfigureAwait(false);

    /// <summary>
    /// Sends multiple mail messages to recipients from OutlookMessage objects
    /// </summary>
    /// <param name="messages">The OutlookMessage objects to send</param>
    public SendMessagesResult Send(IEnumerable<OutlookMessage> messages)
    {
        if (messages == null)
        { throw new ArgumentNullException(nameof(messages)); }

        return this.Send(messages.Select(ConvertOutlookMessage));
    }

    /// <summary>
    /// Sends multiple mail messages to recipients from OutlookMessage objects asynchronously
    /// </summary>
    /// <param name="messages">The OutlookMessage objects to send</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task<SendMessagesResult> SendAsync(IEnumerable<OutlookMessage> messages, CancellationToken token = default)
    {
        if (messages == null)
        { throw new ArgumentNullException(nameof(messages)); }

        return await this.SendAsync(messages.Select(ConvertOutlookMessage), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends multiple mail messages to recipients
    /// </summary>
    /// <param name="messages">The mail messages to send</param>
    public SendMessagesResult Send(IEnumerable<MailMessage> messages)
    {
        if (messages == null)
        {
            throw new ArgumentNullException(nameof(messages));
        }

        SendMessagesResult result = new SendMessagesResult();

        // Handle the configured delivery method
        if (this.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory || this.DeliveryMethod == SmtpDeliveryMethod.PickupDirectoryFromIis)
        {
            // For pickup delivery, save emails to the specified directory instead of sending via SMTP
            string pickupLocation = this.PickupDirectoryLocation ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SmtpPickup");
            Directory.CreateDirectory(pickupLocation);

            foreach (MailMessage message in messages)
            {
                try
                {
                    string fileName = Path.Combine(pickupLocation, $"{Guid.NewGuid()}.eml");
                    message.Save(fileName, MessageFormat.Eml);
                    result.Succeeded.Add(message);

                    // Raise success event for pickup delivery
                    this.succeededSending?.Invoke(this, new MailMessageEventArgs(message));
                }
                catch (Exception ex)
                {
                    result.Failed[message] = ex;

                    // Raise failed event for pickup delivery
                    this.failedSending?.Invoke(this, new FailedMailMessageEventArgs(message, ex));
                }
            }

            return result;
        }

        // For network delivery, attempt to connect if not already connected
        this.EnsureConnected();

        foreach (MailMessage message in messages)
        {
            try
            {
                this.SendMessage(message);
                result.Succeeded.Add(message);

                // Raise success event for network delivery
                this.succeededSending?.Invoke(this, new MailMessageEventArgs(message));
            }
            catch (Exception ex)
            {
                result.Failed[message] = ex;

                // Raise failed event for network delivery
                this.failedSending?.Invoke(this, new FailedMailMessageEventArgs(message, ex));
            }
        }

        return result;
    }

    /// <summary>
    /// Sends multiple mail messages to recipients asynchronously
    /// </summary>
    /// <param name="messages">The mail messages to send</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task<SendMessagesResult> SendAsync(IEnumerable<MailMessage> messages, CancellationToken token = default)
    {
        if (messages == null)
        {
            throw new ArgumentNullException(nameof(messages));
        }

        SendMessagesResult result = new SendMessagesResult();

        // Handle the configured delivery method
        if (this.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory || this.DeliveryMethod == SmtpDeliveryMethod.PickupDirectoryFromIis)
        {
            // For pickup delivery, save emails to the specified directory instead of sending via SMTP
            string pickupLocation = this.PickupDirectoryLocation ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SmtpPickup");
            Directory.CreateDirectory(pickupLocation);

            foreach (MailMessage message in messages)
            {
                try
                {
                    string fileName = Path.Combine(pickupLocation, $"{Guid.NewGuid()}.eml");
                    message.Save(fileName, MessageFormat.Eml);
                    result.Succeeded.Add(message);

                    // Raise success event for pickup delivery
                    this.succeededSending?.Invoke(this, new MailMessageEventArgs(message));
                }
                catch (Exception ex)
                {
                    result.Failed[message] = ex;

                    // Raise failed event for pickup delivery
                    this.failedSending?.Invoke(this, new FailedMailMessageEventArgs(message, ex));
                }
            }

            return result;
        }

        // For network delivery, attempt to connect if not already connected
        await this.EnsureConnectedAsync(token).ConfigureAwait(false);

        foreach (MailMessage message in messages)
        {
            try
            {
                await this.SendMessageAsync(message, token).ConfigureAwait(false);
                result.Succeeded.Add(message);

                // Raise success event for network delivery
                this.succeededSending?.Invoke(this, new MailMessageEventArgs(message));
            }
            catch (Exception ex)
            {
                result.Failed[message] = ex;

                // Raise failed event for network delivery
                this.failedSending?.Invoke(this, new FailedMailMessageEventArgs(message, ex));
            }
        }

        return result;
    }

    /// <summary>
    /// Sends a single mail message to a SMTP server
    /// </summary>
    /// <param name="message">The mail message to send</param>
    private void SendMessage(MailMessage message)
    {
        // Send MAIL FROM command
        string fromAddress = !string.IsNullOrEmpty(message.From.Address) ? message.From.Address : "user@example.com";
        this.SendLine("MAIL FROM:<" + fromAddress + ">");
        string response = this.ReadLine();
        if (!response.StartsWith("250", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 250 to MAIL FROM: " + response);
        }

        // Send RCPT TO for all recipients
        List<string> allRecipients = new List<string>();
        allRecipients.AddRange(message.To.Select(a => a.Address));
        allRecipients.AddRange(message.CC.Select(a => a.Address));
        allRecipients.AddRange(message.Bcc.Select(a => a.Address));

        List<string> validRecipients = allRecipients.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (validRecipients.Count == 0)
        {
            // MAIL FROM was accepted: the transaction is reset so the next message can start one
            this.SendLine("RSET");
            this.ReadLine(); // Discard the response to RSET
            throw new InvalidOperationException("No recipients defined in the message");
        }

        List<SmtpFailedRecipientException> failedRecipients = new List<SmtpFailedRecipientException>();

        // According to RFC 5321, each recipient must be specified in a separate RCPT TO command
        foreach (string recipient in validRecipients)
        {
            this.SendLine("RCPT TO:<" + recipient + ">");
            response = this.ReadLine();
            if (!response.StartsWith("250", StringComparison.Ordinal) && !response.StartsWith("251", StringComparison.Ordinal))
            {
                // Record failed recipient but continue with other recipients
                failedRecipients.Add(new SmtpFailedRecipientException(GetStatusCodeFromResponse(response), recipient, response));
            }
        }

        // If all recipients failed, throw an exception
        if (failedRecipients.Count == validRecipients.Count)
        {
            // Reset the transaction to clear any pending state
            this.SendLine("RSET");
            this.ReadLine(); // Discard the response to RSET

            throw new SmtpFailedRecipientsException("All recipients failed", failedRecipients);
        }

        // Send DATA command
        this.SendLine("DATA");
        response = this.ReadLine();
        if (!response.StartsWith("354", StringComparison.Ordinal))
        {
            // The refused DATA leaves the transaction open; it is reset as above
            this.SendLine("RSET");
            this.ReadLine(); // Discard the response to RSET
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 354 to DATA: " + response);
        }

        // Send message content
        string messageContent = this.PrepareMessageContent(message);

        using (StringReader reader = new StringReader(messageContent))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // According to RFC 5321, lines starting with '.' must be escaped with an additional '.'
                if (line.StartsWith(".", StringComparison.Ordinal))
                {
                    line = "." + line;
                }
                this.SendLine(line);
            }
        }

        // According to RFC 5321, message content must end with a line containing only '.'
        this.SendLine(".");
        response = this.ReadLine();
        if (!response.StartsWith("250", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 250 to message data: " + response);
        }

        // The message went to the accepted recipients; the refused ones are still reported
        if (failedRecipients.Count > 0)
        {
            throw new SmtpFailedRecipientsException("Some recipients failed", failedRecipients);
        }
    }

    /// <summary>
    /// Sends a single mail message to a SMTP server asynchronously
    /// </summary>
    /// <param name="message">The mail message to send</param>
    /// <param name="token">An optional cancellation stop token</param>
    private async Task SendMessageAsync(MailMessage message, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // Send MAIL FROM command
        string fromAddress = !string.IsNullOrEmpty(message.From.Address) ? message.From.Address : "user@example.com";
        await this.SendLineAsync("MAIL FROM:<" + fromAddress + ">").ConfigureAwait(false);
        string response = await this.ReadLineAsync().ConfigureAwait(false);
        if (!response.StartsWith("250", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 250 to MAIL FROM: " + response);
        }

        // Send RCPT TO for all recipients
        List<string> allRecipients = new List<string>();
        allRecipients.AddRange(message.To.Select(a => a.Address));
        allRecipients.AddRange(message.CC.Select(a => a.Address));
        allRecipients.AddRange(message.Bcc.Select(a => a.Address));

        List<string> validRecipients = allRecipients.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (validRecipients.Count == 0)
        {
            // MAIL FROM was accepted: the transaction is reset so the next message can start one
            await this.SendLineAsync("RSET").ConfigureAwait(false);
            await this.ReadLineAsync().ConfigureAwait(false); // Discard the response to RSET
            throw new InvalidOperationException("No recipients defined in the message");
        }

        List<SmtpFailedRecipientException> failedRecipients = new List<SmtpFailedRecipientException>();

        // According to RFC 5321, each recipient must be specified in a separate RCPT TO command
        foreach (string recipient in validRecipients)
        {
            token.ThrowIfCancellationRequested();
            await this.SendLineAsync("RCPT TO:<" + recipient + ">").ConfigureAwait(false);
            response = await this.ReadLineAsync().ConfigureAwait(false);
            if (!response.StartsWith("250", StringComparison.Ordinal) && !response.StartsWith("251", StringComparison.Ordinal))
            {
                // Record failed recipient but continue with other recipients
                failedRecipients.Add(new SmtpFailedRecipientException(GetStatusCodeFromResponse(response), recipient, response));
            }
        }

        // If all recipients failed, throw an exception
        if (failedRecipients.Count == validRecipients.Count)
        {
            // Reset the transaction to clear any pending state
            await this.SendLineAsync("RSET").ConfigureAwait(false);
            await this.ReadLineAsync().ConfigureAwait(false); // Discard the response to RSET

            throw new SmtpFailedRecipientsException("All recipients failed", failedRecipients);
        }

        // Send DATA command
        await this.SendLineAsync("DATA").ConfigureAwait(false);
        response = await this.ReadLineAsync().ConfigureAwait(false);
        if (!response.StartsWith("354", StringComparison.Ordinal))
        {
            // The refused DATA leaves the transaction open; it is reset as above
            await this.SendLineAsync("RSET").ConfigureAwait(false);
            await this.ReadLineAsync().ConfigureAwait(false); // Discard the response to RSET
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 354 to DATA: " + response);
        }

        // Send message content
        string messageContent = this.PrepareMessageContent(message);

        using (StringReader reader = new StringReader(messageContent))
        {
            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                // According to RFC 5321, lines starting with '.' must be escaped with an additional '.'
                if (line.StartsWith(".", StringComparison.Ordinal))
                {
                    line = "." + line;
                }
                await this.SendLineAsync(line).ConfigureAwait(false);
            }
        }

        // According to RFC 5321, message content must end with a line containing only '.'
        await this.SendLineAsync(".").ConfigureAwait(false);
        response = await this.ReadLineAsync().ConfigureAwait(false);
        if (!response.StartsWith("250", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 250 to message data: " + response);
        }

        // The message went to the accepted recipients; the refused ones are still reported
        if (failedRecipients.Count > 0)
        {
            throw new SmtpFailedRecipientsException("Some recipients failed", failedRecipients);
        }
    }

    /// <summary>
    /// Prepares message content with headers for sending via SMTP, handling DKIM and S/MIME
    /// </summary>
    /// <param name="message">The mail message to prepare</param>
    /// <returns>The prepared message content with headers</returns>
    private string PrepareMessageContent(MailMessage message)
    {
        MailMessage msgToSend = message;

        // Sign with S/MIME if certificate is available
        if (this.SmimeSigningCertificate != null && !msgToSend.IsSigned)
        {
            msgToSend.AttachSignature(this.SmimeSigningCertificate, true);
        }

        // Encrypt with S/MIME if certificates are available
        if (this.SmimeEncryptionCertificates != null && this.SmimeEncryptionCertificates.Count > 0 && !msgToSend.IsEncrypted)
        {
            X509Certificate2[] certs = new X509Certificate2[this.SmimeEncryptionCertificates.Count];
            this.SmimeEncryptionCertificates.CopyTo(certs, 0);
            msgToSend.Encrypt(certs);
        }

        // Get the RFC 5322 compliant representation of the message
        using var memoryStream = new MemoryStream();
        msgToSend.Save(memoryStream, MessageFormat.Eml);
        string rfc5322Content = Encoding.UTF8.GetString(memoryStream.ToArray());

        // Apply DKIM signing if configured (DKIM adds header to the RFC 5322 message)
        string messageContent = rfc5322Content;
        if (this.DkimSigner != null)
        {
            messageContent = this.DkimSigner.Sign(messageContent);
        }

        return messageContent;
    }

    /// <summary>
    /// Forwards a message to another recipient
    /// </summary>
    /// <param name="sender">The sender of the forward message</param>
    /// <param name="recipient">The recipient to forward the message to</param>
    /// <param name="message">The original message to forward</param>
    public void Forward(string sender, string recipient, MailMessage message)
    {
        this.Forward(sender, new[] { recipient }, message);
    }

    /// <summary>
    /// Forwards a message to another recipient asynchronously
    /// </summary>
    /// <param name="sender">The sender of the forward message</param>
    /// <param name="recipient">The recipient to forward the message to</param>
    /// <param name="message">The original message to forward</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task ForwardAsync(string sender, string recipient, MailMessage message, CancellationToken token = default)
    {
        await this.ForwardAsync(sender, new[] { recipient }, message, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards a message to multiple recipients
    /// </summary>
    /// <param name="sender">The sender of the forward message</param>
    /// <param name="recipients">The list of recipients to forward the message to</param>
    /// <param name="message">The original message to forward</param>
    public void Forward(string sender, IEnumerable<string> recipients, MailMessage message)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        // Create a new message that carries over the original content
        MailMessage forwardMessage = new MailMessage();
        forwardMessage.From = new MailAddress(sender);

        foreach (string recipient in recipients)
        {
            forwardMessage.To.Add(recipient);
        }

        forwardMessage.Subject = "Fwd: " + message.Subject;
        forwardMessage.Body = message.Body;
        forwardMessage.HtmlBody = message.HtmlBody;
        forwardMessage.IsBodyHtml = message.IsBodyHtml;

        // Copy attachments from the original message
        foreach (MailApiAttachment attachment in message.Attachments)
        {
            forwardMessage.Attachments.Add(attachment);
        }

        this.Send(forwardMessage);
    }

    /// <summary>
    /// Forwards a message to multiple recipients asynchronously
    /// </summary>
    /// <param name="sender">The sender of the forward message</param>
    /// <param name="recipients">The list of recipients to forward the message to</param>
    /// <param name="message">The original message to forward</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task ForwardAsync(string sender, IEnumerable<string> recipients, MailMessage message, CancellationToken token = default)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        // Create a new message that carries over the original content
        MailMessage forwardMessage = new MailMessage();
        forwardMessage.From = new MailAddress(sender);

        foreach (string recipient in recipients)
        {
            forwardMessage.To.Add(recipient);
        }

        forwardMessage.Subject = "Fwd: " + message.Subject;
        forwardMessage.Body = message.Body;
        forwardMessage.HtmlBody = message.HtmlBody;
        forwardMessage.IsBodyHtml = message.IsBodyHtml;

        // Copy attachments from the original message
        foreach (MailApiAttachment attachment in message.Attachments)
        {
            forwardMessage.Attachments.Add(attachment);
        }

        await this.SendAsync(forwardMessage, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards a message to multiple recipients using the original message stream
    /// </summary>
    /// <param name="sender">The sender of the forward message</param>
    /// <param name="recipients">The list of recipients to forward the message to</param>
    /// <param name="messageStream">The stream containing the original message to forward</param>
    public void Forward(string sender, IEnumerable<string> recipients, Stream messageStream)
    {
        if (messageStream == null)
        {
            throw new ArgumentNullException(nameof(messageStream));
        }

        MailMessage originalMessage = MailMessage.Load(messageStream);
        this.Forward(sender, recipients, originalMessage);
    }

    /// <summary>
    /// Forwards a message to multiple recipients using the original message stream asynchronously
    /// </summary>
    /// <param name="sender">The sender of the forward message</param>
    /// <param name="recipients">The list of recipients to forward the message to</param>
    /// <param name="messageStream">The stream containing the original message to forward</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task ForwardAsync(string sender, IEnumerable<string> recipients, Stream messageStream, CancellationToken token = default)
    {
        if (messageStream == null)
        {
            throw new ArgumentNullException(nameof(messageStream));
        }

        MailMessage originalMessage = MailMessage.Load(messageStream);
        await this.ForwardAsync(sender, recipients, originalMessage, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an email message saved as an .eml file
    /// </summary>
    /// <param name="emlFilePath">Path to the .eml file to send</param>
    public void SendFile(string emlFilePath)
    {
        if (!File.Exists(emlFilePath))
        {
            throw new FileNotFoundException("The specified .eml file was not found", emlFilePath);
        }

        using (FileStream fileStream = File.OpenRead(emlFilePath))
        {
            MailMessage message = MailMessage.Load(fileStream);
            this.Send(message);
        }
    }

    /// <summary>
    /// Sends an email message saved as an .eml file asynchronously
    /// </summary>
    /// <param name="emlFilePath">Path to the .eml file to send</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task SendFileAsync(string emlFilePath, CancellationToken token = default)
    {
        if (!File.Exists(emlFilePath))
        {
            throw new FileNotFoundException("The specified .eml file was not found", emlFilePath);
        }

        using (FileStream fileStream = File.OpenRead(emlFilePath))
        {
            MailMessage message = MailMessage.Load(fileStream);
            await this.SendAsync(message, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends multiple messages to a queue for later delivery by a separate service
    /// </summary>
    /// <param name="messages">The messages to queue for delivery</param>
    public void SendToQueue(IEnumerable<MailMessage> messages)
    {
        string queueLocation = this.SmtpQueueLocation ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SmtpQueue");
        Directory.CreateDirectory(queueLocation);

        foreach (MailMessage message in messages)
        {
            string fileName = Path.Combine(queueLocation, $"{Guid.NewGuid()}.eml");
            message.Save(fileName, MessageFormat.Eml);
        }
    }

    /// <summary>
    /// Sends emails from a PST folder as SMTP messages
    /// </summary>
    /// <param name="pst">The PST file containing the emails</param>
    /// <param name="folderPath">The path to the folder containing emails to send (e.g., "Inbox", "Sent Items")</param>
    /// <param name="progressCallback">Optional callback to report progress (current, total, message)</param>
    public SendMessagesResult SendFromPstFolder(OutlookDataFile pst, string folderPath, Action<int, int, MailMessage>? progressCallback = null)
    {
        if (pst == null)
        { throw new ArgumentNullException(nameof(pst)); }

        DataFolder? folder = pst.RootFolder.GetSubFolder(folderPath, true);
        if (folder == null)
        { throw new DirectoryNotFoundException($"Folder '{folderPath}' not found in PST"); }

        int totalCount = folder.ContentCount;
        int currentCount = 0;
        SendMessagesResult result = new SendMessagesResult();

        foreach (MailSummary emailSummary in folder.EnumerateMessages(false))
        {
            currentCount++;

            OutlookMessage? outlookMessage = pst.ExtractMessage(emailSummary);
            if (outlookMessage != null)
            {
                MailMessage mailMessage = ConvertOutlookMessage(outlookMessage);

                try
                {
                    this.Send(mailMessage);
                    result.Succeeded.Add(mailMessage);

                    // Report progress
                    progressCallback?.Invoke(currentCount, totalCount, mailMessage);
                }
                catch (Exception ex)
                {
                    result.Failed[mailMessage] = ex;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Sends emails from a PST folder as SMTP messages asynchronously
    /// </summary>
    /// <param name="pst">The PST file containing the emails</param>
    /// <param name="folderPath">The path to the folder containing emails to send (e.g., "Inbox", "Sent Items")</param>
    /// <param name="progressCallback">Optional callback to report progress (current, total, message)</param>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task<SendMessagesResult> SendFromPstFolderAsync(OutlookDataFile pst, string folderPath, Action<int, int, MailMessage>? progressCallback = null, CancellationToken token = default)
    {
        if (pst == null)
        { throw new ArgumentNullException(nameof(pst)); }

        DataFolder? folder = pst.RootFolder.GetSubFolder(folderPath, true);
        if (folder == null)
        { throw new DirectoryNotFoundException($"Folder '{folderPath}' not found in PST"); }

        int totalCount = folder.ContentCount;
        int currentCount = 0;
        SendMessagesResult result = new SendMessagesResult();

        foreach (MailSummary emailSummary in folder.EnumerateMessages(false))
        {
            token.ThrowIfCancellationRequested();
            currentCount++;

            OutlookMessage? outlookMessage = pst.ExtractMessage(emailSummary);
            if (outlookMessage != null)
            {
                MailMessage mailMessage = ConvertOutlookMessage(outlookMessage);

                try
                {
                    await this.SendAsync(mailMessage, token).ConfigureAwait(false);
                    result.Succeeded.Add(mailMessage);

                    // Report progress
                    progressCallback?.Invoke(currentCount, totalCount, mailMessage);
                }
                catch (Exception ex)
                {
                    result.Failed[mailMessage] = ex;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Ensures the client is connected
    /// </summary>
    private void EnsureConnected()
    {
        if (!this.IsConnected)
        {
            this.Connect();
        }
    }

    /// <summary>
    /// Ensures the client is connected asynchronously
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken token)
    {
        if (!this.IsConnected)
        {
            await this.ConnectAsync(token).ConfigureAwait(false);
        }
    }
}
