/*
 * Holds one attachment's size, name, flags, offset, checksum and data as plain fields, read and
 * written through get/set pairs that neither check values nor keep them consistent with each
 * other.
 */
namespace Archives;

internal class AttachmentBlock
{
    private uint _size;

    /// <summary>
    /// Starts empty, so GetName returns a non-null string until SetName is called.
    /// </summary>
    private string _name = string.Empty;

    private byte _flags;

    private uint _offset;

    private uint _checksum;

    private byte[] _data;

    public uint GetSize()
    {
        return _size;
    }

    public void SetSize(uint value)
    {
        _size = value;
    }

    /// <summary>
    /// Data is null until set, and the array reference itself is stored and returned, so later
    /// edits to it are shared.
    /// </summary>
    public byte[] Data
    {
        get
        {
            return _data;
        }
        set
        {
            _data = value;
        }
    }

    public string GetName()
    {
        return _name;
    }

    public void SetName(string value)
    {
        _name = value;
    }

    public byte GetFlags()
    {
        return _flags;
    }

    public void SetFlags(byte value)
    {
        _flags = value;
    }

    public uint GetOffset()
    {
        return _offset;
    }

    public void SetOffset(uint value)
    {
        _offset = value;
    }

    public uint GetChecksum()
    {
        return _checksum;
    }

    public void SetChecksum(uint value)
    {
        _checksum = value;
    }
}
