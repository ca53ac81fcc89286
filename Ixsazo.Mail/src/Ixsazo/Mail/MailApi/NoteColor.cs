/*
 * Note colors; Blue is 0, so it is the default for an unset field.
 */
namespace Ixsazo.Mail.MailApi
{
    public enum NoteColor
    {
        Blue,
        Green,
        Pink,
        Yellow,
        White
    }
}
