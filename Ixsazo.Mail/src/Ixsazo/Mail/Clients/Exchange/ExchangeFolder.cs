using System;
using System.Collections.Generic;
using System.Collections;

namespace Ixsazo.Mail.Clients.Exchange
{
    /// <summary>
    /// Mutable holder for one server folder and its counts; nothing ties the counts to each other
    /// or to child folders.
    /// </summary>
    public class ExchangeFolder
    {
        /// <summary>
        /// Text fields start as empty strings, so ToString prints blanks rather than failing when
        /// they are unset.
        /// </summary>
        private string uri = String.Empty;
        /// <summary>
        /// Stored as given; this class does not compare or update it when other properties change.
        /// </summary>
        private string changeKey = String.Empty;
        private string parentUri = String.Empty;
        private string displayName = String.Empty;
        /// <summary>
        /// Left at the enum's zero member in the parameterless constructor, while the
        /// three-argument constructor defaults to Normal.
        /// </summary>
        private ExchangeFolderType folderType;
        /// <summary>
        /// New folders default to the mail folder class "IPF.Note" unless another class is set.
        /// </summary>
        private string folderClass = "IPF.Note";
        /// <summary>
        /// Counts are plain ints with no range checks, so negative values or unread above total are
        /// accepted.
        /// </summary>
        private int totalCount = 0;
        private int unreadCount = 0;
        private int childFolderCount = 0;
        /// <summary>
        /// Size in bytes, held as long so folders beyond 2 GB fit.
        /// </summary>
        private long size = 0;
        private bool hidden = false;

        /// <summary>
        /// Gets or sets the URI of the folder
        /// </summary>
        public string Uri
        {
            get
            {
                return uri;
            }
            set
            {
                uri = value;
            }
        }

        /// <summary>
        /// Gets or sets the change key of the folder
        /// </summary>
        public string ChangeKey
        {
            get
            {
                return changeKey;
            }
            set
            {
                changeKey = value;
            }
        }

        /// <summary>
        /// Gets or sets the parent URI of the folder
        /// </summary>
        public string ParentUri
        {
            get
            {
                return parentUri;
            }
            set
            {
                parentUri = value;
            }
        }

        /// <summary>
        /// Gets or sets the display name of the folder
        /// </summary>
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
            }
        }

        /// <summary>
        /// Gets or sets the folder type
        /// </summary>
        public ExchangeFolderType FolderType
        {
            get
            {
                return folderType;
            }
            set
            {
                folderType = value;
            }
        }

        /// <summary>
        /// Gets or sets the folder class
        /// </summary>
        public string FolderClass
        {
            get
            {
                return folderClass;
            }
            set
            {
                folderClass = value;
            }
        }

        /// <summary>
        /// Gets or sets the total item count
        /// </summary>
        public int TotalCount
        {
            get
            {
                return totalCount;
            }
            set
            {
                totalCount = value;
            }
        }

        /// <summary>
        /// Gets or sets the unread item count
        /// </summary>
        public int UnreadCount
        {
            get
            {
                return unreadCount;
            }
            set
            {
                unreadCount = value;
            }
        }

        /// <summary>
        /// Gets or sets the child folder count
        /// </summary>
        public int ChildFolderCount
        {
            get
            {
                return childFolderCount;
            }
            set
            {
                childFolderCount = value;
            }
        }

        /// <summary>
        /// Gets or sets the folder size in bytes
        /// </summary>
        public long Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the folder is hidden
        /// </summary>
        public bool Hidden
        {
            get
            {
                return hidden;
            }
            set
            {
                hidden = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the ExchangeFolder class
        /// </summary>
        public ExchangeFolder()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ExchangeFolder class
        /// </summary>
        /// <param name="uri">The folder URI</param>
        /// <param name="displayName">The display name</param>
        /// <param name="folderType">The folder type</param>
        public ExchangeFolder(string uri, string displayName, ExchangeFolderType folderType = ExchangeFolderType.Normal)
        {
            // Assigned through the properties, so any logic later added to a setter also runs
            // here.
            Uri = uri;
            DisplayName = displayName;
            // Only the three given values are set; counts, class and hidden keep their field
            // defaults.
            FolderType = folderType;
        }

        /// <summary>
        /// Returns a string representation of the folder
        /// </summary>
        /// <returns>String representation of the folder</returns>
        override public string ToString()
        {
            return $"{DisplayName} ({Uri}) - {TotalCount} items, {UnreadCount} unread";
        }
    }

    /// <summary>
    /// Represents a collection of Exchange folders
    /// </summary>
    public class ExchangeFolderCollection : List<ExchangeFolder>
    {
        /// <summary>
        /// Initializes a new instance of the ExchangeFolderCollection class
        /// </summary>
        public ExchangeFolderCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ExchangeFolderCollection class
        /// </summary>
        /// <param name="collection">The collection to copy</param>
        public ExchangeFolderCollection(IEnumerable<ExchangeFolder> collection) : base(collection)
        {
        }
    }
}
