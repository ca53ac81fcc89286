/*
 * Writes one item as an Outlook .msg file, which is a compound file with 512-byte sectors.
 * SaveAsMsg first builds a tree of StorageEntry objects in memory. Integers and times go straight
 * into 16-byte records of a __properties_version1.0 stream, while strings and binary values each
 * get their own __substg1.0_ stream and leave only their size in the record. Recipients and
 * attachments get child storages laid out the same way. AssignFlatIds then numbers every entry and
 * links each storage's children as a balanced tree. A layout pass places streams in regular or
 * 64-byte mini sectors, and the header, data, directory, FAT and DIFAT sectors are written in that
 * order.
 */
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using AprEngine.Models;

namespace Export;

internal static class MsgWriter
{
    /// <summary>
    /// Orders sibling names for the directory tree: a shorter name always sorts first, and only
    /// names of equal length are compared, ordinally and ignoring case. So "__substg1.0_0037001F"
    /// (20 characters) precedes "__properties_version1.0" (23).
    /// </summary>
    public static int CompareNames(string a, string b)
    {
        if (a.Length != b.Length)
            return a.Length.CompareTo(b.Length);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns the sorted range [left, right] into a balanced binary tree and returns the id of its
    /// root, or -1 for an empty range, which becomes the no-sibling link. The middle entry is the
    /// root and each half recurses. With children at positions 0..4, the root is 2, the left
    /// subtree is rooted at 0 with 1 as its right sibling, and the right subtree is rooted at 3
    /// with 4 to its right. It returns GetId rather than the list position, so ids must already be
    /// assigned.
    /// </summary>
    private static int SortChildren(List<StorageEntry> children, int left, int right)
    {
        if (left > right) return -1;
        int mid = (left + right) / 2;
        children[mid].SetLeftSibling(SortChildren(children, left, mid - 1));
        children[mid].SetRightSibling(SortChildren(children, mid + 1, right));
        children[mid].SetColor(1);
        return children[mid].GetId();
    }

    /// <summary>
    /// Builds the whole file in memory and writes it in one pass; outPath is created or truncated.
    /// The phase order matters. Every stream must be attached before AssignFlatIds numbers the
    /// entries. Every data chain must be placed before the directory and FAT sectors, because
    /// sector numbers come from one running counter.
    /// </summary>
    public static void SaveAsMsg(OutlookItem item, string outPath)
    {
        var context = new WriterState();
        var rootStorage = new StorageEntry();
        rootStorage.SetId(0);
        rootStorage.SetName("Root Entry");
        rootStorage.SetEntryType(5);
        // Only the root storage gets this fixed 16-byte class id; other entries keep
        // StorageEntry's default array.
        rootStorage.SetClsid(new byte[] { 11, 13, 2, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 });
        context.RootStorage = rootStorage;

        // Each cast is null unless the item is of that type, and the null-coalescing chains below
        // use these casts to pick per-type fields.
        var mail = item as MailItem;
        var cal = item as CalendarItem;
        var con = item as ContactItem;
        var task = item as TaskItem;
        var jrnl = item as JournalItem;
        var note = item as NoteItem;

        string subject = item.Subject ?? string.Empty;
        // The sender is a mail's From; otherwise a contact's full name, an appointment's organizer
        // or a fixed label. A mail whose From is null also ends at the fixed label, because the
        // contact and appointment casts are null for it.
        string sender = mail?.From ?? (con != null ? con.FullName : cal != null ? cal.Organizer : "Outlook Recovery");
        string to = mail?.To ?? (cal != null ? cal.Attendees : string.Empty);
        string cc = mail?.Cc ?? string.Empty;
        string bcc = mail?.Bcc ?? string.Empty;
        DateTime date = item.DateTimeStamp;
        // The first non-null text field wins, and the subject is the last resort.
        string body = mail?.BodyText ?? cal?.Description ?? task?.Description ?? con?.Notes ?? jrnl?.Description ?? note?.Content ?? subject;
        string html = mail?.BodyHtml ?? string.Empty;

        // When there is no HTML body, one is made from the plain text, HTML-encoded so markup in
        // the text stays literal and with each \n turned into <br/>.
        if (string.IsNullOrWhiteSpace(html) && !string.IsNullOrWhiteSpace(body))
        {
            html = "<html><body style='font-family: Calibri, Arial, sans-serif; font-size: 11pt;'><div>" +
                   WebUtility.HtmlEncode(body).Replace("\n", "<br/>") + "</div></body></html>";
        }

        // Mail and any unmatched item type keep the note class; the other types are tested in this
        // order.
        string messageClass = "IPM.Note";
        if (cal != null) messageClass = "IPM.Appointment";
        else if (con != null) messageClass = "IPM.Contact";
        else if (task != null) messageClass = "IPM.Task";
        else if (jrnl != null) messageClass = "IPM.Activity";
        else if (note != null) messageClass = "IPM.StickyNote";

        context.Properties = new List<(ushort PropType, ushort PropTag, uint Flags, byte[] Value)>();
        // Each call adds one string property in call order: its UTF-16 value goes into a
        // __substg1.0_ stream under the root, and a size-only record goes into context.Properties.
        // An empty value adds nothing.
        AddPropStr(0x001A, messageClass, ref context);
        AddPropStr(0x0037, subject, ref context);
        AddPropStr(0x0E1D, subject, ref context); // Normalized subject
        AddPropStr(0x0C1F, sender, ref context);
        AddPropStr(0x0065, sender, ref context);

        // These four sender tags are written only when the sender contains '@'.
        if (sender.Contains('@'))
        {
            AddPropStr(0x0C1E, sender, ref context);
            AddPropStr(0x0064, sender, ref context);
            AddPropStr(0x5D01, sender, ref context);
            AddPropStr(0x5D02, sender, ref context);
        }

        if (!string.IsNullOrEmpty(to)) AddPropStr(0x0E04, to, ref context);
        if (!string.IsNullOrEmpty(cc)) AddPropStr(0x0E03, cc, ref context);
        if (!string.IsNullOrEmpty(bcc)) AddPropStr(0x0E02, bcc, ref context);

        // All four time properties get the item's single timestamp.
        AddPropTime(0x0039, date, ref context);
        AddPropTime(0x0E06, date, ref context); // Delivery
        AddPropTime(0x3007, date, ref context); // Creation
        AddPropTime(0x3008, date, ref context); // Modify

        AddPropInt32(0x0E07, 0x0001, ref context); // MessageFlags = 1 (Read)
        AddPropInt32(0x0026, 0, ref context); // Priority
        AddPropInt32(0x0017, 1, ref context); // Importance

        // Plain and HTML bodies are each added only when non-empty; the HTML is stored as UTF-8
        // bytes, not as a string property.
        if (!string.IsNullOrEmpty(body)) AddPropStr(0x1000, body, ref context);
        if (!string.IsNullOrEmpty(html))
        {
            var htmlBytes = Encoding.UTF8.GetBytes(html);
            // Set native HTML body PT_BINARY (0x1013)
            AddPropBinary(0x1013, htmlBytes, ref context);
        }
        // Transport headers are kept only when the item has them.
        if (!string.IsNullOrEmpty(item.TransportHeaders)) AddPropStr(0x007D, item.TransportHeaders, ref context);

        // Recipient rows come from splitting the To, Cc and Bcc strings, and the types 1, 2 and 3
        // follow that order.
        context.Recipients = new List<(string DisplayName, string EmailAddress, int RecipientType)>();
        AddRecipientStr(to, 1, ref context);
        AddRecipientStr(cc, 2, ref context);
        AddRecipientStr(bcc, 3, ref context);

        // Serialize Recipients
        int recipId = 0;
        // Each recipient becomes a storage named with its zero-based number in eight hex digits;
        // the eleventh is __recip_version1.0_#0000000A. It holds its string streams and one
        // property stream.
        foreach (var r in context.Recipients)
        {
            var storage = new StorageEntry();
            storage.SetName($"__recip_version1.0_#{recipId:X8}");
            storage.SetEntryType(1);
            var recipient = new RecipientState { Storage = storage, Properties = new() };

            AddPropInt32(0x0C15, r.RecipientType, ref recipient);
            AddPropStr(0x3001, r.DisplayName, ref recipient);
            AddPropStr(0x3003, r.EmailAddress, ref recipient);
            AddPropStr(0x39FE, r.EmailAddress, ref recipient); // PR_SMTP_ADDRESS
            AddPropStr(0x3002, "SMTP", ref recipient);

            // Recipient and attachment property streams start with an 8-byte header left at zero,
            // followed by one 16-byte record per property: type, tag, flags and 8 value bytes.
            // With five properties the stream is 8 + 5*16 = 88 bytes.
            int headerSize = 8;
            var buf = new byte[headerSize + (recipient.Properties.Count * 16)];
            
            for (int i = 0; i < recipient.Properties.Count; i++)
            {
                int offset = headerSize + (i * 16);
                BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset, 2), recipient.Properties[i].PropType);
                BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset + 2, 2), recipient.Properties[i].PropTag);
                BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(offset + 4, 4), recipient.Properties[i].Flags);
                // Every value array is created with 8 bytes, so copying exactly 8 stays in range.
                Buffer.BlockCopy(recipient.Properties[i].Value, 0, buf, offset + 8, 8);
            }
            
            var sr = new StorageEntry();
            sr.SetName("__properties_version1.0");
            sr.SetEntryType(2);
            sr.Data = buf;
            sr.SetSize((ulong)buf.Length);
            recipient.Storage.GetChildren().Add(sr);
            context.RootStorage.GetChildren().Add(recipient.Storage);
            recipId++;
        }

        // Serialize Attachments
        int attachId = 0;
        foreach (var att in item.Attachments)
        {
            var storage = new StorageEntry();
            storage.SetName($"__attach_version1.0_#{attachId:X8}");
            storage.SetEntryType(1);
            var attachment = new AttachmentState { Storage = storage, Properties = new() };

            AddPropInt32(0x0E21, attachId, ref attachment);
            AddPropInt32(0x3705, 1, ref attachment); // ATTACH_BY_VALUE
            AddPropStr(0x3707, att.FileName, ref attachment);
            AddPropStr(0x3704, att.FileName, ref attachment); // Attach name

            if (!string.IsNullOrEmpty(att.ContentType))
                AddPropStr(0x370E, att.ContentType, ref attachment); // Content type PT_UNICODE (0x370E)

            // A null payload is stored as an empty stream, which the layout pass gives no sectors.
            byte[] attData = att.Data ?? Array.Empty<byte>();
            var dataSr = new StorageEntry();
            dataSr.SetName("__substg1.0_37010102");
            dataSr.SetEntryType(2);
            dataSr.Data = attData;
            dataSr.SetSize((ulong)attData.Length);
            attachment.Storage.GetChildren().Add(dataSr);

            // The data stream was added directly above rather than through a helper, so its
            // size-only record is built here by hand and becomes the last record.
            var sizeData = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(sizeData.AsSpan(0, 4), (uint)attData.Length);
            attachment.Properties.Add((0x0102, 0x3701, 2u, sizeData)); // Attachment data, binary

            int headerSize = 8;
            var buf = new byte[headerSize + (attachment.Properties.Count * 16)];

            for (int i = 0; i < attachment.Properties.Count; i++)
            {
                int offset = headerSize + (i * 16);
                BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset, 2), attachment.Properties[i].PropType);
                BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset + 2, 2), attachment.Properties[i].PropTag);
                BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(offset + 4, 4), attachment.Properties[i].Flags);
                Buffer.BlockCopy(attachment.Properties[i].Value, 0, buf, offset + 8, 8);
            }
            
            var sr = new StorageEntry();
            sr.SetName("__properties_version1.0");
            sr.SetEntryType(2);
            sr.Data = buf;
            sr.SetSize((ulong)buf.Length);
            attachment.Storage.GetChildren().Add(sr);
            context.RootStorage.GetChildren().Add(attachment.Storage);
            attachId++;
        }

        // Serialize Root Properties
        var rootHeaderSize = 32;
        // The root's property stream has a 32-byte header before its records, unlike the 8 bytes
        // of recipients and attachments.
        var rootBuf = new byte[rootHeaderSize + (context.Properties.Count * 16)];
        
        // Both pairs of header fields get the recipient and attachment counts. Storages are
        // numbered from 0, so the next free number equals the count.
        BinaryPrimitives.WriteUInt32LittleEndian(rootBuf.AsSpan(8, 4), (uint)context.Recipients.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(rootBuf.AsSpan(12, 4), (uint)item.Attachments.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(rootBuf.AsSpan(16, 4), (uint)context.Recipients.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(rootBuf.AsSpan(20, 4), (uint)item.Attachments.Count);

        for (int i = 0; i < context.Properties.Count; i++)
        {
            int offset = rootHeaderSize + (i * 16);
            BinaryPrimitives.WriteUInt16LittleEndian(rootBuf.AsSpan(offset, 2), context.Properties[i].PropType);
            BinaryPrimitives.WriteUInt16LittleEndian(rootBuf.AsSpan(offset + 2, 2), context.Properties[i].PropTag);
            BinaryPrimitives.WriteUInt32LittleEndian(rootBuf.AsSpan(offset + 4, 4), context.Properties[i].Flags);
            Buffer.BlockCopy(context.Properties[i].Value, 0, rootBuf, offset + 8, 8);
        }
        
        var rootSr = new StorageEntry();
        rootSr.SetName("__properties_version1.0");
        rootSr.SetEntryType(2);
        rootSr.Data = rootBuf;
        rootSr.SetSize((ulong)rootBuf.Length);
        context.RootStorage.GetChildren().Add(rootSr);

        // Entries starts with the root at index 0, and AssignFlatIds appends each other entry as
        // it gives it the next id. An entry's list index therefore equals its id. The directory is
        // written in list order, and the sibling and child links rely on that match.
        context.Entries = new List<StorageEntry> { context.RootStorage };
        context.NextEntryId = 1;
        AssignFlatIds(context.RootStorage, ref context);

        // sectorCounter is the next free regular sector number. fatArray holds the data sectors in
        // that order, and allSectorsFAT gets one entry per sector as it is allocated, so index i
        // of either refers to sector i.
        uint sectorCounter = 0;
        var fatArray = new List<byte[]>();
        var allSectorsFAT = new List<uint>();
        // Streams under the 4096-byte cutoff go into the mini stream: 64-byte sectors chained in the mini FAT.
        var miniStream = new MemoryStream();
        var miniFat = new List<uint>();

        // Copies data into consecutive 512-byte sectors, zero-padding the last one, and chains
        // each sector to the next in the FAT, ending with 0xFFFFFFFE. It returns the first sector.
        // 1300 bytes take 3 sectors, the last holding 276 bytes. It is only called with non-empty
        // data.
        uint AddChain(byte[] data)
        {
            uint start = sectorCounter;
            int numSectors = (data.Length + 511) / 512;
            for (int j = 0; j < numSectors; j++)
            {
                var sector = new byte[512];
                int srcOffset = j * 512;
                int len = Math.Min(512, data.Length - srcOffset);
                Buffer.BlockCopy(data, srcOffset, sector, 0, len);
                fatArray.Add(sector);
                if (j < numSectors - 1)
                    allSectorsFAT.Add(sectorCounter + 1);
                else
                    allSectorsFAT.Add(0xFFFFFFFE);
                sectorCounter++;
            }
            return start;
        }

        // Only stream entries with Data are placed. Empty ones get the end-of-chain start and size
        // 0, streams under 4096 bytes go to the mini stream, and larger ones go to regular
        // sectors. This 4096 must match the cutoff written into the header.
        foreach (var d in context.Entries)
        {
            if (d.GetEntryType() == 2 && d.Data != null)
            {
                if (d.Data.Length == 0)
                {
                    d.SetStartSector(0xFFFFFFFE);
                    d.SetSize(0);
                }
                else if (d.Data.Length < 4096)
                {
                    // The start is the mini FAT index before this stream's entries are added. A
                    // 100-byte stream takes 2 mini sectors with entries [start+1, end-of-chain],
                    // plus 28 zero bytes so the next stream begins on a 64-byte boundary.
                    d.SetStartSector((uint)miniFat.Count);
                    int numMiniSectors = (d.Data.Length + 63) / 64;
                    for (int j = 0; j < numMiniSectors; j++)
                        miniFat.Add(j < numMiniSectors - 1 ? (uint)miniFat.Count + 1 : 0xFFFFFFFE);
                    miniStream.Write(d.Data);
                    miniStream.Write(new byte[numMiniSectors * 64 - d.Data.Length]);
                }
                else
                {
                    d.SetStartSector(AddChain(d.Data));
                }
            }
        }

        // The mini stream is the root entry's stream; the mini FAT follows it in regular sectors.
        uint miniFatStart = 0xFFFFFFFE;
        uint miniFatSectors = 0;
        // With no small streams, the root keeps its end-of-chain start and size 0, and the header
        // records no mini FAT. Otherwise the mini FAT is padded with free entries to whole sectors
        // of 128.
        if (miniStream.Length > 0)
        {
            context.RootStorage.SetStartSector(AddChain(miniStream.ToArray()));
            context.RootStorage.SetSize((ulong)miniStream.Length);
            while (miniFat.Count % 128 != 0) miniFat.Add(0xFFFFFFFF);
            var miniFatData = new byte[miniFat.Count * 4];
            for (int i = 0; i < miniFat.Count; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(miniFatData.AsSpan(i * 4, 4), miniFat[i]);
            miniFatSectors = (uint)miniFat.Count / 128;
            miniFatStart = AddChain(miniFatData);
        }

        // Each directory entry is 128 bytes, four to a sector, so 9 entries need (9+3)/4 = 3
        // sectors. They are reserved and chained here but written after the data.
        int dirSectorsCount = (context.Entries.Count + 3) / 4;
        uint firstDirectorySector = sectorCounter;
        for (int i = 0; i < dirSectorsCount; i++)
        {
            if (i < dirSectorsCount - 1)
                allSectorsFAT.Add(sectorCounter + 1);
            else
                allSectorsFAT.Add(0xFFFFFFFE);
            sectorCounter++;
        }

        // The first guess leaves room for at least one entry beyond the current sectors. The loop
        // then grows the count until the FAT can map every sector, including the FAT and DIFAT
        // sectors themselves. For 300 sectors: (300+1+127)/128 = 3, and 300+3+0 = 303 fits in 384
        // entries.
        uint numFatSectors = (uint)((allSectorsFAT.Count + 1 + 127) / 128);
        uint numDifatSectors;
        while (true)
        {
            // The header holds 109 FAT sector numbers; each DIFAT sector holds 127 more and the next one's number.
            numDifatSectors = numFatSectors > 109 ? (numFatSectors - 109 + 126) / 127 : 0;
            if (allSectorsFAT.Count + numFatSectors + numDifatSectors <= numFatSectors * 128) break;
            numFatSectors++;
        }
        // FAT sectors follow the directory and DIFAT sectors follow them, matching the write order
        // below.
        uint fatStartSector = sectorCounter;

        for (uint f = 0; f < numFatSectors; f++)
        {
            allSectorsFAT.Add(0xFFFFFFFD); // FATSECT
            sectorCounter++;
        }
        uint difatStartSector = sectorCounter;
        for (uint f = 0; f < numDifatSectors; f++)
        {
            allSectorsFAT.Add(0xFFFFFFFC); // DIFSECT
            sectorCounter++;
        }

        // Free entries pad the FAT to whole 512-byte sectors of 128 entries.
        while (allSectorsFAT.Count % 128 != 0)
        {
            allSectorsFAT.Add(0xFFFFFFFF);
        }

        // From here on the sectors must be written in exactly the numbering order used above:
        // data, directory, FAT, DIFAT.
        using var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs);

        // The compound file signature is followed by minor and major version 3, the byte order
        // mark, and sector shifts 9 (512-byte sectors) and 6 (64-byte mini sectors).
        var header = new byte[512];
        header[0] = 0xD0; header[1] = 0xCF; header[2] = 0x11; header[3] = 0xE0;
        header[4] = 0xA1; header[5] = 0xB1; header[6] = 0x1A; header[7] = 0xE1;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x18, 2), 0x3E);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x1A, 2), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x1C, 2), 0xFFFE);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x1E, 2), 9);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x20, 2), 6);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x2C, 4), numFatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x30, 4), firstDirectorySector);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x38, 4), 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x3C, 4), miniFatStart);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x40, 4), miniFatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x44, 4), numDifatSectors > 0 ? difatStartSector : 0xFFFFFFFE);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x48, 4), numDifatSectors);

        // The first 109 FAT sector numbers go into the header's own list, and unused slots are set
        // free.
        for (uint j = 0; j < numFatSectors && j < 109; j++)
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x4C + (int)j * 4, 4), fatStartSector + j);

        for (uint j = numFatSectors; j < 109; j++)
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x4C + (int)j * 4, 4), 0xFFFFFFFF);

        bw.Write(header);
        foreach (var s in fatArray) bw.Write(s);

        var dirSectorsData = new byte[dirSectorsCount * 512];
        for (int i = 0; i < context.Entries.Count; i++)
        {
            var d = context.Entries[i];
            int offset = i * 128;
            // The name field holds at most 64 bytes. The length field counts the terminator too,
            // so "Root Entry" stores 22.
            var nameBytes = Encoding.Unicode.GetBytes(d.GetName() + "\0");
            Buffer.BlockCopy(nameBytes, 0, dirSectorsData, offset, Math.Min(64, nameBytes.Length));
            BinaryPrimitives.WriteUInt16LittleEndian(dirSectorsData.AsSpan(offset + 64, 2), (ushort)nameBytes.Length);
            dirSectorsData[offset + 66] = d.GetEntryType();
            dirSectorsData[offset + 67] = d.GetColor();
            // A negative link, -1 for none, is written as 0xFFFFFFFF.
            BinaryPrimitives.WriteUInt32LittleEndian(dirSectorsData.AsSpan(offset + 68, 4), (uint)(d.GetLeftSibling() < 0 ? -1 : d.GetLeftSibling()));
            BinaryPrimitives.WriteUInt32LittleEndian(dirSectorsData.AsSpan(offset + 72, 4), (uint)(d.GetRightSibling() < 0 ? -1 : d.GetRightSibling()));
            BinaryPrimitives.WriteUInt32LittleEndian(dirSectorsData.AsSpan(offset + 76, 4), (uint)(d.GetChildId() < 0 ? -1 : d.GetChildId()));
            Buffer.BlockCopy(d.GetClsid(), 0, dirSectorsData, offset + 80, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(dirSectorsData.AsSpan(offset + 116, 4), d.GetStartSector());
            BinaryPrimitives.WriteUInt64LittleEndian(dirSectorsData.AsSpan(offset + 120, 8), d.GetSize());
        }
        bw.Write(dirSectorsData);

        // Each FAT entry is 4 bytes, 128 to a sector; any bytes past the last entry stay zero.
        var fatSectorsData = new byte[numFatSectors * 512];
        for (int i = 0; i < allSectorsFAT.Count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(fatSectorsData.AsSpan(i * 4, 4), allSectorsFAT[i]);
        }
        bw.Write(fatSectorsData);

        // Each DIFAT sector continues the header's list from entry 109: sector d holds FAT numbers
        // from 109+127d onward, with unused slots free. Its last 4 bytes point to the next DIFAT
        // sector or end the chain.
        for (uint d = 0; d < numDifatSectors; d++)
        {
            var difat = new byte[512];
            for (uint i = 0; i < 127; i++)
            {
                uint fatIndex = 109 + d * 127 + i;
                BinaryPrimitives.WriteUInt32LittleEndian(difat.AsSpan((int)i * 4, 4), fatIndex < numFatSectors ? fatStartSector + fatIndex : 0xFFFFFFFF);
            }
            BinaryPrimitives.WriteUInt32LittleEndian(difat.AsSpan(508, 4), d + 1 < numDifatSectors ? difatStartSector + d + 1 : 0xFFFFFFFE);
            bw.Write(difat);
        }
        fs.Flush();
    }

    /// <summary>
    /// For example, "Hi" becomes 6 bytes in UTF-16LE with its null terminator, stored in
    /// __substg1.0_0037001F for tag 0x0037, and the record stores 6 as the size.
    /// </summary>
    private static void AddPropStr(ushort tag, string val, ref WriterState context)
    {
        if (string.IsNullOrEmpty(val)) return;
        var valBytes = Encoding.Unicode.GetBytes(val + "\0");
        string subName = $"__substg1.0_{tag:X4}001F";
        var sr = new StorageEntry();
        sr.SetName(subName);
        sr.SetEntryType(2);
        sr.Data = valBytes;
        sr.SetSize((ulong)valBytes.Length);
        context.RootStorage.GetChildren().Add(sr);

        var sizeData = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(sizeData.AsSpan(0, 4), (uint)valBytes.Length);
        context.Properties.Add((0x001F, tag, 2u, sizeData));
    }

    /// <summary>
    /// Same as the string case but with type 0102 and the bytes stored unchanged; null or empty
    /// input adds nothing.
    /// </summary>
    private static void AddPropBinary(ushort tag, byte[] val, ref WriterState context)
    {
        if (val == null || val.Length == 0) return;
        string subName = $"__substg1.0_{tag:X4}0102";
        var sr = new StorageEntry();
        sr.SetName(subName);
        sr.SetEntryType(2);
        sr.Data = val;
        sr.SetSize((ulong)val.Length);
        context.RootStorage.GetChildren().Add(sr);

        var sizeData = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(sizeData.AsSpan(0, 4), (uint)val.Length);
        context.Properties.Add((0x0102, tag, 2u, sizeData));
    }

    /// <summary>
    /// The integer sits in the low 4 bytes of the 8-byte value slot, and no separate stream is
    /// made.
    /// </summary>
    private static void AddPropInt32(ushort tag, int val, ref WriterState context)
    {
        var valData = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(valData.AsSpan(0, 4), val);
        context.Properties.Add((0x0003, tag, 2u, valData));
    }

    /// <summary>
    /// Times are stored as FILETIME ticks. ToFileTimeUtc throws for dates before 1601, so such a
    /// timestamp, such as default(DateTime), is replaced by the current time instead of failing the
    /// export.
    /// </summary>
    private static void AddPropTime(ushort tag, DateTime val, ref WriterState context)
    {
        var valData = new byte[8];
        try
        {
            long fileTime = val.ToFileTimeUtc();
            BinaryPrimitives.WriteInt64LittleEndian(valData.AsSpan(0, 8), fileTime);
        }
        catch
        {
            // Fallback to current time
            BinaryPrimitives.WriteInt64LittleEndian(valData.AsSpan(0, 8), DateTime.UtcNow.ToFileTimeUtc());
        }
        context.Properties.Add((0x0040, tag, 2u, valData));
    }

    /// <summary>
    /// Splits on ';' and ',' and trims each piece. A comma inside a display name also splits there,
    /// and each piece becomes both the display name and the address.
    /// </summary>
    private static void AddRecipientStr(string emailString, int type, ref WriterState context)
    {
        if (string.IsNullOrWhiteSpace(emailString)) return;
        var emails = emailString.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach(var e in emails)
        {
            var trimmed = e.Trim();
            if(string.IsNullOrWhiteSpace(trimmed)) continue;
            context.Recipients.Add((trimmed, trimmed, type));
        }
    }

    /// <summary>
    /// Same as the root overload, but the stream goes under the recipient's storage and the record
    /// into its own list.
    /// </summary>
    private static void AddPropStr(ushort tag, string val, ref RecipientState rdata)
    {
        if (string.IsNullOrEmpty(val)) return;
        var valBytes = Encoding.Unicode.GetBytes(val + "\0");
        string subName = $"__substg1.0_{tag:X4}001F";
        var sr = new StorageEntry();
        sr.SetName(subName);
        sr.SetEntryType(2);
        sr.Data = valBytes;
        sr.SetSize((ulong)valBytes.Length);
        rdata.Storage.GetChildren().Add(sr);

        var sizeData = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(sizeData.AsSpan(0, 4), (uint)valBytes.Length);
        rdata.Properties.Add((0x001F, tag, 2u, sizeData));
    }

    private static void AddPropInt32(ushort tag, int val, ref RecipientState rdata)
    {
        var valData = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(valData.AsSpan(0, 4), val);
        rdata.Properties.Add((0x0003, tag, 2u, valData));
    }
    
    /// <summary>
    /// Same as the root overload, but for the attachment's storage and record list.
    /// </summary>
    private static void AddPropStr(ushort tag, string val, ref AttachmentState adata)
    {
        if (string.IsNullOrEmpty(val)) return;
        var valBytes = Encoding.Unicode.GetBytes(val + "\0");
        string subName = $"__substg1.0_{tag:X4}001F";
        var sr = new StorageEntry();
        sr.SetName(subName);
        sr.SetEntryType(2);
        sr.Data = valBytes;
        sr.SetSize((ulong)valBytes.Length);
        adata.Storage.GetChildren().Add(sr);

        var sizeData = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(sizeData.AsSpan(0, 4), (uint)valBytes.Length);
        adata.Properties.Add((0x001F, tag, 2u, sizeData));
    }

    private static void AddPropInt32(ushort tag, int val, ref AttachmentState adata)
    {
        var valData = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(valData.AsSpan(0, 4), val);
        adata.Properties.Add((0x0003, tag, 2u, valData));
    }

    /// <summary>
    /// Gives each child of d the next id before sorting, so ids follow insertion order while the
    /// tree links follow name order. It then recurses into child storages. The ref is needed so the
    /// NextEntryId increments persist in the caller's struct.
    /// </summary>
    private static void AssignFlatIds(StorageEntry d, ref WriterState context)
    {
        foreach (var child in d.GetChildren())
        {
            child.SetId(context.NextEntryId++);
            context.Entries.Add(child);
        }

        if (d.GetChildren().Count > 0)
        {
            d.GetChildren().Sort((a, b) => CompareNames(a.GetName(), b.GetName()));
            d.SetChildId(SortChildren(d.GetChildren(), 0, d.GetChildren().Count - 1));
        }

        foreach (var child in d.GetChildren())
        {
            if (child.GetEntryType() == 1) AssignFlatIds(child, ref context);
        }
    }

    /// <summary>
    /// One directory entry. Links refer to other entries by id, and children is the in-memory list
    /// that AssignFlatIds turns into a sibling tree. Defaults: color 1, no siblings or child (-1),
    /// and an end-of-chain start.
    /// </summary>
    internal class StorageEntry
    {
        private int id;
        private string name = string.Empty;
        private byte entryType;
        private byte color = 1;
        private int leftSibling = -1;
        private int rightSibling = -1;
        private int childId = -1;
        private byte[] clsid = new byte[16];
        private uint startSector = 0xFFFFFFFE;
        private ulong size;
        private List<StorageEntry> children = new List<StorageEntry>();

        public int GetId() { return id; }
        public void SetId(int value) { id = value; }

        public string GetName() { return name; }
        public void SetName(string value) { name = value; }

        public byte GetEntryType() { return entryType; }
        public void SetEntryType(byte value) { entryType = value; }

        public byte GetColor() { return color; }
        public void SetColor(byte value) { color = value; }

        public int GetLeftSibling() { return leftSibling; }
        public void SetLeftSibling(int value) { leftSibling = value; }

        public int GetRightSibling() { return rightSibling; }
        public void SetRightSibling(int value) { rightSibling = value; }

        public int GetChildId() { return childId; }
        public void SetChildId(int value) { childId = value; }

        public byte[] GetClsid() { return clsid; }
        public void SetClsid(byte[] value) { clsid = value; }

        public uint GetStartSector() { return startSector; }
        public void SetStartSector(uint value) { startSector = value; }

        public ulong GetSize() { return size; }
        public void SetSize(ulong value) { size = value; }

        /// <summary>
        /// Stream content. Only entries of type 2 with Data set are placed in sectors.
        /// </summary>
        public byte[]? Data { get; set; }

        public List<StorageEntry> GetChildren() { return children; }
        public void SetChildren(List<StorageEntry> value) { children = value; }
    }

    /// <summary>
    /// Shared by the root-level helpers: Properties collects the root's records in call order, and
    /// Entries becomes the flat directory list.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct WriterState
    {
        public StorageEntry RootStorage;
        public List<(ushort PropType, ushort PropTag, uint Flags, byte[] Value)> Properties;
        public List<(string DisplayName, string EmailAddress, int RecipientType)> Recipients;
        public int NextEntryId;
        public List<StorageEntry> Entries;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct RecipientState
    {
        public StorageEntry Storage;
        public List<(ushort PropType, ushort PropTag, uint Flags, byte[] Value)> Properties;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct AttachmentState
    {
        public StorageEntry Storage;
        public List<(ushort PropType, ushort PropTag, uint Flags, byte[] Value)> Properties;
    }
}
