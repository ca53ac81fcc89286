/*
 * Exercises AprRecoveryEngine end to end: scanning and carving PST files built on the fly,
 * searching a directory for mailbox files, and exporting items to each format. Each test instance
 * gets its own temporary directory, deleted in Dispose, and its own engine. CreatePst writes a
 * real mailbox file to scan or carve. Mail and Scan build a ScanResult in memory, so the export
 * tests need no file at all. Export and ExportText run an export into a fresh subdirectory and
 * read back what was written, and several tests pin the cap of ten items per folder in evaluation
 * mode.
 */
using System.Text;
using AprEngine.Core;
using AprEngine.Models;
using AprEngine.Services;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Xunit;

namespace Tests;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Created once per test, since xUnit builds a new class instance for each test; the random
    /// suffix keeps test classes running side by side apart.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("engine-tests-").FullName;
    private readonly AprRecoveryEngine _engine = new();

    /// <summary>
    /// The recursive delete removes every PST and export tree a test left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Progress that records each report at once (Progress&lt;T&gt; posts them later).</summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Reports { get; } = new();
        /// <summary>
        /// The lock guards the list in case reports arrive from more than one thread during a scan.
        /// </summary>
        public void Report(T value) { lock (Reports) Reports.Add(value); }
    }

    /// <summary>Inbox: two mails (one with an attachment) and an appointment; Deleted Items: one mail.</summary>
    private string CreatePst(int extraInboxMails = 0)
    {
        // Every call writes the same path, mailbox.pst, whose base name reappears in the repaired
        // output names checked in A5.
        string path = Path.Combine(_dir, "mailbox.pst");
        using var pst = OutlookDataFile.Create(path);
        var inbox = pst.GetPredefinedFolder(StandardFolder.Inbox);
        inbox.AddMessage(new OutlookMessage("alice@example.com", "bob@example.com", "Welcome", "Hello Bob"));
        var report = new OutlookMessage("carol@example.com", "bob@example.com", "Report", "See attachment");
        report.AddAttachment("data.bin", new byte[] { 1, 2, 3, 4 }, "application/octet-stream");
        inbox.AddMessage(report);
        // A1 expects this item back as a CalendarItem rather than a MailItem.
        inbox.AddMessage(new OutlookMessage("dave@example.com", "bob@example.com", "Meeting", "Room 4") { MessageClass = "IPM.Appointment" });
        // Extra mails come after the three fixed ones, so the fixed items keep indexes 0 to 2 in
        // the Inbox.
        for (int i = 0; i < extraInboxMails; i++)
            inbox.AddMessage(new OutlookMessage("list@example.com", "bob@example.com", $"Digest {i}", "news"));
        pst.GetPredefinedFolder(StandardFolder.DeletedItems).AddMessage(new OutlookMessage("spam@example.net", "bob@example.com", "Old offer", "gone"));
        pst.Save();
        return path;
    }

    /// <summary>
    /// Builds an in-memory mail whose body is derived from the subject, so export tests can look
    /// for it in the output; the folder and deleted flag decide where the exporter places it.
    /// </summary>
    private static MailItem Mail(string subject, string from, DateTime date, string folder = "Inbox", bool deleted = false) =>
        new() { Subject = subject, From = from, To = "bob@example.com", DateTimeStamp = date, FolderName = folder, IsDeleted = deleted, BodyText = $"Body of {subject}" };

    /// <summary>
    /// Groups items into folders by FolderName in order of first appearance and keeps each folder's
    /// items in argument order; the source path names no real file.
    /// </summary>
    private static ScanResult Scan(params OutlookItem[] items)
    {
        var result = new ScanResult { SourceFilePath = "/data/source.pst" };
        foreach (var group in items.GroupBy(i => i.FolderName))
            result.AllFolders.Add(new FolderItem { Name = group.Key, Items = group.ToList() });
        return result;
    }

    private async Task<List<string>> Export(ScanResult scan, ExportFormat format, Action<ExportOptions>? configure = null)
    {
        // A fresh directory per call keeps two exports in one test, such as the filtered and
        // unfiltered runs, from seeing each other's files.
        string target = Path.Combine(_dir, "out-" + Guid.NewGuid().ToString("N"));
        var options = new ExportOptions { Format = format, OutputDirectory = target };
        configure?.Invoke(options);
        await _engine.ExportAsync(scan, options);
        // Paths come back relative, with forward slashes and in ordinal order, so the expected
        // lists compare equal on Windows and Unix alike.
        return Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(target, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();
    }

    [Fact]
    public async Task A1_ScanReportsFoldersKindsDeletedItemsAndProgress()
    {
        string path = CreatePst();
        var progress = new Recorder<ScanProgressReport>();

        // The scan is awaited to completion, so by the time of the assertions the recorder holds
        // every report, ending with the one at 100 percent.
        var scan = await _engine.ScanAsync(path, ScanMode.ExtensiveScan, progress);

        Assert.False(scan.IsCorrupted);
        // Four items: three from the Inbox and one from Deleted Items, and only the last counts as
        // deleted.
        Assert.Equal(4, scan.TotalItemsCount);
        Assert.Equal(1, scan.TotalDeletedItemsCount);
        var inbox = scan.AllFolders.Single(f => f.Name == "Inbox");
        // Items come back in the order they were added, so indexes 1 and 2 below name Report and
        // Meeting.
        Assert.Equal(new[] { "Welcome", "Report", "Meeting" }, inbox.Items.Select(i => i.Subject));
        Assert.IsType<CalendarItem>(inbox.Items[2]);
        var report = Assert.IsType<MailItem>(inbox.Items[1]);
        Assert.Equal("carol@example.com", report.From);
        Assert.Equal("See attachment", report.BodyText);
        Assert.Equal("data.bin", Assert.Single(report.Attachments).FileName);
        var deleted = Assert.Single(scan.AllFolders.SelectMany(f => f.Items), i => i.IsDeleted);
        Assert.Equal(("Old offer", "Deleted Items"), (deleted.Subject, deleted.FolderName));
        Assert.Equal(new FileInfo(path).Length, scan.FileSizeBytes);
        Assert.True(scan.IsEvaluationMode);
        // Evaluation mode is on for this engine; the notice only has to mention 10 somewhere.
        Assert.Contains("10", scan.LicenseNotice);
        Assert.Contains(progress.Reports, r => r.CurrentFolder == "Inbox" && r.CurrentItemSubject == "Report");
        Assert.Equal(100, progress.Reports[^1].Percentage);
    }

    [Fact]
    public async Task A2_CarvingRecoversItemsOfAFileWithADamagedHeader()
    {
        string path = CreatePst();
        // Zeroing the first 512 bytes destroys the file header while leaving the item data further
        // on in place.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write))
            fs.Write(new byte[512]);

        // Carving reads the raw bytes without the header and finds all four items, including the
        // one from Deleted Items; the subjects are sorted so the check does not depend on the
        // order carving finds them in.
        var carved = await _engine.CarveForensicDirectAsync(path);
        Assert.Equal(new[] { "Meeting", "Old offer", "Report", "Welcome" }, carved.Items.Select(i => i.Subject).Order());
        Assert.Equal("Hello Bob", carved.Items.OfType<MailItem>().Single(i => i.Subject == "Welcome").BodyText);

        // A normal scan of the same damaged file flags it as corrupted yet still returns all four
        // items.
        var scan = await _engine.ScanAsync(path, ScanMode.FastScan);
        Assert.True(scan.IsCorrupted);
        Assert.Equal(4, scan.TotalItemsCount);
    }

    [Fact]
    public async Task A3_SearchFindsPstAndOstFilesOnly()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        // Only the extension counts, in any letter case: b.OST is found and marked as OST, while
        // c.txt and d.pst.bak are not.
        foreach (var name in new[] { "a.pst", "sub/b.OST", "c.txt", "sub/d.pst.bak" })
            File.WriteAllText(Path.Combine(_dir, name), "x");

#pragma warning disable CA1416 // the file walk runs on every platform
        var all = await _engine.SearchFilesAsync(_dir);
        // With subdirectories off, only a.pst at the top level remains.
        var top = await _engine.SearchFilesAsync(_dir, searchSubdirectories: false);
#pragma warning restore CA1416

        Assert.Equal(new[] { ("a.pst", false), ("b.OST", true) }, all.Select(f => (f.FileName, f.IsOst)).Order());
        Assert.Equal("a.pst", Assert.Single(top).FileName);
    }

    [Fact]
    public async Task A5_RepairedPstScansAgainAndCompactSavesAttachments()
    {
        // Twelve extra mails push the Inbox past ten items, so the evaluation cap shows up in the
        // repaired file.
        var scan = await _engine.ScanAsync(CreatePst(extraInboxMails: 12), ScanMode.FastScan);
        var longMail = Mail("Long", "alice@example.com", DateTime.UtcNow);
        // 22 characters per line times 2000 lines gives 44,000 characters.
        longMail.BodyText = string.Concat(Enumerable.Repeat("a line of a long body\n", 2000)); // 88 KB: subnode over a data-block list
        // Its attachment reuses the name data.bin from the Report mail, which sets up the name
        // clash checked at the end.
        longMail.Attachments.Add(new AttachmentItem { FileName = "data.bin", Data = new byte[] { 9 } });
        // Inserted at index 0 so the long mail falls inside the first ten items that survive the
        // cap; the Inbox now holds 16 items.
        scan.AllFolders.Single(f => f.Name == "Inbox").Items.Insert(0, longMail);
        string target = Path.Combine(_dir, "repaired");

        // CompactAndSave writes mailbox_Repaired.pst, named after the scanned file, and saves
        // attachments to a sibling mailbox_Repaired_Attachments directory; of the 16 Inbox items
        // the cap keeps 10.
        int written = await _engine.ExportAsync(scan, new ExportOptions { Format = ExportFormat.PST, OutputDirectory = target, PstOption = PstSaveOption.CompactAndSave });

        Assert.Equal(11, written); // ten from the Inbox (evaluation cap), one from Deleted Items
        var rescan = await _engine.ScanAsync(Path.Combine(target, "mailbox_Repaired.pst"), ScanMode.FastScan);
        Assert.False(rescan.IsCorrupted);
        // Take(10) per folder mirrors the cap, so the rescan must hold exactly these items, each
        // with the same folder, subject and item type.
        var expected = scan.AllFolders.SelectMany(f => f.Items.Take(10)).Select(i => (i.FolderName, i.Subject, i.GetType())).Order();
        Assert.Equal(expected, rescan.AllFolders.SelectMany(f => f.Items).Select(i => (i.FolderName, i.Subject, i.GetType())).Order());
        // The deleted flag survives the round trip through the repaired file.
        Assert.True(rescan.AllFolders.Single(f => f.Name == "Deleted Items").Items.Single().IsDeleted);
        // The long body must come back unchanged, so the subnode spread over several data blocks
        // was written and read whole.
        Assert.Equal(longMail.BodyText, rescan.AllFolders.SelectMany(f => f.Items).OfType<MailItem>().Single(i => i.Subject == "Long").BodyText);
        // The blocks after the long body lie past 64 KB, where only the folded signature holds.
        var carved = await _engine.CarveForensicDirectAsync(Path.Combine(target, "mailbox_Repaired.pst"));
        Assert.Equal(expected.Select(e => e.Subject).Order(), carved.Items.Select(i => i.Subject).Order());
        // Two attachments named data.bin: the second gets a numbered suffix.
        Assert.Equal(new[] { "1,2,3,4", "9" }, new[] { "data.bin", "data_1.bin" }
            .Select(n => string.Join(",", File.ReadAllBytes(Path.Combine(target, "mailbox_Repaired_Attachments", n)))).Order());
    }

    [Theory]
    [InlineData(ExportFormat.MSG, ".msg")]
    [InlineData(ExportFormat.EML, ".eml")]
    [InlineData(ExportFormat.HTML, ".html")]
    [InlineData(ExportFormat.RTF, ".rtf")]
    [InlineData(ExportFormat.PDF, ".pdf")]
    [InlineData(ExportFormat.MBOX, ".mbox")]
    public async Task A6_EachFormatWritesOneFilePerItemInItsFolder(ExportFormat format, string extension)
    {
        // Both items share a date, so their names differ only by subject and folder. The default
        // name is the subject, an underscore, then the date as day-month-year.
        var date = new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Utc);
        var scan = Scan(Mail("Hello", "alice@example.com", date), Mail("Old", "bob@example.com", date, "Deleted Items", true));

        var files = await Export(scan, format);

        // One file per item, inside a subdirectory named after its folder; the deleted item is
        // exported by default and lands under Deleted Items.
        Assert.Equal(new[] { $"Deleted Items/Old_05-03-2024{extension}", $"Inbox/Hello_05-03-2024{extension}" }, files);
    }

    [Fact]
    public async Task A6_MsgHoldsTheStandardStreams()
    {
        var mail = Mail("Invoice", "alice@example.com", DateTime.UtcNow);
        // Two addresses separated by a semicolon must become two recipient storages.
        mail.To = "bob@example.com; carol@example.com";
        var data = new byte[7_500_000]; // over 109 FAT sectors: the header's FAT list goes on in DIFAT sectors
        new Random(1).NextBytes(data);
        mail.Attachments.Add(new AttachmentItem { FileName = "invoice.pdf", Data = data });
        string target = Path.Combine(_dir, "msg");
        await _engine.ExportAsync(Scan(mail), new ExportOptions { Format = ExportFormat.MSG, OutputDirectory = target });
        string file = Directory.GetFiles(Path.Combine(target, "Inbox")).Single();

        // Reads the compound file back and walks its directory entries to find the property
        // streams by name.
        using var cfb = new Archives.CompoundFileReader(File.OpenRead(file));
        Assert.True(cfb.GetRootEntry().GetStreamSize() > 0); // the mini stream holds the small streams
        // Each tagged text stream is decoded as UTF-16 and stripped of trailing null characters
        // before comparing.
        string Text(Archives.DirectoryEntry parent, string tag) =>
            Encoding.Unicode.GetString(cfb.ReadStream(cfb.EnumerateChildren(parent).Single(e => e.GetName() == "__substg1.0_" + tag))).TrimEnd('\0');
        var root = cfb.GetRootEntry();
        Assert.Equal("Invoice", Text(root, "0037001F"));
        Assert.Equal("Body of Invoice", Text(root, "1000001F"));
        var children = cfb.EnumerateChildren(root).ToList();
        // Recipient storages are sorted by name, so their numbered suffixes give the order the
        // addresses were written in.
        var recipients = children.Where(e => e.GetName().StartsWith("__recip_version1.0_#")).OrderBy(e => e.GetName()).ToList();
        Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, recipients.Select(r => Text(r, "3003001F")));
        var recipientProps = cfb.EnumerateChildren(recipients[0]).Single(e => e.GetName() == "__properties_version1.0");
        Assert.Equal(8 + 16 * 5, cfb.ReadStream(recipientProps).Length); // 8-byte header, five properties
        var attachment = children.Single(e => e.GetName() == "__attach_version1.0_#00000000");
        Assert.Equal("invoice.pdf", Text(attachment, "3707001F"));
        // The large attachment must come back unchanged, which only works if its sector chain,
        // listed partly in DIFAT sectors, was written intact.
        Assert.Equal(data, cfb.ReadStream(cfb.EnumerateChildren(attachment).Single(e => e.GetName() == "__substg1.0_37010102")));
    }

    [Fact]
    public async Task A6_EmlAndMboxAreUtf8WithoutBomAndKeepThePlainBody()
    {
        var scan = Scan(Mail("Plain", "alice@example.com", DateTime.UtcNow));
        // Each format has its own first line: EML starts with its MIME header, MBOX with the From
        // separator.
        foreach (var (format, start) in new[] { (ExportFormat.EML, "MIME-Version"), (ExportFormat.MBOX, "From ") })
        {
            string target = Path.Combine(_dir, format.ToString());
            await _engine.ExportAsync(scan, new ExportOptions { Format = format, OutputDirectory = target });
            byte[] bytes = File.ReadAllBytes(Directory.GetFiles(Path.Combine(target, "Inbox")).Single());
            // GetString keeps a byte order mark as U+FEFF rather than dropping it, and the ordinal
            // StartsWith below does not ignore that character, so a BOM would fail the check.
            string text = Encoding.UTF8.GetString(bytes);
            Assert.StartsWith(start, text, StringComparison.Ordinal); // no BOM before it
            Assert.Contains("Body of Plain", text);
        }
    }

    /// <summary>
    /// Exports one item and returns, as text, the only file written anywhere under the target; it
    /// fails if the format wrote more than one file.
    /// </summary>
    private async Task<string> ExportText(OutlookItem item, ExportFormat format)
    {
        string target = Path.Combine(_dir, "out-" + Guid.NewGuid().ToString("N"));
        await _engine.ExportAsync(Scan(item), new ExportOptions { Format = format, OutputDirectory = target });
        return File.ReadAllText(Directory.GetFiles(target, "*", SearchOption.AllDirectories).Single());
    }

    [Fact]
    public async Task A6_TextFormatsHoldEachKindsOwnText()
    {
        // A note keeps its text in Content rather than in a body, and every text format must still
        // carry it.
        var note = new NoteItem { Subject = "Sticky", Content = "Buy milk", FolderName = "Notes", DateTimeStamp = new DateTime(2024, 3, 5) };
        foreach (var format in new[] { ExportFormat.EML, ExportFormat.HTML, ExportFormat.RTF, ExportFormat.PDF, ExportFormat.MBOX })
            Assert.Contains("Buy milk", await ExportText(note, format));
    }

    [Fact]
    public async Task A6_RtfAndMboxEscapeTheirBodies()
    {
        var mail = Mail("Menu", "alice@example.com", new DateTime(2024, 3, 5, 9, 30, 0));
        // The body has a line starting with From and a non-ASCII letter, each of which needs
        // escaping in at least one format.
        mail.BodyText = "first line\nFrom here\nCafé";
        // RTF turns each line break into \par and writes é, code point 233, as a Unicode escape
        // with ? as the fallback character.
        Assert.Contains(@"first line\par From here\par Caf\u233?", await ExportText(mail, ExportFormat.RTF));

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under a German culture, day and month names would come out in German if the From line
        // used the current culture; the line must stay in English.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            string mbox = await ExportText(mail, ExportFormat.MBOX);
            // The mail's date has no kind, so the From line shows the clock time as given, with no
            // zone shift.
            Assert.StartsWith("From alice@example.com Tue Mar 05 09:30:00 2024", mbox);
            // A body line starting with From gets a > prefix so readers do not take it as the
            // start of a new message.
            Assert.Contains("\n>From here", mbox);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task A6_PdfXrefPointsAtEachObject()
    {
        var mail = Mail("Menü", "alice@example.com", new DateTime(2024, 3, 5));
        mail.BodyText = "first line\nsecond line";
        string pdf = await ExportText(mail, ExportFormat.PDF);
        // startxref is followed by the byte offset of the xref table. String indexes serve as byte
        // offsets here, which holds only while each character before that point came from one
        // byte.
        int xref = int.Parse(pdf.Split("startxref")[1].Trim().Split('\n')[0]);
        Assert.StartsWith("xref", pdf.Substring(xref));
        // Skipping the xref keyword, the subsection header and the free entry for object 0 leaves
        // one line per object, each opening with a ten-digit offset.
        var entries = pdf.Substring(xref).Split('\n').Skip(3).Take(5).Select(l => int.Parse(l[..10])).ToList();
        // Each offset must land exactly on the matching obj keyword for objects 1 to 5.
        for (int i = 0; i < 5; i++) Assert.StartsWith($"{i + 1} 0 obj", pdf.Substring(entries[i]));
    }

    [Theory]
    [InlineData("Subject", "Report")]
    [InlineData("Date(YYYY-MM-DD) + Subject", "2024-03-05_Report")]
    [InlineData("From + Subject + Date(YYYY-MM-DD)", "alice@example.com_Report_2024-03-05")]
    [InlineData("unknown", "Report_05-03-2024")]
    public async Task NamingConventionsBuildTheFileName(string convention, string expected)
    {
        // The parts named in the convention are joined with underscores in the order given, with
        // dates in year-month-day form; an unrecognized convention falls back to the default name.
        var scan = Scan(Mail("Report", "alice@example.com", new DateTime(2024, 3, 5)));
        var files = await Export(scan, ExportFormat.EML, o => o.NamingConvention = convention);
        Assert.Equal($"Inbox/{expected}.eml", Assert.Single(files));
    }

    [Fact]
    public async Task SameNamesGetANumberedSuffix()
    {
        var date = new DateTime(2024, 3, 5);
        // Equal subject and date give equal names, whatever the sender, so the second file gets _1
        // before the extension.
        var files = await Export(Scan(Mail("Same", "a@x.com", date), Mail("Same", "b@x.com", date)), ExportFormat.EML);
        Assert.Equal(new[] { "Inbox/Same_05-03-2024.eml", "Inbox/Same_05-03-2024_1.eml" }, files);
    }

    [Fact]
    public async Task FiltersDropJunkExcludedSendersDatesAndDeletedItems()
    {
        var scan = Scan(
            Mail("Keep", "alice@example.com", new DateTime(2024, 3, 5)),
            Mail("Early", "alice@example.com", new DateTime(2023, 1, 1)),
            Mail("Blocked", "promo@SPAM.example", new DateTime(2024, 3, 5)),
            Mail("Junk", "alice@example.com", new DateTime(2024, 3, 5), "Junk Email"),
            Mail("Removed", "alice@example.com", new DateTime(2024, 3, 5), "Deleted Items", true));

        var filtered = await Export(scan, ExportFormat.EML, o =>
        {
            // Each other mail hits one filter. Early is before FromDate, the sender of Blocked
            // contains the excluded text in another letter case, and Junk sits in the Junk Email
            // folder. The blank sender entry must not match everyone, or Keep would go too.
            o.Filter = new FilterOptions { EnableDateRange = true, FromDate = new DateTime(2024, 1, 1), ExcludeJunkMail = true, ExcludedSenders = { " ", "spam.example" } };
            // Turns off the export of deleted items, which is on by default, and so drops Removed.
            o.RecoverDeletedItems = false;
        });
        Assert.Equal(new[] { "Inbox/Keep_05-03-2024.eml" }, filtered);

        var unfiltered = await Export(scan, ExportFormat.EML);
        // Without options all five come out, the junk and deleted items included.
        Assert.Equal(5, unfiltered.Count);
    }

    [Fact]
    public async Task EvaluationCapsEachFolderAtTenItems()
    {
        // Two-digit numbers give twelve distinct file names.
        var items = Enumerable.Range(0, 12).Select(i => Mail($"Mail {i:D2}", "a@x.com", new DateTime(2024, 3, 5)))
            .Append(Mail("Other", "a@x.com", new DateTime(2024, 3, 5), "Sent Items")).ToArray();

        var files = await Export(Scan(items), ExportFormat.EML);

        // The twelve Inbox mails are cut to ten, while the one-item Sent Items folder is
        // untouched.
        Assert.Equal(10, files.Count(f => f.StartsWith("Inbox/")));
        Assert.Contains("Sent Items/Other_05-03-2024.eml", files);
    }

    [Fact]
    public async Task AnEmptyOutputDirectoryIsRefused()
    {
        var options = new ExportOptions { Format = ExportFormat.EML, OutputDirectory = " " };
        // A whitespace-only directory is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _engine.ExportAsync(Scan(Mail("A", "a@x.com", DateTime.UtcNow)), options));
    }
}
