namespace Ixsazo.Mail.Common;

/// <summary>MAPI property types.</summary>
public enum MailApiPropertyType : ushort
{
    /// <summary>Unspecified.</summary>
    Unspecified=0x0000,

    /// <summary>Null.</summary>
    Null=0x0001,

    /// <summary>16-bit integer.</summary>
    Short=0x0002,

    /// <summary>32-bit integer.</summary>
    Long=0x0003,

    /// <summary>4-byte floating point.</summary>
    Float=0x0004,

    /// <summary>8-byte floating point.</summary>
    Double=0x0005,

    /// <summary>8-byte currency.</summary>
    Currency=0x0006,

    /// <summary>Application time.</summary>
    AppTime=0x0007,

    /// <summary>
    /// The values skip 0x0008, 0x0009 and 0x000C, so the underlying ushort values are not
    /// contiguous.
    /// </summary>
    Error=0x000A,

    /// <summary>Boolean (I2); True=non-zero.</summary>
    Boolean=0x000B,

    /// <summary>
    /// Each Multiple member is its single-value member plus 0x1000. For example, Long 0x0003
    /// becomes MultipleLong 0x1003 and Binary 0x0102 becomes MultipleBinary 0x1102. Null, Error,
    /// Boolean and Object have no Multiple form.
    /// </summary>
    Object=0x000D,

    /// <summary>8-byte integer.</summary>
    LongLong=0x0014,

    /// <summary>8-bit ANSII character string.</summary>
    String=0x001E,

    /// <summary>16-bit Unicode character string.</summary>
    Unicode=0x001F,

    /// <summary>64-bit date/time.</summary>
    SysTime=0x0040,

    /// <summary>16-byte GUID.</summary>
    Guid=0x0048,

    /// <summary>Binary.</summary>
    Binary=0x0102,

    /// <summary>Multiple short array.</summary>
    MultipleShort=0x1002,

    /// <summary>Multiple long array.</summary>
    MultipleLong=0x1003,

    /// <summary>Multiple float array.</summary>
    MultipleFloat=0x1004,

    /// <summary>Multiple double array.</summary>
    MultipleDouble=0x1005,

    /// <summary>Multiple currency array.</summary>
    MultipleCurrency=0x1006,

    /// <summary>Multiple app time array.</summary>
    MultipleAppTime=0x1007,

    /// <summary>Multiple long long array.</summary>
    MultipleLongLong=0x1014,

    /// <summary>Multiple ANSII character string array.</summary>
    MultipleString=0x101E,

    /// <summary>Multiple Unicode character string array.</summary>
    MultipleUnicode=0x101F,

    /// <summary>Multiple date/time array.</summary>
    MultipleSysTime=0x1040,

    /// <summary>Multiple GUID array.</summary>
    MultipleGuid=0x1048,

    /// <summary>Multiple binary array.</summary>
    MultipleBinary=0x1102
}
