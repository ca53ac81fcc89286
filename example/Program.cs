// The library's example: creates a small PST with the mail library, scans it with the recovery
// engine, and exports it to EML and to a repaired PST in the folder given on the command line.
using System.Text;
using AprEngine.Core;
using AprEngine.Services;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;

// Exactly one argument, the output folder, is required; otherwise usage is printed and the exit
// code is 1.
if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <output folder>");
    return 1;
}
string output = Path.GetFullPath(args[0]);
Directory.CreateDirectory(output);
string pstPath = Path.Combine(output, "sample.pst");

// The data file is saved and disposed before the scan reads it.
using (var pst = OutlookDataFile.Create(pstPath))
{
    // Four messages are added: two in Inbox, one with a text attachment, one in its Projects
    // sub-folder and one in Deleted Items.
    var inbox = pst.GetPredefinedFolder(StandardFolder.Inbox);
    var projects = inbox.AddSubFolder("Projects");
    inbox.AddMessage(new OutlookMessage("alice@example.com", "bob@example.com", "Welcome", "Hello Bob, welcome aboard."));
    var report = new OutlookMessage("carol@example.com", "bob@example.com", "Quarterly report", "The report is attached.");
    report.AddAttachment("report.txt", Encoding.UTF8.GetBytes("Revenue: 42"), "text/plain");
    inbox.AddMessage(report);
    projects.AddMessage(new OutlookMessage("dave@example.com", "bob@example.com", "Kick-off", "The project starts on Monday."));
    pst.GetPredefinedFolder(StandardFolder.DeletedItems)
        .AddMessage(new OutlookMessage("spam@example.net", "bob@example.com", "Old offer", "This one was deleted."));
    pst.Save();
}
Console.WriteLine($"Created {pstPath}");

var engine = new AprRecoveryEngine();
// The extensive scan mode is used for the first pass; the rescan of the repaired file uses the
// fast mode.
var scan = await engine.ScanAsync(pstPath, AprEngine.Models.ScanMode.ExtensiveScan);
Console.WriteLine($"Scanned {scan.FileName} ({scan.FormattedFileSize}, {scan.OutlookVersionDetected}), corrupted: {scan.IsCorrupted}");
foreach (var folder in scan.AllFolders)
{
    Console.WriteLine($"  {folder.Name}: {folder.Items.Count} item(s)");
    foreach (var item in folder.Items)
        Console.WriteLine($"    - {item.GetType().Name} \"{item.Subject}\"{(item.IsDeleted ? " (deleted)" : "")}, {item.Attachments.Count} attachment(s)");
}
Console.WriteLine($"Items: {scan.TotalItemsCount}, deleted: {scan.TotalDeletedItemsCount}");
Console.WriteLine(scan.LicenseNotice);

// Each format is exported into its own sub-folder named by the lowercased format, "eml" and "pst".
foreach (var format in new[] { ExportFormat.EML, ExportFormat.PST })
{
    string target = Path.Combine(output, format.ToString().ToLowerInvariant());
    int count = await engine.ExportAsync(scan, new ExportOptions { Format = format, OutputDirectory = target, PstOption = PstSaveOption.CompactAndSave });
    Console.WriteLine($"Exported {count} item(s) to {format}:");
    // Files are sorted so the listing is printed in a stable order.
    foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).Order())
        Console.WriteLine($"  {Path.GetRelativePath(output, file)} ({new FileInfo(file).Length} bytes)");
}

// Expects the PST export to have written sample_Repaired.pst in the pst sub-folder.
var rescan = await engine.ScanAsync(Path.Combine(output, "pst", "sample_Repaired.pst"), AprEngine.Models.ScanMode.FastScan);
// Only folders holding at least one item are counted.
Console.WriteLine($"The repaired PST scans again: {rescan.TotalItemsCount} item(s) in {rescan.AllFolders.Count(f => f.Items.Count > 0)} folder(s)");
return 0;
