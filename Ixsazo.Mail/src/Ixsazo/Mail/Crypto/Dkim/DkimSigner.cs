using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// DKIM (DomainKeys Identified Mail) Email signing class
/// RFC 6376 compliant with RSA-SHA256
/// </summary>
public class DkimSigner : IDisposable
{
    private readonly RSA _rsa;
    /// <summary>
    /// Set to true only by factories that create the RSA object themselves; a caller-supplied key
    /// or a certificate's key is left for the caller to dispose.
    /// </summary>
    private bool _ownsKey;
    
    // DKIM settings
    private string _domain = string.Empty;
    private string _selector = string.Empty;
    private DkimCanonicalization _headerCanonicalization = DkimCanonicalization.Relaxed;
    private DkimCanonicalization _bodyCanonicalization = DkimCanonicalization.Relaxed;
    private DkimHashAlgorithm _hashAlgorithm = DkimHashAlgorithm.Sha256;
    /// <summary>
    /// Names are matched case-insensitively at sign time; listed names absent from the message are
    /// skipped.
    /// </summary>
    private List<string> _headersToSign = new List<string>
    {
        "from", "to", "subject", "date", "message-id"
    };
    private bool _includeTimestamp = true;
    private TimeSpan? _expiration;

    /// <summary>
    /// Domain for DKIM signing (e.g., "example.com")
    /// </summary>
    public string Domain
    {
        get => _domain;
        set => _domain = value;
    }

    /// <summary>
    /// Selector for DKIM signing (e.g., "selector1")
    /// </summary>
    public string Selector
    {
        get => _selector;
        set => _selector = value;
    }

    /// <summary>
    /// Header canonicalization algorithm (default: Relaxed)
    /// </summary>
    public DkimCanonicalization HeaderCanonicalization
    {
        get => _headerCanonicalization;
        set => _headerCanonicalization = value;
    }

    /// <summary>
    /// Body canonicalization algorithm (default: Relaxed)
    /// </summary>
    public DkimCanonicalization BodyCanonicalization
    {
        get => _bodyCanonicalization;
        set => _bodyCanonicalization = value;
    }

    /// <summary>
    /// Hash algorithm (default: SHA256)
    /// </summary>
    public DkimHashAlgorithm HashAlgorithm
    {
        get => _hashAlgorithm;
        set => _hashAlgorithm = value;
    }

    /// <summary>
    /// Headers to include in signing (default: from, to, subject, date, message-id)
    /// </summary>
    public List<string> HeadersToSign
    {
        get => _headersToSign;
    }

    /// <summary>
    /// Include timestamp in signature (default: true)
    /// </summary>
    public bool IncludeTimestamp
    {
        get => _includeTimestamp;
        set => _includeTimestamp = value;
    }

    /// <summary>
    /// Expiration time for signature
    /// </summary>
    public TimeSpan? Expiration
    {
        get => _expiration;
        set => _expiration = value;
    }

    public DkimSigner(RSA privateKey, string selector, string domain)
    {
        // Selector and Domain are only null-checked; an empty value still produces a d= or s= tag
        // with nothing after it.
        _rsa = privateKey ?? throw new ArgumentNullException(nameof(privateKey));
        Selector = selector ?? throw new ArgumentNullException(nameof(selector));
        Domain = domain ?? throw new ArgumentNullException(nameof(domain));
        _ownsKey = false;
    }

    /// <summary>
    /// Create DKIM signer from PEM text
    /// </summary>
    public static DkimSigner FromPem(string pemPrivateKey, string selector, string domain)
    {
        if (string.IsNullOrWhiteSpace(pemPrivateKey))
            throw new ArgumentException(DkimMessages.PrivateKey_EmptyPem, nameof(pemPrivateKey));

        var rsa = RSA.Create();
        rsa.ImportFromPem(pemPrivateKey);

        return new DkimSigner(rsa, selector, domain)
        {
            _ownsKey = true
        };
    }

    /// <summary>
    /// Create DKIM signer from PEM file path
    /// </summary>
    public static DkimSigner FromPemFile(string filePath, string selector, string domain)
    {
        var pem = File.ReadAllText(filePath);
        return FromPem(pem, selector, domain);
    }

    /// <summary>
    /// Create DKIM signer from certificate
    /// </summary>
    public static DkimSigner FromCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string selector, string domain)
    {
        if (certificate == null)
            throw new ArgumentNullException(nameof(certificate));

        // GetRSAPrivateKey returns a new key object, but the signer does not own it, so the caller
        // must dispose it.
        var rsa = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException(CryptoMessages.Certificate_NoPrivateKey);
        
        return new DkimSigner(rsa, selector, domain);
    }

    /// <summary>
    /// Create DKIM signer from key pair
    /// </summary>
    public static DkimSigner Create(string selector, string domain, int keySize = 2048)
    {
        var rsa = RSA.Create(keySize);
        return new DkimSigner(rsa, selector, domain)
        {
            _ownsKey = true
        };
    }

    /// <summary>
    /// Export public key in PEM format
    /// </summary>
    public string ExportPublicKeyPem()
    {
        return _rsa.ExportSubjectPublicKeyInfoPem();
    }

    /// <summary>
    /// Export private key in PEM format
    /// </summary>
    public string ExportPrivateKeyPem()
    {
        return _rsa.ExportPkcs8PrivateKeyPem();
    }

    /// <summary>
    /// Generate DNS TXT record for DKIM
    /// </summary>
    public string GetDnsTxtRecord()
    {
        var publicKey = Convert.ToBase64String(_rsa.ExportSubjectPublicKeyInfo());
        return $"v=DKIM1; k=rsa; p={publicKey}";
    }

    /// <summary>
    /// Sign email message
    /// </summary>
    public string Sign(string emlContent)
    {
        if (string.IsNullOrEmpty(emlContent))
            throw new ArgumentException(DkimMessages.Eml_Empty, nameof(emlContent));

        // Separate headers and body
        SplitHeaders(emlContent, out var headers, out var body);
        
        // Canonicalize and calculate body hash
        var canonicalizedBody = CanonicalizeBody(body, BodyCanonicalization);
        // The body is hashed as the UTF-8 bytes it travels in, so 8-bit text keeps its bytes.
        var bodyBytes = Encoding.UTF8.GetBytes(canonicalizedBody);
        var bodyHash = (_hashAlgorithm == DkimHashAlgorithm.Sha256)
            ? SHA256.HashData(bodyBytes)
            : SHA1.HashData(bodyBytes);
        var bodyHashBase64 = Convert.ToBase64String(bodyHash);

        // Parse headers
        var parsedHeaders = ParseHeaders(headers);
        
        // Select headers to sign
        var selectedHeaders = new List<KeyValuePair<string, string>>();
        var headerNames = new List<string>();
        
        foreach (var headerName in HeadersToSign)
        {
            // The last occurrence is signed, matching how DKIM verifiers pick repeated headers
            // from the bottom up.
            var header = parsedHeaders.LastOrDefault(h => 
                string.Equals(h.Key, headerName, StringComparison.OrdinalIgnoreCase));
            
            // A missing header yields a default pair with a null key, which this test filters out.
            if (!string.IsNullOrEmpty(header.Key))
            {
                selectedHeaders.Add(header);
                headerNames.Add(header.Key.ToLowerInvariant());
            }
        }

        if (selectedHeaders.Count == 0)
            throw new InvalidOperationException(DkimMessages.Headers_NoneToSign);

        // Build DKIM signature header
        var canonicalization = $"{HeaderCanonicalization.ToString().ToLowerInvariant()}/{BodyCanonicalization.ToString().ToLowerInvariant()}";
        var hashAlg = _hashAlgorithm == DkimHashAlgorithm.Sha256 ? "rsa-sha256" : "rsa-sha1";
        var signedHeaders = string.Join(":", headerNames);
        
        // One timestamp feeds both t= and x=, so x is exactly t plus the expiration; an expiration
        // of one hour gives x = t + 3600.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        
        var dkimSignature = new StringBuilder();
        dkimSignature.Append($"v=1; a={hashAlg}; c={canonicalization}; d={Domain}; s={Selector}; ");
        
        if (IncludeTimestamp)
            dkimSignature.Append($"t={timestamp}; ");
        
        if (Expiration.HasValue)
            dkimSignature.Append($"x={timestamp + (long)Expiration.Value.TotalSeconds}; ");
        
        dkimSignature.Append($"bh={bodyHashBase64}; ");
        dkimSignature.Append($"h={signedHeaders}; ");
        // The b= tag is left empty here because the header is hashed with an empty signature
        // value, as verifiers recompute it.
        dkimSignature.Append("b=");

        // Generate signature canonicalized string
        var dkimHeaderString = dkimSignature.ToString();
        var toSign = new StringBuilder();
        
        foreach (var header in selectedHeaders)
        {
            toSign.Append(CanonicalizeHeader(header.Key, header.Value, HeaderCanonicalization));
        }
        
        // Remove trailing newlines from DKIM header itself; the space is the one written after
        // the colon below, which simple canonicalization keeps.
        toSign.Append(CanonicalizeHeader("DKIM-Signature", " " + dkimHeaderString, HeaderCanonicalization).TrimEnd('\r', '\n'));

        // Generate signature
        var dataToSign = Encoding.UTF8.GetBytes(toSign.ToString());
        var hashAlgorithm = _hashAlgorithm == DkimHashAlgorithm.Sha256 
            ? HashAlgorithmName.SHA256 
            : HashAlgorithmName.SHA1;
        
        // PKCS#1 v1.5 padding is the scheme the rsa-sha256 and rsa-sha1 tags denote.
        var signature = _rsa.SignData(dataToSign, hashAlgorithm, RSASignaturePadding.Pkcs1);
        var signatureBase64 = Convert.ToBase64String(signature);

        // Complete DKIM signature header
        var signedDkimHeader = $"DKIM-Signature: {dkimHeaderString}{signatureBase64}\r\n";
        
        // Insert at beginning of email
        return signedDkimHeader + emlContent;
    }

    /// <summary>
    /// Canonicalize the body using specified algorithm
    /// </summary>
    public static string CanonicalizeBody(string body, DkimCanonicalization canonicalization)
    {
        // With relaxed, an empty body hashes as the empty string; with simple, as a single CRLF.
        if (string.IsNullOrEmpty(body))
        {
            // Empty body: a single CRLF for simple, empty string for relaxed
            return canonicalization == DkimCanonicalization.Simple ? "\r\n" : string.Empty;
        }

        // Normalize all line endings to \n
        body = body.Replace("\r\n", "\n").Replace("\r", "\n");

        // Split into lines
        var lines = body.Split('\n');
        var canonicalized = new List<string>(lines.Length);

        foreach (var line in lines)
        {
            if (canonicalization == DkimCanonicalization.Relaxed)
            {
                // Reduce whitespace to single spaces, trim trailing whitespace
                var processed = Regex.Replace(line, @"[ \t]+", " ");
                processed = processed.TrimEnd(' ', '\t');
                canonicalized.Add(processed);
            }
            else // Simple
            {
                canonicalized.Add(line);
            }
        }

        // Remove trailing empty lines
        int lastNonEmpty = canonicalized.Count - 1;
        while (lastNonEmpty >= 0 && string.IsNullOrEmpty(canonicalized[lastNonEmpty]))
        {
            lastNonEmpty--;
        }

        if (lastNonEmpty < 0)
        {
            // Body is entirely empty lines: a single CRLF for simple, empty string for relaxed
            return canonicalization == DkimCanonicalization.Simple ? "\r\n" : string.Empty;
        }

        var sb = new StringBuilder();
        for (int i = 0; i <= lastNonEmpty; i++)
        {
            sb.Append(canonicalized[i]);
            sb.Append("\r\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Canonicalize a single header
    /// </summary>
    public static string CanonicalizeHeader(string name, string value, DkimCanonicalization canonicalization)
    {
        // Name part: Lowercase, no spaces before/around colon
        if (canonicalization == DkimCanonicalization.Relaxed)
        {
            var nameLower = name.Trim().ToLowerInvariant();
            
            // Value part: Unfold continuation lines (replace CRLF SP/HTAB with single space)
            var valueUnfolded = Regex.Replace(value, @"\r\n[ \t]+", " ");
            
            // Relaxed value processing: Reduce WSP run to single space, trim leading/trailing WSP
            valueUnfolded = Regex.Replace(valueUnfolded, @"[ \t]+", " ");
            valueUnfolded = valueUnfolded.Trim(' ', '\t');
            
            // Relaxed drops spaces around the colon because the name is trimmed and the value
            // loses leading whitespace.
            return $"{nameLower}:{valueUnfolded}\r\n";
        }
        else // Simple
        {
            // Keep name and value as-is
            return $"{name}:{value}\r\n";
        }
    }

    private static void SplitHeaders(string emlContent, out string headers, out string body)
    {
        // Split at first blank line
        var crlfIndex = emlContent.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (crlfIndex >= 0)
        {
            // Include the CRLF that ends the last header line
            headers = emlContent.Substring(0, crlfIndex + 2);
            body = emlContent.Substring(crlfIndex + 4);
        }
        else
        {
            // Fallback to LF LF
            var lfIndex = emlContent.IndexOf("\n\n", StringComparison.Ordinal);
            if (lfIndex >= 0)
            {
                // Same split for bare LF endings: headers keep one LF, the body skips both.
                headers = emlContent.Substring(0, lfIndex + 1);
                body = emlContent.Substring(lfIndex + 2);
            }
            else
            {
                // No blank line means the whole message is treated as headers with an empty body.
                headers = emlContent;
                body = string.Empty;
            }
        }
    }

    private static List<KeyValuePair<string, string>> ParseHeaders(string headers)
    {
        var result = new List<KeyValuePair<string, string>>();
        using var reader = new StringReader(headers);
        string? line;
        string? currentName = null;
        var currentValue = new StringBuilder();

        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                // End of headers
                break;
            }

            // A line starting with space or tab continues the previous header; CRLF is restored so
            // relaxed unfolding sees the original fold.
            if (line.StartsWith(" ") || line.StartsWith("\t"))
            {
                // Folded line
                currentValue.Append("\r\n");
                currentValue.Append(line);
            }
            else
            {
                // New header
                if (currentName != null)
                {
                    result.Add(new KeyValuePair<string, string>(currentName, currentValue.ToString()));
                    currentValue.Clear();
                }

                var colonIndex = line.IndexOf(':');
                // Lines without a colon, or starting with one, end the current header and are
                // dropped, along with any continuation lines after them.
                if (colonIndex > 0)
                {
                    currentName = line.Substring(0, colonIndex);
                    currentValue.Append(line.Substring(colonIndex + 1));
                }
                else
                {
                    currentName = null;
                }
            }
        }

        if (currentName != null)
        {
            result.Add(new KeyValuePair<string, string>(currentName, currentValue.ToString()));
        }

        return result;
    }

    public void Dispose()
    {
        // Only keys this signer created are disposed; borrowed keys remain usable after disposal.
        if (_ownsKey)
        {
            _rsa.Dispose();
        }
    }
}
