/*
 * Round-trip tests for the mail library's file formats: MSG compound files, the compound file
 * writer and reader themselves, TNEF, vCard, iCalendar, tasks, notes, distribution lists and entry
 * IDs. MSG output is read back by ReadMsg and Properties, a reader built in this file on
 * CompoundFileReader, which rebuilds an OutlookMessage from the property tables and value streams.
 * The message Sample builds is exactly what AssertSample expects after a round trip. xUnit creates
 * a new instance for each test, so each test gets a fresh temp folder that Dispose deletes.
 */
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Tnef;
using System.Text;
using StringTables;
using Xunit;

namespace Tests;

public class MsgTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("msgtests").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Builds a message from alice, To bob and Cc carol, with a non-ASCII subject and one binary
    /// attachment; AssertSample checks exactly these values.
    /// </summary>
    private static OutlookMessage Sample(byte[] data)
    {
        var message = new OutlookMessage("alice@example.com", "bob@example.com", "Quarterly ü", "Body line");
        message.AddRecipient("carol@example.com", "Carol", MailApiRecipientType.Cc);
        message.AddAttachment("report.bin", data, "application/octet-stream");
        return message;
    }

    /// <summary>
    /// A seeded Random gives the same bytes for the same length and seed on every run.
    /// </summary>
    private static byte[] Bytes(int length, int seed = 1)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Reads an MSG's standard streams with the compound file reader: MsgReader finds its streams
    /// by hidden names, so under the stand-in it reads none.
    /// </summary>
    internal static OutlookMessage ReadMsg(Stream stream)
    {
        using var cfb = new CompoundFileReader(stream);
        // The top-level children hold the message's property table and value streams, plus the
        // recipient and attachment storages that are matched by prefix below.
        var root = cfb.EnumerateChildren(cfb.GetRootEntry()).ToList();
        var message = new OutlookMessage();
        // The top-level property table starts after a 32-byte header; the recipient and attachment
        // tables below use an 8-byte one.
        foreach (var property in Properties(cfb, root, 32).Values) message.SetProperty(property);
        // Sorting the storages by name gives the recipient order AssertSample expects, bob before
        // carol.
        foreach (var entry in root.Where(e => e.GetName().StartsWith("__recip_version1.0_#")).OrderBy(e => e.GetName()))
        {
            var p = Properties(cfb, cfb.EnumerateChildren(entry).ToList(), 8);
            // The arguments follow MailApiRecipient's (address, display name, type) order, taken
            // from three properties of the storage.
            message.Recipients.Add(new MailApiRecipient(p[0x3003001Fu].GetString(), p[0x3001001Fu].GetString(), (MailApiRecipientType)p[0x0C150003u].GetInt32()));
        }
        foreach (var entry in root.Where(e => e.GetName().StartsWith("__attach_version1.0_#")).OrderBy(e => e.GetName()))
        {
            var p = Properties(cfb, cfb.EnumerateChildren(entry).ToList(), 8);
            // AssertSample shows the first two arguments become FileName and Data.
            message.Attachments.Add(new MailApiAttachment(p[0x3707001Fu].GetString(), p[0x37010102u].GetBinary(), p[0x370E001Fu].GetString()));
        }
        return message;
    }

    /// <summary>
    /// Parses one __properties_version1.0 stream. After the header bytes it holds 16-byte records,
    /// each with the tag in bytes 0–3 and an inline value in bytes 8–15. Variable-length values
    /// come from the __substg1.0_ stream named by the tag in eight hex digits, or are empty when no
    /// such stream exists. The tag's low 16 bits choose how the value becomes an object; unlisted
    /// types keep the inline value's low 32 bits as an int. Example: tag 0x66030014 has type
    /// 0x0014, so 1L &lt;&lt; 40 comes back whole as a long.
    /// </summary>
    private static Dictionary<uint, MailApiProperty> Properties(CompoundFileReader cfb, List<DirectoryEntry> entries, int header)
    {
        byte[] table = cfb.ReadStream(entries.Single(e => e.GetName() == "__properties_version1.0"));
        var properties = new Dictionary<uint, MailApiProperty>();
        // A trailing fragment shorter than 16 bytes is dropped by the loop bound.
        for (int offset = header; offset + 16 <= table.Length; offset += 16)
        {
            uint tag = BitConverter.ToUInt32(table, offset);
            long value = BitConverter.ToInt64(table, offset + 8);
            byte[] data = entries.FirstOrDefault(e => e.GetName() == $"__substg1.0_{tag:X8}") is { } s ? cfb.ReadStream(s) : [];
            // A repeated tag overwrites the earlier entry.
            properties[tag] = new MailApiProperty(tag, (tag & 0xFFFF) switch
            {
                0x001F => Encoding.Unicode.GetString(data).TrimEnd('\0'),
                0x001E => Encoding.UTF8.GetString(data).TrimEnd('\0'),
                0x0102 => data,
                0x0014 => value,
                0x0040 => DateTime.FromFileTimeUtc(value),
                0x0005 => BitConverter.Int64BitsToDouble(value),
                0x000B => value != 0,
                _ => (object)(int)value,
            });
        }
        return properties;
    }

    private static OutlookMessage ReadMsg(string path)
    {
        using var stream = File.OpenRead(path);
        return ReadMsg(stream);
    }

    /// <summary>
    /// Checks only what Sample set, including recipient order and the Cc type on the second
    /// recipient.
    /// </summary>
    private static void AssertSample(OutlookMessage back, byte[] data)
    {
        Assert.Equal("Quarterly ü", back.Subject);
        Assert.Equal("Body line", back.Body);
        Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, back.Recipients.Select(r => r.EmailAddress));
        Assert.Equal(MailApiRecipientType.Cc, back.Recipients[1].RecipientType);
        var attachment = Assert.Single(back.Attachments);
        Assert.Equal("report.bin", attachment.FileName);
        Assert.Equal(data, attachment.Data);
    }

    [Fact]
    public void M1_MsgRoundTripKeepsFieldsRecipientsAndAttachment()
    {
        byte[] data = Bytes(5000);
        var message = Sample(data);
        // The three extra properties hit the bool, 8-bit string and 64-bit branches of Properties.
        // 1L << 40 needs more than 32 bits, so truncation would show.
        message.SetProperty(new MailApiProperty(0x6601000Bu, true));
        message.SetProperty(new MailApiProperty(0x6602001Eu, "eight bit é"));
        message.SetProperty(new MailApiProperty(0x66030014u, 1L << 40));
        string path = Path.Combine(dir, "x.msg");
        message.Save(path);

        var back = ReadMsg(path);
        AssertSample(back, data);
        Assert.True(back.GetBooleanProperty(0x6601000Bu));
        Assert.Equal("eight bit é", back.GetStringProperty(0x6602001Eu));
        Assert.Equal(1L << 40, back.Properties[0x66030014u].GetInt64());

        // A real start sector and a nonzero size on the root show the file carries a mini stream,
        // where the small property streams are kept.
        using var cfb = new CompoundFileReader(File.OpenRead(path));
        Assert.NotEqual(CompoundFileConstants.EndOfChainId, cfb.GetRootEntry().GetStartSectorId());
        Assert.True(cfb.GetRootEntry().GetStreamSize() > 0);
    }

    [Fact]
    public void CompoundFile_MiniStreamCutoffLongChainsAndDifat()
    {
        // The sizes straddle the mini-stream cutoff: 4095 and 1 fall below it, 4096 sits at it, 0
        // is empty, and 7,500,000 forces a long sector chain.
        byte[] below = Bytes(4095, 2), at = Bytes(4096, 3), tiny = Bytes(1, 4), large = Bytes(7_500_000, 5);
        var writer = new CompoundFileWriter();
        writer.AddStream("below", below);
        writer.AddStream("a/b/at", at);
        writer.AddStream("a/tiny", tiny);
        writer.AddStream("a/empty", Array.Empty<byte>());
        writer.AddStream("large", large);
        var output = new MemoryStream();
        writer.Save(output);

        byte[] file = output.ToArray();
        // In the compound file header, byte 44 holds the FAT sector count, which must exceed the
        // header's 109 DIFAT slots; byte 72 then counts exactly one DIFAT sector. Example:
        // 7,500,000 bytes fill 14,649 sectors of 512 bytes, and at 128 entries per FAT sector that
        // alone needs 115 FAT sectors.
        Assert.True(BitConverter.ToUInt32(file, 44) > 109);
        Assert.Equal(1u, BitConverter.ToUInt32(file, 72));

        using var reader = new CompoundFileReader(new MemoryStream(file));
        // Only the streams under 4096 bytes fill the mini stream, each in whole 64-byte mini sectors.
        Assert.Equal(4096ul + 64, reader.GetRootEntry().GetStreamSize());
        Assert.Equal(below, reader.ReadStream(reader.FindEntry("below")));
        // The path "a/b/at" created nested storages a and b; FindEntry finds the stream by its
        // leaf name alone.
        Assert.Equal(at, reader.ReadStream(reader.FindEntry("at")));
        Assert.Equal(tiny, reader.ReadStream(reader.FindEntry("tiny")));
        Assert.Empty(reader.ReadStream(reader.FindEntry("empty")));
        Assert.Equal(large, reader.ReadStream(reader.FindEntry("large")));

        // Names are sorted because only membership is asserted, not directory order.
        var root = reader.EnumerateChildren(reader.GetRootEntry()).Select(e => e.GetName()).OrderBy(n => n);
        Assert.Equal(new[] { "a", "below", "large" }, root);
        var a = reader.FindEntry("a");
        // "at" is missing here because it sits one level down, under b.
        Assert.Equal(new[] { "b", "empty", "tiny" }, reader.EnumerateChildren(a).Select(e => e.GetName()).OrderBy(n => n));
    }

    [Fact]
    public void CompoundFileReader_UnusedDirectorySlotKeepsStreamIds()
    {
        var writer = new CompoundFileWriter();
        writer.AddStream("only", new byte[] { 1, 2, 3 });
        var output = new MemoryStream();
        writer.Save(output);
        byte[] file = output.ToArray();

        // Move the stream's entry from slot 1 to the unused slot 2 and point the root at it.
        int directory = (BitConverter.ToInt32(file, 48) + 1) * 512;
        Array.Copy(file, directory + 128, file, directory + 256, 128);
        // Byte 66 of an entry is its object type; marking slot 1 unknown turns it into an unused
        // slot.
        file[directory + 128 + 66] = CompoundFileConstants.UnknownObjectType;
        // Byte 76 of the root entry is its child id, now slot 2. The read below succeeds only if
        // slot numbers stay the ids, whatever unused slots lie before them.
        BitConverter.GetBytes(2u).CopyTo(file, directory + 76);

        using var reader = new CompoundFileReader(new MemoryStream(file));
        var entry = Assert.Single(reader.EnumerateChildren(reader.GetRootEntry()));
        Assert.Equal("only", entry.GetName());
        Assert.Equal(new byte[] { 1, 2, 3 }, reader.ReadStream(entry));
    }

    /// <summary>
    /// A MemoryStream that reports no seeking and throws on Position and Length, so a reader given
    /// it must consume the bytes in order.
    /// </summary>
    private sealed class OneWayStream(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Length => throw new NotSupportedException();
    }

    [Fact]
    public void M3_TnefRoundTripThroughFileBytesAndUnseekableStream()
    {
        byte[] data = Bytes(3000, 6);
        var message = Sample(data);
        string path = Path.Combine(dir, "winmail.dat");
        message.SaveAsTnef(path);

        // The same file is read three ways: detection by path, loading by path, and loading from
        // an unseekable stream.
        Assert.True(OutlookMessage.IsTnef(path));
        AssertSample(OutlookMessage.LoadFromTnef(path), data);
        AssertSample(OutlookMessage.FromStream(new OneWayStream(File.ReadAllBytes(path))), data);

        // The in-memory route: bytes straight from the writer into the TNEF reader, with no file.
        var tnef = TnefMessage.FromBytes(TnefMessage.FromOutlookMessage(message).ToBytes(), new TnefLoadOptions());
        AssertSample(tnef.ToOutlookMessage(), data);
        // A message without a class is written as a note.
        var classless = TnefMessage.FromOutlookMessage(new OutlookMessage { MessageClass = " " }).ToBytes();
        Assert.Equal("IPM.Note", TnefMessage.FromBytes(classless, new TnefLoadOptions()).MessageClass);
    }

    [Fact]
    public void TnefPropertiesAfterANamedOrUnlistedTypeReadBack()
    {
        var tnef = TnefMessage.FromOutlookMessage(new OutlookMessage("alice@example.com", "bob@example.com", "Plans", "Body"));
        // One tag has an id in the 0x8000-and-up range and the other has type 0x000A. Both values
        // must come back whole, which needs the reader to stay aligned past each record.
        tnef.Properties.Add(new MailApiProperty(0x80020003, 7));
        tnef.Properties.Add(new MailApiProperty(0x6001000A, new byte[] { 1, 2, 3, 4, 5 }));
        var back = TnefMessage.FromBytes(tnef.ToBytes(), new TnefLoadOptions()).Properties;
        Assert.Equal(7, back.Single(p => p.Tag == 0x80020003).GetInt32());
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, back.Single(p => p.Tag == 0x6001000A).GetBinary());
        // 0x0037001F carries the subject, as the value "Plans" shows.
        Assert.Equal("Plans", back.Single(p => p.Tag == 0x0037001F).GetString());
    }

    [Fact]
    public void String8BodyIsReadInItsCodePage()
    {
        var message = new OutlookMessage();
        // The body is stored as Latin-1 bytes under an 8-bit tag, and 0x3FDE0003 gives code page
        // 28591 (ISO-8859-1). Decoding those bytes as UTF-8 would garble ü, ß and ö.
        message.SetProperty(new MailApiProperty(0x1000001Eu, Encoding.Latin1.GetBytes("Grüße aus Köln")));
        message.SetProperty(new MailApiProperty(0x3FDE0003u, 28591));

        Assert.Equal("Grüße aus Köln", message.Body);
    }

    [Fact]
    public void TnefAttribute_ChecksumIsByteSumAndIsVerified()
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            TnefAttribute.CreateString(TnefLevel.Message, 0x00018004u, "ÿÿ", System.Text.Encoding.Latin1).Write(writer);
        byte[] bytes = stream.ToArray();
        // The layout is the level byte 1, the tag 0x00018004 little-endian, a length of 3 (two
        // bytes plus a terminating zero), then the data.
        Assert.Equal(new byte[] { 1, 0x04, 0x80, 0x01, 0x00, 3, 0, 0, 0, 0xFF, 0xFF, 0 }, bytes[..12]);
        // The checksum is the 16-bit sum of the data bytes: 0xFF + 0xFF + 0x00 = 0x01FE.
        Assert.Equal(0x01FEu, BitConverter.ToUInt16(bytes, 12));

        var reader = new BinaryReader(new MemoryStream(bytes));
        Assert.Equal(0x00018004u, TnefAttribute.Read(reader).Tag);
        // At the end of the stream Read returns null instead of throwing.
        Assert.Null(TnefAttribute.Read(reader));

        // Byte 9 is the first data byte; flipping its low bit makes the sum 0x01FD, which no
        // longer matches the stored 0x01FE.
        bytes[9] ^= 1;
        Assert.Throws<InvalidDataException>(() => TnefAttribute.Read(new BinaryReader(new MemoryStream(bytes))));
    }

    [Fact]
    public void M5_ContactToVCardAndThroughMsg()
    {
        var contact = new MailApiContact("Ann Lee", "ann@example.com", "Acme", "Engineer") { Body = "Met at a fair" };
        contact.PhysicalAddresses.HomeAddress.City = "Lyon";
        string vcf = Path.Combine(dir, "ann.vcf");
        contact.Save(vcf, ContactSaveFormat.VCard);

        // The vCard text comes from hidden strings: the stand-in's tokens stand before each value.
        string text = File.ReadAllText(vcf);
        Assert.Contains(StringTable.VCard_FN() + "Ann Lee", text);
        Assert.Contains(StringTable.VCard_Email() + "ann@example.com", text);
        Assert.EndsWith("Ann Lee", MailApiContact.FromVCard(vcf).NameInfo.DisplayName);
        // An escaped value reads back unescaped; with the stand-in, its Comma token is what is escaped.
        var titled = new MailApiContact("Ann Lee", "ann@example.com", "Acme", "Head" + StringTable.Comma() + " of sales");
        Assert.EndsWith(titled.ProfessionalInfo.Title, MailApiContact.FromVCardString(titled.ToVCard()).ProfessionalInfo.Title);

        string msg = Path.Combine(dir, "ann.msg");
        contact.Save(msg, ContactSaveFormat.Msg);
        // The contact's MSG goes through this file's reader and back to a contact, and each field
        // set above must survive, including the nested home city.
        var back = ReadMsg(msg).ToContact();
        Assert.Equal("Ann Lee", back.NameInfo.DisplayName);
        Assert.Equal("ann@example.com", back.ElectronicAddresses.Email1.EmailAddress);
        Assert.Equal("Acme", back.ProfessionalInfo.CompanyName);
        Assert.Equal("Engineer", back.ProfessionalInfo.Title);
        Assert.Equal("Met at a fair", back.Body);
        Assert.Equal("Lyon", back.PhysicalAddresses.HomeAddress.City);
    }

    [Fact]
    public void Contact_PhotoAttachmentIsNotDuplicated()
    {
        var message = new OutlookMessage { Subject = "Ann" };
        message.AddAttachment(StringTable.ContactPhotoFileNameMarker(), new byte[] { 9, 8, 7 }, "image/jpeg");

        // Two contact-to-message passes: the photo attachment must stay single with its bytes
        // unchanged, not be added again on each pass.
        var again = message.ToContact().GetUnderlyingMessage().ToContact().GetUnderlyingMessage();

        Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(again.Attachments).Data);
    }

    [Fact]
    public void M5_AppointmentToICalendarAndThroughMsg()
    {
        var start = new DateTime(2025, 1, 2, 9, 30, 0, DateTimeKind.Utc);
        // The subject, location, body and names contain ';', ',', a newline and a backslash, the
        // characters iCalendar text escaping covers, so reading back tests both escaping and
        // unescaping.
        var appointment = new MailApiCalendar("Room 1", "Planning; Q3", "Agenda,\nnotes \\n", start, start.AddHours(1), "org@example.com",
            new[] { new MailApiRecipient("x@example.com", "X", MailApiRecipientType.To), new MailApiRecipient("y@example.com", "Y, Why", MailApiRecipientType.Cc) });
        appointment.Organizer.DisplayName = "Olga; Org";
        string ics = Path.Combine(dir, "p.ics");
        appointment.Save(ics, AppointmentSaveFormat.Ics);

        var back = MailApiCalendar.FromICalendar(ics);
        Assert.Equal(("Planning; Q3", "Room 1", "Agenda,\nnotes \\n"), (back.Subject, back.Location, back.Body));
        Assert.Equal((start, start.AddHours(1)), (back.StartDate, back.EndDate));
        Assert.Equal(("org@example.com", "Olga; Org"), (back.Organizer.EmailAddress, back.Organizer.DisplayName));
        Assert.Equal(new[] { ("x@example.com", "X", MailApiRecipientType.To), ("y@example.com", "Y, Why", MailApiRecipientType.Cc) },
            back.Attendees.Select(a => (a.EmailAddress, a.DisplayName, a.RecipientType)));
        Assert.Equal(appointment.Uid, back.Uid);
        Assert.Contains("\r\nTRANSP:OPAQUE\r\n", File.ReadAllText(ics));

        // The two attendees become the underlying message's two recipients; the organizer is not
        // counted among them.
        Assert.Equal(2, appointment.GetUnderlyingMessage().Recipients.Count);
        string msg = Path.Combine(dir, "p.msg");
        appointment.Save(msg, AppointmentSaveFormat.Msg);
        var fromMsg = ReadMsg(msg).ToCalendar();
        // The MSG route keeps the subject, location, start time and Uid.
        Assert.Equal(("Planning; Q3", "Room 1", start, appointment.Uid), (fromMsg.Subject, fromMsg.Location, fromMsg.StartDate, fromMsg.Uid));
        Assert.Equal(new[] { "x@example.com", "y@example.com" }, fromMsg.Attendees.Select(a => a.EmailAddress));
        // All-day is the appointment sub-type (0x8215), not the colour (0x8214) beside it.
        var allDay = new OutlookMessage { MessageClass = "IPM.Appointment" };
        allDay.SetProperty(new MailApiProperty(0x8215000B, true));
        // The neighbouring property is set to 0, so reading the wrong tag would give false.
        allDay.SetProperty(new MailApiProperty(0x82140003, 0));
        Assert.True(allDay.ToCalendar().IsAllDay);

        // Two events in one collection share a single VCALENDAR wrapper, each in its own VEVENT.
        string both = new MailApiCalendarCollection(new[] { appointment, back }).ToICalendar();
        Assert.Equal(2, both.Split("\r\n").Count(l => l == "BEGIN:VEVENT"));
        Assert.Equal(1, both.Split("\r\n").Count(l => l == "END:VCALENDAR"));
        // Every line ends in CRLF, as iCalendar asks.
        Assert.DoesNotContain('\n', (both + File.ReadAllText(ics)).Replace("\r\n", ""));
    }

    [Fact]
    public void M5_TaskNoteAndDistributionListThroughMsg()
    {
        // Whole UTC days keep DueDate exactly comparable after the round trip.
        var task = new MailApiTask("Do it", "now", DateTime.UtcNow.Date, DateTime.UtcNow.Date.AddDays(3))
        { Priority = MailApiTaskPriority.High, Status = MailApiTaskStatus.InProgress, PercentComplete = 0.5 };
        // High maps to message priority 1, and message priority -1 maps back to Low.
        Assert.Equal(1, task.GetUnderlyingMessage().Priority);
        Assert.Equal(MailApiTaskPriority.Low, new OutlookMessage { Priority = -1 }.ToTask().Priority);
        string path = Path.Combine(dir, "t.msg");
        task.Save(path);
        var taskBack = ReadMsg(path).ToTask();
        Assert.Equal((MailApiTaskPriority.High, MailApiTaskStatus.InProgress, 0.5), (taskBack.Priority, taskBack.Status, taskBack.PercentComplete));
        Assert.Equal(task.DueDate, taskBack.DueDate);

        // Each item is saved to the same path and read back before the next one replaces it.
        new MailApiNote("Sticky", "text", NoteColor.Blue).Save(path);
        var note = ReadMsg(path).ToNote();
        Assert.Equal(("Sticky", NoteColor.Blue), (note.Subject, note.Color));

        var list = new MailApiDistributionList("Team", "body");
        list.AddMember("A", "a@example.com");
        list.AddMember("B", "b@example.com");
        list.Save(path);
        var listBack = ReadMsg(path).ToDistributionList();
        Assert.Equal("Team", listBack.DisplayName);
        // Members are found with Contains, so their order is not checked.
        Assert.Contains(listBack.Members, m => m.EmailAddress == "a@example.com" && m.DisplayName == "A");
        Assert.Contains(listBack.Members, m => m.EmailAddress == "b@example.com");
    }

    [Fact]
    public void M6_EntryIdRoundTripsAndRejectsMalformedIds()
    {
        Guid store = MailApiEntryId.GenerateStoreGuid();
        // An ID built from nid 0x200024 and a freshly generated store GUID is exactly
        // StandardEntryIdSize bytes long.
        byte[] id = MailApiEntryId.Create(0x200024u, store);
        Assert.Equal(MailApiEntryId.StandardEntryIdSize, id.Length);

        Assert.True(MailApiEntryId.TryParse(id, out uint nid, out Guid guid));
        Assert.Equal((0x200024u, store), (nid, guid));
        // Both the plain and the hex string forms parse back to the same nid and store.
        foreach (string text in new[] { MailApiEntryId.CreateString(7u, store), MailApiEntryId.CreateHexString(7u, store) })
        {
            Assert.True(MailApiEntryId.TryParseString(text, out nid, out guid));
            Assert.Equal((7u, store), (nid, guid));
        }
        Assert.Equal(id, MailApiEntryId.FromBase64String(MailApiEntryId.ToBase64String(id)));
        Assert.Equal(id, MailApiEntryId.FromHexString(MailApiEntryId.ToHexString(id)));

        // A 23-byte array, text that is not an ID and valid base64 of only 12 bytes are each
        // rejected with false, not an exception.
        Assert.False(MailApiEntryId.TryParse(new byte[23], out _, out _));
        Assert.False(MailApiEntryId.TryParseString("not an id", out _, out _));
        Assert.False(MailApiEntryId.TryParseString(Convert.ToBase64String(new byte[12]), out _, out _));
    }
}
