/*
 * Holds Thunderbird mailbox settings with defaults: two switches that start on, a root folder
 * name, an envelope sender and a buffer size. The setters store any value, including null or
 * non-positive ones, without checking it.
 */
namespace Ixsazo.Mail.Thunderbird
{
    public class ThunderbirdMailboxOptions
    {
        private bool _useSbdHierarchy = true;
        private bool _generateMsfIndex = true;

        private string _defaultRootFolderName = "Personal";
        private string _defaultEnvelopeSender = "anonymous@localhost";

        /// <summary>
        /// 65536 bytes is 64 KiB.
        /// </summary>
        private int _bufferSize = 65536;

        public bool UseSbdHierarchy
        {
            get => _useSbdHierarchy;
            set => _useSbdHierarchy = value;
        }

        public bool GenerateMsfIndex
        {
            get => _generateMsfIndex;
            set => _generateMsfIndex = value;
        }

        public string DefaultRootFolderName
        {
            get => _defaultRootFolderName;
            set => _defaultRootFolderName = value;
        }

        public string DefaultEnvelopeSender
        {
            get => _defaultEnvelopeSender;
            set => _defaultEnvelopeSender = value;
        }

        public int BufferSize
        {
            get => _bufferSize;
            set => _bufferSize = value;
        }
    }
}
