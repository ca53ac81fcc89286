/*
 * Tests reading, writing and converting mailbox formats: MBOX files and streams, Thunderbird
 * folder trees, Apple Mail EMLX files, and detection of a file's format from its content. Each
 * test writes its inputs into a private temp directory through the library itself, reads them
 * back, and compares message bodies, counts or folder layout. Conversions to and from PST are
 * checked by opening the PST and walking its folders. The helpers build small messages and trim
 * bodies, so line endings added on save do not affect comparisons.
 */
using System.IO.Compression;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.Conversion;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Emlx;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mbox;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.Olm;
using Ixsazo.Mail.Thunderbird;
using Ixsazo.Mail.Tools;
using StringTables;
using Xunit;

namespace Tests;

/// <summary>
/// MBOX (F1), Thunderbird (F5), Apple Mail EMLX (F6) and format detection (F7). With the string
/// table stand-in, OutlookMessage's EML keeps only the body, so messages are told apart by body.
/// </summary>
public class MboxTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own fresh
    /// directory, and Dispose deletes it with all its contents afterwards.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("mboxtests").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Resolves a file or folder name inside this test's directory.
    /// </summary>
    private string P(string name) => Path.Combine(dir, name);

    private static OutlookMessage Msg(string subject, string body) =>
        new OutlookMessage { Subject = subject, Body = body, SenderEmailAddress = "alice@example.com" };

    private static string[] Bodies(IEnumerable<OutlookMessage> messages) =>
        messages.Select(m => m.Body.Trim()).ToArray();

    /// <summary>
    /// Writes three messages. The using declaration disposes the archive when the method returns,
    /// so the file is complete before callers open it. The middle body has two lines and begins
    /// with StringTable.evh(), testing that such a line stays inside its message.
    /// </summary>
    private string WriteThree()
    {
        string path = P("three.mbox");
        using var archive = MboxArchive.Create(path, null);
        archive.AddMessage(Msg("first", "body one"));
        archive.AddMessage(Msg("second", StringTable.evh() + " marker line\r\nafter"));
        archive.AddMessage(Msg("third", "body three"));
        return path;
    }

    [Fact]
    public void F1_MboxWriteReadAndPstRoundTrip()
    {
        string path = WriteThree();

        using (var archive = MboxArchive.FromFile(path))
        {
            // MessageCount, the full enumeration and the info-only enumeration must all agree on
            // three messages.
            Assert.Equal(3, archive.MessageCount);
            var read = archive.EnumerateMessages().ToList();
            Assert.Equal("body one", read[0].Body.Trim());
            Assert.Contains(StringTable.evh() + " marker line", read[1].Body);
            // The text after the line break must stay in the second message rather than start a
            // new one or be lost.
            Assert.EndsWith("after", read[1].Body.Trim());
            Assert.Equal(3, archive.EnumerateMessageInfo().Count());
        }

        // Both converters return the number of messages written, and going MBOX to PST to MBOX
        // must keep subjects and bodies in the same order.
        Assert.Equal(3, MboxToPstConverter.Convert(path, P("a.pst")));
        Assert.Equal(3, PstToMboxConverter.Convert(P("a.pst"), P("back.mbox")));

        using var first = MboxArchive.FromFile(path);
        using var back = MboxArchive.FromFile(P("back.mbox"));
        var before = first.EnumerateMessages().ToList();
        var after = back.EnumerateMessages().ToList();
        Assert.Equal(before.Select(m => m.Subject), after.Select(m => m.Subject));
        Assert.Equal(Bodies(before), Bodies(after));
    }

    [Fact]
    public void F1_PstExportToMboxIncludesRootFolderMessages()
    {
        using (var pst = OutlookDataFile.Create(P("root.pst")))
        {
            // One message sits directly in the root folder and one in a subfolder. The export
            // count of two and the expected order show the root folder's messages come before its
            // subfolders'.
            pst.RootFolder.AddMessage(Msg("root", "in the root"));
            pst.RootFolder.AddSubFolder("Sub").AddMessage(Msg("sub", "in a folder"));
            Assert.Equal(2, pst.ExportToMbox(P("root.mbox")));
        }

        using var reader = MboxReader.OpenFile(P("root.mbox"));
        Assert.Equal(new[] { "in the root", "in a folder" }, Bodies(reader.ReadMessages()));
    }

    [Fact]
    public void F1_ReadingAStreamThatCannotSeekGoesOnAfterTheFirstMessage()
    {
        // The compressing GZipStream is created with leaveOpen true and disposed before rewinding,
        // which writes the gzip trailer and leaves the MemoryStream usable for reading.
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress, true))
            gzip.Write(File.ReadAllBytes(WriteThree()));
        packed.Position = 0;

        // A decompressing GZipStream cannot seek, so the reader must keep its place in the stream
        // between ReadNextMessage and the later ReadMessages call.
        using var reader = new MboxReader(new GZipStream(packed, CompressionMode.Decompress));
        Assert.Equal("body one", reader.ReadNextMessage()!.Body.Trim());
        // Once the first message has been taken, only the remaining two are expected, the last
        // being body three.
        var rest = reader.ReadMessages().ToList();
        Assert.Equal(2, rest.Count);
        Assert.Equal("body three", rest[1].Body.Trim());
    }

    [Fact]
    public void F1_SplitIntoFilesKeepsWholeMessages()
    {
        // With the stand-in the chunk number format is a token, so every chunk gets the same
        // name: one chunk large enough for all messages is used.
        string path = WriteThree();
        using var reader = MboxReader.OpenFile(path);
        // 1 << 20 is 1,048,576 bytes, far more than three short messages, so exactly one chunk is
        // expected.
        var chunk = Assert.Single(reader.SplitIntoFiles(1 << 20, P("chunks")));

        using var split = MboxReader.OpenFile(chunk);
        // The chunk must hold the same bodies, in the same order, as the source file.
        Assert.Equal(Bodies(reader.ReadMessages()), Bodies(split.ReadMessages()));
    }

    [Fact]
    public void F5_ThunderbirdMailboxAddSearchSplitMergeConvert()
    {
        using var mailbox = ThunderbirdMailbox.Create(P("Mail"));
        // A nested folder path is stored in Thunderbird layout: a file named Work inside an
        // Inbox.sbd directory, as the file check below expects.
        mailbox.CreateFolder("Inbox/Work");
        mailbox.AddMessage(Msg("one", "alpha text"));
        mailbox.AddMessage("Inbox/Work", Msg("two", "beta text"));
        mailbox.AddMessage("Inbox/Work", Msg("three", "gamma text"));

        Assert.True(File.Exists(P("Mail/Inbox.sbd/Work")));
        Assert.Equal(3, mailbox.TotalMessagesCount);
        // Search finds BETA in "beta text", so matching ignores case.
        Assert.Equal("beta text", Assert.Single(mailbox.Search("BETA")).Body.Trim());
        // The lowercase folder path still finds Inbox/Work, and the predicate keeps every message
        // that has content.
        Assert.Equal(2, mailbox.FindMessages(s => s.ContentLength > 0, "inbox/work").Count);

        // Splitting three messages at two per part gives two parts. Merging them without
        // deduplication must restore all three, with both Work messages back in one folder.
        var parts = mailbox.SplitByCount(2, P("split"));
        Assert.Equal(2, parts.Count);
        Assert.Equal(3, ThunderbirdMailbox.Merge(parts.ToArray(), P("merged"), deduplicate: false));
        using (var merged = ThunderbirdMailbox.Open(P("merged")))
            Assert.Equal(2, merged.GetFolder("Inbox/Work")!.GetMessageCount());

        // The PST puts the mailbox under a Thunderbird Archive folder that mirrors the folder
        // tree: Inbox holds the one top-level message and Work holds the other two.
        mailbox.ConvertToPst(P("tb.pst"));
        using var pst = OutlookDataFile.FromFile(P("tb.pst"));
        var inbox = pst.RootFolder.GetSubFolder("Thunderbird Archive", true)!.GetSubFolder("Inbox", true)!;
        Assert.Equal("alpha text", Assert.Single(inbox.GetMessages()).Body.Trim());
        Assert.Equal(2, inbox.GetSubFolder("Work", true)!.ContentCount);
    }

    [Fact]
    public void F5_CompactToAnOutputPathLeavesTheMailboxAndAddEmlWritesNoByteOrderMark()
    {
        using var mailbox = ThunderbirdMailbox.Create(P("Mail"));
        mailbox.CreateFolder("Inbox/Work");
        mailbox.AddMessage("Inbox/Work", Msg("two", "beta text"));
        // The source file's bytes are captured so the test can show that compacting to another
        // path leaves them unchanged.
        byte[] before = File.ReadAllBytes(P("Mail/Inbox.sbd/Work"));

        mailbox.Compact(P("compacted"));
        Assert.True(File.Exists(P("compacted/Inbox.sbd/Work")));
        Assert.Equal(before, File.ReadAllBytes(P("Mail/Inbox.sbd/Work")));

        var inbox = mailbox.GetFolder("Inbox")!;
        // 0xEF is the first byte of the UTF-8 byte order mark, which must not start the mbox file
        // after AddEml.
        inbox.AddEml("Subject: plain\r\n\r\nbody");
        Assert.NotEqual(0xEF, File.ReadAllBytes(inbox.MboxFilePath)[0]);
    }

    [Fact]
    public void F6_EmlxFlagsAndAppleMailFolderToPst()
    {
        Directory.CreateDirectory(P("Messages"));
        // The received time is stored as metadata and is expected back unchanged, both from the
        // metadata and as the MailMessage Date.
        var received = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        EmlxWriter.Save(Msg("read", "first emlx"), P("Messages/1.emlx"),
            new EmlxMetadata { IsRead = true, DateReceived = received, ConversationId = 77 });
        // Written without metadata, this file must not carry the Read flag, which gives the
        // negative case.
        EmlxWriter.WriteToFile(Msg("unread", "second emlx"), P("Messages/2.emlx"));

        var metadata = EmlxReader.ReadMetadataFromFile(P("Messages/1.emlx"));
        Assert.True(metadata.IsRead);
        Assert.Equal(received, metadata.DateReceived);
        Assert.Equal(77, metadata.ConversationId);
        Assert.True(EmlxReader.ReadFromFile(P("Messages/1.emlx")).Flags.HasFlag(MailApiMessageFlags.Read));
        Assert.False(EmlxReader.ReadFromFile(P("Messages/2.emlx")).Flags.HasFlag(MailApiMessageFlags.Read));
        Assert.Equal(received, EmlxReader.ReadMailMessageFromFile(P("Messages/1.emlx")).Date);

        // The archive is built from the whole test directory, which holds the Messages folder with
        // both files.
        using var archive = AppleMailArchive.FromDirectory(dir);
        archive.ConvertToPst(P("apple.pst"));
        using var pst = OutlookDataFile.FromFile(P("apple.pst"));
        var folder = pst.RootFolder.GetSubFolder("Apple Mail Imported", true)!;
        // Order sorts the bodies, because the order in which the archive returns messages is not
        // asserted.
        Assert.Equal(new[] { "first emlx", "second emlx" }, Bodies(folder.GetMessages()).Order());
    }

    [Fact]
    public void F7_DetectsFilesMadeByTheLibrary()
    {
        var message = Msg("detect", "body");
        // Each file is produced by the library's own writer for its format; the PST and OST files
        // are created and disposed with no content.
        using (OutlookDataFile.Create(P("a.pst"))) { }
        using (OutlookDataFile.Create(P("a.ost"), FileFormatVersion.Unicode, FileFormat.Ost)) { }
        message.Save(P("a.msg"), MessageFormat.Msg);
        new MailMessage("a@example.com", "b@example.com", "s", "b").Save(P("a.eml"), MessageFormat.Eml);
        using (var writer = new MboxStorageWriter(P("a.mbox"))) writer.WriteMessage(message);
        EmlxWriter.Save(message, P("a.emlx"));
        message.SaveAsTnef(P("winmail.dat"));
        using (var olm = new OlmWriter(P("a.olm"))) olm.AddMessage("Inbox", message);
        // The .tgz holds a gzip-compressed tar with a single one-byte entry.
        using (var tgz = new GZipStream(File.Create(P("a.tgz")), CompressionLevel.Fastest))
        using (var tar = new TarWriter(tgz))
            tar.WriteEntry("1.eml", new byte[] { 65 });
        // Nine bytes that match no format serve as the Unknown case.
        File.WriteAllBytes(P("unknown.bin"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });

        var expected = new Dictionary<string, FileFormatType>
        {
            ["a.pst"] = FileFormatType.Pst, ["a.ost"] = FileFormatType.Ost, ["a.msg"] = FileFormatType.Msg,
            ["a.eml"] = FileFormatType.Eml, ["a.mbox"] = FileFormatType.Mbox, ["a.emlx"] = FileFormatType.Emlx,
            ["winmail.dat"] = FileFormatType.Tnef, ["a.olm"] = FileFormatType.Olm, ["a.tgz"] = FileFormatType.Tgz,
            ["unknown.bin"] = FileFormatType.Unknown,
        };
        foreach (var (name, type) in expected)
            Assert.True(type == MailFormatDetector.DetectFileFormat(P(name)).FileFormatType, name);

        using var stream = File.OpenRead(P("a.ost"));
        Assert.Equal(FileFormatType.Ost, MailFormatDetector.DetectFileFormat(stream).FileFormatType);
        // Detecting from a stream must leave its position where it started, at zero.
        Assert.Equal(0, stream.Position);
    }
}
