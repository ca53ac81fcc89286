using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>Collection of <see cref="ImapMessageInfo"/> instances.</summary>
    public class ImapMessageInfoCollection : List<ImapMessageInfo>
    {
        /// <summary>Creates a new <see cref="ImapMessageInfoCollection"/> instance.</summary>
        public ImapMessageInfoCollection() { }

        /// <summary>Creates a new <see cref="ImapMessageInfoCollection"/> from an existing collection.</summary>
        /// <param name="collection">Initial collection.</param>
        public ImapMessageInfoCollection(IEnumerable<ImapMessageInfo> collection) : base(collection) { }

        /// <summary>Finds a message by its UID, or returns <see langword="null"/> if not found.</summary>
        /// <param name="uniqueId">The UID to search for.</param>
        /// <returns>The matching <see cref="ImapMessageInfo"/>, or <see langword="null"/>.</returns>
        public ImapMessageInfo GetByUid(string uniqueId) => Find(m => string.Equals(m.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase));

        /// <summary>Finds a message by its sequence number, or returns <see langword="null"/> if not found.</summary>
        /// <param name="sequenceNumber">The sequence number to search for.</param>
        /// <returns>The matching <see cref="ImapMessageInfo"/>, or <see langword="null"/>.</returns>
        public ImapMessageInfo GetBySequence(int sequenceNumber) => Find(m => m.SequenceNumber == sequenceNumber);
    }
}
