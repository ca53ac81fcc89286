/*
 * Task states numbered 0 to 4 in order; NotStarted is the default.
 */
namespace Ixsazo.Mail.MailApi
{
    public enum MailApiTaskStatus
    {
        NotStarted,
        InProgress,
        Complete,
        Waiting,
        Deferred
    }
}
