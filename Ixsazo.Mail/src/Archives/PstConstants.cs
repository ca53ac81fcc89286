using Ixsazo.Mail.DataFile;

namespace Archives
{
    /// <summary>
    /// Node id helpers: the low five bits of a node id are its type, the rest its index.
    /// </summary>
    internal static class PstConstants
    {
        public static uint MakeFolderNid(uint folderIndex) => DataFolder.MakeFolderNid(folderIndex);

        public static uint MakeMessageNid(uint messageIndex) => DataFolder.MakeMessageNid(messageIndex);

        public static uint GetNidIndex(uint nid) => nid >> 5;
    }
}
