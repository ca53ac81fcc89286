/*
 * Loads every note from a file or a caller's stream in the constructor, through NsfCodec, and
 * keeps them in memory. Messages are built fresh from those notes on each enumeration, and the two
 * export paths write them either as numbered .eml files or into a folder of a given data file. The
 * stream is disposed only when this class opened it from a file name, and after Dispose
 * enumeration and export throw.
 */
using Archives;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.DataFile.Nsf;

/// <summary>
/// Reads Lotus Notes/NSF-style item containers and exports their messages.
/// </summary>
public class NotesStorageFacility : IDisposable
{
    private readonly Stream baseStream;
    /// <summary>
    /// True only for the file-name constructors; a stream passed in stays the caller's to close.
    /// </summary>
    private readonly bool ownsStream;
    private readonly NsfLoadOptions loadOptions;
    private readonly List<NsfNote> notes = [];
    private bool disposed;

    /// <summary>
    /// Counts loaded notes and is still readable after Dispose.
    /// </summary>
    public int MessageCount { get { return notes.Count; } }

    public NotesStorageFacility(string fileName) : this(fileName, new NsfLoadOptions(), CancellationToken.None) { }

    public NotesStorageFacility(string fileName, CancellationToken token) : this(fileName, new NsfLoadOptions(), token) { }

    public NotesStorageFacility(string fileName, NsfLoadOptions options) : this(fileName, options, CancellationToken.None) { }

    /// <summary>
    /// Throws ArgumentNullException for a blank name and FileNotFoundException when the file is
    /// absent, then opens it read-only and loads it immediately.
    /// </summary>
    public NotesStorageFacility(string fileName, NsfLoadOptions options, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(fileName)) { throw new ArgumentNullException(nameof(fileName)); }
        if (!File.Exists(fileName)) { throw new FileNotFoundException("Lotus Notes/NSF file was not found.", fileName); }

        baseStream = File.OpenRead(fileName);
        ownsStream = true;
        loadOptions = options ?? new NsfLoadOptions();
        Load(token);
    }

    public NotesStorageFacility(Stream stream) : this(stream, new NsfLoadOptions(), CancellationToken.None) { }

    public NotesStorageFacility(Stream stream, CancellationToken token) : this(stream, new NsfLoadOptions(), token) { }

    public NotesStorageFacility(Stream stream, NsfLoadOptions options) : this(stream, options, CancellationToken.None) { }

    /// <summary>
    /// Reading starts at the stream's current position, and the stream must report its length and
    /// support seeking.
    /// </summary>
    public NotesStorageFacility(Stream stream, NsfLoadOptions options, CancellationToken token)
    {
        baseStream = stream ?? throw new ArgumentNullException(nameof(stream));
        ownsStream = false;
        loadOptions = options ?? new NsfLoadOptions();
        Load(token);
    }

    private void Load(CancellationToken token)
    {
        // Cancellation is checked once before reading; the read itself runs to completion.
        token.ThrowIfCancellationRequested();
        List<NsfNote> loaded = NsfCodec.ReadNotes(baseStream, loadOptions);
        notes.AddRange(loaded);
    }

    /// <summary>
    /// Being an iterator, the disposed check runs when enumeration starts, not when this method is
    /// called, and every pass creates new MailMessage objects.
    /// </summary>
    public IEnumerable<MailMessage> EnumerateMessages()
    {
        ThrowIfDisposed();

        foreach (NsfNote note in notes)
        {
            MailMessage? message = note.ToMailMessage(loadOptions);
            if (message != null) { yield return message; }
        }
    }

    public IReadOnlyList<MailMessage> GetAllMessages() { return EnumerateMessages().ToList(); }

    public void ExportTo(string folderPath) { ExportToAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult(); }

    /// <summary>
    /// Files are named notes-message-000001.eml, notes-message-000002.eml and so on in enumeration
    /// order, replacing files of the same name, with cancellation checked before each write.
    /// </summary>
    public async Task ExportToAsync(string folderPath, CancellationToken token = default)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(folderPath)) { throw new ArgumentNullException(nameof(folderPath)); }

        Directory.CreateDirectory(folderPath);

        int index = 1;
        foreach (MailMessage message in EnumerateMessages())
        {
            token.ThrowIfCancellationRequested();
            string fileName = $"notes-message-{index:D6}.eml";
            await File.WriteAllTextAsync(Path.Combine(folderPath, fileName), message.ToEml(), System.Text.Encoding.UTF8, token).ConfigureAwait(false);
            index++;
        }
    }

    public void ExportTo(OutlookDataFile pst, string folderName = "Lotus Notes Archive") { ExportToAsync(pst, folderName, CancellationToken.None).GetAwaiter().GetResult(); }

    public async Task ExportToAsync(OutlookDataFile pst, string folderName = "Lotus Notes Archive", CancellationToken token = default)
    {
        ThrowIfDisposed();

        if (pst == null) { throw new ArgumentNullException(nameof(pst)); }

        // An existing folder of that name is reused; otherwise a new one is added under the root
        // with class "IPF.Note".
        DataFolder target = pst.RootFolder.GetSubFolder(folderName, true) ?? pst.RootFolder.AddSubFolder(folderName, "IPF.Note");
        // The conversion loop runs on the thread pool, and the token is checked before each
        // message is converted and added.
        await Task.Run(() =>
        {
            foreach (MailMessage message in EnumerateMessages())
            {
                token.ThrowIfCancellationRequested();
                OutlookMessage mapiMessage = message.ToMapiMessage();
                target.AddMessage(mapiMessage);
            }
        }, token).ConfigureAwait(false);
    }

    private void ThrowIfDisposed()
    {
        if (disposed) { throw new ObjectDisposedException(nameof(NotesStorageFacility)); }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Repeated calls do nothing; the notes stay in memory, but the disposed flag blocks further
    /// enumeration and export.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed) { return; }
        if (disposing && ownsStream) { baseStream.Dispose(); }
        disposed = true;
    }
}
