namespace Ixsazo.Mail.DataFile.Nsf;

/// <summary>
/// Types of item values stored in the NSF.
/// </summary>
public enum NsfItemType : ushort
{
    /// <summary>Unknown or undefined type.</summary>
    Invalid = 0x00,

    /// <summary>Short text string.</summary>
    Text = 0x01,

    /// <summary>List of short text strings.</summary>
    TextList = 0x02,

    /// <summary>32-bit number (note ID or original note IDs).</summary>
    Number = 0x03,

    /// <summary>Notes date/time.</summary>
    Time = 0x04,

    /// <summary>Raw data block.</summary>
    Composite = 0x05,

    /// <summary>UserData item.</summary>
    UserFormat = 0x06,

    /// <summary>Collation data for a view (unsorted data groups and totals).</summary>
    Collation = 0x07,

    /// <summary>OLE object.</summary>
    Object = 0x10,

    /// <summary>Notefile structure.</summary>
    Notefile = 0x11,

    /// <summary>View or Folder structure.</summary>
    ViewFormat = 0x12,

    /// <summary>Icon data.</summary>
    Icon = 0x13,

    /// <summary>Highlights.</summary>
    Highlight = 0x14
}
