/*
 * Models a Thunderbird-style mail folder as one mbox file plus a directory path for child folders,
 * and keeps an in-memory tree of child folders built through AddSubFolder. Reading and appending
 * open the mbox file anew on each call and close it afterwards, so no handle is held between calls
 * and each count or enumeration sees the file's current contents. A missing mbox file reads as an
 * empty folder, while the append methods create its directory and the file as needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.Mbox;
using Ixsazo.Mail.MailApi;
using System.Text;
using StringTables;

namespace Ixsazo.Mail.Thunderbird
{
    /// <summary>
    /// Thunderbird 文件夹
    /// </summary>
    public class ThunderbirdFolder
    {
        /// <summary>
        /// Only AddSubFolder adds entries; callers see the list through a read-only wrapper.
        /// </summary>
        private readonly List<ThunderbirdFolder> _subFolders = new List<ThunderbirdFolder>();

        /// <summary>
        /// 文件夹名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 相对路径（相对于账户根目录）
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// MBOX 文件路径（完整路径）
        /// </summary>
        public string MboxFilePath { get; }

        /// <summary>
        /// Sbd 文件夹路径（完整路径，用于子文件夹）
        /// </summary>
        public string SbdDirectoryPath { get; }

        /// <summary>
        /// 是否有子文件夹
        /// </summary>
        public bool HasSubFolders => _subFolders.Count > 0;

        /// <summary>
        /// 所有子文件夹
        /// </summary>
        public IReadOnlyList<ThunderbirdFolder> SubFolders => _subFolders.AsReadOnly();

        /// <summary>
        /// 创建 Thunderbird 文件夹的构造函数
        /// </summary>
        public ThunderbirdFolder(string name, string relativePath, string mboxFilePath, string sbdDirectoryPath)
        {
            // Name and both full paths are required, while a missing relative path falls back to
            // the name.
            Name = name ?? throw new ArgumentNullException(StringTable.exp());
            RelativePath = relativePath ?? name;
            MboxFilePath = mboxFilePath ?? throw new ArgumentNullException(StringTable.exq());
            SbdDirectoryPath = sbdDirectoryPath ?? throw new ArgumentNullException(StringTable.exr());
        }

        /// <summary>
        /// 添加子文件夹
        /// </summary>
        internal void AddSubFolder(ThunderbirdFolder folder)
        {
            // This class does not override Equals, so Contains compares references: the same
            // instance is not added twice, and null is ignored.
            if (folder != null && !_subFolders.Contains(folder))
            {
                _subFolders.Add(folder);
            }
        }

        /// <summary>
        /// 获取文件夹中的邮件数量
        /// </summary>
        public int GetMessageCount()
        {
            if (!File.Exists(MboxFilePath))
                return 0;

            // Opening and disposing the archive on every call means the count reflects the file as
            // it is now.
            using (var archive = MboxArchive.FromFile(MboxFilePath))
            {
                return archive.MessageCount;
            }
        }

        /// <summary>
        /// 获取文件夹中的所有邮件
        /// </summary>
        public IEnumerable<OutlookMessage> EnumerateMessages()
        {
            if (!File.Exists(MboxFilePath))
                yield break;

            // Because this is an iterator, the file check and the opening run on the first
            // MoveNext, and the archive stays open until enumeration ends or the enumerator is
            // disposed.
            using (var archive = MboxArchive.FromFile(MboxFilePath))
            {
                foreach (var message in archive.EnumerateMessages())
                {
                    yield return message;
                }
            }
        }

        /// <summary>
        /// 将邮件以 MBOX 格式追加到文件中
        /// </summary>
        public void AddMessage(OutlookMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(StringTable.eut());

            // 确保目录存在
            var dir = Path.GetDirectoryName(MboxFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // 以追加模式打开文件
            using (var fs = new FileStream(MboxFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (var writer = new MboxStorageWriter(fs, new MboxSaveOptions { LeaveOpen = true }))
                {
                    writer.WriteMessage(message);
                }
            }
        }

        /// <summary>
        /// 将邮件以 EML 格式追加到 MBOX 文件中
        /// </summary>
        public void AddEml(string emlContent)
        {
            // Null or empty content is ignored without error.
            if (string.IsNullOrEmpty(emlContent))
                return;

            // 确保目录存在
            var dir = Path.GetDirectoryName(MboxFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // 以追加模式打开文件
            using (var fs = new FileStream(MboxFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                // 写入 MBOX 分隔符行
                writer.WriteLine($"{StringTable.exs()}{DateTime.UtcNow.ToString(StringTable.ext())}");

                // 写入邮件内容
                // Lines that could be read as a marker get the mbox writer's prefix.
                writer.WriteLine(string.Join("\n",
                    emlContent.TrimEnd().Split('\n').Select(MboxStorageWriter.EscapeMarkerLine)));

                // 空行分隔
                writer.WriteLine();
            }
        }

        public override string ToString()
        {
            // Calls GetMessageCount, so each ToString opens and reads the mbox file.
            return $"{RelativePath}{StringTable.exu()}{GetMessageCount()}{StringTable.exv()}{_subFolders.Count}{StringTable.exw()}";
        }
    }
}
