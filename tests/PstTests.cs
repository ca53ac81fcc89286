/*
 * Tests of the data-file layer. Most tests build a file with BuildSample in a temporary folder
 * owned by the test instance, reopen it and check the folders, messages, recipients, attachments
 * and properties read back. The static payloads are shared by the writer and the assertions, so
 * byte-for-byte equality proves the round trip. Lower-level tests call the property-context
 * serializer, the table writer and the block encoder directly. The last test hands a written file
 * to the external readpst tool. Dispose deletes the folder and everything written into it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Query;
using Xunit;

namespace Tests;

public sealed class PstTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder and file
    /// names can repeat across tests without clashing.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("psttests").FullName;
    /// <summary>
    /// A tiny attachment payload that every round trip compares byte for byte.
    /// </summary>
    private static readonly byte[] OddBytes = { 1, 2, 3 };
    /// <summary>
    /// Random bytes drawn once per run and shared by all tests: 200 * 1024 = 204800 bytes, far more
    /// than the 8176-byte page bound asserted further down.
    /// </summary>
    private static readonly byte[] BigBytes = RandomNumberGenerator.GetBytes(200 * 1024);
    /// <summary>
    /// 4000 lines of "line NNNN\n", each 10 characters wide because of the D4 format, so the body
    /// is 40000 characters long.
    /// </summary>
    private static readonly string LongBody = string.Concat(Enumerable.Range(0, 4000).Select(i => $"line {i:D4}\n"));

    /// <summary>
    /// Runs after each test because xUnit disposes the instance per test; the true argument removes
    /// every file any test wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Two mail folders, a mail with two recipients and a 3-byte attachment, a mail sent on behalf
    /// of another with a long body and a 200 KB attachment, a contact and an appointment.
    /// </summary>
    private string BuildSample(string name = "sample.pst", PstEncryptionType encryption = PstEncryptionType.Permute, FileFormatVersion version = FileFormatVersion.Unicode)
    {
        string path = Path.Combine(dir, name);
        // The using disposes the file after Save, so the returned path names a closed file that
        // the tests reopen.
        using var pst = OutlookDataFile.Create(path, version);
        // The encoding is set on the new file before any content goes in; BlockEncodingsRoundTrip
        // checks that reopening reports the same value.
        pst.Encryption = encryption;
        DataFolder inbox = pst.GetPredefinedFolder(StandardFolder.Inbox);
        DataFolder projects = inbox.AddSubFolder("Projects");

        // Carries a To, a Cc, the Read flag and the tiny attachment; P1 expects the recipients
        // back in the order To, then Cc.
        var hello = new OutlookMessage("alice@example.com", "bob@example.com", "Hello", "Short body") { MessageClass = "IPM.Note" };
        hello.Recipients.Add(new MailApiRecipient("carol@example.com", "Carol", MailApiRecipientType.Cc));
        hello.Attachments.Add(new MailApiAttachment("odd.bin", OddBytes, "application/octet-stream"));
        hello.Flags = MailApiMessageFlags.Read;
        inbox.AddMessage(hello);

        var big = new OutlookMessage("dave@example.com", "bob@example.com", "Big report", LongBody) { MessageClass = "IPM.Note" };
        big.Attachments.Add(new MailApiAttachment("big.bin", BigBytes, "application/octet-stream"));
        big.Importance = MailApiImportance.High;
        // The sender address stays the real author while the SentRepresenting fields name someone
        // else; P1 checks all three separately.
        big.SentRepresentingName = "Boss";
        big.SentRepresentingEmailAddress = "boss@example.com";
        // Enough rows that the recipient table's heap has an allocation at the index its row
        // matrix's subnode id would name.
        big.Recipients.AddRange(Enumerable.Range(0, 14).Select(i => new MailApiRecipient($"r{i}@example.com", $"R {i}", MailApiRecipientType.Bcc)));
        // Goes into Projects rather than Inbox, so Inbox holds exactly one message, which P1 and
        // P2 rely on when they call Single().
        projects.AddMessage(big);

        // The contact's display name becomes its subject, so EnumerateMessages lists it next to
        // the mail.
        pst.GetPredefinedFolder(StandardFolder.Contacts).AddMapiMessageItem(new MailApiContact("Erin Example", "erin@example.com"));
        var start = new DateTime(2024, 5, 6, 9, 0, 0, DateTimeKind.Utc);
        // The start time has Kind Utc, and the meeting lasts 15 minutes.
        pst.GetPredefinedFolder(StandardFolder.Calendar).AddMapiMessageItem(new MailApiCalendar("Room 1", "Standup", "Daily", start, start.AddMinutes(15)));
        pst.Save();
        return path;
    }

    /// <summary>
    /// Searches every folder; Single throws unless exactly one message in the whole file has that
    /// subject.
    /// </summary>
    private static OutlookMessage Find(OutlookDataFile pst, string subject) =>
        pst.GetAllFolders().SelectMany(f => f.GetMessages()).Single(m => m.Subject == subject);

    // Messages read back also carry a recipient built from the hidden-string stand-in token, so
    // only real addresses are compared.
    private static string[] Addresses(IEnumerable<MailApiRecipient> recipients) =>
        recipients.Where(r => r.EmailAddress.Contains('@')).Select(r => $"{r.RecipientType}:{r.EmailAddress}").ToArray();

    /// <summary>
    /// Opens read-only and sorts the subjects, so two files compare equal whatever order their
    /// folders and messages come in.
    /// </summary>
    private static string[] Subjects(string path)
    {
        using var pst = OutlookDataFile.FromFile(path, false);
        return pst.EnumerateMessages().Select(s => s.Subject).OrderBy(s => s).ToArray();
    }

    [Fact]
    public void P1_CreatedFileReopensWithFoldersRecipientsAndAttachments()
    {
        string path = BuildSample();

        using var pst = OutlookDataFile.FromFile(path, false);
        // The false argument opens the file read-only, which CanWrite reports.
        Assert.False(pst.CanWrite);
        Assert.Null(pst.RootFolder.Parent);
        DataFolder inbox = pst.RootFolder.GetSubFolder("Inbox");
        Assert.Equal("Projects", Assert.Single(inbox.GetSubFolders()).DisplayName);
        // Covers every folder, including the contact and the calendar item: four subjects in all.
        Assert.Equal(new[] { "Big report", "Erin Example", "Hello", "Standup" }, pst.EnumerateMessages().Select(m => m.Subject).OrderBy(s => s));

        // Inbox holds only Hello; the big message lives in Projects.
        string helloId = inbox.GetMessages().Single().EntryId;
        // The sender is not listed as a recipient, and the To comes before the Cc.
        Assert.Equal(new[] { "To:bob@example.com", "Cc:carol@example.com" }, Addresses(pst.ExtractRecipients(helloId)));
        Assert.Equal(OddBytes, Assert.Single(pst.ExtractAttachments(helloId)).Data);
        Assert.True(pst.ExtractMessage(helloId).Flags.HasFlag(MailApiMessageFlags.Read));

        OutlookMessage big = Find(pst, "Big report");
        Assert.Equal(LongBody, big.Body);
        Assert.Equal(MailApiImportance.High, big.Importance);
        Assert.Equal(("dave@example.com", "Boss", "boss@example.com"), (big.SenderEmailAddress, big.SentRepresentingName, big.SentRepresentingEmailAddress));
        Assert.Equal(BigBytes, Assert.Single(big.Attachments).Data);
        // 1 To recipient plus 14 Bcc recipients gives 15.
        Assert.Equal(15, Addresses(big.Recipients).Length);
    }

    [Fact]
    public void P1_OstInAStreamReopensAsOst()
    {
        var stream = new MemoryStream();
        // Built in memory instead of on disk, and reopened from the same stream object.
        var ost = OutlookDataFile.CreateOst(stream);
        var draft = new OutlookMessage("a@example.com", "b@example.com", "Draft", "text");
        // An attachment without data is saved as an empty one.
        draft.Attachments.Add(new MailApiAttachment { FileName = "empty.txt", Data = null! });
        ost.GetPredefinedFolder(StandardFolder.Drafts).AddMessage(draft);
        ost.Save();

        // Format comes back as Ost because the data was written by CreateOst.
        var back = OutlookDataFile.FromStream(stream, false);
        Assert.Equal(FileFormat.Ost, back.Format);
        Assert.Equal("Draft", back.RootFolder.GetSubFolder("Drafts").GetMessages().Single().Subject);
        Assert.Empty(back.RootFolder.GetSubFolder("Drafts").GetMessages().Single().Attachments.Single(a => a.FileName == "empty.txt").Data);
        // The file was opened with write access off, and Save then throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => back.Save());
    }

    [Fact]
    public void P2_EditsSurviveSaveAndReopen()
    {
        string path = BuildSample();
        // With no second argument the file opens writable, which every edit below needs.
        using (var pst = OutlookDataFile.FromFile(path))
        {
            DataFolder inbox = pst.GetPredefinedFolder(StandardFolder.Inbox);
            DataFolder projects = inbox.GetSubFolder("Projects");
            OutlookMessage hello = inbox.GetMessages().Single();
            OutlookMessage big = projects.GetMessages().Single();

            // MoveItem takes the entry ids of the message and of the target folder and returns
            // true on success; the big message ends up next to Hello in Inbox.
            Assert.True(pst.MoveItem(big.EntryId, inbox.EntryId));
            // Two attachments with the same file name are both kept, after big.bin in the order
            // they were added, as the last assertion expects.
            pst.AddAttachmentToMessage(big.EntryId, new MailApiAttachment("note.txt", OddBytes, "text/plain"));
            pst.AddAttachmentToMessage(big.EntryId, new MailApiAttachment("note.txt", new byte[] { 4, 5, 6 }, "text/plain"));
            // The copy is made before the subject and attachment edits, so it keeps the single
            // original attachment.
            inbox.CopyMessage(hello, projects);
            // 0x0037001F is the MAPI subject tag with the Unicode string type; the reopened file
            // shows the new subject.
            Assert.True(pst.ChangeMessage(hello.EntryId, new MailApiProperty(0x0037001F, "Hello again")));
            // Clears Read on every message in Inbox, including Hello, which was saved as read.
            inbox.SetReadStatus(false);
            // Drops the last recipient (the Cc) on the message object itself; after Save only the
            // To recipient remains.
            hello.Recipients.RemoveAt(hello.Recipients.Count - 1);
            hello.Attachments.Clear();
            // Projects is looked up as Archive after reopening.
            projects.ChangeDisplayName("Archive");
            pst.RootFolder.GetSubFolder("Drafts").MoveSubfolders(inbox);
            // Outbox is one of the default folders of a new file; the call returns true only when
            // it found and removed the folder.
            Assert.True(pst.RootFolder.DeleteChildFolder("Outbox"));
            // Checked after reopening: a wrong password is rejected and this one is accepted.
            pst.Store.ChangePassword("secret");
            pst.Save();
        }

        using var back = OutlookDataFile.FromFile(path, false);
        DataFolder backInbox = back.RootFolder.GetSubFolder("Inbox");
        Assert.Null(back.RootFolder.GetSubFolder("Outbox"));
        Assert.Equal(new[] { "Big report", "Hello again" }, backInbox.GetMessages().Select(m => m.Subject).OrderBy(s => s));
        Assert.All(backInbox.GetMessages(), m => Assert.False(m.Flags.HasFlag(MailApiMessageFlags.Read)));
        OutlookMessage edited = backInbox.GetMessages().Single(m => m.Subject == "Hello again");
        Assert.Equal(new[] { "To:bob@example.com" }, Addresses(edited.Recipients));
        Assert.Empty(edited.Attachments);
        Assert.True(back.Store.IsPasswordProtected);
        Assert.False(back.Store.IsPasswordValid("wrong"));
        Assert.True(back.Store.IsPasswordValid("secret"));
        // The attachments come back in the order they were added.
        Assert.Equal(new[] { "big.bin", "note.txt", "note.txt" }, backInbox.GetMessages().Single(m => m.Subject == "Big report").Attachments.Select(a => a.FileName));
        OutlookMessage copy = backInbox.GetSubFolder("Archive").GetMessages().Single();
        Assert.Equal(OddBytes, Assert.Single(copy.Attachments).Data);
    }

    [Fact]
    public void DeletedMessageStaysDeletedAndAddedMessageSurvivesAfterReopen()
    {
        // Each step starts with fresh id counters, as a new process would.
        DataFolder.ResetSequenceCounters();
        string path = BuildSample();
        DataFolder.ResetSequenceCounters();
        // No Save is called in either session: the assertions below show the edits reach disk when
        // the writable file is disposed.
        using (var pst = OutlookDataFile.FromFile(path))
        {
            OutlookMessage hello = Find(pst, "Hello");
            // This overload is given the hex form of the raw entry id bytes rather than EntryId.
            Assert.True(pst.DeleteItem(MailApiEntryId.ToHexString(hello.EntryIdBytes)));
            pst.GetPredefinedFolder(StandardFolder.SentItems).AddMessage(new OutlookMessage("a@example.com", "b@example.com", "Added", "new"));
            pst.GetPredefinedFolder(StandardFolder.Inbox).AddSubFolder("Added folder");
        }

        DataFolder.ResetSequenceCounters();
        // The counters start over again while the file already holds the items added in the
        // previous session.
        using (var pst = OutlookDataFile.FromFile(path))
        {
            pst.GetPredefinedFolder(StandardFolder.Drafts).AddMessage(new OutlookMessage("a@example.com", "b@example.com", "Added later", "new"));
        }

        // Hello is gone, and the messages added in both sessions are present.
        Assert.Equal(new[] { "Added", "Added later", "Big report", "Erin Example", "Standup" }, Subjects(path));
        using var back = OutlookDataFile.FromFile(path, false);
        Assert.NotNull(back.RootFolder.GetSubFolder("Inbox").GetSubFolder("Added folder"));
    }

    [Fact]
    public void P3_QueriesCombineWithAndOrNot()
    {
        using var pst = OutlookDataFile.FromFile(BuildSample(), false);
        var q = new OutlookDataFileQueryBuilder();

        // & requires both conditions; Sender.Contains matches part of the sender address.
        MailQuery bigFromDave = q.Sender.Contains("dave@") & q.HasAttachments;
        Assert.Equal("Big report", Assert.Single(pst.FindMessages(bigFromDave)).Subject);

        // StartsWith("hello") matches the subject "Hello", so the comparison ignores case.
        MailQuery helloOrStandup = q.Subject.StartsWith("hello") | q.Subject.Equals("Standup");
        Assert.Equal(new[] { "Hello", "Standup" }, pst.FindMessages(helloOrStandup).Select(m => m.Subject).OrderBy(s => s));

        // Only the two mails have class IPM.Note, and only Hello carries the Read flag, so
        // negating ReadOnly leaves the big message.
        MailQuery notRead = !q.ReadOnly & q.MessageClass.Equals("IPM.Note");
        Assert.Equal("Big report", Assert.Single(pst.FindMessages(notRead)).Subject);

        DataFolder inbox = pst.RootFolder.GetSubFolder("Inbox");
        // GetContents looks only at the folder's own messages: the High-importance message sits in
        // Projects, not in Inbox.
        Assert.Empty(inbox.GetContents(q.Importance.Equals(MailApiImportance.High)));
        Assert.Single(inbox.GetSubFolder("Projects").GetContents(q.Importance.Equals(MailApiImportance.High)));
    }

    [Fact]
    public void P4_SplitCoversEveryMessageAndMergeLeavesSourcesUnchanged()
    {
        string path = Path.Combine(dir, "many.pst");
        using (var pst = OutlookDataFile.Create(path))
        {
            DataFolder inbox = pst.GetPredefinedFolder(StandardFolder.Inbox);
            // Eight messages with the 200 KB attachment each, about 1.6 MB in all, which cannot
            // fit in one part of at most 1 MB.
            for (int i = 0; i < 8; i++)
            {
                var m = new OutlookMessage("a@example.com", "b@example.com", $"Part {i}", "text");
                m.Attachments.Add(new MailApiAttachment($"a{i}.bin", BigBytes, "application/octet-stream"));
                inbox.AddMessage(m);
            }
        }

        List<string> parts;
        using (var pst = OutlookDataFile.FromFile(path, false))
        {
            // With 1 as the size argument, every part must stay within 1024 * 1024 bytes, as
            // asserted below.
            parts = pst.SplitInto(1, Path.Combine(dir, "parts"));
        }
        Assert.True(parts.Count > 1);
        Assert.All(parts, p => Assert.InRange(new FileInfo(p).Length, 0, 1024 * 1024));
        // The sorted subjects of all parts together equal those of the source, so no message is
        // lost or duplicated.
        Assert.Equal(Subjects(path), parts.SelectMany(Subjects).OrderBy(s => s));

        // The part files are read before the merge so the merge can be shown to leave them byte
        // for byte unchanged.
        byte[][] before = parts.Select(File.ReadAllBytes).ToArray();
        string merged = Path.Combine(dir, "merged.pst");
        using (var target = OutlookDataFile.Create(merged))
        {
            target.MergeWith(parts);
        }
        Assert.Equal(before, parts.Select(File.ReadAllBytes));
        Assert.Equal(Subjects(path), Subjects(merged));
    }

    [Fact]
    public void P4_SplitKeepsAFolderUnderTheTopContainerInOnePlace()
    {
        string path = Path.Combine(dir, "top.pst");
        using (var pst = OutlookDataFile.Create(path))
        {
            // A folder with this display name under the root; the split must keep exactly one such
            // level in the part, with Work directly under it.
            DataFolder work = pst.RootFolder.AddSubFolder("Top of Outlook data file").AddSubFolder("Work");
            work.AddMessage(new OutlookMessage("a@example.com", "b@example.com", "One", "text"));
            work.AddMessage(new OutlookMessage("a@example.com", "b@example.com", "Two", "text"));
        }

        string part;
        using (var pst = OutlookDataFile.FromFile(path, false))
            part = Assert.Single(pst.SplitInto(1, Path.Combine(dir, "parts")));
        using var split = OutlookDataFile.FromFile(part, false);
        DataFolder top = split.RootFolder.GetSubFolder("Top of Outlook data file");
        Assert.Equal(2, top.GetSubFolder("Work").GetMessages().Count);
        // The container must not also appear nested inside itself.
        Assert.Null(top.GetSubFolder("Top of Outlook data file"));
    }

    [Fact]
    public void P5_ContactsCalendarAndMessagesExport()
    {
        using var pst = OutlookDataFile.FromFile(BuildSample(), false);
        Assert.Equal("Erin Example", Assert.Single(pst.GetContactItems()).Subject);
        Assert.Equal("Standup", Assert.Single(pst.GetCalendarItems()).Subject);
        var start = new DateTime(2024, 5, 7, 9, 0, 0, DateTimeKind.Utc);
        // An appointment stored in Deleted Items is still found by GetCalendarItems, so the search
        // is not limited to the Calendar folder.
        pst.GetPredefinedFolder(StandardFolder.DeletedItems).AddMapiMessageItem(new MailApiCalendar("Room 2", "Cancelled", "x", start, start.AddMinutes(15)));
        Assert.Equal(new[] { "Cancelled", "Standup" }, pst.GetCalendarItems().Select(c => c.Subject).OrderBy(s => s));

        var vcf = new MemoryStream();
        // Writes the contacts as vCard text; only the contact's address is checked.
        pst.SaveAsVcf(vcf);
        Assert.Contains("erin@example.com", Encoding.UTF8.GetString(vcf.ToArray()));
        var ics = new MemoryStream();
        pst.SaveAsIcs(ics);
        Assert.Contains("Standup", Encoding.UTF8.GetString(ics.ToArray()));

        // The message is found by its id and written in the asked format.
        var msg = new MemoryStream();
        // Without a format argument the output is a MSG that MsgTests.ReadMsg can parse.
        pst.SaveMessageToStream(Find(pst, "Hello").EntryId, msg);
        // Writing left the position at the end, so the stream is rewound before reading.
        msg.Position = 0;
        OutlookMessage hello = MsgTests.ReadMsg(msg);
        Assert.Equal(("Hello", "Short body"), (hello.Subject, hello.Body));
        Assert.Equal(new[] { "To:bob@example.com", "Cc:carol@example.com" }, Addresses(hello.Recipients));
        Assert.Equal(OddBytes, Assert.Single(hello.Attachments).Data);
        var eml = new MemoryStream();
        // The hex id form is accepted here too; the EML holds the appointment's subject and body
        // text.
        pst.SaveMessageToStream(MailApiEntryId.ToHexString(Find(pst, "Standup").EntryIdBytes), eml, MessageFormat.Eml);
        Assert.Contains("Standup", Encoding.UTF8.GetString(eml.ToArray()));
        Assert.Contains("Daily", Encoding.UTF8.GetString(eml.ToArray()));
    }

    [Fact]
    public void PropertyContextOverOnePageReadsBack()
    {
        // 1100 values of odd and even sizes overrun a heap page and a B-tree leaf; the 10 KB
        // value goes to a subnode.
        var props = Enumerable.Range(0, 1100).Select(i => new MailApiProperty((uint)(0x6000 + i) << 16 | 0x0102, Encoding.ASCII.GetBytes($"value {i}"))).ToList();
        props.Add(new MailApiProperty(0x37010102, BigBytes[..10000]));
        var large = new List<KeyValuePair<uint, byte[]>>();
        // SerializeProperties returns the heap pages and fills large with the values kept outside
        // them, keyed by node id.
        List<byte[]> pages = PropertyContextSerializer.SerializeProperties(props, large);
        Assert.True(pages.Count > 1);
        Assert.All(pages, page => Assert.True(page.Length <= 8176));

        // The callback resolves a node id to its stored bytes; Single throws if an id is missing
        // or appears twice.
        var back = PropertyContextReader.ReadProperties(pages, nid => large.Single(v => v.Key == nid).Value);
        // Compares every value, the large one included, in the order it was given.
        Assert.Equal(props.Select(p => (byte[])p.Value), props.Select(p => (byte[])back[p.Tag].Value));
    }

    [Fact]
    public void TableRowLeavesOutAColumnWhoseBitIsClear()
    {
        // Bits 0 and 7 share a byte: only the second column is set, so the first stays out.
        var columns = new[] { new PropertyColumn(0x66000003, 0, 4, 0), new PropertyColumn(0x66010003, 4, 4, 7) };
        // The single row gives a value only for the second column's tag.
        var rows = TableReader.ReadRows(TableWriter.BuildTable(columns, new[] { new Dictionary<uint, object> { [0x66010003] = 5 } }));
        Assert.Equal(5, Assert.Single(rows)[0x66010003]);
        // A clear bit leaves the key out of the row instead of filling in a default.
        Assert.False(rows[0].ContainsKey(0x66000003));
    }

    [Fact]
    public void AccentedEightBitTextAndADoubleKeepTheirValues()
    {
        // The serializer stores a double, which has no case of its own, as text.
        var props = new List<MailApiProperty> { new(0x3001001E, "Grüße aus Köln"), new(0x60000005, 2.5) };
        // No value is large enough to go out of the page, so no node lookup is passed.
        var back = PropertyContextReader.ReadProperties(PropertyContextSerializer.SerializeProperties(props), null);
        // Written with the 8-bit string type 0x001E, the text is read back under the Unicode type
        // 0x001F with its accented letters intact.
        Assert.Equal("Grüße aus Köln", back[0x3001001F].GetString());
        Assert.Equal(2.5, back[0x60000005].GetDouble());
    }

    [Theory]
    [InlineData(PstEncryptionType.Permute)]
    [InlineData(PstEncryptionType.Cyclic)]
    public void BlockEncodingsRoundTrip(PstEncryptionType type)
    {
        // All 256 byte values, so every possible input byte goes through the encoding.
        byte[] plain = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        byte[] data = (byte[])plain.Clone();
        // The call with false changes the data, and the matching call with true and the same key
        // 0x1234 restores it.
        Permuter.CryptBlock(data, 0, data.Length, type, false, 0x1234);
        Assert.NotEqual(plain, data);
        Permuter.CryptBlock(data, 0, data.Length, type, true, 0x1234);
        Assert.Equal(plain, data);


        // A whole sample file written with this encoding reopens with the same encoding and an
        // intact large attachment.
        using var pst = OutlookDataFile.FromFile(BuildSample($"enc-{type}.pst", type), false);
        Assert.Equal(type, pst.Encryption);
        Assert.Equal(BigBytes, Assert.Single(Find(pst, "Big report").Attachments).Data);
    }

    [Fact]
    public void DataBlockThatStartsLikeABlockListReadsBack()
    {
        // Without encoding, these bytes begin as a data-block list does; only the block id
        // tells them apart.
        byte[] data = Enumerable.Repeat((byte)1, 5000).ToArray();
        string path = Path.Combine(dir, "plain.pst");
        using (var pst = OutlookDataFile.Create(path))
        {
            // With no encoding the attachment bytes are stored as they are.
            pst.Encryption = PstEncryptionType.None;
            var m = new OutlookMessage("a@example.com", "b@example.com", "Ones", "text");
            m.Attachments.Add(new MailApiAttachment("ones.bin", data, "application/octet-stream"));
            pst.GetPredefinedFolder(StandardFolder.Inbox).AddMessage(m);
        }
        using var back = OutlookDataFile.FromFile(path, false);
        Assert.Equal(data, Assert.Single(Find(back, "Ones").Attachments).Data);
    }

    [Theory]
    [InlineData(PstEncryptionType.None, FileFormatVersion.Unicode)]
    [InlineData(PstEncryptionType.Cyclic, FileFormatVersion.Unicode)]
    [InlineData(PstEncryptionType.Permute, FileFormatVersion.Ansi)]
    public void WrittenFileOpensWithReadpst(PstEncryptionType type, FileFormatVersion version)
    {
        // Each row writes its own file name and output folder, and the Ansi row covers the older
        // file version.
        string path = BuildSample($"readpst-{type}.pst", type, version);
        // A reopened and saved file still gives other readers its attachments.
        using (var pst = OutlookDataFile.FromFile(path))
        {
            pst.Save();
        }
        string output = Directory.CreateDirectory(Path.Combine(dir, $"readpst-{type}")).FullName;
        // -S writes each item and attachment as separate files, -D includes deleted items, and -o
        // names the output folder.
        using var process = Process.Start(new ProcessStartInfo("readpst", $"-S -D -o \"{output}\" \"{path}\"") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is drained before waiting, so a full pipe cannot stall readpst.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);

        string[] files = Directory.GetFiles(output, "*", SearchOption.AllDirectories);
        // Each attachment is written to a file whose name ends in its original name, and exactly
        // one file must match.
        Assert.Equal(BigBytes, File.ReadAllBytes(Assert.Single(files, f => f.EndsWith("-big.bin"))));
        Assert.Equal(OddBytes, File.ReadAllBytes(Assert.Single(files, f => f.EndsWith("-odd.bin"))));
        Assert.Contains(files, f => File.ReadAllText(f).Contains(LongBody));
        string hello = File.ReadAllText(Assert.Single(files, f => File.ReadAllText(f).Contains("Subject: Hello")));
        Assert.Contains("From: alice@example.com <alice@example.com>\n", hello);
        // The Cc header shows the display name and follows straight after the To line.
        Assert.Contains("bob@example.com\nCc: Carol\nDate: ", hello);
    }
}
