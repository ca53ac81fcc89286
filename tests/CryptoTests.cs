/*
 * Tests S/MIME signing and encryption and DKIM signing across the library's MailMessage and
 * OutlookMessage forms. Each test makes fresh certificates or RSA keys, builds a message with
 * Letter, passes it through EML text or a form conversion, and checks that the right key succeeds
 * while a wrong key or altered content fails. MakeCertificate supplies self-signed certificates
 * with private keys for signers and recipients. The DKIM tests also check a signature made by
 * another implementation, tag parsing and body canonicalization.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixsazo.Mail.Crypto.Dkim;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using Xunit;

namespace Tests;

public class CryptoTests
{
    /// <summary>
    /// A self-signed certificate with its private key, made for the test.
    /// </summary>
    internal static X509Certificate2 MakeCertificate(string name)
    {
        // The validity window runs from a day before to a day after now, so the certificate is
        // valid throughout the test run.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exporting to PFX and loading it again gives a certificate whose private key no longer
        // depends on the disposed rsa and temporary certificate.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// The default body ends in CRLF; the tests compare bodies exactly, so that line ending must
    /// survive every round trip.
    /// </summary>
    private static MailMessage Letter(string body = "Meet at noon.\r\n")
    {
        var message = new MailMessage("alice@corp.lan", "bob@corp.lan", "Plans", body);
        message.Attachments.Add(new MailApiAttachment("plan.bin", new byte[] { 1, 2, 3 }, "application/octet-stream"));
        return message;
    }

    [Fact]
    public void M7_SignVerifyEncryptDecrypt()
    {
        using var alice = MakeCertificate("alice");
        using var bob = MakeCertificate("bob");
        using var carol = MakeCertificate("carol");
        using var mallory = MakeCertificate("mallory");

        // A single signer is expected, and its subject must match the certificate that signed.
        OutlookMessage signed = Letter().ToMapiMessage().AttachSignature(alice);
        Assert.Equal("CN=alice", Assert.Single(signed.CheckSignature()).Subject);
        // IsSigned/IsEncrypted test names from the hidden string table, so the MIME form is asked.
        string eml = signed.ToMailMessage().ToEml();
        MailMessage received = MailMessage.FromEml(eml);
        Assert.True(received.IsSigned);
        Assert.Equal("CN=alice", Assert.Single(received.CheckSignature()).Subject);
        Assert.Equal("CN=alice", Assert.Single(received.ToMapiMessage().CheckSignature()).Subject);
        Assert.Equal("Meet at noon.\r\n", received.Body);
        // Altering the body inside the EML makes signature checking throw rather than return an
        // empty list.
        Assert.Throws<CryptographicException>(() => MailMessage.FromEml(eml.Replace("Meet at noon", "Meet at nine")).CheckSignature());

        // Encrypted for two recipients; each may decrypt on its own, and a certificate outside the
        // list fails.
        OutlookMessage sealedMessage = Letter().ToMapiMessage().Encrypt(new[] { bob, carol });
        Assert.True(sealedMessage.ToMailMessage().IsEncrypted);
        // The plain body text must not appear anywhere in the encrypted EML.
        Assert.DoesNotContain("noon", sealedMessage.ToMailMessage().ToEml());
        foreach (var recipient in new[] { bob, carol })
        {
            OutlookMessage opened = sealedMessage.Decrypt(recipient);
            Assert.Equal("Meet at noon.\r\n", opened.Body);
            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(opened.Attachments).Data);
        }
        Assert.Throws<CryptographicException>(() => sealedMessage.Decrypt(mallory));
    }

    [Fact]
    public void M7_OpaqueSignatureCarriesTheContent()
    {
        using var alice = MakeCertificate("alice");
        // With false the signature carries the content, so the body word is absent from the EML
        // yet the signature still checks.
        OutlookMessage signed = Letter().ToMapiMessage().AttachSignature(alice, false);

        string eml = signed.ToMailMessage().ToEml();

        Assert.DoesNotContain("noon", eml);
        Assert.Equal("CN=alice", Assert.Single(MailMessage.FromEml(eml).CheckSignature()).Subject);
    }

    [Fact]
    public void M7_EnvelopeKeepsTheSignatureInside()
    {
        using var alice = MakeCertificate("alice");
        using var bob = MakeCertificate("bob");
        // Signed first and then encrypted; after decryption the inner signature must still verify.
        MailMessage message = Letter().AttachSignature(alice).Encrypt(new[] { bob });

        MailMessage opened = MailMessage.FromEml(message.ToEml()).Decrypt(bob);

        Assert.Equal("CN=alice", Assert.Single(opened.CheckSignature()).Subject);
        Assert.Equal("Meet at noon.\r\n", opened.Body);
    }

    [Theory]
    [InlineData(DkimCanonicalization.Relaxed)]
    [InlineData(DkimCanonicalization.Simple)]
    public void M8_DkimSignatureVerifiesWithTheRightKeyOnly(DkimCanonicalization canonicalization)
    {
        using var created = DkimSigner.Create("mail", "corp.lan");
        // The signer is rebuilt from the exported private key PEM, so PEM export and import are
        // covered.
        using var signer = DkimSigner.FromPem(created.ExportPrivateKeyPem(), "mail", "corp.lan");
        signer.HeaderCanonicalization = canonicalization;
        signer.BodyCanonicalization = canonicalization;
        // Verification uses only the public key taken from the signer's PEM.
        using var publicKey = RSA.Create();
        publicKey.ImportFromPem(signer.ExportPublicKeyPem());
        using var otherKey = RSA.Create(2048);
        MailMessage message = Letter("Hello Bob,\r\n\r\n  see you.\r\n\r\n");
        message.Date = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Local);
        message.MessageId = "<plans@corp.lan>";

        message.SignWithDkim(signer);

        // The message is read back from its EML and through the MAPI form before it is checked.
        MailMessage received = MailMessage.FromEml(message.ToEml());
        Assert.Equal(DkimValidationStatus.Success, received.VerifyDkim(publicKey).Status);
        Assert.Equal(DkimValidationStatus.Success, received.ToMapiMessage().VerifyDkim(publicKey).Status);
        // A different key fails the signature, while the body hash still matches.
        Assert.Equal(DkimValidationStatus.SignatureVerificationFailed, received.VerifyDkim(otherKey).Status);
        received.Body = "Hello Mallory";
        // Changing the body is reported as a body hash mismatch, before the signature is checked.
        Assert.Equal(DkimValidationStatus.BodyHashMismatch, received.VerifyDkim(publicKey).Status);
        received.Body = "Hello Bob,\r\n\r\n  see you.\r\n\r\n";
        // With the body restored, a changed Subject fails the signature, so Subject is among the
        // signed headers.
        received.Subject = "Changed plans";
        Assert.Equal(DkimValidationStatus.SignatureVerificationFailed, received.VerifyDkim(publicKey).Status);
    }

    /// <summary>
    /// A message that dkimpy 1.1.4 signed simple/simple, with a folded signature header over an
    /// 8-bit UTF-8 subject and body, and the public key that verifies it.
    /// </summary>
    private const string DkimpySigned =
        "DKIM-Signature: v=1; a=rsa-sha256; c=simple/simple; d=corp.lan;\r\n" +
        " i=@corp.lan; q=dns/txt; s=mail; t=1797250566; h=from : subject;\r\n" +
        " bh=IadThMHP5iWwVc0XrcF2IKvIOupYpK03spI8UI0UKYA=;\r\n" +
        " b=MW20VqKz/ZXpXoHuWbOSPTlMepvwOcRBTr2i3vKh2q0EZySY3NSx3sKcdIdOgHD/CadIZ\r\n" +
        " Qnf1eNU7UbllybiFkM9L6z85u94k4+Fvn9IouebaI/L5fI2BrCAneRv3BybOTjeRfjmUTGd\r\n" +
        " nacOynkpa/e2IRe1lCh19aHyPBVWK6M=\r\n" +
        "From: a@corp.lan\r\nSubject: Grüße\r\n\r\nGrüße aus Köln\r\n";

    /// <summary>
    /// Base64 SubjectPublicKeyInfo that verifies the signature in DkimpySigned.
    /// </summary>
    private const string DkimpyPublicKey = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDC4z6zPm4BFyboXuyUL7bUUb1cd84dERgo9O5cfM5yQpx3KPQfuf77DB2cM9c1" +
        "mLtcV8xz0SKAvYliEvcA7roLYkZdJCRTF/duvKDzZWpeDRdKXHOBtOfdeFjUbn/CWAJ9J9yDUyuDMoXqnlJyQfQD5r/W49MRFykFzExaZ05Z2QIDAQAB";

    [Fact]
    public void M8_DkimHashesUtf8AndSimpleKeepsTheFolding()
    {
        using var dkimpyKey = RSA.Create();
        dkimpyKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(DkimpyPublicKey), out _);
        // Verifying the external message needs the folded header kept as written and the UTF-8
        // bytes hashed.
        Assert.Equal(DkimValidationStatus.Success, DkimVerifier.Verify(DkimpySigned, dkimpyKey).Status);

        using var signer = DkimSigner.Create("mail", "corp.lan");
        signer.HeaderCanonicalization = signer.BodyCanonicalization = DkimCanonicalization.Simple;
        using var publicKey = RSA.Create();
        publicKey.ImportFromPem(signer.ExportPublicKeyPem());
        string signed = signer.Sign("From: a@corp.lan\r\nSubject: Grüße\r\n\r\nGrüße\r\n");
        Assert.Equal(DkimValidationStatus.Success, DkimVerifier.Verify(signed, publicKey).Status);
        // Changing one character of the body must be caught by the body hash.
        Assert.Equal(DkimValidationStatus.BodyHashMismatch, DkimVerifier.Verify(signed.Replace("Grüße", "Gräße"), publicKey).Status);
    }

    [Fact]
    public void M8_DkimTagsAreParsed()
    {
        // Expects names and values trimmed, folding whitespace ignored, the nameless "=x" dropped,
        // and b and B treated as one name with the later value kept, leaving four tags.
        var tags = DkimVerifier.ParseDkimTags(" v=1; a = rsa-sha256 ;\r\n\tbh=abc=;=x; b=one; B=two");

        Assert.Equal("1", tags["v"]);
        Assert.Equal("rsa-sha256", tags["a"]);
        Assert.Equal("abc=", tags["bh"]);
        Assert.Equal("two", tags["b"]);
        Assert.Equal(4, tags.Count);
    }

    [Fact]
    public void M8_BodyCanonicalizationDropsTrailingBlankLines()
    {
        // Relaxed collapses whitespace runs to one space, strips trailing whitespace so " \r\n"
        // becomes empty, then drops trailing empty lines.
        Assert.Equal("a b\r\n", DkimSigner.CanonicalizeBody("a \t b  \r\n\r\n \r\n", DkimCanonicalization.Relaxed));
        // Simple drops only trailing empty lines, so the " \r\n" line is kept.
        Assert.Equal("a \t b  \r\n\r\n \r\n", DkimSigner.CanonicalizeBody("a \t b  \r\n\r\n \r\n\r\n", DkimCanonicalization.Simple));
        // A body of only empty lines becomes one CRLF under Simple but an empty string under
        // Relaxed.
        Assert.Equal("\r\n", DkimSigner.CanonicalizeBody("\r\n\r\n", DkimCanonicalization.Simple));
        Assert.Equal(string.Empty, DkimSigner.CanonicalizeBody("\r\n\r\n", DkimCanonicalization.Relaxed));
    }
}
