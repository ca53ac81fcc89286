using System;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>Exception representing a protocol-level IMAP error (BAD or NO response).</summary>
    public class ImapException : Exception
    {
        /// <summary>The IMAP status code returned by the server (<see cref="ImapStatusCode"/>).</summary>
        private readonly ImapStatusCode statusCode;

        /// <summary>The client-generated tag of the command that triggered this error (e.g. <c>A001</c>).</summary>
        private readonly string commandTag;

        /// <summary>Gets the IMAP status code returned by the server.</summary>
        public ImapStatusCode StatusCode => statusCode;

        /// <summary>Gets the client-generated tag of the command that triggered this error (e.g. <c>A001</c>).</summary>
        public string CommandTag => commandTag;

        /// <summary>Initializes a new instance of the <see cref="ImapException"/> class with the specified message, status code, and optional command tag.</summary>
        /// <param name="message">Description of the error.</param>
        /// <param name="statusCode">Status code to associate.</param>
        /// <param name="commandTag">Command tag to correlate.</param>
        public ImapException(string message, ImapStatusCode statusCode = ImapStatusCode.Bad, string commandTag = "") : base(message)
        {
            // Status defaults to Bad when the caller gives none; the tag defaults to empty,
            // meaning no related command.
            this.statusCode = statusCode;
            this.commandTag = commandTag;
        }

        /// <summary>Initializes a new instance of the <see cref="ImapException"/> class with the specified message, inner exception, status code, and optional command tag.</summary>
        /// <param name="message">Description of the error.</param>
        /// <param name="innerException">Inner exception.</param>
        /// <param name="statusCode">Status code to associate.</param>
        /// <param name="commandTag">Command tag to correlate.</param>
        public ImapException(string message, Exception innerException, ImapStatusCode statusCode = ImapStatusCode.Bad, string commandTag = "") : base(message, innerException)
        {
            // Same defaults as the other constructor, with the inner exception kept for the cause
            // chain.
            this.statusCode = statusCode;
            this.commandTag = commandTag;
        }
    }
}
