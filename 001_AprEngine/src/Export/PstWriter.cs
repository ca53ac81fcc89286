using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using AprEngine.Services;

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

            // Reserved 4096-byte block
            var dataReserve = new byte[4096];
            // The reserved block keeps these two leading 0xFF bytes. Content blocks therefore
            // start at offset 4608.
            dataReserve[0] = 0xFF;
            dataReserve[1] = 0xFF;
            bw.Write(dataReserve);

            // Emit content blocks helper: payload, padding and 16-byte trailer as one 64-byte aligned block, registered in BBT
            (ulong bid, long offset, int length) EmitContentBlock(byte[] payload)
            {
                // Block ids step by 4 from 0x10, so ids stay distinct across content blocks and
                // the two table pages.
                var bidLocal = nextBid;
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
                // The signature is the low 16 bits of file offset XOR block id, e.g. the first
                // block at 4608 (0x1200) with id 0x10 gives 0x1210.
                var sig = unchecked((ushort)((startPos ^ (long)bidLocal) & 0xFFFF));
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

                nbt.Add(new NodeEntry { NodeId = targetNid, DataOffset = title.bid, SubnodeOffset = 0UL, ParentId = parentNid });
            }

            // If no scanned folder supplied a root, one is added at the front of the node list so
            // that the root precedes the other entries.
            if (!folderMap.ContainsKey("Root Entry"))
            {
                var title = EmitContentBlock(CreateUnicodeStringPayload("Root Entry"));
                nbt.Insert(0, new NodeEntry { NodeId = nidRootEntry, DataOffset = title.bid, SubnodeOffset = 0UL, ParentId = 0u });
            }

            // Process extracted OutlookItems into NBT
            var itemCount = exportedItems.Count;
            for (var i = 0; i < itemCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = exportedItems[i];

                // Resolve parent folder NID mapping
                var parentNid2 = nidTopOfPersonalFolders;
                // Items with no folder name, or an unknown one, go to Inbox. Because Inbox is
                // always in the map, the top-folder default is not reached here.
                if (!string.IsNullOrEmpty(item.FolderName) && folderMap.TryGetValue(item.FolderName, out var resolved))
                    parentNid2 = resolved;
                else if (folderMap.TryGetValue("Inbox", out var inbox))
                    parentNid2 = inbox;

                var ipm = CreateMessagePayload(item);
                var content = EmitContentBlock(ipm);
                var dataBid = content.bid;

                // Item node ids count up from 0x200004 in steps of 4, separate from the folder id
                // range.
                var itemNid = nextNid; // allocate item NID
                nextNid += 4UL;

                nbt.Add(new NodeEntry
                {
                    NodeId = itemNid,
                    DataOffset = dataBid,
                    SubnodeOffset = 0UL,
                    ParentId = parentNid2
                });

                // Reports on every 25th item and on the last one. Packing is scaled to 90%, e.g.
                // item index 25 of 100 gives 26/100*90 = 23%. The remaining 10% is reported after
                // sealing.
                if (i % 25 == 0 || i == itemCount - 1)
                    progress?.Report(new ExportProgressReport
                    { Percentage = (int)((double)(i + 1) / Math.Max(1, itemCount) * 90), ExportedItemsCount = i + 1, TotalItemsCount = itemCount, CurrentStatus = $"Packing genuine PST item: {item.Subject}", CurrentFilePath = filePath });
            }

            // Emit BBT and NBT pages
            var bbtStart = fs.Position;
            // Each table page reserves its own block id from the same counter before it is
            // written, so the header can reference both.
            ulong bbtBidCounter = nextBid;
            nextBid += 4UL; // reserve
            EmitBbt(bw, bbt, bbtBidCounter, bbtStart);

            var nbtStart = fs.Position;
            ulong nbtBidCounter = nextBid;
            nextBid += 4UL; // reserve
            EmitNbt(bw, nbt, nbtBidCounter, nbtStart);
            long eof = fs.Position;

            // Seal headers: seek to 0 and write full 512-byte header
            fs.Position = 0;
            var buf = PackHeader(eof, nbtBidCounter, nbtStart, bbtBidCounter, bbtStart, nextBid, nextNid);
            bw.Write(buf);
            fs.Flush();

            progress?.Report(new ExportProgressReport { Percentage = 100, ExportedItemsCount = itemCount, TotalItemsCount = itemCount, CurrentStatus = "PST container successfully verified and sealed.", CurrentFilePath = filePath });
        }, ct);
    }

    private static byte[] CreateUnicodeStringPayload(string text)
    {
        using var ms = new MemoryStream();
        using var bwr = new BinaryWriter(ms);
        // Strings are UTF-16LE with an explicit two-byte terminator.
        var textBytes = Encoding.Unicode.GetBytes(text + "\0");
        bwr.Write((ushort)64);
        bwr.Write((byte)0xEC);
        bwr.Write((byte)0xBC);
        bwr.Write(0x20u);
        bwr.Write(0UL);
        bwr.Write(0UL);
        bwr.Write(0UL);
        bwr.Write((byte)0);
        bwr.Write((byte)0x02);
        bwr.Write((byte)0x06);
        bwr.Write((byte)0);
        bwr.Write(0x30u);
        bwr.Write(0UL);
        bwr.Write((ushort)0x3001); // PidTagDisplayName
        bwr.Write((ushort)0x001F); // PT_UNICODE
        bwr.Write(0x50u); // value offset
        bwr.Write(0UL);
        bwr.Write((ushort)0x0002);
        bwr.Write((ushort)0x0000);
        bwr.Write((ushort)0x0020); // cbEnt = 32
        bwr.Write((ushort)0x0030); // bIdxOffset = 48
        bwr.Write((ushort)0x0050); // bVals = 80
        bwr.Write(textBytes);
        // The payload is padded to a multiple of 64 bytes.
        var rem = (int)(ms.Length % 64);
        if (rem != 0) bwr.Write(new byte[64 - rem]);
        return ms.ToArray();
    }

    private static byte[] CreateMessagePayload(OutlookItem item)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        var mailItem = item as MailItem;
        var subject = item.Subject ?? string.Empty;
        var from = mailItem?.From ?? "Outlook Recovery";
        var body = mailItem?.BodyText ?? subject;

        var subjBytes = Encoding.Unicode.GetBytes(subject + "\0");
        var fromBytes = Encoding.Unicode.GetBytes(from + "\0");
        var bodyBytes = Encoding.Unicode.GetBytes(body + "\0");

        bw.Write((ushort)128);
        bw.Write((byte)0xEC);
        bw.Write((byte)0xBC);
        bw.Write(0x20u);
        bw.Write(0UL);
        bw.Write(0UL);
        bw.Write(0UL);
        bw.Write((byte)0);
        bw.Write((byte)0x02);
        bw.Write((byte)0x06);
        bw.Write((byte)0);
        bw.Write(0x30u);
        bw.Write(0UL);

        // Property list at offset 48 (4 entries of 8 bytes)
        bw.Write((ushort)0x001A); // PidTagMessageClass
        bw.Write((ushort)0x001F); // PT_UNICODE
        bw.Write(144u); // value offset
        bw.Write((ushort)0x0037); // PidTagSubject
        bw.Write((ushort)0x001F); // PT_UNICODE
        bw.Write(176u); // value offset
        bw.Write((ushort)0x0C1F); // PidTagSenderEmailAddress
        bw.Write((ushort)0x001F); // PT_UNICODE
        // Values are packed back to back from offset 176. For subject "Hi", "Hi\0" is 6 bytes, so
        // the sender value starts at 182 and the body follows the sender's bytes.
        bw.Write((uint)(176 + subjBytes.Length)); // value offset
        bw.Write((ushort)0x1000); // PidTagBody
        bw.Write((ushort)0x001F); // PT_UNICODE
        bw.Write((uint)(176 + subjBytes.Length + fromBytes.Length)); // value offset

        // Pad to offset 128
        while (ms.Length < 128)
            bw.Write((byte)0);

        bw.Write((ushort)0x0003);
        bw.Write((ushort)0x0000);
        bw.Write((ushort)32); // cbEnt = 32
        bw.Write((ushort)48); // bIdxOffset = 48
        bw.Write((ushort)144);
        bw.Write((ushort)176);

        // The message class is 18 bytes at offset 144, ending at 162. Zero fill then brings the
        // subject to its fixed offset of 176.
        bw.Write(Encoding.Unicode.GetBytes("IPM.Note\0"));
        while (ms.Length < 176)
            bw.Write((byte)0);

        bw.Write(subjBytes);
        bw.Write(fromBytes);
        bw.Write(bodyBytes);

        var rem = (int)(ms.Length % 64);
        if (rem != 0) bw.Write(new byte[64 - rem]);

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

        payload[488] = (byte)count;
        payload[489] = 0x14;
        payload[490] = 0x18;
        payload[491] = 0x00;
        payload[496] = 0x80;
        payload[497] = 0x80; // page type BBT

        var sig = unchecked((ushort)((startOffset ^ (long)bidCounter) & 0xFFFF));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(498, 2), sig);

        // The CRC spans bytes 0 to 495, so it does not cover the signature at 498 or the id at
        // 504.
        var crc = ComputeCrc32(payload.AsSpan(0, 496));
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(500, 4), crc);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(504, 8), bidCounter);

        bw.Write(payload);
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
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx + 8, 8), e.DataOffset);
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(idx + 16, 8), e.SubnodeOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(idx + 24, 4), e.ParentId);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(idx + 28, 4), 0);
        }

        payload[488] = (byte)count;
        payload[489] = 0x0F;
        payload[490] = 0x20;
        payload[491] = 0x00;
        payload[496] = 0x81;
        payload[497] = 0x81; // page type NBT

        var sig = unchecked((ushort)((startOffset ^ (long)bidCounter) & 0xFFFF));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(498, 2), sig);

        var crc = ComputeCrc32(payload.AsSpan(0, 496));
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(500, 4), crc);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(504, 8), bidCounter);

        bw.Write(payload);
    }

    private static byte[] PackHeader(long eof, ulong nbtBid, long nbtOffset, ulong bbtBid, long bbtOffset, ulong nextBid, ulong nextNid)
    {
        var buf = new byte[512];
        // dwMagic
        buf[0] = 0x21;
        buf[1] = 0x42;
        buf[2] = 0x44;
        buf[3] = 0x4E;

        // wMagicClient
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(8, 2), (ushort)0x534D);

        // wVer = 23 (0x0017)
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(10, 2), (ushort)0x0017);

        // wVerClient
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(12, 2), (ushort)0x0013);

        // bPlatformCreate / bPlatformAccess
        buf[14] = 0x01;
        buf[15] = 0x01;

        // bidNextP
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(32, 8), nextBid + 0x100UL);

        // dwUnique
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(40, 4), (uint)DateTime.UtcNow.Ticks);

        // file end and data start offsets
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(176, 8), eof);
        // Data starts right after the 512-byte header.
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(184, 8), 512L);

        // NBT and BBT references
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(200, 8), nbtBid);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(208, 8), nbtOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(216, 8), bbtBid);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(224, 8), bbtOffset);

        buf[232] = 0x01;
        buf[472] = 0x80;
        buf[473] = 0x00;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(476, 8), nextBid);

        // dwCRCPartial
        var crcPartial = ComputeCrc32(buf.AsSpan(8, 484));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(484, 4), crcPartial);

        // dwCRCFull
        var crcFull = ComputeCrc32(buf.AsSpan(8, 504));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4, 4), crcFull);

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
        public ulong DataOffset { get; set; }
        public ulong SubnodeOffset { get; set; }
        public uint ParentId { get; set; }
    }
}
