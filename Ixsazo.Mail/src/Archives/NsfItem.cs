/*
 * Holds one named field of a note as raw bytes plus a type tag and flags. AsString turns the bytes
 * into text according to the type, and AsDateTime builds on it to yield a date for any item type.
 */
using System.Text;
using Ixsazo.Mail.DataFile.Nsf;

namespace Archives;

internal sealed class NsfItem
{
    public string Text { get; set; } = string.Empty;
    public NsfItemType ItemType { get; set; } = NsfItemType.Text;
    public ushort Flags { get; set; }
    public byte[] RawBytes { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Defaults to UTF-8, and an item with no bytes yields an empty string whatever its type.
    /// </summary>
    public string AsString(Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        if (RawBytes.Length == 0) { return string.Empty; }

        if (ItemType == NsfItemType.Text || ItemType == NsfItemType.Composite) { return encoding.GetString(RawBytes).TrimEnd('\0'); }

        // A list is a 2-byte count, then for each entry a 2-byte length and that many bytes, read
        // in the machine's byte order and joined with ";"; a count of 2 with entries "a" and "b"
        // gives "a;b". An entry that runs past the end ends the list, and data under 2 bytes is
        // decoded as plain text.
        if (ItemType == NsfItemType.TextList)
        {
            if (RawBytes.Length >= 2)
            {
                ushort count = BitConverter.ToUInt16(RawBytes, 0);
                List<string> parts = new List<string>();
                int offset = 2;
                for (int i = 0; i < count && offset < RawBytes.Length; i++)
                {
                    if (offset + 2 > RawBytes.Length) { break; }
                    ushort length = BitConverter.ToUInt16(RawBytes, offset);
                    offset += 2;
                    if (offset + length > RawBytes.Length) { break; }
                    parts.Add(encoding.GetString(RawBytes, offset, length));
                    offset += length;
                }

                return string.Join(";", parts);
            }
            return encoding.GetString(RawBytes).TrimEnd('\0');
        }

        // A number shorter than 8 bytes falls through to plain text decoding; the value is
        // formatted with the current culture.
        if (ItemType == NsfItemType.Number && RawBytes.Length >= sizeof(double))
        {
            double number = BitConverter.ToDouble(RawBytes, 0);
            return number.ToString();
        }

        // The 8 bytes are taken as UTC ticks and written in round-trip "O" format; ticks outside
        // the DateTime range produce the current UTC time instead.
        if (ItemType == NsfItemType.Time && RawBytes.Length >= sizeof(long))
        {
            long ticks = BitConverter.ToInt64(RawBytes, 0);
            try
            {
                DateTime dt = new DateTime(ticks, DateTimeKind.Utc);
                return dt.ToString("O");
            }
            catch
            {
                return DateTime.UtcNow.ToString("O");
            }
        }

        return encoding.GetString(RawBytes).TrimEnd('\0');
    }

    /// <summary>
    /// Time items with out-of-range ticks give null; every other item goes through AsString with
    /// UTF-8 and DateTime.TryParse in the current culture, and text that does not parse gives null.
    /// </summary>
    public DateTime? AsDateTime()
    {
        if (ItemType == NsfItemType.Time && RawBytes.Length >= sizeof(long))
        {
            long ticks = BitConverter.ToInt64(RawBytes, 0);
            try { return new DateTime(ticks, DateTimeKind.Utc); }
            catch { return null; }
        }

        string text = AsString();
        if (DateTime.TryParse(text, out DateTime parsed)) { return parsed; }
        return null;
    }
}
