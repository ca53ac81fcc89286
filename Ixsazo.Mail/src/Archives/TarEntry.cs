/*
 * Holds the header fields and content of one tar entry as plain mutable state. TarReader fills one
 * per header it reads, and TgzReader's directory export checks IsDirectory and Data to decide
 * whether to create a folder or write a file.
 */
namespace Archives
{
    using System;
    using StringTables;

    internal class TarEntry
    {
        public string Name { get => this.name; set => this.name = value; }
        public long Size { get => this.size; set => this.size = value; }
        public int Mode { get => this.mode; set => this.mode = value; }
        public int Uid { get => this.uid; set => this.uid = value; }
        public int Gid { get => this.gid; set => this.gid = value; }
        public DateTime ModifiedTime { get => this.modifiedTime; set => this.modifiedTime = value; }
        public byte EntryType { get => this.entryType; set => this.entryType = value; }
        public string LinkName { get => this.linkName; set => this.linkName = value; }
        public string UserName { get => this.userName; set => this.userName = value; }
        public string GroupName { get => this.groupName; set => this.groupName = value; }
        public byte[] Data { get => this.data; set => this.data = value; }
        /// <summary>
        /// Either test is enough: type flag 53 (ASCII '5', the tar directory type), or a name
        /// ending in the StringTable.euw() suffix.
        /// </summary>
        public bool IsDirectory => this.EntryType == 53 || this.Name.EndsWith(StringTable.euw());

        private string name = string.Empty;
        private long size;
        /// <summary>
        /// 0x1A4 is octal 644: read/write for the owner and read-only for group and others, used
        /// until a reader sets Mode.
        /// </summary>
        private int mode = 0x1A4;
        private int uid;
        private int gid;
        private DateTime modifiedTime = DateTime.UtcNow;
        private byte entryType;
        private string linkName = string.Empty;
        private string userName = string.Empty;
        private string groupName = string.Empty;
        private byte[] data = Array.Empty<byte>();
    }
}
