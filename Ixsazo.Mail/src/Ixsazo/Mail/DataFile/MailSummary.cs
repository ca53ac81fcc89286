/*
 * Holds the listing fields of one mail item (subject, sender, recipients, class, time, importance,
 * flags, attachment count and size), either set one by one or copied from a full OutlookMessage.
 * When built from a message, the summary keeps that message, and the entry id bytes, node id, CC,
 * BCC and property members read through it live. Without an attached message, those members fall
 * back to null, zero or empty values. GetMessage hands back the attached message, or builds a new
 * one from the summary's own fields.
 */
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.DataFile;

public class MailSummary
{

    public byte[] EntryIdBytes => Message?.EntryIdBytes;

    private string entryId = string.Empty;
    public string EntryId
    {
        get => entryId;
        set => entryId = value;
    }

    public string EntryIdString => EntryId;

    public uint NodeId
    {
        get
        {
            // The attached message's node id wins when it is nonzero. Otherwise the id is parsed
            // out of the EntryId string, and 0 means neither source gave one.
            if (Message?.NodeId is not null and not 0)
            {
                return Message.NodeId;
            }

            if (MailApiEntryId.TryParseString(EntryId, out uint nodeId, out _))
            {
                return nodeId;
            }

            return 0;
        }
    }

    private string subject = string.Empty;
    public string Subject
    {
        get => subject;
        set => subject = value;
    }

    private string senderName = string.Empty;
    public string SenderName
    {
        get => senderName;
        set => senderName = value;
    }

    public string SenderRepresentativeName => SenderName;

    private string senderEmailAddress = string.Empty;
    public string SenderEmailAddress
    {
        get => senderEmailAddress;
        set => senderEmailAddress = value;
    }

    private string displayTo = string.Empty;
    public string DisplayTo
    {
        get => displayTo;
        set => displayTo = value;
    }

    public string DisplayCC => Message?.DisplayCc ?? string.Empty;

    public string DisplayBcc => Message?.DisplayBcc ?? string.Empty;

    /// <summary>
    /// Summaries built with the parameterless constructor report this class until it is set.
    /// </summary>
    private string messageClass = "IPM.Note";
    public string MessageClass
    {
        get => messageClass;
        set => messageClass = value;
    }

    private DateTime? deliveryTime;
    public DateTime? DeliveryTime
    {
        get => deliveryTime;
        set => deliveryTime = value;
    }

    private MailApiImportance importance = MailApiImportance.Normal;
    public MailApiImportance Importance
    {
        get => importance;
        set => importance = value;
    }

    private int sensitivity;
    public int Sensitivity
    {
        get => sensitivity;
        set => sensitivity = value;
    }

    private MailApiMessageFlags flags;
    public MailApiMessageFlags Flags
    {
        get => flags;
        set => flags = value;
    }

    private int attachmentCount;
    public int AttachmentCount
    {
        get => attachmentCount;
        set => attachmentCount = value;
    }

    public bool HasAttachments => AttachmentCount > 0;

    private int messageSize;
    public int MessageSize
    {
        get => messageSize;
        set => messageSize = value;
    }

    public MailSummary() { }

    public MailSummary(OutlookMessage message)
    {
        EntryId = message.EntryId;
        Subject = message.Subject;
        SenderName = message.SenderName;
        SenderEmailAddress = message.SenderEmailAddress;
        DisplayTo = message.DisplayTo;
        MessageClass = message.MessageClass;
        DeliveryTime = message.DeliveryTime;
        Importance = message.Importance;
        Sensitivity = message.Sensitivity;
        Flags = message.Flags;
        AttachmentCount = message.Attachments.Count;
        // Estimated size is the body length in characters plus the summed attachment sizes. For
        // example, a 100-character body with attachments of 2000 and 500 gives 2600.
        MessageSize = (message.Body?.Length ?? 0) + message.Attachments.Sum(static a => a.Size);

        // Assigned last, so every copied field above is set before the live members start reading
        // through Message.
        Message = message;
    }

    private DataFolder parentFolder;
    public DataFolder ParentFolder
    {
        get => parentFolder;
        internal set => parentFolder = value;
    }

    private OutlookMessage message;
    internal OutlookMessage Message
    {
        get => message;
        set => message = value;
    }

    /// <summary>
    /// With no attached message, each read returns a new empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<uint, MailApiProperty> Properties => Message?.Properties ?? new Dictionary<uint, MailApiProperty>();

    public OutlookMessage GetMessage()
    {
        // The fallback message is built on every call and not stored. DisplayTo, attachment count
        // and size are not carried into it, so round-tripping a hand-built summary loses them.
        return Message ?? new OutlookMessage
        {
            EntryId = this.EntryId,
            Subject = this.Subject,
            SenderName = this.SenderName,
            SenderEmailAddress = this.SenderEmailAddress,
            MessageClass = this.MessageClass,
            DeliveryTime = this.DeliveryTime,
            Importance = this.Importance,
            Sensitivity = this.Sensitivity,
            Flags = this.Flags
        };
    }

    /// <summary>
    /// Same result as GetMessage.
    /// </summary>
    public OutlookMessage ExtractMessage()
    {
        return GetMessage();
    }

    public override string ToString()
    {
        // A null DeliveryTime prints as nothing after "Date: ".
        return $"Subject: {Subject}, From: {SenderEmailAddress}, Date: {DeliveryTime}";
    }
}
