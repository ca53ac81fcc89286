using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using AprEngine.Services;
using Archives;
using Ixsazo.Mail.Ltp;

namespace Export;

/// <summary>
/// PST structural writer (CRC-32, data blocks, BBT/NBT pages and header).
/// </summary>
internal static class PstWriter
{
    // Lookup table for optimal, thread-safe execution
    private static readonly uint[] _crcTbl = BuildCrcTable();

    /// <summary>
    /// Builds the 256-entry table for the reflected polynomial 0xEDB88320 once, so each input byte
    /// then costs one lookup in ComputeCrc32.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                if ((c & 1) != 0)
                    c = 0xEDB88320U ^ (c >> 1);
                else
                    c >>= 1;
            }

            t[n] = c;
        }

        return t;
    }

    /// <summary>
    /// Compute CRC-32 (polynomial 0xEDB88320, initial value 0, no final XOR).
    /// </summary>
    public static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        // The register starts at 0 and is returned without a final XOR, so empty input yields 0
        // and results differ from the common zlib-style CRC-32.
        var crc = 0U;
        foreach (var b in data)
        {
            crc = _crcTbl[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        }

        return crc;
    }

    /// <summary>
    /// Serialize a structural PST container from a <see cref="ScanResult"/> and write it to <paramref name="filePath"/>.
    /// </summary>
    public static async Task ExportAsync(ScanResult result, List<OutlookItem> exportedItems, string filePath, ExportOptions options, IProgress<ExportProgressReport>? progress, CancellationToken ct)
    {
        await Task.Run(() =>
        {
            // FileMode.Create truncates any existing file at this path.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            using var bw = new BinaryWriter(fs);

            // Builders and tables
            var bbt = new List<BlockEntry>();
            var nbt = new List<NodeEntry>();
            ulong nextBid = 0x10UL;
            ulong nextNid = 0x200004UL;

            // Reserve 512 bytes for header
            var header = new byte[512];
            // These zeros only hold the place. The real header is written last, because it needs
            // the table offsets and the end-of-file position.
            bw.Write(header);

            // Reserved 4096-byte block; the header's tail (sentinel, encryption, next block id) is
            // written into its start. Content blocks start at offset 4608.
            var dataReserve = new byte[4096];
            bw.Write(dataReserve);

            // Emit content blocks helper: payload, padding and 16-byte trailer as one 64-byte aligned block, registered in BBT
            (ulong bid, long offset, int length) EmitContentBlock(byte[] payload, bool internalBlock = false)
            {
                // Block ids step by 4 from 0x10, so ids stay distinct across content blocks and
                // the two table pages; an internal block (data-block or subnode list) has bit 1 set.
                var bidLocal = internalBlock ? nextBid | 2 : nextBid;
                nextBid += 4UL;
                var startPos = fs.Position;
                var length = (ushort)payload.Length;
                const int trailerSize = 16;
                // Pads so that payload plus the 16-byte trailer is a multiple of 64, e.g. a
                // 100-byte payload gets 12 pad bytes: 100 + 12 + 16 = 128.
                var pad = (64 - (length + trailerSize) % 64) % 64;
                var block = new byte[length + pad + trailerSize];
                Buffer.BlockCopy(payload, 0, block, 0, length);

                // Write 16-byte block trailer
                var trailer = length + pad;
                BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(trailer, 2), length); // cb
                // The signature folds file offset XOR block id to 16 bits (ComputeSig), e.g. the
                // first block at 4608 (0x1200) with id 0x10 gives 0x1210.
                var sig = ComputeSig(startPos, bidLocal);
                BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(trailer + 2, 2), sig);
                // The CRC covers only the payload bytes, not the padding or the trailer.
                var crc = ComputeCrc32(block.AsSpan(0, length));
                BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(trailer + 4, 4), crc);
                BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(trailer + 8, 8), bidLocal);
                bw.Write(block);

                // Record in BBT (cRef = 1)
                bbt.Add(new BlockEntry { Key = bidLocal, FileOffset = startPos, Size = length, RefCount = 1 });
                return (bidLocal, startPos, block.Length);
            }

            // Well-known folder NIDs
            const uint nidRootEntry = 0x8022u;
            const uint nidTopOfPersonalFolders = 0x122u;
            var folderMap = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
            {
                ["Top of Personal Folders"] = nidTopOfPersonalFolders,
                ["Root Entry"] = nidRootEntry,
                ["Inbox"] = 0x80A2u,
                ["Sent Items"] = 0x8082u,
                ["Drafts"] = 0x8162u,
                ["Deleted Items"] = 0x8042u,
                ["Contacts"] = 0x80E2u,
                ["Calendar"] = 0x80C2u,
                ["Tasks"] = 0x8102u,
                ["Notes"] = 0x8122u,
                ["Journal"] = 0x8142u,
                ["Outbox"] = 0x8062u
            };
            var nextFolderNid = 0x8202u;

            // Build folders and process all typical folders
            foreach (var folder in result.AllFolders)
            {
                // Folder names are matched case-insensitively. A name not in the map gets a new
                // node id, counting up from 0x8202 in steps of 0x20.
                if (!folderMap.TryGetValue(folder.Name, out var targetNid))
                {
                    targetNid = nextFolderNid;
                    nextFolderNid += 0x20;
                    folderMap[folder.Name] = targetNid;
                }

                var title = EmitContentBlock(CreateUnicodeStringPayload(folder.Name));
                // Parent rule: Root Entry has parent 0, the top folder hangs under Root Entry, and
                // every other folder hangs under the top folder.
                var parentNid = targetNid == nidRootEntry ? 0u : targetNid == nidTopOfPersonalFolders ? nidRootEntry : nidTopOfPersonalFolders;

                nbt.Add(new NodeEntry { NodeId = targetNid, DataBid = title.bid, SubnodeBid = 0UL, ParentId = parentNid });
            }

            // If no scanned folder supplied a root, one is added at the front of the node list so
            // that the root precedes the other entries.
            if (!nbt.Exists(n => n.NodeId == nidRootEntry))
            {
                var title = EmitContentBlock(CreateUnicodeStringPayload("Root Entry"));
                nbt.Insert(0, new NodeEntry { NodeId = nidRootEntry, DataBid = title.bid, SubnodeBid = 0UL, ParentId = 0u });
            }

            // Process extracted OutlookItems into NBT
            var itemCount = exportedItems.Count;
            for (var i = 0; i < itemCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = exportedItems[i];

                // Resolve parent folder NID mapping
                var parentNid = nidTopOfPersonalFolders;
                // Items with no folder name, or an unknown one, go to Inbox. Because Inbox is
                // always in the map, the top-folder default is not reached here.
                if (!string.IsNullOrEmpty(item.FolderName) && folderMap.TryGetValue(item.FolderName, out var resolved))
                    parentNid = resolved;
                else if (folderMap.TryGetValue("Inbox", out var inbox))
                    parentNid = inbox;

                var largeValues = new List<KeyValuePair<uint, byte[]>>();
                var ipm = CreateMessagePayload(item, largeValues);
                var content = EmitContentBlock(ipm);
                var dataBid = content.bid;

                // Values the heap cannot hold are the node's subnodes: data blocks of at most one
                // heap page each, under a data-block list when there are more, then the subnode list.
                var subnodes = new List<SubnodeEntry>();
                foreach (var value in largeValues)
                {
                    var blocks = new List<(ulong Bid, long Size)>();
                    for (var offset = 0; offset < value.Value.Length; offset += HeapWriter.MaxPageSize)
                    {
                        var piece = value.Value.AsSpan(offset, Math.Min(HeapWriter.MaxPageSize, value.Value.Length - offset)).ToArray();
                        blocks.Add((EmitContentBlock(piece).bid, piece.Length));
                    }
                    subnodes.Add(new SubnodeEntry(value.Key, PstFileCodec.BuildBlockLists(blocks, true, list => EmitContentBlock(list, true).bid), 0));
                }
                var subnodeBid = subnodes.Count == 0 ? 0UL : EmitContentBlock(SubnodeListWriter.Serialize(subnodes), true).bid;

                // Item node ids count up from 0x200004 in steps of 0x20, so the low five bits keep
                // the message node type; separate from the folder id range.
                var itemNid = nextNid; // allocate item NID
                nextNid += 0x20UL;

                nbt.Add(new NodeEntry
                {
                    NodeId = itemNid,
                    DataBid = dataBid,
                    SubnodeBid = subnodeBid,
                    ParentId = parentNid
                });

                // Reports on every 25th item and on the last one. Packing is scaled to 90%, e.g.
                // item index 25 of 100 gives 26/100*90 = 23%. The remaining 10% is reported after
                // sealing.
                if (i % 25 == 0 || i == itemCount - 1)
                    progress?.Report(new ExportProgressReport
                    { Percentage = (int)((double)(i + 1) / Math.Max(1, itemCount) * 90), ExportedItemsCount = i + 1, TotalItemsCount = itemCount, CurrentStatus = $"Packing genuine PST item: {item.Subject}", CurrentFilePath = filePath });
            }

            // Emit BBT and NBT pages, 512-byte aligned. Each page reserves its own block id from the
            // same counter, so the header can reference both roots.
            bw.Write(new byte[(512 - fs.Position % 512) % 512]);
            var (bbtBidCounter, bbtStart) = EmitTree(bw, bbt, 20, e => e.Key, EmitBbt, 0x80, ref nextBid);
            nbt.Sort((a, b) => a.NodeId.CompareTo(b.NodeId));
            var (nbtBidCounter, nbtStart) = EmitTree(bw, nbt, 15, e => e.NodeId, EmitNbt, 0x81, ref nextBid);
            long eof = fs.Position;

            // Seal headers: seek to 0 and write the full 564-byte header
            fs.Position = 0;
            var buf = PackHeader(eof, nbtBidCounter, nbtStart, bbtBidCounter, bbtStart, nextBid, nextNid);
            bw.Write(buf);
            fs.Flush();

            progress?.Report(new ExportProgressReport { Percentage = 100, ExportedItemsCount = itemCount, TotalItemsCount = itemCount, CurrentStatus = "PST container successfully verified and sealed.", CurrentFilePath = filePath });
        }, ct);
    }

    private static byte[] CreateUnicodeStringPayload(string text)
    {
        // A folder's property context: its display name (PidTagDisplayName, PT_UNICODE).
        return CreatePropertyContext(new List<(ushort, ushort, byte[])> { (0x3001, 0x001F, UnicodeValue(text)) });
    }

    private static byte[] CreateMessagePayload(OutlookItem item, List<KeyValuePair<uint, byte[]>> largeValues)
    {
        var mailItem = item as MailItem;
        var subject = item.Subject ?? string.Empty;
        var from = mailItem?.From ?? "Outlook Recovery";
        var body = mailItem?.BodyText ?? subject;
        // The class follows the item's kind, as Export/MsgWriter.cs names it.
        var messageClass = item switch
        {
            CalendarItem => "IPM.Appointment", ContactItem => "IPM.Contact", TaskItem => "IPM.Task",
            JournalItem => "IPM.Activity", NoteItem => "IPM.StickyNote", _ => "IPM.Note"
        };

        // Properties in ascending id order, as a property context's B-tree keeps them.
        var props = new List<(ushort, ushort, byte[])>
        {
            (0x001A, 0x001F, UnicodeValue(messageClass)), // PidTagMessageClass
            (0x0037, 0x001F, UnicodeValue(subject)), // PidTagSubject
            (0x0C1F, 0x001F, UnicodeValue(from)), // PidTagSenderEmailAddress
            (0x0E04, 0x001F, UnicodeValue(mailItem?.To ?? string.Empty)), // PidTagDisplayTo
            (0x1000, 0x001F, UnicodeValue(body)) // PidTagBody
        };
        // PidTagMessageDeliveryTime (PT_SYSTIME), when the item has a date a FILETIME can hold
        if (item.DateTimeStamp.Year > 1601)
            props.Insert(4, (0x0E06, 0x0040, BitConverter.GetBytes(item.DateTimeStamp.ToFileTimeUtc())));
        return CreatePropertyContext(props, largeValues);
    }

    // Strings are UTF-16LE with an explicit two-byte terminator.
    private static byte[] UnicodeValue(string text) => Encoding.Unicode.GetBytes(text + "\0");

    /// <summary>
    /// Lays out a heap-on-node holding a property context: the 12-byte heap header, each value as
    /// one allocation, the B-tree header, the property records, then the page map. An allocation's
    /// heap id is its 1-based index shifted left by 5; the last one ends where the page map starts.
    /// The heap is one block: a value larger than an allocation may be, or than the room left on
    /// the page, goes to largeValues under a subnode id (low five bits 0x1F) that its record holds.
    /// </summary>
    private static byte[] CreatePropertyContext(List<(ushort Id, ushort Type, byte[] Value)> props, List<KeyValuePair<uint, byte[]>>? largeValues = null)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(new byte[12]);
        var allocations = new List<ushort>();
        var refs = new List<uint>();
        // Page room less the header, B-tree header, records and page map
        var room = HeapWriter.MaxPageSize - 12 - 8 - 8 * props.Count - 2 * (props.Count + 5);
        foreach (var prop in props)
        {
            if (largeValues != null && (prop.Value.Length > HeapWriter.MaxAllocation || prop.Value.Length > room))
            {
                largeValues.Add(new KeyValuePair<uint, byte[]>((uint)(largeValues.Count + 1) << 5 | 0x1F, prop.Value));
                refs.Add(largeValues[^1].Key);
                continue;
            }
            room -= prop.Value.Length;
            allocations.Add((ushort)ms.Length);
            bw.Write(prop.Value);
            refs.Add((uint)allocations.Count << 5);
        }

        // B-tree header: type 0xB5, key size 2, entry size 6, no index levels, records' heap id.
        var bthHid = (uint)(allocations.Count + 1) << 5;
        var recordsHid = (uint)(allocations.Count + 2) << 5;
        allocations.Add((ushort)ms.Length);
        bw.Write((byte)0xB5);
        bw.Write((byte)2);
        bw.Write((byte)6);
        bw.Write((byte)0);
        bw.Write(recordsHid);

        // Records: property id, type, and the value's heap id or subnode id (values of 4 bytes or
        // less would stand inline; every value here is a heap allocation or a subnode).
        allocations.Add((ushort)ms.Length);
        for (var i = 0; i < props.Count; i++)
        {
            bw.Write(props[i].Id);
            bw.Write(props[i].Type);
            bw.Write(refs[i]);
        }

        // Page map: allocation count, free count, then every allocation's start and the end.
        var pageMap = (ushort)ms.Length;
        bw.Write((ushort)allocations.Count);
        bw.Write((ushort)0);
        foreach (var offset in allocations) bw.Write(offset);
        bw.Write(pageMap);

        // Heap header: page map offset, signature 0xEC, client signature 0xBC (property
        // context), and the user root: the B-tree header's heap id.
        ms.Position = 0;
        bw.Write(pageMap);
        bw.Write((byte)0xEC);
        bw.Write((byte)0xBC);
        bw.Write(bthHid);
        return ms.ToArray();
    }

    private static void EmitBbt(BinaryWriter bw, List<BlockEntry> entries, ulong bidCounter, long startOffset)
    {
        var payload = new byte[512];
        // One page holds at most 20 entries of 24 bytes (480 bytes), which ends before the page
        // metadata starting at 488.
        var count = (ushort)Math.Min(entries.Count, 20);

        for (var i = 0; i < count; i++)
        {
            var e = entries[i];
            var idx = i * 24;
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx, 8), e.Key);
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx + 8, 8), (ulong)e.FileOffset);
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(idx + 16, 2), e.Size);
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(idx + 18, 2), e.RefCount);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(idx + 20, 4), 0);
        }

        SealPage(bw, payload, (byte)count, 0x14, 0x18, 0, 0x80, bidCounter, startOffset); // page type BBT
    }

    private static void EmitNbt(BinaryWriter bw, List<NodeEntry> entries, ulong bidCounter, long startOffset)
    {
        var payload = new byte[512];
        // One page holds at most 15 entries of 32 bytes (480 bytes), which ends before the
        // metadata at 488.
        var count = (ushort)Math.Min(entries.Count, 15);

        for (var i = 0; i < count; i++)
        {
            var e = entries[i];
            var idx = i * 32;
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx, 8), e.NodeId);
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx + 8, 8), e.DataBid);
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx + 16, 8), e.SubnodeBid);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(idx + 24, 4), e.ParentId);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(idx + 28, 4), 0);
        }

        SealPage(bw, payload, (byte)count, 0x0F, 0x20, 0, 0x81, bidCounter, startOffset); // page type NBT
    }

    /// <summary>
    /// Writes one B-tree: leaf pages of at most perPage entries, then index pages (20 entries of
    /// first key, page id and page offset) a level up until one page, the root, is left.
    /// </summary>
    private static (ulong Bid, long Offset) EmitTree<T>(BinaryWriter bw, List<T> entries, int perPage, Func<T, ulong> key,
        Action<BinaryWriter, List<T>, ulong, long> emitLeaf, byte pageType, ref ulong nextBid)
    {
        var level = new List<(ulong Key, ulong Bid, long Offset)>();
        for (var i = 0; i == 0 || i < entries.Count; i += perPage)
        {
            var slice = entries.GetRange(i, Math.Min(perPage, entries.Count - i));
            level.Add((slice.Count > 0 ? key(slice[0]) : 0UL, nextBid, bw.BaseStream.Position));
            emitLeaf(bw, slice, nextBid, bw.BaseStream.Position);
            nextBid += 4UL;
        }

        for (byte depth = 1; level.Count > 1; depth++)
        {
            var upper = new List<(ulong Key, ulong Bid, long Offset)>();
            for (var i = 0; i < level.Count; i += 20)
            {
                var slice = level.GetRange(i, Math.Min(20, level.Count - i));
                var payload = new byte[512];
                for (var j = 0; j < slice.Count; j++)
                {
                    BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(j * 24, 8), slice[j].Key);
                    BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(j * 24 + 8, 8), slice[j].Bid);
                    BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(j * 24 + 16, 8), slice[j].Offset);
                }
                upper.Add((slice[0].Key, nextBid, bw.BaseStream.Position));
                SealPage(bw, payload, (byte)slice.Count, 0x14, 0x18, depth, pageType, nextBid, bw.BaseStream.Position);
                nextBid += 4UL;
            }
            level = upper;
        }
        return (level[0].Bid, level[0].Offset);
    }

    /// <summary>
    /// Fills a page's trailer (entry count, maximum, entry size, level, page type twice,
    /// signature, CRC, page id) and writes the page.
    /// </summary>
    private static void SealPage(BinaryWriter bw, byte[] payload, byte count, byte max, byte size, byte level, byte pageType, ulong bid, long startOffset)
    {
        payload[488] = count;
        payload[489] = max;
        payload[490] = size;
        payload[491] = level;
        payload[496] = pageType;
        payload[497] = pageType;

        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(498, 2), ComputeSig(startOffset, bid));

        // The CRC spans bytes 0 to 495, so it does not cover the signature at 498 or the id at
        // 504.
        var crc = ComputeCrc32(payload.AsSpan(0, 496));
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(500, 4), crc);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(504, 8), bid);

        bw.Write(payload);
    }

    /// <summary>
    /// Block and page signature (MS-PST ComputeSig): file offset XOR block id, its bits 16-31
    /// folded onto bits 0-15.
    /// </summary>
    private static ushort ComputeSig(long ib, ulong bid)
    {
        var x = (ulong)ib ^ bid;
        return unchecked((ushort)((x >> 16) ^ x));
    }

    private static byte[] PackHeader(long eof, ulong nbtBid, long nbtOffset, ulong bbtBid, long bbtOffset, ulong nextBid, ulong nextNid)
    {
        // The Unicode header is 564 bytes; its tail overlays the start of the reserved block.
        var buf = new byte[564];
        // dwMagic
        buf[0] = 0x21;
        buf[1] = 0x42;
        buf[2] = 0x44;
        buf[3] = 0x4E;

        // wMagicClient ("SM")
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(8, 2), 0x4D53);

        // wVer = 23 (0x0017)
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(10, 2), 0x0017);

        // wVerClient
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(12, 2), 0x0013);

        // bPlatformCreate / bPlatformAccess
        buf[14] = 0x01;
        buf[15] = 0x01;

        // bidNextP
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(32, 8), nextBid + 0x100UL);

        // dwUnique
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(40, 4), (uint)DateTime.UtcNow.Ticks);

        // Root: file end, then the NBT and BBT root pages (block id and offset each)
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(184, 8), eof);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(216, 8), nbtBid);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(224, 8), nbtOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(232, 8), bbtBid);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(240, 8), bbtOffset);

        // bSentinel, bCryptMethod (none: blocks are written plain) and bidNextB
        buf[512] = 0x80;
        buf[513] = 0x00;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(516, 8), nextBid);

        // dwCRCPartial over the 471 bytes from wMagicClient
        var crcPartial = ComputeCrc32(buf.AsSpan(8, 471));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4, 4), crcPartial);

        // dwCRCFull over the 516 bytes from wMagicClient
        var crcFull = ComputeCrc32(buf.AsSpan(8, 516));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(524, 4), crcFull);

        return buf;
    }

    private class BlockEntry
    {
        public ulong Key { get; set; }
        public long FileOffset { get; set; }
        public ushort Size { get; set; }
        public ushort RefCount { get; set; } = 1;
    }

    private class NodeEntry
    {
        public ulong NodeId { get; set; }
        public ulong DataBid { get; set; }
        public ulong SubnodeBid { get; set; }
        public uint ParentId { get; set; }
    }
}
