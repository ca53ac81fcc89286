using Ixsazo.Mail.MailApi;
using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>Result of a batch APPEND operation (<see cref="ImapClient.AppendMessages"/>).</summary>
    public class AppendMessagesResult
    {
        /// <summary>
        /// Backing storage for succeeded messages.
        /// </summary>
        private readonly Dictionary<OutlookMessage, string> succeeded = new();

        /// <summary>
        /// Backing storage for failed messages.
        /// </summary>
        private readonly Dictionary<OutlookMessage, Exception> failed = new();

        /// <summary>
        /// Backing storage for not handled messages.
        /// </summary>
        private readonly List<OutlookMessage> notHandled = new();

        /// <summary>Gets a mapping from each successfully appended message to its UID.</summary>
        public Dictionary<OutlookMessage, string> Succeeded => succeeded;

        /// <summary>Gets a mapping from each message to the exception that caused its append to fail.</summary>
        public Dictionary<OutlookMessage, Exception> Failed => failed;

        /// <summary>Gets a collection of messages that were not processed (e.g. invalid input).</summary>
        public List<OutlookMessage> NotHandled => notHandled;

        /// <summary>Gets the total number of items across all categories.</summary>
        public int TotalCount => Succeeded.Count + Failed.Count + NotHandled.Count;

        /// <summary>Gets a value indicating whether all messages were appended successfully and none were not handled.</summary>
        public bool IsSuccess => Failed.Count == 0 && NotHandled.Count == 0;
    }
}
