using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Bounce;

/// <summary>
/// What a bounce check found.
/// </summary>
public class BounceResult
{
    public bool IsBounced { get; init; }
    public BounceAction Action { get; init; }
    public string Recipient { get; init; } = string.Empty;

    /// <summary>
    /// The enhanced status code, such as 5.1.1.
    /// </summary>
    public string StatusCode { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Reads a delivery status notification (RFC 3464): a report message class, or a
/// message/delivery-status part, gives the failed recipient, status and diagnostic.
/// </summary>
public static class BounceParser
{
    public static BounceResult Parse(OutlookMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));

        // The status part is found by MIME type prefix, global or not. The message class is only
        // the fallback test.
        var statusPart = message.Attachments.FirstOrDefault(a =>
            a.MimeTag.StartsWith("message/delivery-status", StringComparison.OrdinalIgnoreCase)
            || a.MimeTag.StartsWith("message/global-delivery-status", StringComparison.OrdinalIgnoreCase));
        // The class must both start with REPORT. and end with .NDR. A null class fails StartsWith,
        // so EndsWith never sees null.
        bool reportClass = (message.MessageClass ?? string.Empty).StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase)
                           && message.MessageClass.EndsWith(".NDR", StringComparison.OrdinalIgnoreCase);
        if (statusPart == null && !reportClass)
            return new BounceResult { IsBounced = false, Action = BounceAction.None };

        // Without a status part, the same fields are searched for in the message body.
        string report = statusPart != null ? Encoding.UTF8.GetString(statusPart.Data) : message.Body ?? string.Empty;
        string recipient = Field(report, "Final-Recipient") ?? Field(report, "Original-Recipient") ?? string.Empty;
        // A recipient field is "type; address", so "rfc822; a@b" gives "a@b".
        int semicolon = recipient.IndexOf(';');
        if (semicolon >= 0) recipient = recipient.Substring(semicolon + 1).Trim();
        if (recipient.Length == 0)
            recipient = message.Recipients.FirstOrDefault()?.EmailAddress ?? string.Empty;

        string status = Field(report, "Status") ?? string.Empty;
        // With no Status field the whole report is searched. Only a class 2, 4 or 5 code matches.
        var code = Regex.Match(status.Length > 0 ? status : report, @"\b([245])\.\d{1,3}\.\d{1,3}\b");
        string statusCode = code.Success ? code.Value : string.Empty;
        string reason = Field(report, "Diagnostic-Code") ?? string.Empty;
        semicolon = reason.IndexOf(';');
        if (semicolon >= 0) reason = reason.Substring(semicolon + 1).Trim();

        // A 2.x.x code or no code still reports IsBounced, with Action None.
        var action = statusCode.StartsWith("5", StringComparison.Ordinal) ? BounceAction.HardBounce
            : statusCode.StartsWith("4", StringComparison.Ordinal) ? BounceAction.SoftBounce
            : BounceAction.None;
        return new BounceResult { IsBounced = true, Action = action, Recipient = recipient, StatusCode = statusCode, Reason = reason };
    }

    /// <summary>
    /// The value of the last "Name: value" field of that name, with folded lines joined.
    /// </summary>
    private static string? Field(string text, string name)
    {
        // Multiline anchors each field at a line start. Continuation lines that begin with a space
        // or tab are captured, and the last field of that name wins.
        var match = Regex.Matches(text, "^" + Regex.Escape(name) + @":[ \t]*(.*(?:\r?\n[ \t]+.*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase).LastOrDefault();
        return match == null ? null : Regex.Replace(match.Groups[1].Value, @"\r?\n[ \t]+", " ").Trim();
    }
}
