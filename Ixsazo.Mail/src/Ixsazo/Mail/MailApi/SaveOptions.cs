namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// Options for saving a message; the derived type chooses the format.
    /// </summary>
    public class SaveOptions
    {
    }

    /// <summary>
    /// Saves a message as an Outlook .msg file.
    /// </summary>
    public class MsgSaveOptions : SaveOptions
    {
    }
}
