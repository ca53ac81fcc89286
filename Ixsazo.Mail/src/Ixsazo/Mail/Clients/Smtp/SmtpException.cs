namespace Ixsazo.Mail.Clients.Smtp;

using System;
using System.Collections.Generic;

/// <summary>
/// An SMTP command got a reply other than the one expected.
/// </summary>
public class SmtpException : Exception
{
    /// <summary>
    /// Initializes a new instance with the server's status code and a description.
    /// </summary>
    public SmtpException(SmtpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>Gets the status code of the server's reply.</summary>
    public SmtpStatusCode StatusCode { get; }
}

/// <summary>
/// The server refused one recipient (RCPT TO).
/// </summary>
public class SmtpFailedRecipientException : SmtpException
{
    /// <summary>
    /// Initializes a new instance with the status code, the refused address and the server's reply.
    /// </summary>
    public SmtpFailedRecipientException(SmtpStatusCode statusCode, string recipient, string response) : base(statusCode, response)
    {
        FailedRecipient = recipient;
    }

    /// <summary>Gets the address the server refused.</summary>
    public string FailedRecipient { get; }
}

/// <summary>
/// The server refused one or more recipients of a message.
/// </summary>
public class SmtpFailedRecipientsException : SmtpException
{
    /// <summary>
    /// Initializes a new instance with a description and one exception per refused recipient.
    /// </summary>
    public SmtpFailedRecipientsException(string message, List<SmtpFailedRecipientException> innerExceptions)
        : base(innerExceptions.Count > 0 ? innerExceptions[0].StatusCode : SmtpStatusCode.GeneralFailure, message)
    {
        InnerExceptions = innerExceptions;
    }

    /// <summary>Gets one exception per refused recipient.</summary>
    public List<SmtpFailedRecipientException> InnerExceptions { get; }
}
