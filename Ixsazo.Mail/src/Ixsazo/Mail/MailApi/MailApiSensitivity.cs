/*
 * Sensitivity levels; members take implicit values 0 to 3 in order.
 */
namespace Ixsazo.Mail.MailApi
{
    public enum MailApiSensitivity
    {
        Normal,
        Personal,
        Private,
        Confidential
    }
}
