/*
 * Byte-backed levels 1 and 2; casting any other byte gives an unnamed value.
 */
namespace Ixsazo.Mail.Tnef
{
    public enum TnefLevel : byte
    {
        Message = 0x01,
        Attachment = 0x02
    }
}
