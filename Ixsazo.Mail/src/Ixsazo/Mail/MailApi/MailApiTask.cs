/*
 * Represents a task as a MailApi item and converts it to and from an OutlookMessage using task
 * property tags. Constructors chain to the parameterless one, which sets the task message class.
 * The OutlookMessage constructor copies the common fields, then reads dates, status, percent
 * complete, priority, effort and reminder values, then attachments and recipients.
 * GetUnderlyingMessage performs the reverse mapping, writing some properties unconditionally and
 * others only when they hold a value. Priority is shifted by one in each direction, and the two
 * shifts cancel out.
 */
using System;
using Ixsazo.Mail.Common;
using StringTables;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// MailApi task item.
    /// </summary>
    public class MailApiTask : MailApiMessageItemBase
    {
        /// <summary>
        /// The high word is the property id and the low word the type code (0x0003, 0x0005, 0x0040,
        /// 0x000B here), matching the int, double, DateTime and bool values this class writes under
        /// them.
        /// </summary>
        private const uint PR_TASK_STATUS = 0x81010003;
        private const uint PR_TASK_COMPLETE = 0x81020005;
        private const uint PR_TASK_START_DATE = 0x81040040;
        private const uint PR_TASK_DUE_DATE = 0x81050040;
        private const uint PR_TASK_DATE_COMPLETED = 0x810F0040;
        private const uint PR_TASK_ACTUAL_EFFORT = 0x81100003;
        private const uint PR_TASK_ESTIMATED_EFFORT = 0x81110003;
        private const uint PR_TASK_REMINDER_TIME = 0x85020040;
        private const uint PR_TASK_REMINDER_SET = 0x8503000B;
        private const uint PR_TASK_PRIORITY_MSG = 0x00260003;

        /// <summary>
        /// Dates stay null until set or read, and null dates are never written; status and both
        /// effort counts start at their zero values, priority at Normal.
        /// </summary>
        private DateTime? _startDate;
        private DateTime? _dueDate;
        private DateTime? _dateCompleted;
        private MailApiTaskStatus _status;
        private double _percentComplete;
        private MailApiTaskPriority _priority = MailApiTaskPriority.Normal;
        private int _actualEffort;
        private int _estimatedEffort;
        private bool _reminderSet;
        private DateTime? _reminderTime;
        private string _reminderFileParameter = string.Empty;

        public MailApiTask()
        {
            MessageClass = Ixsazo.Mail.MailApi.Constants.IPM_TASK;
        }

        public MailApiTask(string subject, string body) : this()
        {
            Subject = subject;
            Body = body;
        }

        public MailApiTask(string subject, string body, DateTime startDate, DateTime dueDate) : this(subject, body)
        {
            StartDate = startDate;
            DueDate = dueDate;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null message; otherwise the values below overwrite
        /// what this() and the field initializers set, except where a presence check keeps the
        /// default.
        /// </summary>
        public MailApiTask(OutlookMessage message) : this()
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            Subject = message.Subject;
            Body = message.Body;
            BodyHtml = message.BodyHtml;
            BodyRtf = message.BodyRtf;
            // A missing or whitespace-only class keeps the task class.
            MessageClass = string.IsNullOrWhiteSpace(message.MessageClass)
                ? Ixsazo.Mail.MailApi.Constants.IPM_TASK
                : message.MessageClass;

            ItemId = message.EntryId;

            // Task-specific
            StartDate = message.GetDateTimeProperty(PR_TASK_START_DATE);
            // Dates are assigned as returned, so any of the three may end up null when the message
            // lacks it.
            DueDate = message.GetDateTimeProperty(PR_TASK_DUE_DATE);
            DateCompleted = message.GetDateTimeProperty(PR_TASK_DATE_COMPLETED);
            var status = message.GetNullableInt32Property(PR_TASK_STATUS);
            if (status.HasValue)
            {
                Status = (MailApiTaskStatus)status.Value;
            }

            // Percent complete is taken only when the stored property is typed Double or Float;
            // any other type, or no property, leaves it at 0, and the Float branch widens the
            // value to double.
            var completeProp = message.GetProperty(PR_TASK_COMPLETE);
            if (completeProp != null)
            {
                if (completeProp.Type == MailApiPropertyType.Double)
                {
                    PercentComplete = completeProp.GetDouble();
                }
                else if (completeProp.Type == MailApiPropertyType.Float)
                {
                    PercentComplete = completeProp.GetFloat();
                }
            }

            var priority = message.GetNullableInt32Property(PR_TASK_PRIORITY_MSG);
            // Example: a stored 1 becomes the enum member with numeric value 2 and -1 becomes 0;
            // without the property Priority stays Normal.
            if (priority.HasValue)
            {
                // The MAPI priority runs -1, 0, 1 for Low, Normal, High.
                Priority = (MailApiTaskPriority)(priority.Value + 1);
            }

            var actualEffort = message.GetNullableInt32Property(PR_TASK_ACTUAL_EFFORT);
            if (actualEffort.HasValue)
            {
                ActualEffort = actualEffort.Value;
            }

            var estEffort = message.GetNullableInt32Property(PR_TASK_ESTIMATED_EFFORT);
            if (estEffort.HasValue)
            {
                EstimatedEffort = estEffort.Value;
            }

            // The nullable reader lets an absent flag leave ReminderSet at false.
            var reminderSet = message.GetBooleanProperty(PR_TASK_REMINDER_SET);
            if (reminderSet.HasValue)
            {
                ReminderSet = reminderSet.Value;
            }

            // Like the dates, this becomes null when the message has no reminder time.
            ReminderTime = message.GetDateTimeProperty(PR_TASK_REMINDER_TIME);

            foreach (var att in message.Attachments)
            {
                Attachments.Add(att);
            }

            // Unlike the note type, recipients are copied here as well as attachments.
            foreach (var recipient in message.Recipients)
            {
                Recipients.Add(recipient);
            }
        }

        public override MailApiItemType SupportedType => MailApiItemType.Task;

        public DateTime? StartDate
        {
            get => _startDate;
            set => _startDate = value;
        }

        public DateTime? DueDate
        {
            get => _dueDate;
            set => _dueDate = value;
        }

        public DateTime? DateCompleted
        {
            get => _dateCompleted;
            set => _dateCompleted = value;
        }

        public MailApiTaskStatus Status
        {
            get => _status;
            set => _status = value;
        }

        public double PercentComplete
        {
            get => _percentComplete;
            set => _percentComplete = value;
        }

        public MailApiTaskPriority Priority
        {
            get => _priority;
            set => _priority = value;
        }

        public int ActualEffort
        {
            get => _actualEffort;
            set => _actualEffort = value;
        }

        public int EstimatedEffort
        {
            get => _estimatedEffort;
            set => _estimatedEffort = value;
        }

        public bool ReminderSet
        {
            get => _reminderSet;
            set => _reminderSet = value;
        }

        public DateTime? ReminderTime
        {
            get => _reminderTime;
            set => _reminderTime = value;
        }

        public string ReminderFileParameter
        {
            get => _reminderFileParameter;
            set => _reminderFileParameter = value;
        }

        public override OutlookMessage GetUnderlyingMessage()
        {
            // Each call builds a new message from the current values; the two leading arguments
            // come from StringTable, and EntryId carries ItemId back out.
            var message = new OutlookMessage(StringTable.ghz(), StringTable.etx(), Subject, Body)
            {
                MessageClass = MessageClass,
                EntryId = ItemId
            };

            // Empty bodies are skipped just like null ones.
            if (!string.IsNullOrEmpty(BodyHtml))
            {
                message.BodyHtml = BodyHtml;
            }

            if (!string.IsNullOrEmpty(BodyRtf))
            {
                message.BodyRtf = BodyRtf;
            }

            // Task-specific props
            if (StartDate.HasValue)
            {
                // Each optional date is written only when it has a value, so a task with no due
                // date produces no due-date property.
                message.SetProperty(new MailApiProperty(PR_TASK_START_DATE, StartDate.Value));
            }

            if (DueDate.HasValue)
            {
                message.SetProperty(new MailApiProperty(PR_TASK_DUE_DATE, DueDate.Value));
            }

            if (DateCompleted.HasValue)
            {
                message.SetProperty(new MailApiProperty(PR_TASK_DATE_COMPLETED, DateCompleted.Value));
            }

            // Status, percent complete, priority and the reminder flag are always written, even at
            // their defaults.
            message.SetProperty(new MailApiProperty(PR_TASK_STATUS, (int)Status));
            message.SetProperty(new MailApiProperty(PR_TASK_COMPLETE, PercentComplete));
            // Reverses the +1 applied when reading: numeric 2 is written as 1 and numeric 0 as -1,
            // so a read followed by a rebuild leaves the stored value unchanged.
            message.SetProperty(new MailApiProperty(PR_TASK_PRIORITY_MSG, (int)Priority - 1));

            // Efforts are written only when positive; zero or negative values are left out and
            // read back as 0, the field default.
            if (ActualEffort > 0)
            {
                message.SetProperty(new MailApiProperty(PR_TASK_ACTUAL_EFFORT, ActualEffort));
            }

            if (EstimatedEffort > 0)
            {
                message.SetProperty(new MailApiProperty(PR_TASK_ESTIMATED_EFFORT, EstimatedEffort));
            }

            message.SetProperty(new MailApiProperty(PR_TASK_REMINDER_SET, ReminderSet));

            // The reminder time is written only when set, independently of the ReminderSet flag
            // written above.
            if (ReminderTime.HasValue)
            {
                message.SetProperty(new MailApiProperty(PR_TASK_REMINDER_TIME, ReminderTime.Value));
            }

            foreach (var att in Attachments)
            {
                message.Attachments.Add(att);
            }

            // Recipients are added after attachments, in list order.
            foreach (var recipient in Recipients)
            {
                message.Recipients.Add(recipient);
            }

            return message;
        }
    }
}
