/*
 * Writes a folder tree of messages, recipients and attachments into a PST/OST-style file, and
 * reads such a file back into a folder tree. WriteFile lays out fixed map pages and then appends
 * every data block through WriteBlock. A BID counter passed by ref grows by 4 per block while
 * block and node index entries are collected. From those lists it writes the block and node
 * B-trees, and last of all the header that points at their roots. ReadFile reads the header and
 * rebuilds both indexes from the B-trees. A ReadContext then walks folders, tables and messages,
 * falling back to parent links and private blobs where the tables say nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Ltp;
using Ixsazo.Mail.MailApi;
using StringTables;

namespace Archives
{
#pragma warning disable 8632

    /// <summary>
    /// PST/OST 文件读写器
    /// </summary>
    internal class PstFileCodec
    {
        #region ==================== Constants ====================

        /// <summary>
        /// Every map page and B-tree page is exactly 512 bytes. The B-tree writers place their
        /// trailers at fixed positions between 488 and 511, and the readers refuse a page whose 512
        /// bytes would run past the stream's end.
        /// </summary>
        private const int PageSize = 512;
        /// <summary>
        /// The AMap page is written here, and WriteFile also stores this offset as the header's
        /// last AMap offset.
        /// </summary>
        private const int AllocationMapOffset = 17408;  // 0x4400
        /// <summary>
        /// Data blocks start here. The PMap page ends exactly at this offset (17920 + 512 = 18432),
        /// so the first block written after it lands on DataStartOffset.
        /// </summary>
        private const int DataStartOffset = 18432;  // 0x4800
        // Largest payload of one data block: 8192 bytes less the 16-byte block trailer.
        private const int MaxBlockData = 8176;

        #endregion;

        #region ==================== Fields ====================

        /// <summary>
        /// Holds the enum's default until it is set or until ReadFile infers it from the header;
        /// WriteFile passes it to PstHeader.Create.
        /// </summary>
        private FileFormat _format;
        /// <summary>
        /// Drives IsUnicode, which picks 8-byte BIDs, 16-byte block trailers and the wider B-tree
        /// page layouts. ReadFile overwrites it with the header's version number.
        /// </summary>
        private FileFormatVersion _formatVersion = FileFormatVersion.Unicode;
        /// <summary>
        /// Writes encode non-internal blocks with this type unless it is None. Reads use the
        /// header's own encryption type instead of this field.
        /// </summary>
        private PstEncryptionType _encryptionType = PstEncryptionType.Permute;
        /// <summary>
        /// A fresh GUID per instance, embedded in every entry ID written. ReadFolders replaces it
        /// with the store's 16-byte record key when one is present, so reading and then writing
        /// keeps the file's GUID.
        /// </summary>
        private Guid _storeGuid = MailApiEntryId.GenerateStoreGuid();
        /// <summary>
        /// Replaced as a whole by ReadFolders with the store node's property map; WriteFile does
        /// not consult it.
        /// </summary>
        private Dictionary<uint, MailApiProperty> _properties = new Dictionary<uint, MailApiProperty>();
        /// <summary>
        /// Written into the store node through a cast to int and read back through a cast to uint,
        /// so values above int.MaxValue come back with the same bits.
        /// </summary>
        private uint _passwordCrc;
        // Message NIDs taken during the current WriteFile call.
        private readonly HashSet<uint> _writtenMessageNids = new HashSet<uint>();

        /// <summary>
        /// Column layout of the folder hierarchy tables. In each PropertyColumn the second and
        /// third numbers run as consecutive byte offsets and widths, and the fourth counts up from
        /// 0. Every hierarchy row dictionary in WriteFile and WriteFolderRecursive supplies these
        /// same eight tags.
        /// </summary>
        private static readonly PropertyColumn[] HierarchyColumns = new PropertyColumn[]
        {
            new PropertyColumn(0x67F20003, 0, 4, 0),
            new PropertyColumn(0x67F30003, 4, 4, 1),
            new PropertyColumn(0x3001001F, 8, 4, 2),
            new PropertyColumn(0x0FFF0102, 12, 4, 3),
            new PropertyColumn(0x3613001F, 16, 4, 4),
            new PropertyColumn(0x36020003, 20, 4, 5),
            new PropertyColumn(0x36030003, 24, 4, 6),
            new PropertyColumn(0x360A000B, 28, 1, 7)
        };

        /// <summary>
        /// Contents-table layout, shared by message lists and by the always-empty associated
        /// tables. The two 0x0040-typed columns are 8 bytes wide (offsets 20 and 28), which pushes
        /// every later column on, so 0x0E070003 starts at 36.
        /// </summary>
        private static readonly PropertyColumn[] ContentsColumns = new PropertyColumn[]
        {
            new PropertyColumn(0x67F20003, 0, 4, 0),
            new PropertyColumn(0x67F30003, 4, 4, 1),
            new PropertyColumn(0x0FFF0102, 8, 4, 2),
            new PropertyColumn(0x001A001F, 12, 4, 3),
            new PropertyColumn(0x0037001F, 16, 4, 4),
            new PropertyColumn(0x00390040, 20, 8, 5),
            new PropertyColumn(0x0E060040, 28, 8, 6),
            new PropertyColumn(0x0E070003, 36, 4, 7),
            new PropertyColumn(0x0E080003, 40, 4, 8),
            new PropertyColumn(0x00170003, 44, 4, 9),
            new PropertyColumn(0x0C1A001F, 48, 4, 10),
            new PropertyColumn(0x0E04001F, 52, 4, 11)
        };

        /// <summary>
        /// Recipient-table layout. Its last column is 1 byte wide, like the boolean column of the
        /// hierarchy layout, and WriteFolderRecursive fills one row per recipient with these six
        /// tags.
        /// </summary>
        private static readonly PropertyColumn[] RecipientColumns = new PropertyColumn[]
        {
            new PropertyColumn(0x0C150003, 0, 4, 0),
            new PropertyColumn(0x0FFF0102, 4, 4, 1),
            new PropertyColumn(0x3001001F, 8, 4, 2),
            new PropertyColumn(0x3003001F, 12, 4, 3),
            new PropertyColumn(0x3002001F, 16, 4, 4),
            new PropertyColumn(0x0E0F000B, 20, 1, 5)
        };

        /// <summary>
        /// Attachment-table layout. Unlike the other layouts it ends with the two row-id columns
        /// 0x67F20003 and 0x67F30003, at offsets 32 and 36, instead of starting with them.
        /// </summary>
        private static readonly PropertyColumn[] AttachmentColumns = new PropertyColumn[]
        {
            new PropertyColumn(0x0E210003, 0, 4, 0),
            new PropertyColumn(0x37050003, 4, 4, 1),
            new PropertyColumn(0x0E200003, 8, 4, 2),
            new PropertyColumn(0x3001001F, 12, 4, 3),
            new PropertyColumn(0x3707001F, 16, 4, 4),
            new PropertyColumn(0x3704001F, 20, 4, 5),
            new PropertyColumn(0x370E001F, 24, 4, 6),
            new PropertyColumn(0x370B0003, 28, 4, 7),
            new PropertyColumn(0x67F20003, 32, 4, 8),
            new PropertyColumn(0x67F30003, 36, 4, 9)
        };

        /// <summary>
        /// Returns the first non-empty string among the tag itself and the same property ID with
        /// low 16 bits 0x1E and then 0x1F. For 0x3001001F the order is 0x3001001F, 0x3001001E, then
        /// 0x3001001F again. A value that exists but is empty counts as missing, so defaultValue
        /// comes back both when nothing is stored and when every candidate is empty.
        /// </summary>
        internal static string GetStringProperty(Dictionary<uint, MailApiProperty> properties, uint tag, string defaultValue = "")
        {
            if (properties.TryGetValue(tag, out var prop))
            {
                string val = prop.GetString();
                if (!string.IsNullOrEmpty(val))
                    return val;
            }
            uint alt1 = (tag & 0xFFFF0000U) | 0x1E;
            if (properties.TryGetValue(alt1, out var prop1))
            {
                string val = prop1.GetString();
                if (!string.IsNullOrEmpty(val)) return val;
            }
            uint alt2 = (tag & 0xFFFF0000U) | 0x1F;
            if (properties.TryGetValue(alt2, out var prop2))
            {
                string val = prop2.GetString();
                if (!string.IsNullOrEmpty(val)) return val;
            }
            return defaultValue;
        }

        /// <summary>
        /// Table-row form of the same three-tag search. Cells are objects, so any non-null cell
        /// whose ToString() is non-empty wins; an int stored under the tag would come back as its
        /// decimal text.
        /// </summary>
        internal static string GetStringProperty(Dictionary<uint, object> row, uint tag, string defaultValue = "")
        {
            if (row.TryGetValue(tag, out var val) && val != null && !string.IsNullOrEmpty(val.ToString()))
                return val.ToString();

            uint alt1 = (tag & 0xFFFF0000U) | 0x1E;
            if (row.TryGetValue(alt1, out var val1) && val1 != null && !string.IsNullOrEmpty(val1.ToString()))
                return val1.ToString();

            uint alt2 = (tag & 0xFFFF0000U) | 0x1F;
            if (row.TryGetValue(alt2, out var val2) && val2 != null && !string.IsNullOrEmpty(val2.ToString()))
                return val2.ToString();

            return defaultValue;
        }
        #endregion

        #region ==================== Properties ====================

        #region Format

        /// <summary>
        /// 文件格式（PST 或 OST）
        /// </summary>
        public FileFormat Format
        {
            get => _format;
            set => _format = value;
        }

        #endregion

        #region FormatVersion

        /// <summary>
        /// 格式版本
        /// </summary>
        public FileFormatVersion FormatVersion
        {
            get => _formatVersion;
            set => _formatVersion = value;
        }

        #endregion

        #region IsUnicode

        /// <summary>
        /// 是否为 Unicode 格式
        /// </summary>
        public bool IsUnicode => FormatVersion != FileFormatVersion.Ansi && FormatVersion != FileFormatVersion.AnsiOst && !((ushort)FormatVersion < 20);

        #endregion

        #region EncryptionType

        /// <summary>
        /// 加密类型
        /// </summary>
        public PstEncryptionType EncryptionType
        {
            get => _encryptionType;
            set => _encryptionType = value;
        }

        #endregion

        #region StoreGuid

        /// <summary>
        /// 邮箱存储的 GUID
        /// </summary>
        public Guid StoreGuid
        {
            get => _storeGuid;
            set => _storeGuid = value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// 存储属性
        /// </summary>
        public Dictionary<uint, MailApiProperty> Properties
        {
            get => _properties;
            private set => _properties = value;
        }

        #endregion

        #region PasswordCrc

        /// <summary>
        /// The store's password CRC (0x67FF0003); 0 when the store has no password.
        /// </summary>
        public uint PasswordCrc
        {
            get => _passwordCrc;
            set => _passwordCrc = value;
        }

        #endregion

        #endregion;

        #region ==================== Write Operations ====================

        #region WriteFile

        /// <summary>
        /// 将文件夹树写入 PST/OST 文件
        /// </summary>
        public void WriteFile(Stream stream, DataFolder root)
        {
            if (stream == null)
                throw new ArgumentNullException(StringTable.etq());
            if (root == null)
                throw new ArgumentNullException(StringTable.fli());

            // Truncates first, so nothing of an existing file's old content survives beyond what
            // this method writes. Every later position is an absolute offset from 0.
            stream.SetLength(0L);

            // Zero-fills everything before AllocationMapOffset (17408, 0x4400). The header is
            // written over the start of this area at the very end, once the tree roots are known.
            byte[] headerArea = new byte[AllocationMapOffset];
            stream.Position = 0L;
            stream.Write(headerArea, 0, headerArea.Length);

            // A page written at 16896, the 512 bytes just before the AMap page. Its trailer holds
            // 134 twice at 496–497 and its own file offset in the last 8 bytes, while bytes
            // 498–503 stay zero.
            byte[] densityPage = new byte[PageSize];
            densityPage[0] = 0;
            densityPage[1] = 1;
            densityPage[4] = 1;
            densityPage[11] = 248;
            densityPage[496] = 134;
            densityPage[497] = 134;
            BitConverter.GetBytes(16896UL).CopyTo(densityPage, 504);
            stream.Position = 16896L;
            stream.Write(densityPage, 0, PageSize);

            // 写入 AMap 页
            byte[] amapData = new byte[PageSize];
            // Sets the first 36 bytes to 0xFF and leaves bytes 36–495 zero. The CRC below covers
            // bytes 0–495, so it has to be computed after this fill.
            for (int i = 0; i < 36; i++)
            {
                amapData[i] = 255;
            }
            amapData[496] = 132; // ptype
            amapData[497] = 132; // ptypeRepeat
            amapData[498] = 0;
            amapData[499] = 0;
            BitConverter.GetBytes(Crc32.ComputeCrc32(amapData, 0, 496, 0u)).CopyTo(amapData, 500);  // CRC at offset 500
            // Bytes 504–511 hold the page's own file offset where data blocks hold a BID. The PMap
            // and density pages follow the same rule with 17920 and 16896.
            BitConverter.GetBytes((ulong)AllocationMapOffset).CopyTo(amapData, 504);
            stream.Position = AllocationMapOffset;
            stream.Write(amapData, 0, PageSize);

            // 写入 PMap 页
            byte[] pmapData = new byte[PageSize];
            // Fills the whole PMap body with 0xFF before its CRC is taken, then tags it with 131
            // twice. It goes at 17920, right after the AMap page (17408–17919) and just before
            // DataStartOffset.
            for (int i = 0; i < 496; i++)
            {
                pmapData[i] = 255;
            }
            pmapData[496] = 131;
            pmapData[497] = 131;
            BitConverter.GetBytes(Crc32.ComputeCrc32(pmapData, 0, 496, 0u)).CopyTo(pmapData, 500);
            BitConverter.GetBytes(17920UL).CopyTo(pmapData, 504);
            stream.Position = 17920L;
            stream.Write(pmapData, 0, PageSize);

            // Zero-fills up to DataStartOffset if needed. After the PMap write the stream already
            // stands at 17920 + 512 = 18432, so for this layout nothing is added.
            PadTo(stream, DataStartOffset);

            // 收集所有节点和数据块
            _writtenMessageNids.Clear();
            // Each WriteBlock call appends to dataBlocks, and every node, folder, message or table
            // registers in nodeEntries. Both lists become the B-trees at the end, so all content
            // must be written before WriteBlockBTree runs.
            var dataBlocks = new List<BlockIndexEntry>();
            var nodeEntries = new List<NodeIndexEntry>();

            // BIDs grow by 4 per block and bit 1 (value 2) marks internal blocks, so the first
            // BIDs are 128, 132, 136, and a list drawn at 132 becomes 134. The same counter is
            // passed by ref through every writer and continues into the B-tree pages.
            ulong bidIndex = 128;
            // Folder indexes 1025 and 1026 belong to the mailbox root ((1025 << 5) | 2 = 32802)
            // and the search root ((1026 << 5) | 2 = 32834), so new folders start at 1027. A
            // wastebasket NID drawn on the next line is (1027 << 5) | 2 = 32866, and later folders
            // continue from 1028.
            uint folderNodeCounter = 1027;
            // Starting index for new message NIDs, handed to PstConstants.MakeMessageNid.
            uint messageNodeCounter = 65537;

            // The wastebasket is looked up under either of two names before any folder is written,
            // because the store node written next needs its NID.
            DataFolder wastebasket = root.GetSubFolder(StringTable.fkr(), true) ?? root.GetSubFolder(StringTable.flj(), true);
            uint wastebasketNid = wastebasket != null && wastebasket.NodeId != 0 ? wastebasket.NodeId : (folderNodeCounter++ << 5) | 2u;
            // When the folder had no NID, storing the new one lets WriteFolderRecursive keep it,
            // since it is non-zero with type bits 2. The store's wastebasket entry ID and the
            // folder's own node then name the same NID.
            if (wastebasket != null && wastebasket.NodeId == 0)
            {
                wastebasket.NodeId = wastebasketNid;
            }

            // 1. Message Store (NID 33 = 0x21)
            WritePropertyNode(stream, 33u, 0u,
                new List<MailApiProperty>
                {
                    new MailApiProperty(0x0FF90102, StoreGuid.ToByteArray()),
                    new MailApiProperty(0x3001001F, StringTable.flk()),
                    new MailApiProperty(0x35E00102, MailApiEntryId.Create(32802u, StoreGuid)),
                    new MailApiProperty(0x35E30102, MailApiEntryId.Create(wastebasketNid, StoreGuid)),
                    new MailApiProperty(0x35E70102, MailApiEntryId.Create(32834u, StoreGuid)),
                    new MailApiProperty(0x35DF0003, 63),
                    new MailApiProperty(0x67FF0003, (int)PasswordCrc)
                }, ref bidIndex, nodeEntries, dataBlocks);

            // 2. Name-to-ID Map (NID 97 = 0x61)
            byte[] nameMapStream = PstTables.LoadNameToIdMapStream();
            // The name-to-ID map takes three blocks in turn: a stream block, a subnode list
            // holding that stream under subnode 32959, and the map block itself. With the counter
            // at 136 they would get 136, 140 | 2 = 142 and 144. Node 97 then points at the map
            // block as data and at the list as subnodes.
            ulong nameMapStreamBid = bidIndex;
            bidIndex += 4;
            WriteBlock(stream, nameMapStream, nameMapStreamBid, dataBlocks, false);

            byte[] nameMapSubnodes = SubnodeListWriter.Serialize(
                new List<SubnodeEntry> { new SubnodeEntry(32959u, nameMapStreamBid, 0) }, IsUnicode);
            // The subnode list carries bit 1 and is written raw, so it is never permuted.
            // ReadBlockData likewise skips decoding for BIDs with bit 1 set.
            ulong nameMapSubnodeBid = bidIndex | 2;
            bidIndex += 4;
            WriteBlock(stream, nameMapSubnodes, nameMapSubnodeBid, dataBlocks, true);

            byte[] nameMapData = PstTables.LoadNameToIdMapBlock();
            ulong nameMapBid = bidIndex;
            bidIndex += 4;
            WriteBlock(stream, nameMapData, nameMapBid, dataBlocks, false);
            // Registered by hand, not through WritePropertyNode, because its data is a prebuilt
            // block plus a prebuilt subnode rather than a property list. Its parent is 0, as for
            // table nodes.
            nodeEntries.Add(new NodeIndexEntry(97u, nameMapBid, nameMapSubnodeBid, 0));

            // 3. 创建根文件夹 (NID 290)
            WritePropertyNode(stream, 290u, 290u,
                new List<MailApiProperty>
                {
                    new MailApiProperty(0x3001001F, string.Empty),
                    new MailApiProperty(0x36020003, 0),
                    new MailApiProperty(0x36030003, 0),
                    new MailApiProperty(0x360A000B, true),
                    new MailApiProperty(0x0FFF0102, MailApiEntryId.Create(290u, StoreGuid))
                }, ref bidIndex, nodeEntries, dataBlocks);

            // The store root's hierarchy table lists two children. The mailbox root 32802 takes
            // its counts and subfolder flag from the caller's root folder, and the search root
            // 32834 has zero counts. Key 0 holds each row's NID, which the reader tries before
            // 0x67F20003.
            var rootHierarchyRows = new List<Dictionary<uint, object>>
            {
                new Dictionary<uint, object>
                {
                    [0u] = 32802u,
                    [0x67F20003] = 32802,
                    [0x67F30003] = 1,
                    [0x3001001F] = StringTable.ezb(),
                    [0x0FFF0102] = MailApiEntryId.Create(32802u, StoreGuid),
                    [0x3613001F] = StringTable.etw(),
                    [0x36020003] = root.ContentCount,
                    [0x36030003] = root.UnreadCount,
                    [0x360A000B] = root.HasSubFolders
                },
                new Dictionary<uint, object>
                {
                    [0u] = 32834u,
                    [0x67F20003] = 32834,
                    [0x67F30003] = 1,
                    [0x3001001F] = StringTable.fll(),
                    [0x0FFF0102] = MailApiEntryId.Create(32834u, StoreGuid),
                    [0x3613001F] = StringTable.etw(),
                    [0x36020003] = 0,
                    [0x36030003] = 0,
                    [0x360A000B] = false
                }
            };

            // 301, 302 and 303 are the store root's index (290 >> 5 = 9, and 9 << 5 = 288) with
            // type bits 13, 14 and 15. This is the hierarchy/contents/associated scheme that
            // WriteFolderRecursive and ReadFolderContents use. The search root's tables, 32845 to
            // 32847, follow the same rule from 32832.
            WriteTable(stream, 301u, HierarchyColumns, rootHierarchyRows, ref bidIndex, nodeEntries, dataBlocks);
            WriteTable(stream, 302u, ContentsColumns, new List<Dictionary<uint, object>>(), ref bidIndex, nodeEntries, dataBlocks);
            WriteTable(stream, 303u, ContentsColumns, new List<Dictionary<uint, object>>(), ref bidIndex, nodeEntries, dataBlocks);

            // 4. 搜索根文件夹 (NID 32834)
            WritePropertyNode(stream, 32834u, 290u,
                new List<MailApiProperty>
                {
                    new MailApiProperty(0x3001001F, StringTable.fll()),
                    new MailApiProperty(0x3613001F, StringTable.etw()),
                    new MailApiProperty(0x36020003, 0),
                    new MailApiProperty(0x36030003, 0),
                    new MailApiProperty(0x360A000B, false),
                    new MailApiProperty(0x0FFF0102, MailApiEntryId.Create(32834u, StoreGuid))
                }, ref bidIndex, nodeEntries, dataBlocks);

            WriteTable(stream, 32845u, HierarchyColumns, new List<Dictionary<uint, object>>(), ref bidIndex, nodeEntries, dataBlocks);
            WriteTable(stream, 32846u, ContentsColumns, new List<Dictionary<uint, object>>(), ref bidIndex, nodeEntries, dataBlocks);
            WriteTable(stream, 32847u, ContentsColumns, new List<Dictionary<uint, object>>(), ref bidIndex, nodeEntries, dataBlocks);

            // 5. 递归写入所有文件夹和消息
            root.NodeId = 32802u;
            // The caller's root always becomes node 32802, whatever NodeId it carried, to match
            // the store's root entry ID and the row in table 301. Its parent is the store root
            // 290.
            root.EntryId = MailApiEntryId.CreateString(32802u, StoreGuid);
            // Everything under the mailbox root is written depth-first from here. The folder and
            // message counters continue from where the wastebasket step left them.
            WriteFolderRecursive(stream, root, 290u, ref folderNodeCounter, ref messageNodeCounter, ref bidIndex, nodeEntries, dataBlocks);

            // 计算 BTree
            AlignTo(stream, PageSize);
            // Both B-trees go after all data, each starting on a 512-byte boundary. Leaf and
            // intermediate pages are whole 512-byte writes, so once aligned the pages stay
            // aligned.
            var (bbtRootBid, bbtRootOffset) = WriteBlockBTree(stream, dataBlocks, ref bidIndex);
            AlignTo(stream, PageSize);
            var (nbtRootBid, nbtRootOffset) = WriteNodeBTree(stream, nodeEntries, ref bidIndex);

            // 写入头部
            PstHeader header = PstHeader.Create(FormatVersion, EncryptionType, Format);
            // The file is extended to at least 271360 bytes before FileEof is taken, so a small
            // store still reports that length; a larger file keeps its own length.
            if (stream.Length < 271360L)
                stream.SetLength(271360L);

            header.FileEof = (ulong)stream.Length;
            header.LastAMapOffset = AllocationMapOffset;
            header.AMapFreeBytes = 235264UL;
            header.BlockBTreeRootBid = bbtRootBid;
            header.BlockBTreeRootOffset = bbtRootOffset;
            header.NodeBTreeRootBid = nbtRootBid;
            header.NodeBTreeRootOffset = nbtRootOffset;
            header.NextBlockId = bidIndex + 4;
            // The header comes last because it needs both B-tree roots, which are known only now.
            header.Write(stream);

            stream.Flush();
        }

        #endregion

        #region ReadFile

        /// <summary>
        /// 从 PST/OST 文件读取文件夹树
        /// </summary>
        public DataFolder ReadFile(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(StringTable.etq());

            PstHeader header = PstHeader.Read(stream);
            // The file counts as OST when the header's byte-order mark holds either of two values
            // or its format version is 15 or 21. The version number is then kept as FormatVersion,
            // so IsUnicode reflects the file just read.
            bool isOst = header.ByteOrderMark == 20307 || header.ByteOrderMark == 21327 ||
                         header.FormatVersion == 15 || header.FormatVersion == 21;

            Format = isOst ? FileFormat.Ost : FileFormat.Pst;
            FormatVersion = (FileFormatVersion)header.FormatVersion;
            EncryptionType = header.EncryptionType;

            // A zero or out-of-range node B-tree offset, or a null result, leads to a default tree
            // rather than an error. Exceptions inside ReadFolders are logged and rethrown, so a
            // damaged tree at a plausible offset still ends in an exception.
            if (header.NodeBTreeRootOffset > 0 && header.NodeBTreeRootOffset < (ulong)stream.Length)
            {
                var folder = ReadFolders(stream, header);
                if (folder != null)
                {
                    return folder;
                }
            }

            // Fallback tree. Its name depends on Format, and it gets three subfolders; the third
            // takes the same name WriteFile looks up first as the wastebasket.
            var fallbackRoot = new DataFolder(Format == FileFormat.Ost ? StringTable.eza() : StringTable.ezb(), StringTable.etw());
            fallbackRoot.AddSubFolder(StringTable.etp(), StringTable.etw());
            fallbackRoot.AddSubFolder(StringTable.fkq(), StringTable.etw());
            fallbackRoot.AddSubFolder(StringTable.fkr(), StringTable.etw());
            return fallbackRoot;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 写入数据块及其尾部，并登记到块列表
        /// </summary>
        private void WriteBlock(Stream stream, byte[] data, ulong bid, List<BlockIndexEntry> blocks, bool raw = false)
        {
            // The offset is taken before writing, so the index entry points at the first data byte
            // and not at the trailer. ReadBlockData reads exactly Size bytes from that point.
            ulong offset = (ulong)stream.Position;
            // Callers keep every piece at or below MaxBlockData (8176) bytes, which fits this
            // 16-bit size.
            ushort size = (ushort)data.Length;
            bool unicode = IsUnicode;
            int trailerSize = unicode ? 16 : 12;
            // Pads data plus trailer up to the next multiple of 64. With 100 data bytes and a
            // 16-byte trailer, (116 + 63) & -64 = 128, so 12 zero bytes go between data and
            // trailer; 48 data bytes give 64 and no padding.
            int padding = ((size + trailerSize + 63) & -64) - trailerSize - size;
            // The CRC covers the data as given, before any encoding, and leaves the padding out.
            uint crc = Crc32.ComputeCrc32(data, 0, size, 0u);
            // The 16-bit signature folds offset XOR BID into itself. At offset 18432 (0x4800) with
            // BID 128 (0x80) the seed is 0x4880, its upper half is 0, and the signature is 0x4880.
            // The B-tree page writers use the same fold.
            uint signatureSeed = (uint)offset ^ (uint)bid;
            ushort signature = (ushort)(signatureSeed ^ (signatureSeed >> 16));

            byte[] encoded;
            // Only non-raw blocks without bit 1 are encoded, and the encoding works on a clone, so
            // the caller's array stays unchanged. ReadBlockData applies the matching decode with
            // the same BID.
            if (!raw && (bid & 2) == 0 && EncryptionType != PstEncryptionType.None)
            {
                encoded = (byte[])data.Clone();
                Permuter.CryptBlock(encoded, 0, encoded.Length, EncryptionType, false, bid);
            }
            else
            {
                encoded = data;
            }

            stream.Write(encoded, 0, encoded.Length);
            if (padding > 0)
            {
                stream.Write(new byte[padding], 0, padding);
            }

            // The writer is opened with leaveOpen set to true, so disposing it flushes into the
            // caller's stream without closing it. Unicode trailers are size, signature, CRC and an
            // 8-byte BID (16 bytes); ANSI trailers are size, signature, a 4-byte BID and CRC (12
            // bytes).
            using (var writer = new BinaryWriter(stream, Encoding.Default, true))
            {
                writer.Write(size);
                writer.Write(signature);
                if (unicode)
                {
                    writer.Write(crc);
                    writer.Write(bid);
                }
                else
                {
                    writer.Write((uint)bid);
                    writer.Write(crc);
                }
            }

            // The size recorded is the unpadded data length, which the readers use to size their
            // buffers.
            blocks.Add(new BlockIndexEntry(bid, offset, size));
        }

        /// <summary>
        /// 写入表格上下文节点
        /// </summary>
        private void WriteTable(Stream stream, uint nid, IEnumerable<PropertyColumn> columns,
            IEnumerable<Dictionary<uint, object>> rows, ref ulong bidIndex,
            List<NodeIndexEntry> nodeEntries, List<BlockIndexEntry> dataBlocks)
        {
            // A table with rows comes back with its row data as a separate Payload. That payload
            // gets its own blocks and an entry in the table's subnode list.
            var (tableBid, subnodeBid) = WriteTableNode(stream, TableWriter.BuildTable(columns, rows, nid), ref bidIndex, dataBlocks);

            // A subnode BID of 0 means the table has no subnodes. Table nodes record parent 0,
            // unlike folder and message nodes.
            nodeEntries.Add(new NodeIndexEntry(nid, tableBid, subnodeBid, 0u));
        }

        /// <summary>
        /// Writes a table's heap, with its row matrix and any cell values too large for the heap
        /// as subnodes, and returns the data and subnode-list BIDs.
        /// </summary>
        private (ulong Bid, ulong SubBid) WriteTableNode(Stream stream, EncodedTable table, ref ulong bidIndex, List<BlockIndexEntry> dataBlocks)
        {
            var subnodes = new List<SubnodeEntry>();
            if (table.Payload != null && table.Payload.Length != 0)
            {
                // Each block holds whole rows, so the blocks read back end to end as the matrix.
                int rowsPerBlock = Math.Max(1, MaxBlockData / Math.Max(1, table.RowSize));
                ulong payloadBid = WritePages(stream, Chunk(table.Payload, rowsPerBlock * Math.Max(1, table.RowSize)), ref bidIndex, dataBlocks);
                // The matrix is filed under the subnode id the table reports through GetMapOffset,
                // so the table's heap can refer to it.
                subnodes.Add(new SubnodeEntry(table.GetMapOffset(), payloadBid, 0));
            }
            foreach (var value in table.LargeValues)
            {
                // Each large cell value becomes its own subnode, cut at MaxBlockData and filed
                // under the key the table assigned.
                subnodes.Add(new SubnodeEntry(value.Key, WritePages(stream, Chunk(value.Value, MaxBlockData), ref bidIndex, dataBlocks), 0));
            }
            // The heap is written after its subnodes, and the subnode list last, so the list holds
            // BIDs that are already assigned. The second BID returned is 0 when nothing was stored
            // outside the heap.
            ulong tableBid = WritePages(stream, table.GetEncodedBytes(), ref bidIndex, dataBlocks);
            return (tableBid, WriteSubnodes(stream, subnodes, ref bidIndex, dataBlocks));
        }

        /// <summary>
        /// Writes a property context node: its heap, and values too large for the heap as
        /// subnodes of the node.
        /// </summary>
        private void WritePropertyNode(Stream stream, uint nid, uint parentNid, IEnumerable<MailApiProperty> properties,
            ref ulong bidIndex, List<NodeIndexEntry> nodeEntries, List<BlockIndexEntry> dataBlocks)
        {
            var subnodes = new List<SubnodeEntry>();
            // WriteProperties writes the large values first and fills subnodes with them; only
            // then is the list written, so its entries carry final BIDs.
            ulong bid = WriteProperties(stream, properties, subnodes, ref bidIndex, dataBlocks);
            nodeEntries.Add(new NodeIndexEntry(nid, bid, WriteSubnodes(stream, subnodes, ref bidIndex, dataBlocks), parentNid));
        }

        /// <summary>
        /// Writes a property context's heap and returns its BID. Values too large for the heap
        /// are written on their own and added to subnodes under the ids the heap refers to.
        /// </summary>
        private ulong WriteProperties(Stream stream, IEnumerable<MailApiProperty> properties, List<SubnodeEntry> subnodes,
            ref ulong bidIndex, List<BlockIndexEntry> dataBlocks)
        {
            var largeValues = new List<KeyValuePair<uint, byte[]>>();
            // SerializeProperties returns the heap pages and, through largeValues, each value too
            // large to stay inline together with the subnode id the heap uses for it.
            List<byte[]> pages = PropertyContextSerializer.SerializeProperties(properties, largeValues);
            foreach (var value in largeValues)
            {
                subnodes.Add(new SubnodeEntry(value.Key, WritePages(stream, Chunk(value.Value, MaxBlockData), ref bidIndex, dataBlocks), 0));
            }
            return WritePages(stream, pages, ref bidIndex, dataBlocks);
        }

        /// <summary>
        /// Writes a subnode list, sorted by subnode id, and returns its BID; 0 when it is empty.
        /// Subnode list BIDs carry bit 1 (BID | 2), the internal-block bit, which also keeps
        /// WriteBlock from encoding them.
        /// </summary>
        private ulong WriteSubnodes(Stream stream, List<SubnodeEntry> subnodes, ref ulong bidIndex, List<BlockIndexEntry> dataBlocks)
        {
            if (subnodes.Count == 0)
            {
                return 0;
            }
            ulong bid = bidIndex | 2;
            bidIndex += 4;
            // Entries are sorted by NID before serializing. In files from this writer, ReadMessage
            // therefore meets the table subnodes 1649 and 1682 before the attachment objects,
            // which start at 32805.
            WriteBlock(stream, SubnodeListWriter.Serialize(subnodes.OrderBy(s => s.Nid).ToList(), IsUnicode), bid, dataBlocks, true);
            return bid;
        }

        /// <summary>
        /// Writes data pieces as data blocks and returns the BID that stands for all of them (see
        /// BuildBlockLists).
        /// </summary>
        private ulong WritePages(Stream stream, IReadOnlyList<byte[]> pages, ref ulong bidIndex, List<BlockIndexEntry> dataBlocks)
        {
            // Data blocks get consecutive BIDs first; list blocks built afterwards continue from
            // the counter's value after them.
            var level = new List<(ulong Bid, long Size)>();
            foreach (byte[] page in pages)
            {
                ulong bid = bidIndex;
                bidIndex += 4;
                WriteBlock(stream, page, bid, dataBlocks, false);
                level.Add((bid, page.Length));
            }
            // A local copy of the counter is needed because a lambda cannot capture a ref
            // parameter. It is written back once all list blocks have been drawn.
            ulong next = bidIndex;
            ulong root = BuildBlockLists(level, IsUnicode, list =>
            {
                // List blocks carry bit 1 and are written raw, so ReadBlockData recognises them as
                // lists and never decodes them.
                ulong listBid = next | 2;
                next += 4;
                WriteBlock(stream, list, listBid, dataBlocks, true);
                return listBid;
            });
            bidIndex = next;
            return root;
        }

        /// <summary>
        /// The BID that stands for written data blocks (BID and size each): the block itself for
        /// one, else an internal data-block list (level 1) of their BIDs, under a list of lists
        /// (level 2) when one list cannot hold them all. writeList writes one list block and gives
        /// its BID. The engine's PST writer builds its lists here too.
        /// </summary>
        internal static ulong BuildBlockLists(List<(ulong Bid, long Size)> level, bool unicode, Func<byte[], ulong> writeList)
        {
            // A list holds an 8-byte header followed by BIDs of 8 bytes (Unicode) or 4 bytes
            // (ANSI). One list therefore takes (8176 - 8) / 8 = 1021 Unicode BIDs or 2042 ANSI
            // ones.
            int bidSize = unicode ? 8 : 4;
            int perList = (MaxBlockData - 8) / bidSize;
            // Each pass groups the current level into lists one level deeper until one entry is
            // left. For 3000 Unicode blocks, depth 1 builds lists of 1021, 1021 and 958 BIDs, and
            // depth 2 builds one list of those three, whose BID is returned. A single block never
            // enters the loop, and its own BID is returned.
            for (byte depth = 1; level.Count > 1; depth++)
            {
                var lists = new List<(ulong Bid, long Size)>();
                for (int i = 0; i < level.Count; i += perList)
                {
                    var group = level.GetRange(i, Math.Min(perList, level.Count - i));
                    long total = group.Sum(g => g.Size);
                    // Header layout: byte 0 is 1, byte 1 the depth, bytes 2–3 the entry count and
                    // bytes 4–7 the total data size below the list. ReadBlockData checks byte 0
                    // and reads bytes 1–3 the same way.
                    byte[] list = new byte[8 + group.Count * bidSize];
                    list[0] = 1;
                    list[1] = depth;
                    BitConverter.GetBytes((ushort)group.Count).CopyTo(list, 2);
                    // For a depth-2 list the total is the sum of its child lists' totals, so it
                    // counts the data bytes beneath, not the list bytes.
                    BitConverter.GetBytes((uint)total).CopyTo(list, 4);
                    for (int j = 0; j < group.Count; j++)
                    {
                        // Copies only the first bidSize bytes of each 8-byte BID; on little-endian
                        // hosts that keeps the low 32 bits for ANSI lists.
                        Array.Copy(BitConverter.GetBytes(group[j].Bid), 0, list, 8 + j * bidSize, bidSize);
                    }
                    // Each list is written through the callback before its parent level is built,
                    // so parents only refer to BIDs already written.
                    lists.Add((writeList(list), total));
                }
                level = lists;
            }
            return level[0].Bid;
        }

        /// <summary>
        /// Cuts data into pieces of at most size bytes; empty data gives one empty piece.
        /// </summary>
        private static List<byte[]> Chunk(byte[] data, int size)
        {
            var pieces = new List<byte[]>();
            // The pieces.Count == 0 test makes the loop run once even for empty data, giving one
            // zero-length piece. For 20000 bytes cut at 8176, the pieces are 8176, 8176 and 3648
            // bytes long.
            for (int offset = 0; offset < data.Length || pieces.Count == 0; offset += size)
            {
                pieces.Add(data.AsSpan(offset, Math.Min(size, data.Length - offset)).ToArray());
            }
            return pieces;
        }

        #region WriteFolderRecursive

        /// <summary>
        /// 递归写入文件夹及其子项
        /// </summary>
        private void WriteFolderRecursive(Stream stream, DataFolder folder, uint parentNid,
            ref uint folderCounter, ref uint messageCounter,
            ref ulong bidIndex, List<NodeIndexEntry> nodeEntries, List<BlockIndexEntry> dataBlocks)
        {
            // 确保文件夹有 NID
            uint folderNid = folder.NodeId;
            // A folder without a NID takes the next folder index. One whose low five bits are not
            // 2 keeps its index and gets type bits 2, so 32869 becomes (32869 & ~0x1F) | 2 =
            // 32866.
            if (folderNid == 0)
            {
                folderNid = PstConstants.MakeFolderNid(folderCounter++);
                folder.NodeId = folderNid;
            }
            else if ((folderNid & 0x1F) != 2)
            {
                folderNid = (folderNid & 0xFFFFFFE0U) | 2;
                folder.NodeId = folderNid;
            }
            // EntryId is rewritten on every write, so after WriteFile the caller's folders carry
            // entry IDs built from their final NIDs and this store's GUID.
            folder.EntryId = MailApiEntryId.CreateString(folderNid, StoreGuid);

            // The three table NIDs share the folder's index with type bits 13, 14 and 15; for
            // folder 32866 (index 1027) they are 32877, 32878 and 32879. ReadFolderContents
            // derives the hierarchy and contents NIDs from the folder NID in the same way.
            uint folderIndex = PstConstants.GetNidIndex(folderNid);
            uint hierarchyNid = (folderIndex << 5) | 13u;
            uint contentsNid = (folderIndex << 5) | 14u;
            uint associatedNid = (folderIndex << 5) | 15u;

            // 写入文件夹数据块
            // Folder nodes record their parent NID. ReadFolderContents and the orphan pass in
            // ReadFolders rely on this link when a hierarchy row is absent.
            WritePropertyNode(stream, folderNid, parentNid, SerializeFolderProperties(folder), ref bidIndex, nodeEntries, dataBlocks);

            // 写入消息及消息列表（contentsTable）
            var messageRows = new List<Dictionary<uint, object>>();
            // Each message becomes a node whose parent is this folder, plus one contents-table row
            // built from the same values. Table and node therefore agree on subject, times and
            // flags.
            foreach (OutlookMessage message in folder.GetMessages())
            {
                uint messageNid;
                // An existing entry ID is kept only if it parses, its NID has message type 4 and no
                // message written before took it (a clone keeps its original's ID). Otherwise a
                // new, unused message NID is drawn, so a folder or attachment NID is never reused
                // for a message and no message replaces another.
                if (!string.IsNullOrEmpty(message.EntryId) &&
                    MailApiEntryId.TryParseString(message.EntryId, out uint parsedMessageNid, out Guid _) &&
                    (parsedMessageNid & 0x1F) == 4 && _writtenMessageNids.Add(parsedMessageNid))
                {
                    messageNid = parsedMessageNid;
                }
                else
                {
                    do
                    {
                        messageNid = PstConstants.MakeMessageNid(messageCounter++);
                    }
                    while (!_writtenMessageNids.Add(messageNid));
                }
                // Writing the final ID back means that writing the same objects again picks the
                // same NIDs, as long as no earlier message in that call claims them first.
                message.EntryId = MailApiEntryId.CreateString(messageNid, StoreGuid);

                // Collects this message's private subnodes: values too large for its heap, the
                // recipient table, attachment objects and the attachment table. All are written
                // into one list block at the end.
                var subnodes = new List<SubnodeEntry>();
                // The message object and its contents-table row carry the same times.
                DateTime deliveryTime = message.DeliveryTime ?? DateTime.UtcNow;
                // Missing times fall back to the current UTC time for delivery and to the delivery
                // time for submission. Both are computed once and passed to both the object and
                // the row.
                DateTime submitTime = message.ClientSubmitTime ?? deliveryTime;
                // The message heap is written before its recipient and attachment tables, but all
                // of them end up in the one subnode list built after the attachments.
                ulong messageBid = WriteProperties(stream, SerializeMessageProperties(message, messageNid, deliveryTime, submitTime), subnodes, ref bidIndex, dataBlocks);

                // 收件人表 (NID 1682)
                var recipientRows = new List<Dictionary<uint, object>>();
                for (int i = 0; i < message.Recipients.Count; i++)
                {
                    MailApiRecipient recipient = message.Recipients[i];
                    // Recipient row ids count from 1 and are not NIDs; the entry ID column wraps
                    // that id with an empty GUID.
                    uint rowId = (uint)(i + 1);
                    recipientRows.Add(new Dictionary<uint, object>
                    {
                        [0u] = rowId,
                        [0x67F20003] = (int)rowId,
                        [0x67F30003] = 1,
                        [0x0C150003] = (int)recipient.RecipientType,
                        [0x0FFF0102] = MailApiEntryId.Create(rowId, Guid.Empty),
                        [0x3001001F] = recipient.DisplayName,
                        [0x3003001F] = recipient.EmailAddress,
                        [0x3002001F] = recipient.AddressType ?? StringTable.exo(),
                        [0x0E0F000B] = true
                    });
                }

                // The recipient table is always written, even with no recipients, and goes under
                // subnode 1682. Its type bits, 1682 & 0x1F = 18, are also accepted by ReadMessage
                // for recipient tables. The table's own subnode list, if any, goes in the entry's
                // third field.
                var (recipientTableBid, recipientSubnodeBid) = WriteTableNode(stream, TableWriter.BuildTable(RecipientColumns, recipientRows, 1682u), ref bidIndex, dataBlocks);
                subnodes.Add(new SubnodeEntry(1682u, recipientTableBid, recipientSubnodeBid));

                // 附件对象及附件表 (NID 1649)
                if (message.Attachments.Count > 0)
                {
                    var attachmentRows = new List<Dictionary<uint, object>>();
                    for (int i = 0; i < message.Attachments.Count; i++)
                    {
                        MailApiAttachment attachment = message.Attachments[i];
                        // Attachment NIDs depend only on the position in the message: index 1025 +
                        // i with type bits 5. The first is (1025 << 5) | 5 = 32805 and the second
                        // 32837. They only need to be unique within one message, since they live
                        // in that message's own subnode list.
                        uint attachmentNid = (uint)(((1025 + i) << 5) | 5);
                        // The display name falls back to the file name and then to a fixed string.
                        // The long file name falls back to that display name, and shortFileName
                        // and extension are both taken from the long name.
                        string displayName = !string.IsNullOrWhiteSpace(attachment.DisplayName)
                            ? attachment.DisplayName
                            : !string.IsNullOrWhiteSpace(attachment.FileName) ? attachment.FileName : StringTable.fby();
                        string longFileName = !string.IsNullOrWhiteSpace(attachment.FileName) ? attachment.FileName : displayName;
                        string shortFileName = SanitizeAttachmentFilename(longFileName);
                        // An explicit extension wins over one parsed from the long file name. When
                        // both are empty, no extension property is added below.
                        string extension = !string.IsNullOrWhiteSpace(attachment.Extension)
                            ? attachment.Extension
                            : Path.GetExtension(longFileName);

                        // Data defaults to an empty array, so the object always has a data
                        // property. Both time properties get the moment of writing, not any time
                        // carried by the attachment.
                        var attachmentProps = new List<MailApiProperty>
                        {
                            new MailApiProperty(0x0E210003, i),
                            new MailApiProperty(0x37050003, 1),
                            new MailApiProperty(0x0E200003, attachment.Size),
                            new MailApiProperty(0x3001001F, displayName),
                            new MailApiProperty(0x3707001F, longFileName),
                            new MailApiProperty(0x3704001F, shortFileName),
                            new MailApiProperty(0x370E001F, attachment.ContentType ?? StringTable.exn()),
                            new MailApiProperty(0x370B0003, -1),
                            new MailApiProperty(0x37140003, 0),
                            new MailApiProperty(0x0FFE0003, 7),
                            new MailApiProperty(0x0FF40003, 2),
                            new MailApiProperty(0x0FF70003, 0),
                            new MailApiProperty(0x30070040, DateTime.UtcNow),
                            new MailApiProperty(0x30080040, DateTime.UtcNow),
                            new MailApiProperty(0x37010102, attachment.Data ?? Array.Empty<byte>())
                        };
                        if (!string.IsNullOrEmpty(extension))
                        {
                            attachmentProps.Add(new MailApiProperty(0x3703001F, extension));
                        }

                        // Properties set explicitly above take priority. Caller-supplied
                        // properties with the same tag are dropped, so they cannot override size,
                        // names or data. The attachment table's row id columns (0x67F2, 0x67F3),
                        // copied onto attachments read back, stay out of the object: with them,
                        // readpst no longer finds data stored outside the heap.
                        foreach (var kvp in attachment.Properties)
                        {
                            if (kvp.Key != 0x67F20003 && kvp.Key != 0x67F30003 && !attachmentProps.Any(p => p.Tag == kvp.Key))
                            {
                                attachmentProps.Add(kvp.Value);
                            }
                        }

                        // The attachment data, over the heap limit, goes to a subnode of the
                        // attachment object.
                        var attachmentSubnodes = new List<SubnodeEntry>();
                        // The attachment object's own subnodes, that is its large values, get
                        // their own list. That list's BID becomes the third field of the message's
                        // subnode entry for this attachment.
                        ulong attachmentBid = WriteProperties(stream, attachmentProps, attachmentSubnodes, ref bidIndex, dataBlocks);
                        subnodes.Add(new SubnodeEntry(attachmentNid, attachmentBid, WriteSubnodes(stream, attachmentSubnodes, ref bidIndex, dataBlocks)));

                        // The table row mirrors a subset of the object's properties. Key 0 and
                        // 0x67F20003 hold the attachment NID, which ReadMessage uses to find the
                        // matching object; when they are absent it falls back to position.
                        attachmentRows.Add(new Dictionary<uint, object>
                        {
                            [0u] = attachmentNid,
                            [0x67F20003] = (int)attachmentNid,
                            [0x67F30003] = 1,
                            [0x0E210003] = i,
                            [0x37050003] = 1,
                            [0x0E200003] = attachment.Size,
                            [0x3001001F] = displayName,
                            [0x3707001F] = longFileName,
                            [0x3704001F] = shortFileName,
                            [0x370E001F] = attachment.ContentType ?? StringTable.exn(),
                            [0x370B0003] = -1
                        });
                    }

                    // The attachment table goes under subnode 1649, whose type bits (1649 & 0x1F =
                    // 17) ReadMessage also accepts. It is written only when there is at least one
                    // attachment.
                    var (attachmentTableBid, attachmentSubnodeBid) = WriteTableNode(stream, TableWriter.BuildTable(AttachmentColumns, attachmentRows, 1649u), ref bidIndex, dataBlocks);
                    subnodes.Add(new SubnodeEntry(1649u, attachmentTableBid, attachmentSubnodeBid));
                }

                // Written after all tables and attachment objects, so every subnode entry carries
                // its final BIDs. The message node's parent is the folder NID, which the reader's
                // parent-link scans rely on.
                ulong messageSubnodeBid = WriteSubnodes(stream, subnodes, ref bidIndex, dataBlocks);
                nodeEntries.Add(new NodeIndexEntry(messageNid, messageBid, messageSubnodeBid, folderNid));

                // The row's flags get the attachment bit exactly as SerializeMessageProperties
                // adds it to the object, so both carry the same value.
                MailApiMessageFlags flags = message.Flags;
                if (message.Attachments.Count > 0)
                {
                    flags |= MailApiMessageFlags.HasAttachment;
                }

                // The row's size column is the body's character count plus 128. That figure is
                // computed only here and is not among the properties explicitly set on the message
                // object.
                var row = new Dictionary<uint, object>
                {
                    [0u] = messageNid,
                    [0x67F20003] = (int)messageNid,
                    [0x67F30003] = 1,
                    [0x0FFF0102] = MailApiEntryId.Create(messageNid, StoreGuid),
                    [0x001A001F] = message.MessageClass ?? StringTable.exe(),
                    [0x0037001F] = message.Subject ?? string.Empty,
                    [0x0E070003] = (int)flags,
                    [0x0E080003] = (message.Body?.Length ?? 0) + 128,
                    [0x00170003] = (int)message.Importance,
                    [0x0C1A001F] = message.SenderName ?? string.Empty,
                    [0x0E04001F] = message.DisplayTo ?? string.Empty,
                    [0x0E060040] = deliveryTime,
                    [0x00390040] = submitTime
                };
                messageRows.Add(row);
            }

            WriteTable(stream, contentsNid, ContentsColumns, messageRows, ref bidIndex, nodeEntries, dataBlocks);

            // 写入子文件夹层次表（hierarchyTable）
            IReadOnlyList<DataFolder> subFolders = folder.GetSubFolders();
            // Subfolder NIDs are fixed here, before recursion, so the hierarchy row and the
            // child's own node use the same NID. The recursive call then finds a non-zero NID with
            // type bits 2 and keeps it.
            var hierarchyRows = new List<Dictionary<uint, object>>();
            foreach (DataFolder subFolder in subFolders)
            {
                uint subFolderNid = subFolder.NodeId;
                if (subFolderNid == 0)
                {
                    subFolderNid = PstConstants.MakeFolderNid(folderCounter++);
                    subFolder.NodeId = subFolderNid;  // 保存 NID 以便后续递归写入
                }
                else if ((subFolderNid & 0x1F) != 2)
                {
                    subFolderNid = (subFolderNid & 0xFFFFFFE0U) | 2;
                    subFolder.NodeId = subFolderNid;
                }

                var row = new Dictionary<uint, object>
                {
                    [0u] = subFolderNid,
                    [0x67F20003] = (int)subFolderNid,
                    [0x67F30003] = 1,
                    [0x3001001F] = subFolder.DisplayName,
                    [0x0FFF0102] = MailApiEntryId.Create(subFolderNid, StoreGuid),
                    [0x3613001F] = subFolder.ContainerClass ?? StringTable.etw(),
                    [0x36020003] = subFolder.ContentCount,
                    [0x36030003] = subFolder.UnreadCount,
                    [0x360A000B] = subFolder.HasSubFolders
                };
                hierarchyRows.Add(row);
            }

            WriteTable(stream, hierarchyNid, HierarchyColumns, hierarchyRows, ref bidIndex, nodeEntries, dataBlocks);
            // The associated-contents table is always written empty, using the contents layout.
            WriteTable(stream, associatedNid, ContentsColumns, new List<Dictionary<uint, object>>(), ref bidIndex, nodeEntries, dataBlocks);

            // 递归处理子文件夹
            foreach (DataFolder subFolder in subFolders)
            {
                // Children are written after this folder's tables, depth-first, with this folder
                // as their parent NID. The counters carry across the whole tree through the ref
                // parameters.
                WriteFolderRecursive(stream, subFolder, folderNid,
                    ref folderCounter, ref messageCounter, ref bidIndex, nodeEntries, dataBlocks);
            }
        }

        #endregion

        /// <summary>
        /// Lists the folder's properties. Its entry ID uses folder.NodeId, so the NID must
        /// already be final when this runs.
        /// </summary>
        private List<MailApiProperty> SerializeFolderProperties(DataFolder folder)
        {
            var props = new List<MailApiProperty>
            {
                new MailApiProperty(0x3001001F, folder.DisplayName),
                new MailApiProperty(0x3613001F, folder.ContainerClass),
                new MailApiProperty(0x36020003, folder.ContentCount),
                new MailApiProperty(0x36030003, folder.UnreadCount),
                new MailApiProperty(0x360A000B, folder.HasSubFolders),
                new MailApiProperty(0x0FFF0102, MailApiEntryId.Create(folder.NodeId, StoreGuid))
            };
            // The modification time is added only when set; otherwise a stored 0x30080040 property
            // can take its place in the loop below.
            if (folder.LastModificationTime.HasValue)
            {
                props.Add(new MailApiProperty(0x30080040, folder.LastModificationTime.Value));
            }

            // Explicit properties come first, and a stored property with the same tag is skipped.
            // The caller cannot override name, class, counts, subfolder flag or entry ID this way.
            foreach (var kvp in folder.Properties)
            {
                if (!props.Any(p => p.Tag == kvp.Key))
                {
                    props.Add(kvp.Value);
                }
            }

            return props;
        }

        /// <summary>
        /// Lists the message's properties. It also embeds recipients and attachments as private
        /// binary blobs. ReadMessage falls back to these blobs when the table-based reading yields
        /// nothing. The sender, display To/Cc and times are the ones the contents-table row
        /// carries; the sent-representing sender (0x0042, 0x0065) is what other readers show as From.
        /// </summary>
        private List<MailApiProperty> SerializeMessageProperties(OutlookMessage message, uint messageNid, DateTime deliveryTime, DateTime submitTime)
        {
            var flags = message.Flags;
            if (message.Attachments.Count > 0)
                flags |= MailApiMessageFlags.HasAttachment;

            // Null strings become empty strings and a missing message class becomes a fixed
            // default, so the heap always holds these fourteen properties.
            var props = new List<MailApiProperty>
            {
                new MailApiProperty(0x0037001F, message.Subject ?? string.Empty),
                new MailApiProperty(0x1000001F, message.Body ?? string.Empty),
                new MailApiProperty(0x0C1A001F, message.SenderName ?? string.Empty),
                new MailApiProperty(0x0C1F001F, message.SenderEmailAddress ?? string.Empty),
                new MailApiProperty(0x0042001F, message.SentRepresentingName ?? string.Empty),
                new MailApiProperty(0x0065001F, message.SentRepresentingEmailAddress ?? string.Empty),
                new MailApiProperty(0x0E04001F, message.DisplayTo ?? string.Empty),
                new MailApiProperty(0x0E03001F, message.DisplayCc ?? string.Empty),
                new MailApiProperty(0x0E060040, deliveryTime),
                new MailApiProperty(0x00390040, submitTime),
                new MailApiProperty(0x001A001F, message.MessageClass ?? StringTable.exe()),
                new MailApiProperty(0x00170003, (int)message.Importance),
                new MailApiProperty(0x0E070003, (int)flags),
                new MailApiProperty(0x0FFF0102, MailApiEntryId.Create(messageNid, StoreGuid))
            };

            if (message.Attachments.Count > 0)
            {
                props.Add(new MailApiProperty(0x0E1B000B, true));
            }
            // HTML is stored as UTF-8 bytes. ReadMessage decodes it with
            // CharsetDetector.DecodeHtml and the message's code page property, if one is present.
            if (!string.IsNullOrEmpty(message.BodyHtml))
            {
                props.Add(new MailApiProperty(0x10130102, Encoding.UTF8.GetBytes(message.BodyHtml)));
            }
            // The recipient and attachment blobs are built below from the current lists, never
            // carried over from an earlier read.
            foreach (var kvp in message.Properties)
            {
                if (kvp.Key != 0x0E120102 && kvp.Key != 0x0E130102 && !props.Any(p => p.Tag == kvp.Key))
                {
                    props.Add(kvp.Value);
                }
            }

            if (message.Recipients.Count > 0)
            {
                // Recipient blob: a 4-byte count, then for each recipient the display name and
                // address as length-prefixed UTF-16 strings and a 4-byte type. ReadMessage reads
                // them back in the same order.
                using var bos = new MemoryStream();
                using var bw = new BinaryWriter(bos, Encoding.Unicode);
                bw.Write(message.Recipients.Count);
                foreach (var r in message.Recipients)
                {
                    bw.Write(r.DisplayName ?? string.Empty);
                    bw.Write(r.EmailAddress ?? string.Empty);
                    bw.Write((int)r.RecipientType);
                }
                props.Add(new MailApiProperty(0x0E120102, bos.ToArray()));
            }

            if (message.Attachments.Count > 0)
            {
                // Attachment blob: a count, then for each attachment three length-prefixed
                // strings, a 4-byte size and the raw data with no length of its own. The reader
                // relies on the written size to know how many bytes follow.
                using var bos = new MemoryStream();
                using var bw = new BinaryWriter(bos, Encoding.Unicode);
                bw.Write(message.Attachments.Count);
                foreach (var a in message.Attachments)
                {
                    bw.Write(a.FileName ?? string.Empty);
                    bw.Write(a.DisplayName ?? string.Empty);
                    bw.Write(a.MimeTag ?? string.Empty);
                    // Missing data is written as empty, as the attachment object above does.
                    bw.Write(a.Size);
                    bw.Write(a.Data ?? Array.Empty<byte>());
                }
                props.Add(new MailApiProperty(0x0E130102, bos.ToArray()));
            }

            return props;
        }

        /// <summary>
        /// 生成 8.3 格式的附件短文件名
        /// </summary>
        private static string SanitizeAttachmentFilename(string filename)
        {
            // Blank names get a fixed default.
            if (string.IsNullOrWhiteSpace(filename))
                return StringTable.flm();

            var baseName = Path.GetFileNameWithoutExtension(filename);
            var ext = Path.GetExtension(filename);

            // Names that are already short enough are only upper-cased: report.pdf, with a
            // 6-character base, a 4-character extension and no space, becomes REPORT.PDF.
            if (baseName.Length <= 8 && ext.Length <= 4 && !baseName.Contains(' '))
            {
                return filename.ToUpperInvariant();
            }

            // Otherwise two strings are removed from the base, which is then cut to 8 characters,
            // and the extension is appended uncut. If neither string occurs, annualsummary.docx
            // becomes ANNUALSU.DOCX, five characters of extension included.
            var cleaned = baseName.Replace(StringTable.ffx(), string.Empty).Replace(StringTable.exi(), string.Empty);
            var shortName = cleaned.Length > 8 ? cleaned.Substring(0, 8) : cleaned;
            return (shortName + ext).ToUpperInvariant();
        }

        private DataFolder ReadFolders(Stream stream, PstHeader header)
        {
            // A ReadContext is created per call and holds the stream, both indexes and the visited
            // sets. Apart from the folder tree, only the store properties copied onto this codec
            // outlive the call.
            var context = new ReadContext();
            context.stream = stream;
            context.header = header;
            context.owner = this;
            try
            {
                context.unicode = context.header.IsUnicodeFormat;
                // The block index root is taken from BlockBTreeRootOffset and the node index root
                // from NodeBTreeRootOffset, the B-tree root offsets WriteFile stores in the header.
                context.blocks = ReadBlockIndex(context.stream, context.header.BlockBTreeRootOffset, context.unicode);
                context.nodeList = ReadNodeIndex(context.stream, context.header.NodeBTreeRootOffset, context.unicode);
                context.nodesByNid = new Dictionary<uint, NodeIndexEntry>();
                // When the node B-tree lists a NID twice, the later entry wins in nodesByNid,
                // while nodeList keeps both for the scans below.
                foreach (NodeIndexEntry node in context.nodeList)
                {
                    context.nodesByNid[node.Nid] = node;
                }

                uint rootNid = 0;

                // Message Store (NID 0x21)
                if (context.nodesByNid.TryGetValue(33u, out NodeIndexEntry storeNode))
                {
                    // The store node is read without a resolver, so its large values come from its
                    // own subnodes.
                    Dictionary<uint, MailApiProperty> storeProps = context.ReadPropertyMap(storeNode.Nid, null);
                    Properties = storeProps;
                    PasswordCrc = storeProps.TryGetValue(0x67FF0003, out MailApiProperty passwordProp) ? (uint)passwordProp.GetInt32() : 0u;

                    if (storeProps.TryGetValue(0x0FF90102, out MailApiProperty recordKeyProp))
                    {
                        byte[] recordKey = recordKeyProp.GetBinary();
                        // Only a 16-byte record key replaces StoreGuid. WriteFile stores
                        // StoreGuid.ToByteArray() there, so a file written by this class reads
                        // back with the same GUID.
                        if (recordKey != null && recordKey.Length == 16)
                        {
                            StoreGuid = new Guid(recordKey);
                        }
                    }

                    if (storeProps.TryGetValue(0x35E00102, out MailApiProperty rootEidProp))
                    {
                        byte[] rootEid = rootEidProp.GetBinary();
                        // The root entry ID is tried at three positions: bytes 20–23, where
                        // ReadFolderContents also looks for a NID, then bytes 24–27, then its last
                        // four bytes. The first position that names an existing node wins.
                        if (rootEid != null && rootEid.Length >= 24)
                        {
                            uint candidate = BitConverter.ToUInt32(rootEid, 20);
                            if (context.nodesByNid.ContainsKey(candidate))
                            {
                                rootNid = candidate;
                            }
                            else if (rootEid.Length >= 28 && context.nodesByNid.ContainsKey(BitConverter.ToUInt32(rootEid, 24)))
                            {
                                rootNid = BitConverter.ToUInt32(rootEid, 24);
                            }
                            else if (rootEid.Length >= 4 && context.nodesByNid.ContainsKey(BitConverter.ToUInt32(rootEid, rootEid.Length - 4)))
                            {
                                rootNid = BitConverter.ToUInt32(rootEid, rootEid.Length - 4);
                            }
                        }
                    }
                }

                // 备选方案：按显示名称查找根文件夹
                if (rootNid == 0 || !context.nodesByNid.ContainsKey(rootNid))
                {
                    // Name fallback: scans folder-type nodes other than 290 in index order and
                    // takes the first whose display name matches one of three root names, ignoring
                    // case.
                    foreach (NodeIndexEntry node in context.nodeList)
                    {
                        if ((node.Nid & 0x1F) == 2 && node.Nid != 290u)
                        {
                            string name = GetStringProperty(context.ReadPropertyMap(node.Nid, null), 0x3001001F, StringTable.etx());
                            if (string.Equals(name, StringTable.eza(), StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(name, StringTable.ezb(), StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(name, StringTable.fln(), StringComparison.OrdinalIgnoreCase))
                            {
                                rootNid = node.Nid;
                                break;
                            }
                        }
                    }
                }

                if (rootNid == 0 || !context.nodesByNid.ContainsKey(rootNid))
                {
                    // The last fallbacks are the fixed mailbox root 32802 and then the store root
                    // 290, the two NIDs WriteFile always uses.
                    if (context.nodesByNid.ContainsKey(32802u))
                    {
                        rootNid = 32802u;
                    }
                    else if (context.nodesByNid.ContainsKey(290u))
                    {
                        rootNid = 290u;
                    }
                }

                context.visitedFolderNids = new HashSet<uint>();
                context.visitedMessageNids = new HashSet<uint>();
                context.foldersByNid = new Dictionary<uint, DataFolder>();

                DataFolder root;
                // Without any usable root, an empty placeholder is registered under the NID found,
                // which may be 0; its entry ID names 32802 when that NID is 0.
                if (rootNid != 0 && context.nodesByNid.ContainsKey(rootNid))
                {
                    root = context.ReadFolder(rootNid, StringTable.ezc(), StringTable.etw());
                }
                else
                {
                    root = new DataFolder(StringTable.ezc(), StringTable.etw()) { NodeId = rootNid };
                    byte[] rootEntryId = MailApiEntryId.Create(rootNid != 0 ? rootNid : 32802u, StoreGuid);
                    root.EntryIdBytes = rootEntryId;
                    root.EntryId = Convert.ToBase64String(rootEntryId);
                    context.foldersByNid[rootNid] = root;
                }

                // Reads the whole tree reachable from the root, filling visitedFolderNids and
                // visitedMessageNids. The orphan pass below only picks up what that walk missed.
                context.ReadFolderContents(root);

                // 收集未被层次表引用的文件夹和消息
                var orphanMessages = new Dictionary<uint, List<OutlookMessage>>();
                foreach (NodeIndexEntry node in context.nodeList)
                {
                    if (context.visitedFolderNids.Contains(node.Nid))
                    {
                        continue;
                    }

                    // The low five bits select the kind: 2 for folders and 4 for messages. Tables
                    // and other nodes fall through untouched.
                    uint nidType = node.Nid & 0x1F;
                    // The store's own root folder (its own parent) and the folders directly under
                    // it, such as the search root, lie outside the tree read from the root above;
                    // attaching them would make the store root its own child.
                    if (nidType == 2 && (node.ParentNid == node.Nid ||
                        (context.nodesByNid.TryGetValue(node.ParentNid, out NodeIndexEntry parentNode) && parentNode.ParentNid == parentNode.Nid)))
                    {
                        continue;
                    }
                    // An orphan folder attaches to its recorded parent when that folder has
                    // already been read, otherwise to the root, and its contents are read at once.
                    // A folder whose parent appears later in nodeList still lands under the root.
                    if (nidType == 2 && !context.foldersByNid.ContainsKey(node.Nid))
                    {
                        DataFolder orphanFolder = context.ReadFolder(node.Nid, StringTable.flo(), StringTable.etw());
                        if (node.ParentNid != 0 && context.foldersByNid.TryGetValue(node.ParentNid, out DataFolder parentFolder))
                        {
                            parentFolder.AdoptSubFolder(orphanFolder);
                        }
                        else if (!ReferenceEquals(orphanFolder, root))
                        {
                            root.AdoptSubFolder(orphanFolder);
                        }
                        context.ReadFolderContents(orphanFolder);
                    }
                    else if (nidType == 4 && !context.visitedMessageNids.Contains(node.Nid))
                    {
                        // Orphan messages are grouped by their target folder and added in one
                        // AddMessages call per folder after the scan.
                        uint parentNid = node.ParentNid;
                        if (parentNid != 0 && context.foldersByNid.TryGetValue(parentNid, out DataFolder ownerFolder))
                        {
                            if (!orphanMessages.ContainsKey(parentNid))
                            {
                                orphanMessages[parentNid] = new List<OutlookMessage>();
                            }
                            orphanMessages[parentNid].Add(context.ReadMessage(node.Nid, ownerFolder.ContainerClass));
                            context.visitedMessageNids.Add(node.Nid);
                        }
                        else
                        {
                            // Messages without a known parent go to the first read folder whose
                            // name matches the fallback tree's first subfolder, ignoring case, or
                            // to the root when there is none.
                            DataFolder targetFolder = context.foldersByNid.Values
                                .FirstOrDefault(f => f.DisplayName.Equals(StringTable.etp(), StringComparison.OrdinalIgnoreCase)) ?? root;
                            if (!orphanMessages.ContainsKey(targetFolder.NodeId))
                            {
                                orphanMessages[targetFolder.NodeId] = new List<OutlookMessage>();
                            }
                            orphanMessages[targetFolder.NodeId].Add(context.ReadMessage(node.Nid, targetFolder.ContainerClass));
                            context.visitedMessageNids.Add(node.Nid);
                        }
                    }
                }

                foreach (var pair in orphanMessages)
                {
                    if (context.foldersByNid.TryGetValue(pair.Key, out DataFolder targetFolder))
                    {
                        targetFolder.AddMessages(pair.Value);
                    }
                }

                // When the root found is the store root 290, unnamed, or named with a certain
                // prefix, a direct child carrying one of the two mailbox-root names is returned
                // instead, which hides the wrapper level.
                DataFolder topFolder = root.GetSubFolders().FirstOrDefault(f =>
                    string.Equals(f.DisplayName, StringTable.eza(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f.DisplayName, StringTable.ezb(), StringComparison.OrdinalIgnoreCase));
                if (topFolder != null)
                {
                    if (root.NodeId == 290u ||
                        string.IsNullOrEmpty(root.DisplayName) ||
                        root.DisplayName.StartsWith(StringTable.flp(), StringComparison.OrdinalIgnoreCase))
                    {
                        root = topFolder;
                    }
                }

                return root;
            }
            catch (Exception ex)
            {
                // Logs the exception to the console and rethrows it unchanged, so ReadFile does
                // not fall back to its default tree on read errors.
                Console.WriteLine($"{StringTable.flq()}{ex}");
                throw;
            }
        }

        private (ulong Bid, ulong Offset) WriteBlockBTree(Stream stream, List<BlockIndexEntry> entries, ref ulong bidCounter)
        {
            // Sorted by BID so that each leaf covers one contiguous key range, and the
            // intermediate entries, keyed by each page's first BID, stay in order.
            entries.Sort((left, right) => left.Key.CompareTo(right.Key));

            // Up to 20 entries fit in one leaf, which is then the root. In the Unicode layout 20 ×
            // 24 = 480 bytes, which stays below the trailer at 488.
            if (entries.Count <= 20)
            {
                ulong leafBid = bidCounter;
                bidCounter += 4;
                ulong leafOffset = (ulong)stream.Position;
                WriteBlockLeaf(stream, entries, leafBid);
                return (leafBid, leafOffset);
            }

            var pages = new List<(ulong, ulong, ulong)>();
            // Otherwise leaves of 20 are written back to back. For 45 entries that gives leaves of
            // 20, 20 and 5 and one level-1 page with three entries, which WriteIntermediatePages
            // returns as the root.
            for (int i = 0; i < entries.Count; i += 20)
            {
                List<BlockIndexEntry> batch = entries.Skip(i).Take(20).ToList();
                ulong leafBid = bidCounter;
                bidCounter += 4;
                ulong leafOffset = (ulong)stream.Position;
                WriteBlockLeaf(stream, batch, leafBid);
                pages.Add((batch[0].Key, leafBid, leafOffset));
            }

            // 128 is the page-type byte the leaves also carry, so every page of this tree has the
            // same type.
            return WriteIntermediatePages(stream, pages, 128, 1, ref bidCounter);
        }

        private void WriteBlockLeaf(Stream stream, List<BlockIndexEntry> entries, ulong bid)
        {
            byte[] page = new byte[PageSize];
            // The page offset is read before writing; together with the BID it seeds the page
            // signature, as WriteBlock does for blocks.
            ulong pageOffset = (ulong)stream.Position;
            int count = entries.Count;
            bool isUnicode = IsUnicode;
            int insertOffset = 0;

            if (isUnicode)
            {
                foreach (BlockIndexEntry entry in entries)
                {
                    // Unicode entry (24 bytes): BID, file offset, data size, a 16-bit 1 and four
                    // zero bytes. ReadBlockIndex reads BID, offset and size from bytes 0, 8 and
                    // 16.
                    BitConverter.GetBytes(entry.Key).CopyTo(page, insertOffset);
                    BitConverter.GetBytes(entry.Offset).CopyTo(page, insertOffset + 8);
                    BitConverter.GetBytes(entry.Size).CopyTo(page, insertOffset + 16);
                    BitConverter.GetBytes((ushort)1).CopyTo(page, insertOffset + 18);
                    BitConverter.GetBytes(0u).CopyTo(page, insertOffset + 20);
                    insertOffset += 24;
                }
                // Unicode trailer: entry count, capacity 20, entry size 24 and level 0 at 488–491;
                // page type twice at 496–497; signature at 498; CRC over bytes 0–495 at 500; the
                // page BID at 504.
                page[488] = (byte)count;
                page[489] = 20;
                page[490] = 24;
                page[491] = 0;
                page[496] = 128;
                page[497] = 128;
                uint signatureSeed = (uint)pageOffset ^ (uint)bid;
                BitConverter.GetBytes((ushort)(signatureSeed ^ (signatureSeed >> 16))).CopyTo(page, 498);
                BitConverter.GetBytes(Crc32.ComputeCrc32(page, 0, 496, 0u)).CopyTo(page, 500);
                BitConverter.GetBytes(bid).CopyTo(page, 504);
            }
            else
            {
                foreach (BlockIndexEntry entry in entries)
                {
                    // ANSI entry (12 bytes): 4-byte BID and offset, the size and a 16-bit 1. The
                    // high halves of BID and offset are dropped.
                    BitConverter.GetBytes((uint)entry.Key).CopyTo(page, insertOffset);
                    BitConverter.GetBytes((uint)entry.Offset).CopyTo(page, insertOffset + 4);
                    BitConverter.GetBytes(entry.Size).CopyTo(page, insertOffset + 8);
                    BitConverter.GetBytes((ushort)1).CopyTo(page, insertOffset + 10);
                    insertOffset += 12;
                }
                // The ANSI trailer sits 8 bytes higher: count, capacity 40, entry size 12 and
                // level at 496–499, which is where ReadBlockIndex looks for count and level.
                page[496] = (byte)count;
                page[497] = 40;
                page[498] = 12;
                page[499] = 0;
                page[500] = 128;
                page[501] = 128;
                uint signatureSeed = (uint)pageOffset ^ (uint)bid;
                BitConverter.GetBytes((ushort)(signatureSeed ^ (signatureSeed >> 16))).CopyTo(page, 502);
                // In ANSI pages the trailer moves up by 4 bytes, so the CRC covers 0–499; the
                // 4-byte BID comes before the CRC, at 504 and 508.
                BitConverter.GetBytes((uint)bid).CopyTo(page, 504);
                BitConverter.GetBytes(Crc32.ComputeCrc32(page, 0, 500, 0u)).CopyTo(page, 508);
            }

            stream.Write(page, 0, PageSize);
        }

        private (ulong Bid, ulong Offset) WriteNodeBTree(Stream stream, List<NodeIndexEntry> entries, ref ulong bidCounter)
        {
            // Node leaves hold 15 Unicode entries of 32 bytes or 30 ANSI entries of 16 bytes, 480
            // bytes either way. Entries are sorted by NID, the tree's key.
            int maxLeafEntryCount = IsUnicode ? 15 : 30;
            entries.Sort((left, right) => left.Nid.CompareTo(right.Nid));

            if (entries.Count <= maxLeafEntryCount)
            {
                ulong leafBid = bidCounter;
                bidCounter += 4;
                ulong leafOffset = (ulong)stream.Position;
                WriteNodeLeaf(stream, entries, leafBid);
                return (leafBid, leafOffset);
            }

            var pages = new List<(ulong, ulong, ulong)>();
            int index = 0;
            // Leaves are cut in NID order, and each is keyed in its parent by its first NID
            // widened to 64 bits. 40 Unicode entries give leaves of 15, 15 and 10.
            while (index < entries.Count)
            {
                List<NodeIndexEntry> batch = entries.Skip(index).Take(maxLeafEntryCount).ToList();
                ulong leafBid = bidCounter;
                bidCounter += 4;
                ulong leafOffset = (ulong)stream.Position;
                WriteNodeLeaf(stream, batch, leafBid);
                pages.Add(((ulong)batch[0].Nid, leafBid, leafOffset));
                index += maxLeafEntryCount;
            }

            // Page type 129 matches the node leaves.
            return WriteIntermediatePages(stream, pages, 129, 1, ref bidCounter);
        }

        /// <summary>
        /// 写入 BTree 中间层页面，直到只剩一个根页面
        /// </summary>
        private (ulong Bid, ulong Offset) WriteIntermediatePages(Stream stream, List<(ulong Key, ulong Bid, ulong Offset)> pages,
            byte pageType, byte level, ref ulong bidCounter)
        {
            // Recursion ends when one page is left; that page's BID and offset become the tree
            // root stored in the header.
            if (pages.Count == 1)
            {
                return (pages[0].Bid, pages[0].Offset);
            }

            bool isUnicode = IsUnicode;
            // Each parent page holds up to 20 Unicode or 40 ANSI entries of key, child BID and
            // child offset. ReadBlockIndex and ReadNodeIndex follow only the child offset.
            int maxEntries = isUnicode ? 20 : 40;
            var parentPages = new List<(ulong, ulong, ulong)>();
            int index = 0;
            while (index < pages.Count)
            {
                var batch = pages.Skip(index).Take(maxEntries).ToList();
                ulong pageBid = bidCounter;
                bidCounter += 4;
                ulong pageOffset = (ulong)stream.Position;
                byte[] page = new byte[PageSize];
                int insertOffset = 0;

                if (isUnicode)
                {
                    foreach (var entry in batch)
                    {
                        BitConverter.GetBytes(entry.Key).CopyTo(page, insertOffset);
                        BitConverter.GetBytes(entry.Bid).CopyTo(page, insertOffset + 8);
                        BitConverter.GetBytes(entry.Offset).CopyTo(page, insertOffset + 16);
                        insertOffset += 24;
                    }
                    page[488] = (byte)batch.Count;
                    page[489] = 20;
                    page[490] = 24;
                    // The level byte grows by 1 with each recursion, starting at 1, and the
                    // readers treat any non-zero level as an intermediate page.
                    page[491] = level;
                    page[496] = pageType;
                    page[497] = pageType;
                    uint signatureSeed = (uint)pageOffset ^ (uint)pageBid;
                    BitConverter.GetBytes((ushort)(signatureSeed ^ (signatureSeed >> 16))).CopyTo(page, 498);
                    BitConverter.GetBytes(Crc32.ComputeCrc32(page, 0, 496, 0u)).CopyTo(page, 500);
                    BitConverter.GetBytes(pageBid).CopyTo(page, 504);
                }
                else
                {
                    foreach (var entry in batch)
                    {
                        BitConverter.GetBytes((uint)entry.Key).CopyTo(page, insertOffset);
                        BitConverter.GetBytes((uint)entry.Bid).CopyTo(page, insertOffset + 4);
                        BitConverter.GetBytes((uint)entry.Offset).CopyTo(page, insertOffset + 8);
                        insertOffset += 12;
                    }
                    page[496] = (byte)batch.Count;
                    page[497] = 40;
                    page[498] = 12;
                    page[499] = level;
                    page[500] = pageType;
                    page[501] = pageType;
                    uint signatureSeed = (uint)pageOffset ^ (uint)pageBid;
                    BitConverter.GetBytes((ushort)(signatureSeed ^ (signatureSeed >> 16))).CopyTo(page, 502);
                    BitConverter.GetBytes((uint)pageBid).CopyTo(page, 504);
                    BitConverter.GetBytes(Crc32.ComputeCrc32(page, 0, 500, 0u)).CopyTo(page, 508);
                }

                stream.Write(page, 0, PageSize);
                // Each new page is keyed by the first key of its batch, so the parents stay sorted
                // because the children were.
                parentPages.Add((batch[0].Key, pageBid, pageOffset));
                index += maxEntries;
            }

            // For 450 Unicode leaf pages this gives 23 level-1 pages (22 of 20 and one of 10),
            // then 2 level-2 pages, then one level-3 root page.
            return WriteIntermediatePages(stream, parentPages, pageType, (byte)(level + 1), ref bidCounter);
        }

        private void WriteNodeLeaf(Stream stream, List<NodeIndexEntry> entries, ulong bid)
        {
            byte[] page = new byte[PageSize];
            ulong pageOffset = (ulong)stream.Position;
            int count = entries.Count;
            bool isUnicode = IsUnicode;
            int insertOffset = 0;

            if (isUnicode)
            {
                foreach (NodeIndexEntry entry in entries)
                {
                    // Unicode entry (32 bytes): NID, four zero bytes, data BID, subnode BID,
                    // parent NID and four zero bytes. ReadNodeIndex reads the NID at 0, the BIDs
                    // at 8 and 16 and the parent at 24.
                    BitConverter.GetBytes(entry.Nid).CopyTo(page, insertOffset);
                    BitConverter.GetBytes(0u).CopyTo(page, insertOffset + 4);
                    BitConverter.GetBytes(entry.Bid).CopyTo(page, insertOffset + 8);
                    BitConverter.GetBytes(entry.SubBid).CopyTo(page, insertOffset + 16);
                    BitConverter.GetBytes(entry.ParentNid).CopyTo(page, insertOffset + 24);
                    BitConverter.GetBytes(0u).CopyTo(page, insertOffset + 28);
                    insertOffset += 32;
                }
                page[488] = (byte)count;
                page[489] = 15;
                page[490] = 32;
                page[491] = 0;
                page[496] = 129;
                page[497] = 129;
                uint signatureSeed = (uint)pageOffset ^ (uint)bid;
                BitConverter.GetBytes((ushort)(signatureSeed ^ (signatureSeed >> 16))).CopyTo(page, 498);
                BitConverter.GetBytes(Crc32.ComputeCrc32(page, 0, 496, 0u)).CopyTo(page, 500);
                BitConverter.GetBytes(bid).CopyTo(page, 504);
            }
            else
            {
                foreach (NodeIndexEntry entry in entries)
                {
                    // ANSI entry (16 bytes): NID, data BID, subnode BID and parent NID, 4 bytes
                    // each, at the offsets ReadNodeIndex uses.
                    BitConverter.GetBytes(entry.Nid).CopyTo(page, insertOffset);
                    BitConverter.GetBytes((uint)entry.Bid).CopyTo(page, insertOffset + 4);
                    BitConverter.GetBytes((uint)entry.SubBid).CopyTo(page, insertOffset + 8);
                    BitConverter.GetBytes(entry.ParentNid).CopyTo(page, insertOffset + 12);
                    insertOffset += 16;
                }
                page[496] = (byte)count;
                page[497] = 30;
                page[498] = 16;
                page[499] = 0;
                page[500] = 129;
                page[501] = 129;
                uint signatureSeed = (uint)pageOffset ^ (uint)bid;
                BitConverter.GetBytes((ushort)(signatureSeed ^ (signatureSeed >> 16))).CopyTo(page, 502);
                BitConverter.GetBytes((uint)bid).CopyTo(page, 504);
                BitConverter.GetBytes(Crc32.ComputeCrc32(page, 0, 500, 0u)).CopyTo(page, 508);
            }

            stream.Write(page, 0, PageSize);
        }

        /// <summary>
        /// 读取块 BTree，返回 BID 到块位置的映射
        /// </summary>
        private Dictionary<ulong, BlockIndexEntry> ReadBlockIndex(Stream stream, ulong pageOffset, bool isUnicode)
        {
            return ReadBlockIndex(stream, pageOffset, isUnicode, new HashSet<ulong>());
        }

        private Dictionary<ulong, BlockIndexEntry> ReadBlockIndex(Stream stream, ulong pageOffset, bool isUnicode, HashSet<ulong> visitedPages)
        {
            var result = new Dictionary<ulong, BlockIndexEntry>();
            // Returns nothing for offset 0, for a page that would run past the stream's end, or
            // for a page already visited, which stops reference loops in a damaged tree.
            if (pageOffset == 0 || pageOffset + PageSize > (ulong)stream.Length || !visitedPages.Add(pageOffset))
            {
                return result;
            }

            stream.Position = (long)pageOffset;
            byte[] page = new byte[PageSize];
            stream.ReadExactly(page, 0, PageSize);

            // Count and level sit at 488/491 in Unicode pages and at 496/499 in ANSI pages.
            // Entries are read only while they fit below that trailer position, so an oversized
            // count cannot read into it.
            int count = isUnicode ? page[488] : page[496];
            byte level = isUnicode ? page[491] : page[499];
            int limit = isUnicode ? 488 : 496;
            int offset = 0;

            if (level == 0)
            {
                for (int entrySize = isUnicode ? 24 : 12, i = 0; i < count && offset + entrySize <= limit; offset += entrySize, i++)
                {
                    ulong bid = isUnicode ? BitConverter.ToUInt64(page, offset) : BitConverter.ToUInt32(page, offset);
                    ulong blockOffset = isUnicode ? BitConverter.ToUInt64(page, offset + 8) : BitConverter.ToUInt32(page, offset + 4);
                    ushort size = BitConverter.ToUInt16(page, offset + (isUnicode ? 16 : 8));
                    // A BID seen twice keeps the last entry read.
                    result[bid] = new BlockIndexEntry(bid, blockOffset, size);
                }
            }
            else
            {
                int entrySize = isUnicode ? 24 : 12;
                var childOffsets = new List<ulong>();
                for (int i = 0; i < count && offset + entrySize <= limit; offset += entrySize, i++)
                {
                    // Intermediate entries are followed only through their child offset (byte 16
                    // or 8); keys and child BIDs are not checked.
                    ulong childOffset = isUnicode ? BitConverter.ToUInt64(page, offset + 16) : BitConverter.ToUInt32(page, offset + 8);
                    childOffsets.Add(childOffset);
                }

                foreach (ulong childOffset in childOffsets)
                {
                    // Children are read depth-first and merged, all sharing one visited set for
                    // the whole tree.
                    foreach (var pair in ReadBlockIndex(stream, childOffset, isUnicode, visitedPages))
                    {
                        result[pair.Key] = pair.Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 读取节点 BTree，返回所有节点条目
        /// </summary>
        private List<NodeIndexEntry> ReadNodeIndex(Stream stream, ulong pageOffset, bool isUnicode)
        {
            return ReadNodeIndex(stream, pageOffset, isUnicode, new HashSet<ulong>());
        }

        private List<NodeIndexEntry> ReadNodeIndex(Stream stream, ulong pageOffset, bool isUnicode, HashSet<ulong> visitedPages)
        {
            var result = new List<NodeIndexEntry>();
            if (pageOffset == 0 || pageOffset + PageSize > (ulong)stream.Length || !visitedPages.Add(pageOffset))
            {
                return result;
            }

            stream.Position = (long)pageOffset;
            byte[] page = new byte[PageSize];
            stream.ReadExactly(page, 0, PageSize);

            int count = isUnicode ? page[488] : page[496];
            byte level = isUnicode ? page[491] : page[499];
            int limit = isUnicode ? 488 : 496;
            int offset = 0;

            if (level == 0)
            {
                // Leaf entries mirror WriteNodeLeaf. Results keep page order, which is NID order
                // for trees written by WriteNodeBTree, and duplicates are kept.
                for (int entrySize = isUnicode ? 32 : 16, i = 0; i < count && offset + entrySize <= limit; offset += entrySize, i++)
                {
                    uint nid = BitConverter.ToUInt32(page, offset);
                    ulong bid = isUnicode ? BitConverter.ToUInt64(page, offset + 8) : BitConverter.ToUInt32(page, offset + 4);
                    ulong subBid = isUnicode ? BitConverter.ToUInt64(page, offset + 16) : BitConverter.ToUInt32(page, offset + 8);
                    uint parentNid = isUnicode ? BitConverter.ToUInt32(page, offset + 24) : BitConverter.ToUInt32(page, offset + 12);
                    result.Add(new NodeIndexEntry(nid, bid, subBid, parentNid));
                }
            }
            else
            {
                int entrySize = isUnicode ? 24 : 12;
                var childOffsets = new List<ulong>();
                for (int i = 0; i < count && offset + entrySize <= limit; offset += entrySize, i++)
                {
                    ulong childOffset = isUnicode ? BitConverter.ToUInt64(page, offset + 16) : BitConverter.ToUInt32(page, offset + 8);
                    childOffsets.Add(childOffset);
                }

                foreach (ulong childOffset in childOffsets)
                {
                    List<NodeIndexEntry> children = ReadNodeIndex(stream, childOffset, isUnicode, visitedPages);
                    result.AddRange(children);
                }
            }

            return result;
        }

        private void PadTo(Stream stream, long position)
        {
            // Does nothing when the stream is already at or past the target; it never moves
            // backward.
            if (stream.Position < position)
            {
                int count = (int)(position - stream.Position);
                stream.Write(new byte[count], 0, count);
            }
        }

        private void AlignTo(Stream stream, int alignment)
        {
            // Writes zeros up to the next multiple of alignment. At position 20000 with 512, the
            // remainder is 32, so 480 zero bytes follow and the stream ends at 20480.
            long remainder = stream.Position % alignment;
            if (remainder != 0L)
            {
                int count = (int)(alignment - remainder);
                stream.Write(new byte[count], 0, count);
            }
        }

        #endregion

        #endregion;

        #region Structures

        #region BlockIndexEntry

        /// <summary>
        /// BBT 条目
        /// </summary>
        private record struct BlockIndexEntry(ulong Key, ulong Offset, ushort Size);

        #endregion

        #region NodeIndexEntry

        /// <summary>
        /// NBT 条目
        /// </summary>
        private record struct NodeIndexEntry(uint Nid, ulong Bid, ulong SubBid, uint ParentNid);

        #endregion

        #region ReadContext

        /// <summary>
        /// 读取过程中的上下文
        /// </summary>
        private sealed class ReadContext
        {
            public Stream stream;
            public PstHeader header;
            public PstFileCodec owner;
            /// <summary>
            /// Maps each BID to the block's offset and unpadded size, built once per read from the
            /// block B-tree.
            /// </summary>
            public Dictionary<ulong, BlockIndexEntry> blocks;
            public bool unicode;
            public Dictionary<uint, NodeIndexEntry> nodesByNid;
            /// <summary>
            /// Folders already built, by NID. ReadFolderContents reuses these objects instead of
            /// reading a folder twice, and the orphan pass uses them to find parents.
            /// </summary>
            public Dictionary<uint, DataFolder> foldersByNid;
            /// <summary>
            /// Keeps ReadFolderContents from reading any folder twice, which also breaks cycles in
            /// hierarchy tables or parent links.
            /// </summary>
            public HashSet<uint> visitedFolderNids;
            public List<NodeIndexEntry> nodeList;
            /// <summary>
            /// Messages already read. The table walk and the parent-link scan both add to it, so a
            /// message listed in a table and also linked by its parent appears once.
            /// </summary>
            public HashSet<uint> visitedMessageNids;

            /// <summary>
            /// 读取块数据，展开 XBLOCK/XXBLOCK 并解密
            /// </summary>
            internal List<byte[]> ReadBlockData(ulong bid)
            {
                return ReadBlockData(bid, new HashSet<ulong>());
            }

            /// <summary>
            /// Resolves a BID into one or more plain byte arrays. An internal block (BID bit 1 set)
            /// whose first byte is 1 and that is at least 8 bytes long is a list of child BIDs,
            /// starting at byte 8.
            /// </summary>
            private List<byte[]> ReadBlockData(ulong bid, HashSet<ulong> visitedBids)
            {
                var result = new List<byte[]>();
                // A zero, unknown or already visited BID gives an empty list, which stops cycles
                // between lists.
                if (bid == 0 || !visitedBids.Add(bid) || !blocks.TryGetValue(bid, out BlockIndexEntry entry))
                {
                    return result;
                }

                stream.Position = (long)entry.Offset;
                byte[] data = new byte[entry.Size];
                stream.ReadExactly(data, 0, entry.Size);

                // A list needs bit 1, at least 8 bytes and a first byte of 1. The count comes from
                // bytes 2–3, as BuildBlockLists writes it.
                if ((bid & 2) != 0 && data.Length >= 8 && data[0] == 1)
                {
                    byte level = data[1];
                    ushort count = BitConverter.ToUInt16(data, 2);
                    int bidSize = unicode ? 8 : 4;
                    if (level == 1)
                    {
                        // Level 1: each child is read directly and decoded with its own BID.
                        // Children missing from the index are skipped, so fewer pieces than count
                        // may come back.
                        for (int offset = 8, i = 0; i < count && offset + bidSize <= data.Length; i++)
                        {
                            ulong childBid = unicode ? BitConverter.ToUInt64(data, offset) : BitConverter.ToUInt32(data, offset);
                            offset += bidSize;
                            if (childBid != 0 && blocks.TryGetValue(childBid, out BlockIndexEntry child))
                            {
                                stream.Position = (long)child.Offset;
                                byte[] childData = new byte[child.Size];
                                stream.ReadExactly(childData, 0, child.Size);
                                Permuter.CryptBlock(childData, 0, childData.Length, header.EncryptionType, true, childBid);
                                result.Add(childData);
                            }
                        }
                        return result;
                    }
                    if (level == 2)
                    {
                        // Level 2: each entry is a level-1 list, resolved recursively with the
                        // shared visited set.
                        for (int offset = 8, i = 0; i < count && offset + bidSize <= data.Length; i++)
                        {
                            ulong childBid = unicode ? BitConverter.ToUInt64(data, offset) : BitConverter.ToUInt32(data, offset);
                            offset += bidSize;
                            result.AddRange(ReadBlockData(childBid, visitedBids));
                        }
                        return result;
                    }
                }

                // Any other block, including one that starts with 1 but has another level, is
                // un-permuted with the file's encryption type and returned as one piece. Internal
                // blocks are never encoded.
                if ((bid & 2) == 0)
                {
                    Permuter.CryptBlock(data, 0, data.Length, header.EncryptionType, true, bid);
                }
                result.Add(data);
                return result;
            }

            internal byte[] ReadBlockBytes(ulong bid)
            {
                // Joins the pieces in order. A single piece is returned as it is, without copying,
                // and an unresolved BID gives an empty array.
                List<byte[]> list = ReadBlockData(bid);
                if (list.Count == 0)
                {
                    return Array.Empty<byte>();
                }
                if (list.Count == 1)
                {
                    return list[0];
                }
                using (var memoryStream = new MemoryStream())
                {
                    foreach (byte[] part in list)
                    {
                        memoryStream.Write(part, 0, part.Length);
                    }
                    return memoryStream.ToArray();
                }
            }

            internal List<SubnodeEntry> ReadSubnodes(ulong bid)
            {
                return ReadSubnodes(bid, new HashSet<ulong>());
            }

            private List<SubnodeEntry> ReadSubnodes(ulong bid, HashSet<ulong> visitedBids)
            {
                var result = new List<SubnodeEntry>();
                if (bid == 0 || !visitedBids.Add(bid) || !blocks.TryGetValue(bid, out BlockIndexEntry entry))
                {
                    return result;
                }

                stream.Position = (long)entry.Offset;
                byte[] data = new byte[entry.Size];
                stream.ReadExactly(data, 0, entry.Size);
                // Fewer than 4 bytes cannot hold the level and count, so nothing is returned.
                if (data.Length < 4)
                {
                    return result;
                }

                byte level = data[1];
                ushort count = BitConverter.ToUInt16(data, 2);
                // Level 0 is a leaf and goes to SubnodeListReader; any other level is treated as
                // intermediate.
                if (level == 0)
                {
                    return SubnodeListReader.Deserialize(data, unicode);
                }

                // Intermediate entries are 16 bytes (Unicode) or 8 bytes (ANSI), starting after an
                // 8- or 4-byte header, with the child BID in the second half of each entry.
                int entrySize = unicode ? 16 : 8;
                for (int offset = unicode ? 8 : 4, i = 0; i < count && offset + entrySize <= data.Length; i++)
                {
                    ulong childBid = unicode ? BitConverter.ToUInt64(data, offset + 8) : BitConverter.ToUInt32(data, offset + 4);
                    offset += entrySize;
                    if (childBid != 0)
                    {
                        result.AddRange(ReadSubnodes(childBid, visitedBids));
                    }
                }
                return result;
            }

            internal Dictionary<uint, MailApiProperty> ReadPropertyMap(uint nid, Func<uint, byte[]> resolveSubnode = null)
            {
                // A missing node, or one without a data BID, gives an empty map rather than an
                // error.
                if (!nodesByNid.TryGetValue(nid, out NodeIndexEntry node) || node.Bid == 0)
                {
                    return new Dictionary<uint, MailApiProperty>();
                }
                // Without a resolver, values stored outside the heap come from the node's own
                // subnodes.
                if (resolveSubnode == null && node.SubBid != 0)
                {
                    List<SubnodeEntry> subnodes = ReadSubnodes(node.SubBid);
                    // The subnode list is read once and captured, so every large-value lookup
                    // during this read uses the same list.
                    resolveSubnode = subNid => FindExactSubnodeBytes(subnodes, subNid);
                }
                return PropertyContextReader.ReadProperties(ReadBlockData(node.Bid), resolveSubnode);
            }

            private byte[] FindExactSubnodeBytes(List<SubnodeEntry> subnodes, uint nid)
            {
                // Exact match only. A miss returns null, and the property reader gets no bytes for
                // that value.
                int index = subnodes.FindIndex(s => s.Nid == nid);
                if (index < 0)
                {
                    return null;
                }
                return ReadBlockBytes(subnodes[index].BidData);
            }

            private byte[] FindSubnodeBytes(List<SubnodeEntry> subnodes, uint nid)
            {
                // Looser lookup used for tables. After an exact miss it accepts a subnode with the
                // same index (upper 27 bits) or the same low 16 bits, and when the list has a
                // single entry it takes that one whatever its id.
                int index = subnodes.FindIndex(s => s.Nid == nid);
                if (index < 0)
                {
                    index = subnodes.FindIndex(s => (s.Nid & 0xFFFFFFE0U) == (nid & 0xFFFFFFE0U) || (s.Nid & 0xFFFF) == (nid & 0xFFFF));
                }
                if (index < 0 && subnodes.Count == 1)
                {
                    index = 0;
                }
                if (index < 0)
                {
                    return null;
                }
                return ReadBlockBytes(subnodes[index].BidData);
            }

            internal DataFolder ReadFolder(uint nid, string defaultName = "Folder", string defaultClass = "IPF.Note")
            {
                Dictionary<uint, MailApiProperty> props = ReadPropertyMap(nid, null);
                // Name and class fall back to the caller's defaults. A missing or generic class is
                // then guessed from a handful of folder names, compared without case.
                string name = GetStringProperty(props, 0x3001001F, defaultName);
                string containerClass = GetStringProperty(props, 0x3613001F, defaultClass);

                if (string.IsNullOrEmpty(containerClass) || containerClass == StringTable.etw())
                {
                    if (string.Equals(name, StringTable.euf(), StringComparison.OrdinalIgnoreCase)) containerClass = StringTable.fkx();
                    else if (string.Equals(name, StringTable.euh(), StringComparison.OrdinalIgnoreCase)) containerClass = StringTable.fky();
                    else if (string.Equals(name, StringTable.eud(), StringComparison.OrdinalIgnoreCase) || string.Equals(name, StringTable.fuv(), StringComparison.OrdinalIgnoreCase)) containerClass = StringTable.fkb();
                    else if (string.Equals(name, StringTable.fkw(), StringComparison.OrdinalIgnoreCase)) containerClass = StringTable.fla();
                    else if (string.Equals(name, StringTable.fkv(), StringComparison.OrdinalIgnoreCase)) containerClass = StringTable.fkz();
                }

                var folder = new DataFolder(name, containerClass) { NodeId = nid };
                byte[] entryId = null;
                if (props.TryGetValue(0x0FFF0102, out MailApiProperty eidProp))
                {
                    entryId = eidProp.GetBinary();
                }
                // An entry ID shorter than 24 bytes cannot hold a NID at byte 20, so a new one is
                // built from the NID and this codec's StoreGuid.
                if (entryId == null || entryId.Length < 24)
                {
                    entryId = MailApiEntryId.Create(nid, owner.StoreGuid);
                }
                folder.EntryIdBytes = entryId;
                folder.EntryId = Convert.ToBase64String(entryId);

                if (props.TryGetValue(0x30080040, out MailApiProperty modificationProp))
                {
                    folder.LastModificationTime = modificationProp.GetDateTime();
                }

                // Every stored property, including name, class and entry ID, is also kept on the
                // folder. That is how SerializeFolderProperties can carry unlisted properties back
                // on a later write.
                foreach (var prop in props)
                {
                    folder.SetProperty(prop.Value);
                }

                // Registering here lets ReadFolderContents and the orphan pass reuse this object;
                // reading the same NID again replaces the entry.
                foldersByNid[nid] = folder;
                return folder;
            }

            internal OutlookMessage ReadMessage(uint nid, string folderClass = "IPF.Note")
            {
                // The message's subnode list is read once and serves both the large property
                // values and the table and attachment scan below.
                List<SubnodeEntry> subnodes = nodesByNid.TryGetValue(nid, out NodeIndexEntry node) && node.SubBid != 0
                    ? ReadSubnodes(node.SubBid)
                    : new List<SubnodeEntry>();
                Dictionary<uint, MailApiProperty> props = ReadPropertyMap(nid, subNid => FindExactSubnodeBytes(subnodes, subNid));

                int codePage = 0;
                // The code page comes from 0x3FDE0003 when present, otherwise from 0x3FF10003 only
                // if it lies between 1 and 65535. It is used only to decode 8-bit bodies and HTML.
                if (props.TryGetValue(0x3FDE0003, out MailApiProperty codePageProp))
                {
                    codePage = codePageProp.GetInt32(0);
                }
                else if (props.TryGetValue(0x3FF10003, out MailApiProperty localeProp))
                {
                    int value = localeProp.GetInt32(0);
                    if (value > 0 && value < 65536)
                        codePage = value;
                }

                string senderEmail = GetStringProperty(props, 0x0C1F001F, StringTable.etx());
                // The sender address falls back to 0x0065, the sent-representing address
                // SerializeMessageProperties also writes; the sender name does the same with
                // 0x0042 below.
                if (string.IsNullOrEmpty(senderEmail)) senderEmail = GetStringProperty(props, 0x0065001F, StringTable.etx());

                string subject = GetStringProperty(props, 0x0037001F, StringTable.etx());
                // A subject starting with U+0001 loses its first two characters, and a
                // two-character subject of that form becomes StringTable.etx().
                if (subject.Length >= 2 && subject[0] == '\u0001')
                {
                    subject = subject.Length > 2 ? subject.Substring(2) : StringTable.etx();
                }

                string body = GetStringProperty(props, 0x1000001F, StringTable.etx());
                // Without a Unicode body, an 8-bit body stored as bytes is decoded with the code
                // page, and one stored as a string is used as it is.
                if (string.IsNullOrEmpty(body) && props.TryGetValue(0x1000001E, out MailApiProperty body8Prop))
                {
                    byte[] bodyBytes = body8Prop.Value as byte[];
                    if (bodyBytes != null)
                    {
                        body = CharsetDetector.DecodeString8(bodyBytes, codePage);
                    }
                    else
                    {
                        body = body8Prop.GetString() ?? StringTable.etx();
                    }
                }

                var message = new OutlookMessage(senderEmail, StringTable.etx(), subject, body);

                string derivedClass;
                // The class implied by the folder's container class replaces a missing message
                // class or one equal to the default; any other stored class stays.
                if (folderClass == StringTable.fkx()) derivedClass = StringTable.fjx();
                else if (folderClass == StringTable.fky()) derivedClass = StringTable.ftx();
                else if (folderClass == StringTable.fkb()) derivedClass = StringTable.fjz();
                else if (folderClass == StringTable.fla()) derivedClass = StringTable.ftz();
                else if (folderClass == StringTable.fkz()) derivedClass = StringTable.fty();
                else derivedClass = StringTable.exe();

                // 消息类缺失或为默认值时，按所在文件夹类型推导
                message.MessageClass = GetStringProperty(props, 0x001A001F, StringTable.etx());
                if (string.IsNullOrEmpty(message.MessageClass) || message.MessageClass == StringTable.exe())
                {
                    if (derivedClass != StringTable.exe())
                        message.MessageClass = derivedClass;
                    else if (string.IsNullOrEmpty(message.MessageClass))
                        message.MessageClass = StringTable.exe();
                }

                byte[] entryId = null;
                if (props.TryGetValue(0x0FFF0102, out MailApiProperty eidProp))
                {
                    entryId = eidProp.GetBinary();
                }
                // Same 24-byte rule as for folders: too short an entry ID is rebuilt from the NID.
                if (entryId == null || entryId.Length < 24)
                {
                    entryId = MailApiEntryId.Create(nid, owner.StoreGuid);
                }
                message.EntryIdBytes = entryId;
                message.EntryId = Convert.ToBase64String(entryId);

                string senderName = GetStringProperty(props, 0x0C1A001F, StringTable.etx());
                if (string.IsNullOrEmpty(senderName)) senderName = GetStringProperty(props, 0x0042001F, StringTable.etx());
                message.SenderName = senderName;

                if (props.TryGetValue(0x10130102, out MailApiProperty htmlProp))
                {
                    var htmlBytes = htmlProp.GetBinary();
                    // Non-empty HTML bytes are decoded with the code page; a value stored as a
                    // string is taken directly.
                    if (htmlBytes != null && htmlBytes.Length != 0)
                    {
                        message.BodyHtml = CharsetDetector.DecodeHtml(htmlBytes, codePage);
                    }
                    else
                    {
                        string htmlStr = htmlProp.Value as string;
                        if (htmlStr != null && !string.IsNullOrEmpty(htmlStr))
                        {
                            message.BodyHtml = htmlStr;
                        }
                    }
                }

                // 从 RTF 压缩体解压还原正文
                if (props.TryGetValue(0x10090102, out MailApiProperty rtfProp))
                {
                    var rtfBytes = rtfProp.GetBinary();
                    if (rtfBytes != null && rtfBytes.Length != 0)
                    {
                        try
                        {
                            // Decompressed RTF fills the body only while it is still empty. Errors
                            // in decompression are swallowed, so one bad property does not stop
                            // the message from loading.
                            var decompressedText = RtfCompression.Decompress(rtfBytes);
                            if (string.IsNullOrEmpty(message.Body) && !string.IsNullOrEmpty(decompressedText))
                            {
                                message.Body = decompressedText;
                            }
                        }
                        catch { }
                    }
                }

                // 正文为空但 HTML 不为空时，剥离 HTML 标签提取纯文本
                if (string.IsNullOrEmpty(message.Body) && !string.IsNullOrEmpty(message.BodyHtml))
                {
                    try
                    {
                        // Three regex passes with patterns from the string table, then HTML entity
                        // decoding and trimming. Any failure leaves the body empty, as it was
                        // before.
                        var stripped = Regex.Replace(message.BodyHtml, StringTable.fuw(), StringTable.etx(), RegexOptions.IgnoreCase);
                        stripped = Regex.Replace(stripped, StringTable.fux(), StringTable.etx(), RegexOptions.IgnoreCase);
                        stripped = Regex.Replace(stripped, StringTable.fuy(), StringTable.ffx());
                        stripped = WebUtility.HtmlDecode(stripped).Trim();
                        message.Body = stripped;
                    }
                    catch { }
                }

                if (props.TryGetValue(0x00170003, out MailApiProperty importanceProp))
                {
                    // Importance and flags are cast straight from the stored integers.
                    message.Importance = (MailApiImportance)importanceProp.GetInt32(0);
                }

                if (props.TryGetValue(0x0E070003, out MailApiProperty flagsProp))
                {
                    message.Flags = (MailApiMessageFlags)flagsProp.GetInt32(0);
                }

                if (props.TryGetValue(0x0E060040, out MailApiProperty deliveryProp))
                {
                    message.DeliveryTime = deliveryProp.GetDateTime();
                }

                // All stored properties are copied onto the message after the fields above are
                // set, except the private recipient and attachment blobs: the lists read below
                // stand for them, so a recipient or attachment removed later stays removed.
                foreach (var prop in props)
                {
                    if (prop.Key != 0x0E120102 && prop.Key != 0x0E130102)
                    {
                        message.SetProperty(prop.Value);
                    }
                }

                // 扫描消息的子节点：收件人表、附件表和附件对象
                var handledNids = new HashSet<uint>();
                // Subnodes are handled in list order. In files from this writer the list is sorted
                // by NID, so tables 1649 and 1682 come before the attachment objects and mark them
                // as handled first.
                foreach (SubnodeEntry subEntry in subnodes)
                {
                    // Recipient tables are matched by NID 1682 or by any NID with type bits 18.
                    // TableReader reads the rows, using the table's own subnodes as the source of
                    // its row data.
                    if (subEntry.Nid == 1682u || (subEntry.Nid & 0x1F) == 18)
                    {
                        // The rows live in the table's own subnodes, as the writer stores them.
                        List<SubnodeEntry> tableSubnodes = ReadSubnodes(subEntry.BidSub);
                        foreach (Dictionary<uint, object> row in TableReader.ReadRows(ReadBlockData(subEntry.BidData), null, tableNid => FindSubnodeBytes(tableSubnodes, tableNid)))
                        {
                            string email = GetStringProperty(row, 0x3003001F, StringTable.etx());
                            string name = GetStringProperty(row, 0x3001001F, StringTable.etx());
                            // A type cell that is not an int defaults to 1. A missing address type
                            // takes the same default string WriteFolderRecursive writes for null.
                            int type = row.TryGetValue(0x0C150003, out object typeValue) && typeValue is int rowType ? rowType : 1;
                            string addrType = GetStringProperty(row, 0x3002001F, StringTable.exo());
                            message.Recipients.Add(new MailApiRecipient(email, name, (MailApiRecipientType)type) { AddressType = addrType });
                        }
                        continue;
                    }

                    if (subEntry.Nid == 1649u || (subEntry.Nid & 0x1F) == 17)
                    {
                        List<byte[]> tableData = ReadBlockData(subEntry.BidData);
                        List<SubnodeEntry> tableSubnodes = subEntry.BidSub != 0 ? ReadSubnodes(subEntry.BidSub) : new List<SubnodeEntry>();
                        List<Dictionary<uint, object>> rows = TableReader.ReadRows(tableData, null, tableNid => FindSubnodeBytes(tableSubnodes, tableNid));
                        // Attachment objects (type bits 5), in subnode order, serve as a
                        // positional fallback when a row carries no usable NID.
                        List<SubnodeEntry> attachmentSubnodes = subnodes.Where(s => (s.Nid & 0x1F) == 5).ToList();

                        for (int i = 0; i < rows.Count; i++)
                        {
                            Dictionary<uint, object> row = rows[i];
                            uint rowNid = 0;
                            if (row.TryGetValue(0u, out object rowIdValue) && rowIdValue != null)
                            {
                                rowNid = Convert.ToUInt32(rowIdValue);
                            }
                            else if (row.TryGetValue(0x67F20003, out object ltpRowIdValue) && ltpRowIdValue != null)
                            {
                                rowNid = Convert.ToUInt32(ltpRowIdValue);
                            }

                            int subnodeIndex = -1;
                            if (rowNid != 0)
                            {
                                // A row NID matches an object exactly or by index bits, so 32805
                                // would also match 32802 or any NID from 32800 to 32831.
                                subnodeIndex = subnodes.FindIndex(s => s.Nid == rowNid || (s.Nid & 0xFFFFFFE0U) == (rowNid & 0xFFFFFFE0U));
                            }
                            if (subnodeIndex < 0 && i < attachmentSubnodes.Count)
                            {
                                subnodeIndex = subnodes.IndexOf(attachmentSubnodes[i]);
                            }
                            // An attachment is a duplicate only when its node was already read.
                            uint attachmentNid = subnodeIndex >= 0 ? subnodes[subnodeIndex].Nid : rowNid;
                            // The duplicate check runs before the NIDs are recorded. The first row
                            // pointing at an object is kept, and a later row pointing at the same
                            // object is read but dropped.
                            bool alreadyRead = attachmentNid != 0 && handledNids.Contains(attachmentNid);
                            if (subnodeIndex >= 0)
                            {
                                handledNids.Add(subnodes[subnodeIndex].Nid);
                                handledNids.Add(subnodes[subnodeIndex].Nid & 0xFFFFFFE0U);
                            }
                            if (rowNid != 0)
                            {
                                handledNids.Add(rowNid);
                                handledNids.Add(rowNid & 0xFFFFFFE0U);
                            }

                            string displayName = GetStringProperty(row, 0x3001001F, StringTable.etx());
                            string longFileName = GetStringProperty(row, 0x3707001F, StringTable.etx());
                            string shortFileName = GetStringProperty(row, 0x3704001F, StringTable.etx());
                            // The file name prefers the long name, then the display name, then the
                            // short name.
                            string fileName = !string.IsNullOrEmpty(longFileName) ? longFileName : !string.IsNullOrEmpty(displayName) ? displayName : shortFileName;
                            string mimeType = GetStringProperty(row, 0x370E001F, StringTable.exn());

                            byte[] data = row.TryGetValue(0x37010102, out object dataValue) && dataValue is byte[] rowData
                                ? rowData
                                : Array.Empty<byte>();

                            // 表中没有附件数据时，从附件对象本身补全
                            if (data.Length == 0 && subnodeIndex >= 0)
                            {
                                // Rows from this writer never carry data, so the data normally
                                // comes from the matched attachment object. That object's large
                                // values resolve only against its own child subnodes.
                                SubnodeEntry attachmentNode = subnodes[subnodeIndex];
                                List<byte[]> attachmentData = ReadBlockData(attachmentNode.BidData);
                                List<SubnodeEntry> attachmentChildren = attachmentNode.BidSub != 0 ? ReadSubnodes(attachmentNode.BidSub) : new List<SubnodeEntry>();
                                Dictionary<uint, MailApiProperty> attachmentProps = PropertyContextReader.ReadProperties(attachmentData, childNid => FindExactSubnodeBytes(attachmentChildren, childNid));

                                if (data.Length == 0 && attachmentProps.TryGetValue(0x37010102, out MailApiProperty dataProp))
                                {
                                    data = dataProp.GetBinary() ?? Array.Empty<byte>();
                                }

                                if (string.IsNullOrEmpty(fileName))
                                {
                                    string objectDisplayName = GetStringProperty(attachmentProps, 0x3001001F, StringTable.etx());
                                    string objectLongFileName = GetStringProperty(attachmentProps, 0x3707001F, StringTable.etx());
                                    string objectShortFileName = GetStringProperty(attachmentProps, 0x3704001F, StringTable.etx());
                                    fileName = !string.IsNullOrEmpty(objectLongFileName) ? objectLongFileName : !string.IsNullOrEmpty(objectDisplayName) ? objectDisplayName : objectShortFileName;
                                }
                            }

                            // A row that yields neither a name nor data is skipped entirely.
                            if (!string.IsNullOrEmpty(fileName) || data.Length != 0)
                            {
                                var attachment = new MailApiAttachment(!string.IsNullOrEmpty(fileName) ? fileName : StringTable.fgi(), data, mimeType)
                                {
                                    DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : fileName,
                                    FileName = fileName
                                };

                                // Every row cell except key 0 becomes an attachment property, the
                                // row-id columns included.
                                foreach (var kvp in row)
                                {
                                    if (kvp.Key != 0)
                                        attachment.SetProperty(new MailApiProperty(kvp.Key, kvp.Value));
                                }

                                if (!alreadyRead)
                                    message.Attachments.Add(attachment);
                            }
                        }
                    }
                    else if ((subEntry.Nid & 0x1F) == 5)
                    {
                        // 附件表未覆盖的附件对象
                        if (!handledNids.Contains(subEntry.Nid) && !handledNids.Contains(subEntry.Nid & 0xFFFFFFE0U))
                        {
                            // Objects not covered by any row are read directly. Both the exact NID
                            // and its index form are marked, so a later subnode with the same
                            // index is skipped.
                            handledNids.Add(subEntry.Nid);
                            handledNids.Add(subEntry.Nid & 0xFFFFFFE0U);

                            List<byte[]> attachmentData = ReadBlockData(subEntry.BidData);
                            List<SubnodeEntry> attachmentChildren = subEntry.BidSub != 0 ? ReadSubnodes(subEntry.BidSub) : new List<SubnodeEntry>();
                            Dictionary<uint, MailApiProperty> attachmentProps = PropertyContextReader.ReadProperties(attachmentData, childNid => FindExactSubnodeBytes(attachmentChildren, childNid));

                            string displayName = GetStringProperty(attachmentProps, 0x3001001F, StringTable.etx());
                            string longFileName = GetStringProperty(attachmentProps, 0x3707001F, StringTable.etx());
                            string shortFileName = GetStringProperty(attachmentProps, 0x3704001F, StringTable.etx());
                            string fileName = !string.IsNullOrEmpty(longFileName) ? longFileName : !string.IsNullOrEmpty(displayName) ? displayName : shortFileName;
                            string mimeType = GetStringProperty(attachmentProps, 0x370E001F, StringTable.exn());

                            byte[] data;
                            if (!attachmentProps.TryGetValue(0x37010102, out MailApiProperty dataProp))
                            {
                                data = Array.Empty<byte>();
                            }
                            else
                            {
                                data = dataProp.GetBinary() ?? Array.Empty<byte>();
                            }

                            if (data.Length == 0 && attachmentChildren.Count > 0)
                            {
                                // Without a data property, the first child that is neither an
                                // attachment object nor a type-17 node supplies the bytes; failing
                                // that, the first child does.
                                int dataIndex = attachmentChildren.FindIndex(s => (s.Nid & 0x1F) != 5 && (s.Nid & 0x1F) != 17);
                                data = dataIndex >= 0 ? ReadBlockBytes(attachmentChildren[dataIndex].BidData) : ReadBlockBytes(attachmentChildren[0].BidData);
                            }

                            var attachment = new MailApiAttachment(fileName, data, mimeType)
                            {
                                DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : fileName,
                                FileName = fileName
                            };
                            string extension = GetStringProperty(attachmentProps, 0x3703001F, StringTable.etx());
                            if (!string.IsNullOrEmpty(extension))
                            {
                                attachment.Extension = extension;
                            }
                            // Unlike the row path, the object's full property set is copied onto
                            // the attachment here.
                            foreach (var kvp in attachmentProps)
                            {
                                attachment.SetProperty(kvp.Value);
                            }
                            message.Attachments.Add(attachment);
                        }
                    }
                }

                // The blob is read only when no recipient came from a table, so blob entries never
                // duplicate table rows. The read order of name, address and type mirrors the
                // writer.
                if (message.Recipients.Count == 0 && props.TryGetValue(0x0E120102, out MailApiProperty recBlobProp))
                {
                    var recBlob = recBlobProp.GetBinary();
                    if (recBlob != null && recBlob.Length >= 4)
                    {
                        using var recMs = new MemoryStream(recBlob);
                        using var recBr = new BinaryReader(recMs, Encoding.Unicode);
                        var recCount = recBr.ReadInt32();
                        for (int j = 0; j < recCount; j++)
                        {
                            var recName = recBr.ReadString();
                            var recEmail = recBr.ReadString();
                            var recType = recBr.ReadInt32();
                            message.Recipients.Add(new MailApiRecipient(recEmail, recName, (MailApiRecipientType)recType));
                        }
                    }
                }

                // The same rule holds for attachments. The number of data bytes read is the stored
                // size, limited to the bytes left in the blob.
                if (message.Attachments.Count == 0 && props.TryGetValue(0x0E130102, out MailApiProperty attBlobProp))
                {
                    var attBlob = attBlobProp.GetBinary();
                    if (attBlob != null && attBlob.Length >= 4)
                    {
                        using var attMs = new MemoryStream(attBlob);
                        using var attBr = new BinaryReader(attMs, Encoding.Unicode);
                        var attCount = attBr.ReadInt32();
                        for (int j = 0; j < attCount; j++)
                        {
                            var attFile = attBr.ReadString();
                            var attDisp = attBr.ReadString();
                            var attMime = attBr.ReadString();
                            var attSize = attBr.ReadInt32();
                            int attAvailable = (int)(attMs.Length - attMs.Position);
                            var attData = attBr.ReadBytes(attSize > attAvailable ? attAvailable : attSize);
                            message.Attachments.Add(new MailApiAttachment(attFile, attData, attMime)
                            {
                                DisplayName = attDisp
                            });
                        }
                    }
                }

                return message;
            }

            /// <summary>
            /// 读取文件夹的子文件夹和消息
            /// </summary>
            internal void ReadFolderContents(DataFolder folder)
            {
                uint folderNid = folder.NodeId;
                // Each folder is read once per ReadFolders call; a revisit returns at once, which
                // also breaks cycles.
                if (!visitedFolderNids.Add(folderNid))
                {
                    return;
                }

                // The hierarchy and contents NIDs keep the folder's index and take type bits 13
                // and 14, as in WriteFolderRecursive; for 32802 they are 32813 and 32814.
                uint hierarchyNid = (folderNid & 0xFFFFFFE0U) | 13u;
                uint contentsNid = (folderNid & 0xFFFFFFE0U) | 14u;

                if (nodesByNid.TryGetValue(hierarchyNid, out NodeIndexEntry hierarchyNode) && hierarchyNode.Bid != 0)
                {
                    List<byte[]> tableData = ReadBlockData(hierarchyNode.Bid);
                    List<SubnodeEntry> tableSubnodes = ReadSubnodes(hierarchyNode.SubBid);
                    foreach (Dictionary<uint, object> row in TableReader.ReadRows(tableData, null, tableNid => FindSubnodeBytes(tableSubnodes, tableNid)))
                    {
                        // A child's NID comes from key 0, then 0x67F20003, then bytes 20–23 of its
                        // entry ID. A row naming the folder itself is ignored.
                        uint childNid = 0;
                        if (row.TryGetValue(0u, out object rowIdValue) && rowIdValue != null)
                        {
                            childNid = Convert.ToUInt32(rowIdValue);
                        }
                        else if (row.TryGetValue(0x67F20003, out object ltpRowIdValue) && ltpRowIdValue != null)
                        {
                            childNid = Convert.ToUInt32(ltpRowIdValue);
                        }
                        else if (row.TryGetValue(0x0FFF0102, out object entryIdValue) && entryIdValue is byte[] entryId && entryId.Length >= 24)
                        {
                            childNid = BitConverter.ToUInt32(entryId, 20);
                        }

                        if (childNid != 0 && childNid != folderNid)
                        {
                            string name = GetStringProperty(row, 0x3001001F, StringTable.etx());
                            string containerClass = GetStringProperty(row, 0x3613001F, StringTable.etw());
                            DataFolder childFolder;
                            // A folder already read is reused and, when the row has a name,
                            // renamed to it, so the hierarchy row's name wins over the folder's
                            // own property.
                            if (foldersByNid.TryGetValue(childNid, out DataFolder existingFolder))
                            {
                                childFolder = existingFolder;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    childFolder.DisplayName = name;
                                }
                            }
                            else
                            {
                                childFolder = ReadFolder(childNid, !string.IsNullOrEmpty(name) ? name : StringTable.flo(), containerClass);
                            }
                            folder.AdoptSubFolder(childFolder);
                            ReadFolderContents(childFolder);
                        }
                    }
                }

                // Next come folders linked only through their parent NID, which catches children
                // that no hierarchy row lists; folders already visited are skipped.
                foreach (NodeIndexEntry node in nodeList)
                {
                    if (node.ParentNid == folderNid && (node.Nid & 0x1F) == 2 && node.Nid != folderNid && !visitedFolderNids.Contains(node.Nid))
                    {
                        if (!foldersByNid.TryGetValue(node.Nid, out DataFolder childFolder))
                        {
                            childFolder = ReadFolder(node.Nid, StringTable.flo(), StringTable.etw());
                        }
                        folder.AdoptSubFolder(childFolder);
                        ReadFolderContents(childFolder);
                    }
                }

                var messages = new List<OutlookMessage>();
                if (nodesByNid.TryGetValue(contentsNid, out NodeIndexEntry contentsNode) && contentsNode.Bid != 0)
                {
                    List<byte[]> tableData = ReadBlockData(contentsNode.Bid);
                    List<SubnodeEntry> tableSubnodes = ReadSubnodes(contentsNode.SubBid);
                    // Messages from the contents table are read in row order, each only once
                    // across the whole read.
                    foreach (Dictionary<uint, object> row in TableReader.ReadRows(tableData, null, tableNid => FindSubnodeBytes(tableSubnodes, tableNid)))
                    {
                        uint messageNid = 0;
                        if (row.TryGetValue(0u, out object rowIdValue) && rowIdValue != null)
                        {
                            messageNid = Convert.ToUInt32(rowIdValue);
                        }
                        else if (row.TryGetValue(0x67F20003, out object ltpRowIdValue) && ltpRowIdValue != null)
                        {
                            messageNid = Convert.ToUInt32(ltpRowIdValue);
                        }
                        else if (row.TryGetValue(0x0FFF0102, out object entryIdValue) && entryIdValue is byte[] entryId && entryId.Length >= 24)
                        {
                            messageNid = BitConverter.ToUInt32(entryId, 20);
                        }

                        if (messageNid != 0 && visitedMessageNids.Add(messageNid))
                        {
                            messages.Add(ReadMessage(messageNid, folder.ContainerClass));
                        }
                    }
                }

                // Then come messages linked only by parent NID. In files from this writer every
                // message is both in the table and linked, and the visited set keeps one copy.
                foreach (NodeIndexEntry node in nodeList)
                {
                    if (node.ParentNid == folderNid && (node.Nid & 0x1F) == 4 && visitedMessageNids.Add(node.Nid))
                    {
                        messages.Add(ReadMessage(node.Nid, folder.ContainerClass));
                    }
                }

                if (messages.Count > 0)
                {
                    // All messages found are added in one call, and the call is skipped when there
                    // are none.
                    folder.AddMessages(messages);
                }
            }
        }

        #endregion

        #endregion;
    }
}
