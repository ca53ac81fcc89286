/*
 * Wraps a message predicate in an object that the &, | and ! operators combine into new queries,
 * each of which calls its operands' Match whenever it is matched.
 */
using Ixsazo.Mail.MailApi;

using System;

namespace Ixsazo.Mail.Query;

public class MailQuery
{
    private readonly Func<OutlookMessage, bool> _predicate;

    public MailQuery(Func<OutlookMessage, bool> predicate)
    {
        _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
    }

    public bool Match(OutlookMessage message)
    {
        return _predicate(message);
    }

    public static MailQuery operator &(MailQuery a, MailQuery b)
    {
        // Short-circuits, so b is tested only when a matches; | below likewise skips b once a has
        // matched.
        return new MailQuery(msg => a.Match(msg) && b.Match(msg));
    }

    public static MailQuery operator |(MailQuery a, MailQuery b)
    {
        return new MailQuery(msg => a.Match(msg) || b.Match(msg));
    }

    public static MailQuery operator !(MailQuery a)
    {
        return new MailQuery(msg => !a.Match(msg));
    }
}
