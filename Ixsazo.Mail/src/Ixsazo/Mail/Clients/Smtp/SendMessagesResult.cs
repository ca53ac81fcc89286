namespace Ixsazo.Mail.Clients.Smtp;

using System;
using System.Collections.Generic;
using Ixsazo.Mail.Mime;

/// <summary>
/// Result of sending several messages: the messages that were sent and those that failed, each
/// with its reason.
/// </summary>
public class SendMessagesResult
{
    /// <summary>Gets the messages that were sent (or written for pickup).</summary>
    public List<MailMessage> Succeeded { get; } = new List<MailMessage>();

    /// <summary>Gets a mapping from each message that failed to the exception that stopped it.</summary>
    public Dictionary<MailMessage, Exception> Failed { get; } = new Dictionary<MailMessage, Exception>();
}
