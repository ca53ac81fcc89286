using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>Collection of <see cref="ImapFolder"/> instances.</summary>
    public class ImapFolderCollection : List<ImapFolder>
    {
        /// <summary>Creates a new <see cref="ImapFolderCollection"/> instance.</summary>
        public ImapFolderCollection() { }

        /// <summary>Creates a new <see cref="ImapFolderCollection"/> from an existing collection.</summary>
        /// <param name="collection">Initial collection to copy items from.</param>
        public ImapFolderCollection(IEnumerable<ImapFolder> collection) : base(collection) { }

        /// <summary>Returns the folder with the specified name, or <see langword="null"/> if not found.</summary>
        /// <param name="folderName">Folder name to search for (case-insensitive).</param>
        /// <returns>The matching <see cref="ImapFolder"/>, or <see langword="null"/>.</returns>
        public ImapFolder this[string folderName] => Find(f => String.Equals(f.Name, folderName, StringComparison.OrdinalIgnoreCase));
    }
}
