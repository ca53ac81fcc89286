/*
 * Three importance levels; Low is zero, so the default value is Low.
 */
namespace Ixsazo.Mail.Common;

public enum MailApiImportance
{
    Low,
    Normal,
    High
}
