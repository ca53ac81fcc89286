/*
 * Builds MailQuery filters over OutlookMessage values. Each nested field class holds a getter that
 * pulls one value from a message, and its methods return a MailQuery that captures that getter and
 * the comparison argument. The builder's properties create a new field or query on every access,
 * so callers write expressions such as Subject.Contains(text) & HasAttachments and join the
 * results with MailQuery's operators before matching.
 */
using Ixsazo.Mail.Common;

using Ixsazo.Mail.MailApi;

using System;
using System.Linq;

namespace Ixsazo.Mail.Query;

public class OutlookDataFileQueryBuilder
{
    public class StringQueryField
    {
        private readonly Func<OutlookMessage, string> _getter;

        public StringQueryField(Func<OutlookMessage, string> getter)
        {
            _getter = getter;
        }

        /// <summary>
        /// A null field value gives false rather than throwing: the null-conditional call yields
        /// null, and null == true is false.
        /// </summary>
        public MailQuery Contains(string text, bool ignoreCase = true) =>
            new MailQuery(a => _getter(a)?.Contains(text, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == true);

        /// <summary>
        /// Unlike Contains and StartsWith, string.Equals treats two nulls as equal, so Equals(null)
        /// matches messages whose field is null.
        /// </summary>
        public MailQuery Equals(string text, bool ignoreCase = true) =>
            new MailQuery(a => string.Equals(_getter(a), text, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        public MailQuery StartsWith(string text, bool ignoreCase = true) =>
            new MailQuery(a => _getter(a)?.StartsWith(text, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == true);
    }

    public class DateQueryField
    {
        private readonly Func<OutlookMessage, DateTime?> _getter;

        public DateQueryField(Func<OutlookMessage, DateTime?> getter)
        {
            _getter = getter;
        }

        /// <summary>
        /// A message whose getter returns no date never matches Since, Before or Between.
        /// </summary>
        public MailQuery Since(DateTime date) => new MailQuery(a => _getter(a) is { } dt && dt >= date);
        public MailQuery Before(DateTime date) => new MailQuery(a => _getter(a) is { } dt && dt <= date);
        /// <summary>
        /// Both bounds are inclusive, so an end value at midnight leaves out later times on that
        /// same day.
        /// </summary>
        public MailQuery Between(DateTime start, DateTime end) => new MailQuery(a => _getter(a) is { } dt && dt >= start && dt <= end);
    }

    public class ImportanceQueryField
    {
        /// <summary>
        /// Compares the message's Importance directly, so this field needs no getter.
        /// </summary>
        public MailQuery Equals(MailApiImportance importance) =>
            new MailQuery(a => a.Importance == importance);
    }

    public class IntegerQueryField
    {
        private readonly Func<OutlookMessage, int> _getter;

        public IntegerQueryField(Func<OutlookMessage, int> getter)
        {
            _getter = getter;
        }

        public MailQuery GreaterThan(int value) =>
            new MailQuery(a => _getter(a) > value);

        public MailQuery LessThan(int value) =>
            new MailQuery(a => _getter(a) < value);

        public MailQuery Equals(int value) =>
            new MailQuery(a => _getter(a) == value);
    }


    // ─── Build Firelds ───────────────────────────────────────────────

    public StringQueryField Subject => new StringQueryField(a => a.Subject);
    public StringQueryField Body => new StringQueryField(a => a.Body);

    public StringQueryField Sender => new StringQueryField(a => a.SenderEmailAddress);
    public StringQueryField SenderName => new StringQueryField(a => a.SenderName);
    public StringQueryField DisplayTo => new StringQueryField(a => a.DisplayTo);
    public StringQueryField MessageClass => new StringQueryField(a => a.MessageClass);
    public StringQueryField MessageId => new StringQueryField(a => a.InternetMessageId);
    public StringQueryField ConversationTopic => new StringQueryField(a => a.ConversationTopic);

    /// <summary>
    /// Adds the body's character count to the summed attachment sizes: a 120-character body with
    /// attachments of 1000 and 500 gives 1620, and a null body counts as 0.
    /// </summary>
    public IntegerQueryField MessageSize => new IntegerQueryField(a => (a.Body?.Length ?? 0) + a.Attachments.Sum(al => al.Size));
    public IntegerQueryField Sensitivity => new IntegerQueryField(a => a.Sensitivity);

    public MailQuery HasAttachments => new MailQuery(a => a.Attachments.Count > 0);
    public MailQuery HasNoAttachments => new MailQuery(a => a.Attachments.Count == 0);

    /// <summary>
    /// HasFlag needs every bit in flags to be set, so HasNoFlags is true when any one of them is
    /// missing, and passing no bits makes HasFlags always true.
    /// </summary>
    public MailQuery HasFlags(MailApiMessageFlags flags) => new MailQuery(a => a.Flags.HasFlag(flags));
    public MailQuery HasNoFlags(MailApiMessageFlags flags) => new MailQuery(a => !a.Flags.HasFlag(flags));
    public MailQuery UnreadOnly => new MailQuery(a => !a.Flags.HasFlag(MailApiMessageFlags.Read));
    public MailQuery ReadOnly => new MailQuery(a => a.Flags.HasFlag(MailApiMessageFlags.Read));

    public DateQueryField DeliveryDate => new DateQueryField(a => a.DeliveryTime);

    public ImportanceQueryField Importance => new ImportanceQueryField();
}
