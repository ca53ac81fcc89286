namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// Message classes and address types the typed items start with.
    /// </summary>
    public static class Constants
    {
        public const string IPM_NOTE = "IPM.Note";
        public const string IPM_TASK = "IPM.Task";
        public const string IPM_STICKY_NOTE = "IPM.StickyNote";
        public const string IPM_APPOINTMENT = "IPM.Appointment";
        public const string SMTP = "SMTP";
    }

    /// <summary>
    /// Addresses used where an item has none of its own.
    /// </summary>
    public static class EmailAddressValues
    {
        public const string NoReply = "noreply@localhost";
    }
}
