namespace Ixsazo.Mail.Clients.Graph
{
    /// <summary>
    /// Metadata for a single mail folder.
    /// </summary>
    public class GraphFolderInfo
    {
        /// <summary>Gets or sets the unique identifier for this folder (opaque, case-sensitive).</summary>
        public string Id { get => _id; set => _id = value; }

        /// <summary>Gets or sets the display name of the folder (e.g. <c>Inbox</c>, <c>Sent Items</c>).</summary>
        public string DisplayName { get => _displayName; set => _displayName = value; }

        /// <summary>Gets or sets the ID of the parent folder (<c>null</c> for top-level folders like Inbox).</summary>
        public string ParentFolderId { get => _parentFolderId; set => _parentFolderId = value; }

        /// <summary>Gets or sets the number of child/subfolders contained in this folder.</summary>
        public int ChildFolderCount { get => _childFolderCount; set => _childFolderCount = value; }

        /// <summary>Gets the number of unread items in this folder.</summary>
        public int UnreadItemCount { get => _unreadItemCount; set => _unreadItemCount = value; }

        /// <summary>Gets the total number of items in this folder.</summary>
        public int TotalItemCount { get => _totalItemCount; set => _totalItemCount = value; }


        /// <summary>Returns a human-readable summary of folder metadata.</summary>
        /// <returns>A formatted string containing display name, total items and unread items.</returns>
        public override string ToString()
        {
            // A null DisplayName prints as an empty string in interpolation, not as "null".
            return $"{DisplayName} ({Id}) - {TotalItemCount} total, {UnreadItemCount} unread";
        }


        /// <summary>Storage to the id for this folder.</summary>
        private string _id = string.Empty;

        /// <summary>Storage to the name of the folder.</summary>
        private string _displayName = string.Empty;

        /// <summary>Storage to the ID of the parent folder.</summary>
        private string _parentFolderId;

        /// <summary>Storage to the number of child/subfolders contained in this folder.</summary>
        private int _childFolderCount;

        /// <summary>
        /// Storage to the number of unread items in this folder.
        /// </summary>
        private int _unreadItemCount;

        /// <summary>Storage to the total number of items in this folder.</summary>
        private int _totalItemCount;
    }
}
