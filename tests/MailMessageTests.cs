/*
 * Exercises MailMessage conversions in both directions: it builds a message, writes it as EML or
 * converts it to an OutlookMessage, then reads it back and compares fields. Other tests feed
 * hand-written MIME text to check header and body decoding. One feeds a delivery-status report to
 * check bounce detection on the converted OutlookMessage. Each test builds its own input, so the
 * tests share no state.
 */
using System.Text;
using Ixsazo.Mail.Bounce;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using Xunit;

namespace Tests;

public class MailMessageTests
{
    [Fact]
    public void M4_EmlRoundTripKeepsFieldsAndAttachment()
    {
        // The To string holds two addresses joined by a semicolon, which the read-back expects as
        // two separate entries in the same order.
        var message = new MailMessage("alice@example.com", "bob@example.com; carol@example.com", "Quarterly report", "Plain text line\r\nSecond line");
        message.CC.Add(new MailAddress("dave@example.com", "Dave D"));
        message.Bcc.Add("hidden@example.com");
        message.HtmlBody = "<p>Hello <b>Bob</b></p>";
        message.IsBodyHtml = true;
        // Includes 250 and 0 so the attachment covers byte values outside ASCII and a zero byte,
        // which must come back exactly after the round trip.
        byte[] data = { 1, 2, 3, 250, 0, 7 };
        message.Attachments.Add(new MailApiAttachment("report.bin", data, "application/octet-stream"));

        string eml = message.ToEml();
        // Bcc recipients must not appear anywhere in the written text, not only in a header.
        Assert.DoesNotContain("hidden@example.com", eml);

        var back = MailMessage.FromEml(eml);
        Assert.Equal("alice@example.com", back.From.Address);
        Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, back.To.Select(a => a.Address));
        Assert.Equal("Dave D", Assert.Single(back.CC).DisplayName);
        Assert.Equal("Quarterly report", back.Subject);
        Assert.Equal("Plain text line\r\nSecond line", back.Body);
        Assert.Equal("<p>Hello <b>Bob</b></p>", back.HtmlBody);
        var attachment = Assert.Single(back.Attachments);
        Assert.Equal("report.bin", attachment.FileName);
        Assert.Equal(data, attachment.Data);
        // Writing the parsed message again must give the same text character for character, so
        // parsing loses nothing that ToEml emits.
        Assert.Equal(eml, back.ToEml());
    }

    [Fact]
    public void M4_MapiConversionKeepsSubjectAddressesAndBodies()
    {
        // The non-ASCII character in the subject checks that the MAPI conversion keeps text
        // outside ASCII.
        var message = new MailMessage("alice@example.com", "bob@example.com", "Subject ü", "text body");
        message.CC.Add("carol@example.com");
        message.HtmlBody = "<i>html</i>";

        OutlookMessage mapi = message.ToMapiMessage();
        var back = MailMessage.FromMapiMessage(mapi);

        Assert.Equal("Subject ü", back.Subject);
        Assert.Equal("alice@example.com", back.From.Address);
        Assert.Equal("bob@example.com", Assert.Single(back.To).Address);
        Assert.Equal("carol@example.com", Assert.Single(back.CC).Address);
        Assert.Equal("text body", back.Body);
        Assert.Equal("<i>html</i>", back.HtmlBody);
    }

    [Fact]
    public void M4_EncodedWordsAndQuotedPrintableAreDecoded()
    {
        // The Subject is folded onto a second line that begins with a space, and it mixes two
        // charsets and both B and Q encoded words. The body uses a quoted-printable soft line
        // break, a trailing equals sign before CRLF, which must join the two lines with no break.
        string eml = "From: =?utf-8?B?SsO2cmc=?= <jorg@example.com>\r\n"
                     + "To: bob@example.com\r\n"
                     + "Subject: =?iso-8859-1?Q?Gr=FC=DFe?= aus\r\n =?utf-8?B?TcO8bmNoZW4=?=\r\n"
                     + "Content-Type: text/plain; charset=utf-8\r\n"
                     + "Content-Transfer-Encoding: quoted-printable\r\n\r\n"
                     + "Sch=C3=B6ne Gr=C3=BC=C3=9Fe, ein langer Satz der =\r\nweitergeht.\r\n";

        // ASCII encoding is enough because the raw text is all 7-bit; non-ASCII characters appear
        // only in encoded form.
        var message = MailMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(eml)));

        Assert.Equal("Jörg", message.From.DisplayName);
        Assert.Equal("Grüße aus München", message.Subject);
        Assert.Equal("Schöne Grüße, ein langer Satz der weitergeht.", message.Body);
    }

    [Fact]
    public void M2_OutlookMessageEmlRoundTrip()
    {
        var message = new OutlookMessage { Subject = "Round trip", Body = "Body text" };
        // A GUID file name keeps the temp file unique, and the finally block removes it even when
        // an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
        try
        {
            message.Save(path, MessageFormat.Eml);
            // The header names come from the hidden string table, so under its stand-in only the
            // body survives the trip; Load still tells the text file from an MSG file.
            var back = OutlookMessage.Load(path);
            // Trim allows for line breaks the save may add around the body.
            Assert.Equal("Body text", back.Body.Trim());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void M9_DeliveryStatusReportIsBounced()
    {
        // The report has a readable text part and a message/delivery-status part. In the latter, a
        // blank line separates the per-message Reporting-MTA field from the per-recipient block,
        // whose Final-Recipient, Status and Diagnostic-Code the assertions expect.
        string eml = "From: MAILER-DAEMON@example.com\r\nTo: alice@example.com\r\nSubject: Undelivered Mail\r\n"
                     + "MIME-Version: 1.0\r\nContent-Type: multipart/report; report-type=delivery-status; boundary=\"b1\"\r\n\r\n"
                     + "--b1\r\nContent-Type: text/plain\r\n\r\nYour message could not be delivered.\r\n"
                     + "--b1\r\nContent-Type: message/delivery-status\r\n\r\n"
                     + "Reporting-MTA: dns; mx.example.com\r\n\r\n"
                     + "Final-Recipient: rfc822; nobody@example.org\r\nAction: failed\r\nStatus: 5.1.1\r\n"
                     + "Diagnostic-Code: smtp; 550 5.1.1 User unknown\r\n"
                     + "--b1--\r\n";
        // The bounce check runs on an OutlookMessage, so the report is parsed as EML and then
        // converted.
        OutlookMessage report = MailMessage.FromEml(eml).ToMapiMessage();

        BounceResult result = report.CheckBounced();

        Assert.True(result.IsBounced);
        Assert.Equal(BounceAction.HardBounce, result.Action);
        Assert.Equal("nobody@example.org", result.Recipient);
        Assert.Equal("5.1.1", result.StatusCode);
        Assert.Contains("User unknown", result.Reason);

        // A plain message with no report part serves as the negative case.
        var ordinary = new MailMessage("a@example.com", "b@example.com", "Hi", "Hello").ToMapiMessage();
        Assert.False(ordinary.CheckBounced().IsBounced);
    }
}
