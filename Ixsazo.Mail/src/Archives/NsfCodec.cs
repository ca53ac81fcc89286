/*
 * Reads and writes a flat sequence of records, each made of a type byte, one spare byte, a 32-bit
 * payload length and then the payload. ReadNotes walks the records from the stream's current
 * position and hands only note records to ReadNote, which parses a fixed 16-byte note header
 * followed by length-prefixed items. WriteNotes emits the reverse: one 32-byte header record, then
 * one note record per note. Both methods need a seekable stream and leave it open for the caller.
 */
using System.Text;
using Ixsazo.Mail.DataFile.Nsf;

namespace Archives;

internal static class NsfCodec
{
    public const byte HeaderKind = 0x01;
    public const byte NoteKind = 0x02;
    public const byte IndexKind = 0x03;
    public const byte TrailerKind = 0x04;

    /// <summary>
    /// Stops at the first record whose length is zero, negative or runs past the end of the stream,
    /// and returns the notes decoded up to that point.
    /// </summary>
    public static List<NsfNote> ReadNotes(Stream stream, NsfLoadOptions? options = null)
    {
        options ??= new NsfLoadOptions();
        using BinaryReader reader = new BinaryReader(stream, options.Encoding, leaveOpen: true);
        List<NsfNote> notes = [];
        long length = stream.Length;

        // Six bytes is the record header: type byte, spare byte and the 4-byte length, so the loop
        // ends when fewer than six bytes remain.
        while (stream.Position + 6 <= length)
        {
            long recordStart = stream.Position;
            byte recordType = reader.ReadByte();
            // The spare byte is read and dropped; WriteNotes always writes zero there.
            reader.ReadByte();
            int recordLength = reader.ReadInt32();

            if (recordLength <= 0 || stream.Position + recordLength > length) { break; }

            if (recordType == NoteKind)
            {
                NsfNote? note = ReadNote(reader, recordLength, options);
                if (note != null) { notes.Add(note); }
            }
            else
            {
                // Other kinds are skipped by seeking past their payload, for example the header
                // record written at offset 0 with length 32 puts the next record at 38.
                stream.Seek(recordStart + 6L + recordLength, SeekOrigin.Begin);
            }
        }

        return notes;
    }

    private static NsfNote? ReadNote(BinaryReader reader, int length, NsfLoadOptions options)
    {
        long end = reader.BaseStream.Position + length;
        // Sixteen bytes is the fixed note header: 4 for the id, 2 for the class, 8 for the
        // timestamp and 2 for the item count; shorter payloads are skipped and yield no note.
        if (length < 16)
        {
            reader.BaseStream.Seek(end, SeekOrigin.Begin);
            return null;
        }

        NsfNote note = new NsfNote
        {
            NoteId = reader.ReadUInt32(),
            NoteClass = reader.ReadUInt16(),
            Timestamp = reader.ReadUInt64(),
        };
        ushort itemCount = reader.ReadUInt16();

        // Each item begins with a 10-byte header of name length (2), data length (4), type (2) and
        // flags (2).
        for (int index = 0; index < itemCount && reader.BaseStream.Position + 10 <= end; index++)
        {
            ushort nameLength = reader.ReadUInt16();
            uint dataLength = reader.ReadUInt32();
            ushort type = reader.ReadUInt16();
            ushort flags = reader.ReadUInt16();

            // An item that would overrun the record stops item parsing, but the items already read
            // are kept.
            if (reader.BaseStream.Position + nameLength + dataLength > end) { break; }

            byte[] nameBytes = reader.ReadBytes(nameLength);
            string name = options.Encoding.GetString(nameBytes);
            // The check above bounds dataLength by the Int32 record length, so this cast stays in
            // range.
            byte[] data = reader.ReadBytes((int)dataLength);
            note.Items.Add(new NsfItem { Text = name, ItemType = (NsfItemType)type, Flags = flags, RawBytes = data });
        }

        // Seeking to the recorded end keeps the outer loop aligned even when items were cut short
        // or bytes trail the last item.
        reader.BaseStream.Seek(end, SeekOrigin.Begin);
        return note;
    }

    public static void WriteNotes(Stream stream, IEnumerable<NsfNote> notes, NsfLoadOptions? options = null)
    {
        options ??= new NsfLoadOptions();
        using BinaryWriter writer = new BinaryWriter(stream, options.Encoding, leaveOpen: true);
        writer.Write(HeaderKind);
        writer.Write((byte)0);
        writer.Write(32);
        writer.Write(Encoding.ASCII.GetBytes("IXSAZO NSF1".PadRight(32, '\0')));

        foreach (NsfNote note in notes)
        {
            using MemoryStream itemStream = new MemoryStream();
            using BinaryWriter itemWriter = new BinaryWriter(itemStream, options.Encoding);
            itemWriter.Write(note.NoteId);
            itemWriter.Write(note.NoteClass);
            itemWriter.Write(note.Timestamp);
            itemWriter.Write((ushort)note.Items.Count);

            foreach (NsfItem item in note.Items)
            {
                byte[] nameBytes = options.Encoding.GetBytes(item.Text);
                byte[] data = item.RawBytes ?? Array.Empty<byte>();
                itemWriter.Write((ushort)nameBytes.Length);
                itemWriter.Write((uint)data.Length);
                itemWriter.Write((ushort)item.ItemType);
                itemWriter.Write(item.Flags);
                itemWriter.Write(nameBytes);
                itemWriter.Write(data);
            }

            byte[] payload = itemStream.ToArray();
            writer.Write(NoteKind);
            writer.Write((byte)0);
            writer.Write(payload.Length);
            writer.Write(payload);
        }

        writer.Flush();
    }
}
