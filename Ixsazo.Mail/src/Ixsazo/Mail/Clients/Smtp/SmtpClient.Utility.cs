#nullable enable
namespace Ixsazo.Mail.Clients.Smtp;

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.MailApi;

public partial class SmtpClient
{
    /// <summary>
    /// Reads a multi-line SMTP response
    /// </summary>
    /// <param name="expectedCode">The expected SMTP response code</param>
    /// <param name="finalResponse">The final response line</param>
    /// <returns>A list of response lines</returns>
    private List<string> ReadMultiLineResponse(string expectedCode, out string finalResponse)
    {
        List<string> response = new List<string>();
        finalResponse = string.Empty;

        string line;
        do
        {
            line = this.ReadLine();
            response.Add(line);

            // A fourth character of space marks the final line of a reply. Example: "250-SIZE
            // 10240000" continues, while "250 HELP" ends the read and is also kept in the list.
            if (line.Length >= 4 && line[3] == ' ')
            {
                finalResponse = line;
                break;
            }
            // Lines shorter than three characters, and "NNN-" lines, keep the loop reading. Any
            // other line of three or more characters, such as a bare "250", ends it.
            if (line.Length < 3 || (line.Length >= 4 && line[3] == '-'))
            {
                continue;
            }
            finalResponse = line;
            break;
        }
        while (true);

        return response;
    }

    /// <summary>
    /// Reads a multi-line SMTP response asynchronously
    /// </summary>
    /// <param name="expectedCode">The expected SMTP response code</param>
    /// <param name="token">An optional cancellation stop token</param>
    /// <returns>A tuple of response lines and final response line</returns>
    private async Task<(List<string> lines, string finalLine)> ReadMultiLineResponseAsync(string expectedCode, CancellationToken token)
    {
        List<string> response = new List<string>();
        string finalResponse = string.Empty;

        while (true)
        {
            token.ThrowIfCancellationRequested();

            string line = await this.ReadLineAsync().ConfigureAwait(false);
            response.Add(line);

            // Same termination rules as the synchronous reader, with a cancellation check before
            // each line.
            if (line.Length >= 4 && line[3] == ' ')
            {
                finalResponse = line;
                break;
            }
            if (line.Length < 3 || (line.Length >= 4 && line[3] == '-'))
            {
                continue;
            }
            finalResponse = line;
            break;
        }

        return (response, finalResponse);
    }

    /// <summary>
    /// Gets the SMTP status code from a response
    /// </summary>
    /// <param name="response">The SMTP response</param>
    /// <returns>The SMTP status code</returns>
    private static SmtpStatusCode GetStatusCodeFromResponse(string response)
    {
        // Validate the response string format
        if (!string.IsNullOrEmpty(response) && response.Length >= 3)
        {
            // Extract the 3-digit numerical code
            if (int.TryParse(response.Substring(0, 3), out int code))
            {
                // Check if the code is one of the standard SMTP status codes defined in the enum
                if (Enum.IsDefined(typeof(SmtpStatusCode), code))
                {
                    // Only codes defined in SmtpStatusCode are cast. "550 5.1.1 ..." gives 550,
                    // while "abc", "999" or an empty reply give GeneralFailure.
                    return (SmtpStatusCode)code;
                }
            }
        }

        // Default to general failure for invalid or unrecognized codes
        return SmtpStatusCode.GeneralFailure;
    }

    /// <summary>
    /// Converts an OutlookMessage to a MailMessage
    /// </summary>
    /// <param name="outlookMessage">The OutlookMessage to convert</param>
    /// <returns>The converted MailMessage</returns>
    private static MailMessage ConvertOutlookMessage(OutlookMessage outlookMessage)
    {
        // Validate and prepare the sender address
        string fromAddress = !string.IsNullOrEmpty(outlookMessage.SenderEmailAddress)
            ? outlookMessage.SenderEmailAddress
            : "user@example.com"; // Per RFC 5322, sender is required, so provide a default

        // A missing sender address is replaced with the placeholder, and SenderName becomes the
        // display name.
        MailMessage mailMessage = new MailMessage();

        // Set required From field according to RFC 5322
        mailMessage.From = new MailAddress(fromAddress, outlookMessage.SenderName);

        // Set subject (required field)
        mailMessage.Subject = outlookMessage.Subject ?? string.Empty;

        // Set body content
        mailMessage.Body = outlookMessage.Body ?? string.Empty;
        // An HTML body is kept alongside the plain body and switches IsBodyHtml on.
        if (!string.IsNullOrEmpty(outlookMessage.BodyHtml))
        {
            mailMessage.HtmlBody = outlookMessage.BodyHtml;
            mailMessage.IsBodyHtml = true;
        }

        // Add recipients from collection
        foreach (MailApiRecipient recipient in outlookMessage.Recipients)
        {
            if (!string.IsNullOrEmpty(recipient.EmailAddress))
            {
                MailAddress mailAddress = new MailAddress(recipient.EmailAddress, recipient.DisplayName);

                // Recipients without an address are skipped. Any type other than Cc or Bcc goes to
                // To.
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

        // If no To recipients were added from the collection, use DisplayTo as fallback
        if (mailMessage.To.Count == 0 && !string.IsNullOrEmpty(outlookMessage.DisplayTo))
        {
            string[] toAddresses = outlookMessage.DisplayTo.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (string address in toAddresses)
            {
                mailMessage.To.Add(address.Trim());
            }
        }

        // Add attachments
        foreach (MailApiAttachment attachment in outlookMessage.Attachments)
        {
            mailMessage.Attachments.Add(attachment);
        }

        return mailMessage;
    }
}
