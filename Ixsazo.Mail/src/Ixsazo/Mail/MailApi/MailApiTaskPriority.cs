/*
 * Task priority; Low is 0, Normal 1, High 2, so reordering renumbers them.
 */
namespace Ixsazo.Mail.MailApi
{
    public enum MailApiTaskPriority
    {
        Low,
        Normal,
        High
    }
}
