/*
 * Collects .emlx message files from one file or a directory tree when constructed, then parses
 * them lazily, skipping any that fail. The conversion methods all consume that enumeration,
 * writing each message into a new data file folder, an mbox archive or separate .eml files.
 * Dispose only clears the collected path list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Mbox;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Common;

namespace Ixsazo.Mail.Emlx
{
    /// <summary>
    /// Apple Mail 档案读取器
    /// </summary>
    public class AppleMailArchive : IDisposable
    {
        private readonly List<string> _messageFiles = new List<string>();

        /// <summary>
        /// An existing file is taken whatever its extension, and a directory is searched
        /// recursively for *.emlx. Any other path throws FileNotFoundException.
        /// </summary>
        private AppleMailArchive(string path)
        {
            Path = path;
            if (File.Exists(path))
            {
                _messageFiles.Add(path);
            }
            else if (Directory.Exists(path))
            {
                _messageFiles.AddRange(Directory.GetFiles(path, "*.emlx", SearchOption.AllDirectories));
            }
            else
            {
                throw new FileNotFoundException("No Emlx file or directory found.", path);
            }
        }

        public string Path { get; }

        public int MessageCount => _messageFiles.Count;

        public IReadOnlyList<string> MessageFiles => _messageFiles.AsReadOnly();

        /// <summary>
        /// Both factories call the same constructor, so either one accepts a file or a directory.
        /// </summary>
        public static AppleMailArchive FromFile(string filePath) => new AppleMailArchive(filePath);

        public static AppleMailArchive FromDirectory(string directoryPath) => new AppleMailArchive(directoryPath);

        public IEnumerable<OutlookMessage> EnumerateMessages()
        {
            foreach (var file in _messageFiles)
            {
                OutlookMessage? msg = null;
                // Files are parsed again on each enumeration. Exceptions and null results both
                // skip the file.
                try { msg = EmlxReader.ReadFromFile(file); }
                catch { /* Skip corrupted emlx */ }
                if (msg != null) yield return msg;
            }
        }

        public void ConvertToPst(string targetPstPath, string folderName = "Apple Mail Imported")
        {
            using var pst = OutlookDataFile.Create(targetPstPath, FileFormatVersion.Unicode, FileFormat.Pst);
            var folder = pst.RootFolder.AddSubFolder(folderName, "IPF.Note");
            foreach (var msg in EnumerateMessages())
            {
                folder.AddMessage(msg);
            }
        }

        public void ConvertToMbox(string targetMboxPath)
        {
            using var mbox = MboxArchive.Create(targetMboxPath, null);
            foreach (var msg in EnumerateMessages())
            {
                mbox.AddMessage(msg);
            }
        }

        /// <summary>
        /// 提取 EML 文件
        /// </summary>
        public int ExtractToEml(string outputDirectory, string prefix = "apple_mail_")
        {
            Directory.CreateDirectory(outputDirectory);
            int index = 0;
            foreach (var msg in EnumerateMessages())
            {
                index++;
                // Splitting on the platform's invalid file-name characters and joining removes
                // them, and a null subject becomes no_subject. A first message titled Q3/Q4 plan
                // is written as apple_mail_00001_Q3Q4 plan.eml.
                string safeSubject = string.Concat(msg.Subject?.Split(System.IO.Path.GetInvalidFileNameChars()) ?? new[] { "no_subject" });
                if (safeSubject.Length > 40) safeSubject = safeSubject.Substring(0, 40);

                string fileName = $"{prefix}{index:D5}_{safeSubject}.eml";
                File.WriteAllText(System.IO.Path.Combine(outputDirectory, fileName), msg.ToEml(), Encoding.UTF8);
            }

            // The returned count is the number of files written, one per message parsed.
            return index;
        }

        public void Dispose()
        {
            _messageFiles.Clear();
        }
    }
}
