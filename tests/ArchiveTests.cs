/*
 * Tests that write OLM, NSF and Zimbra archives with the library's writers, read them back with
 * its readers, and check folder trees, counts, note ids and conversions to PST, mbox, EML and
 * back. xUnit builds a new instance for each test, so each test gets its own temporary directory.
 * P maps file names into that directory, and Dispose deletes it recursively, together with every
 * split part and export folder a test left there. The Message helper gives every test the same
 * sender, so only the subject and body vary.
 */
using System.Globalization;
using System.Text;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.Conversion;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.DataFile.Zimbra;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.Mbox;
using Ixsazo.Mail.Nsf;
using Ixsazo.Mail.Olm;
using Ixsazo.Mail.Zimbra;
using Xunit;

namespace Tests;

/// <summary>
/// OLM, NSF and Zimbra archives (jobs F2, F3, F4). Under the hidden-string stand-in, NsfWriter names its
/// items and OutlookMessage writes its EML headers with the stand-in's tokens, so these tests check what
/// round-trips through the library's own readers: counts, folders, ids and the plain parts.
/// </summary>
public sealed class ArchiveTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("archives").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string P(string name) => Path.Combine(dir, name);

    private static OutlookMessage Message(string subject, string body = "body")
        => new OutlookMessage { Subject = subject, SenderEmailAddress = "alice@example.com", SenderName = "Alice", Body = body };

    [Fact]
    public void F2_OlmWrittenReadAndRoundTrippedThroughPst()
    {
        // The second attachment has null Data, which checks that the OLM writer accepts it and
        // that the reader gives back an empty array (asserted below), not null.
        var first = Message("First");
        first.DeliveryTime = new DateTime(2024, 3, 15, 10, 30, 0);
        first.Recipients.Add(new MailApiRecipient("bob@example.com", "Bob", MailApiRecipientType.Cc));
        first.Attachments.Add(new MailApiAttachment("a.bin", new byte[] { 1, 2, 3 }, "application/octet-stream"));
        first.Attachments.Add(new MailApiAttachment { FileName = "empty.bin", Data = null });
        using (var writer = new OlmWriter(P("a.olm")))
        {
            writer.AddCategory("Red", "preset0");
            writer.AddMessage("Inbox", first, "Red");
            // Writing to "Inbox/Sub" creates Sub under the existing Inbox, so the hierarchy read
            // back has a single top folder with a single child.
            writer.AddMessage("Inbox/Sub", Message("Second"));
        }

        using (var archive = OlmArchive.FromFile(P("a.olm")))
        {
            var inbox = Assert.Single(archive.FolderHierarchy);
            var sub = Assert.Single(inbox.SubFolders);
            Assert.Same(inbox, sub.Parent);
            Assert.Equal("Inbox/Sub", sub.Path);
            Assert.Equal("Second", Assert.Single(sub.EnumerateMapiMessages()).Subject);
            var back = Assert.Single(inbox.EnumerateMapiMessages());
            Assert.Equal(first.DeliveryTime, back.DeliveryTime);
            Assert.Equal(MailApiRecipientType.Cc, Assert.Single(back.Recipients).RecipientType);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Attachments[0].Data);
            Assert.Empty(back.Attachments[1].Data);
        }

        // OLM -> PST -> OLM; a message in the PST's root goes along too.
        using (var pst = OutlookDataFile.FromOlm(P("a.olm"), P("a.pst")))
            pst.RootFolder.AddMessage(Message("At root"));
        // The three messages are First, Second and the one added at the PST's root.
        Assert.Equal(3, PstToOlmConverter.Convert(P("a.pst"), P("b.olm")));
        using (var again = OlmArchive.FromFile(P("b.olm")))
            Assert.Equal("At root", Assert.Single(again.FolderHierarchy.Single(f => f.Name == "Mailbox - Primary").Messages).Subject);
        // Folder paths are written below the PST's root, so a second PST keeps Inbox at Inbox.
        using var second = OutlookDataFile.FromOlm(P("b.olm"), P("b.pst"));
        var inboxAgain = second.RootFolder.GetSubFolder("Inbox");
        Assert.Equal("First", Assert.Single(inboxAgain.GetMessages()).Subject);
        Assert.Equal("Second", Assert.Single(inboxAgain.GetSubFolder("Sub").GetMessages()).Subject);
    }

    [Fact]
    public void F2_OlmFolderPathWithBackslashesAndDatesUnderAnotherCalendar()
    {
        var message = Message("Back");
        message.DeliveryTime = new DateTime(2024, 3, 15, 10, 30, 0);
        var culture = CultureInfo.CurrentCulture;
        // The Thai culture uses the Buddhist calendar, so 2024 formats as 2567 (2024 + 543). If
        // the writer formatted dates with the current culture, the delivery time read back would
        // be 543 years off. The finally block restores the culture so other tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            using var writer = new OlmWriter(P("b.olm"));
            // Backslash separators, plus a leading and a trailing one, must come back as the plain
            // path "Inbox/Sub".
            writer.AddMessage("\\Inbox\\Sub\\", message);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        using var archive = OlmArchive.FromFile(P("b.olm"));
        var sub = Assert.Single(Assert.Single(archive.FolderHierarchy).SubFolders);
        Assert.Equal("Inbox/Sub", sub.Path);
        Assert.Equal(message.DeliveryTime, Assert.Single(sub.EnumerateMapiMessages()).DeliveryTime);
    }

    [Fact]
    public void F3_NsfWrittenReadConvertedSplitAndMerged()
    {
        using (var writer = new NsfWriter(P("a.nsf"), "Mail DB"))
        {
            for (int i = 0; i < 3; i++)
            {
                var message = Message("S" + i, new string('x', 300));
                message.Recipients.Add(new MailApiRecipient("bob@example.com", "Bob", MailApiRecipientType.To));
                writer.AddMessage(message);
            }
        }

        using var storage = NsfStorage.FromFile(P("a.nsf"));
        Assert.Equal("Mail DB", storage.DatabaseTitle);
        // The writer numbers notes from 0x800 upward, one per message in the order added: 0x800,
        // 0x801 and 0x802 for three messages.
        Assert.Equal(new uint[] { 0x800, 0x801, 0x802 }, storage.NoteHeaders.Select(n => n.NoteId));
        Assert.Single(storage.FindMessages(n => n.NoteId == 0x801));
        Assert.Equal(3, storage.GetAllMessages().Count());

        storage.ConvertToPst(P("a.pst"));
        using (var pst = OutlookDataFile.FromFile(P("a.pst"), false))
            Assert.Equal(3, pst.RootFolder.GetSubFolder("Lotus Notes Archive").GetMessages().Count);
        storage.ConvertToMbox(P("a.mbox"));
        using (var mbox = MboxArchive.FromFile(P("a.mbox")))
            Assert.Equal(3, mbox.MessageCount);

        var parts = storage.SplitByCount(2, P("parts"));
        // Splitting three notes by a count of 2 gives a part of two notes and a part of one. Each
        // part is opened and disposed inside the lambda so that its file is closed before Merge
        // reads it.
        Assert.Equal(new[] { 2, 1 }, parts.Select(p => { using var s = NsfStorage.FromFile(p); return s.GetTotalNotesCount(); }));
        // Each part numbers its notes from 0x800 again, so merging without dedupe keeps all three.
        Assert.Equal(3, NsfStorage.Merge(parts, P("merged.nsf"), deduplicate: false));
        using (var merged = new NotesStorageFacility(P("merged.nsf")))
            Assert.Equal(3, merged.EnumerateMessages().Count());
    }

    [Fact]
    public void F3_NsfSplitIntoStartsANewPartAtTheSizeLimit()
    {
        using (var writer = new NsfWriter(P("a.nsf")))
            for (int i = 0; i < 3; i++) writer.AddMessage(Message("S" + i));
        using var storage = NsfStorage.FromFile(P("a.nsf"));
        // With a limit of 1, every note starts a new part, so three notes give three parts.
        Assert.Equal(3, storage.SplitInto(1, P("parts")).Count);
    }

    [Fact]
    public void F3_NotesDateRoundTripsTheDay()
    {
        var date = new DateTime(2024, 3, 15, 10, 30, 15, DateTimeKind.Utc);
        Assert.Equal(date, NotesDate.FromBytes(NotesDate.ToBytes(date)));
        // Eight zero bytes read back as DateTime.MinValue instead of throwing.
        Assert.Equal(DateTime.MinValue, NotesDate.FromBytes(new byte[8]));
    }

    [Fact]
    public void F3_NsfCodecNotesReadByDataFileFacilityAndExported()
    {
        var note = new NsfNote { NoteId = 0x900 };
        // Local helper that adds a text item whose bytes are the UTF-8 form of the value.
        void Item(string name, string value) => note.Items.Add(new NsfItem { Text = name, RawBytes = Encoding.UTF8.GetBytes(value) });
        Item("Subject", "Codec note");
        Item("From", "Alice Example <alice@example.com>");
        Item("SendTo", "bob@example.com; carol@example.com");
        Item("Body", "Hello from Notes");
        // An object item named with the $FILE prefix is read back as an attachment whose file name
        // has that prefix removed, "doc.txt".
        note.Items.Add(new NsfItem { Text = "$FILEdoc.txt", ItemType = Ixsazo.Mail.DataFile.Nsf.NsfItemType.Object, RawBytes = new byte[] { 7, 8 } });
        using (var file = File.Create(P("codec.nsf")))
            NsfCodec.WriteNotes(file, new[] { note });

        // Qualified with the DataFile.Nsf namespace to use that namespace's facility, which reads
        // the notes NsfCodec wrote. The unqualified NotesStorageFacility above resolves through
        // the imported namespaces instead.
        using var facility = new Ixsazo.Mail.DataFile.Nsf.NotesStorageFacility(P("codec.nsf"));
        var message = Assert.Single(facility.GetAllMessages());
        Assert.Equal("Codec note", message.Subject);
        Assert.Equal("alice@example.com", message.From.Address);
        // The SendTo value holds two addresses separated by a semicolon, which the reader turns
        // into two To recipients.
        Assert.Equal(2, message.To.Count);
        Assert.Equal("Hello from Notes", message.Body);
        Assert.Equal("doc.txt", Assert.Single(message.Attachments).FileName);

        facility.ExportTo(P("eml"));
        var eml = File.ReadAllText(Assert.Single(Directory.GetFiles(P("eml"), "*.eml")));
        Assert.Equal("Codec note", MailMessage.FromEml(eml).Subject);
        using var pst = OutlookDataFile.Create(P("codec.pst"));
        facility.ExportTo(pst);
        Assert.Single(pst.RootFolder.GetSubFolder("Lotus Notes Archive").GetMessages());
    }

    [Fact]
    public void F4_ZimbraWrittenReadSearchedConvertedSplitAndMerged()
    {
        using (var writer = ZimbraArchive.Create(P("a.tgz")))
        {
            writer.AddFolder("Inbox");
            writer.AddMessage("Inbox", Message("Hello"));
            // A flush in between leaves no end marker ahead of the later entries.
            writer.Flush();
            writer.AddMessage("Inbox/Sub", Message("World"));
            writer.AddFile("Inbox/plain.eml", Encoding.UTF8.GetBytes("From: dave@example.com\r\nSubject: Plain report\r\nMessage-ID: <p1@example.com>\r\n\r\nbody\r\n"));
            writer.AddFile("Contacts/a.vcf", Encoding.UTF8.GetBytes("BEGIN:VCARD\r\nEND:VCARD\r\n"));
            writer.AddFile("Calendar/b.ics", Encoding.UTF8.GetBytes("BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n"));
        }

        using var archive = ZimbraArchive.FromFile(P("a.tgz"));
        // The five items are the two written messages, plain.eml, the vCard and the calendar file.
        // Of these, only the first three count as messages.
        Assert.Equal(5, archive.GetTotalItemsCount());
        Assert.Equal(3, archive.EnumerateMessages().Count());
        Assert.Equal("Inbox/Sub/2_2_World.eml", Assert.Single(archive.FindMessages(i => i.FolderPath == "Inbox/Sub")).EntryPath);
        Assert.Single(archive.Search("report"));

        archive.ConvertToPst(P("a.pst"));
        using (var pst = OutlookDataFile.FromFile(P("a.pst"), false))
        {
            var inbox = pst.RootFolder.GetSubFolder("Zimbra Mailbox").GetSubFolder("Inbox");
            // Inbox holds the Hello message and the plain report. World sits in the Sub folder
            // below it.
            Assert.Equal(2, inbox.GetMessages().Count);
            Assert.Single(inbox.GetSubFolder("Sub").GetMessages());
        }

        archive.ExportTo(P("files"));
        Assert.Equal(5, Directory.GetFiles(P("files"), "*", SearchOption.AllDirectories).Length);

        // With a limit of 1, each of the five items goes into its own part.
        Assert.Equal(5, archive.SplitInto(1, P("sized")).Count);
        var parts = archive.SplitByCount(2, P("parts"));
        // Five items split by a count of 2 give parts of 2, 2 and 1.
        Assert.Equal(3, parts.Count);
        // The contact, the calendar and the two messages without readable headers each keep their own key.
        Assert.Equal(5, ZimbraArchive.Merge(parts.Concat(parts), P("merged.tgz")));
        using var reader = new ZimbraMessageReader(P("merged.tgz"));
        Assert.True(reader.Advance());
    }

    [Fact]
    public void F4_TgzReaderExportsWhatZimbraWriterWrote()
    {
        using (var writer = ZimbraArchive.Create(P("a.tgz")))
        {
            writer.AddFolder("Inbox");
            writer.AddMessage("Inbox/Sub", Message("World"));
            // TgzReader picks its messages by the hidden table's mail extension; the entry is named with it.
            writer.AddFile("Inbox/Sub/plain" + StringTables.StringTable.eub(), Encoding.UTF8.GetBytes("From: dave@example.com\r\nSubject: Plain report\r\n\r\nbody\r\n"));
        }

        using var reader = new TgzReader(P("a.tgz"));
        reader.ExportTo(P("out"));
        Assert.Equal(3, reader.GetTotalItemsCount());
        Assert.True(File.Exists(Path.Combine(P("out"), "Inbox", "Sub", "1_1_World.eml")));
        using var pst = OutlookDataFile.Create(P("t.pst"));
        reader.ExportTo(pst, "Zimbra Migration");
        // The PST folder named in ExportTo becomes the top, and the archive's folder path
        // Inbox/Sub is rebuilt below it.
        var sub = pst.RootFolder.GetSubFolder("Zimbra Migration").GetSubFolder("Inbox").GetSubFolder("Sub");
        Assert.Equal("Plain report", Assert.Single(sub.GetMessages()).Subject);
    }
}
