/*
 * Verifies the DKIM signature of a raw message against an RSA public key supplied by the caller;
 * no key record is fetched here. The message is split into headers and body, and the headers are
 * parsed with their folding kept. The first DKIM-Signature field is then broken into tags and
 * checked in order: version, algorithm, canonicalization, d= and s=, expiry, body hash, h=
 * containing From, and b=. The listed headers are canonicalized with DkimSigner's methods,
 * followed by the signature field with its b= value emptied, and the result is checked with PKCS#1
 * v1.5. Each failed check returns a result with a status; only invalid arguments throw. The
 * certificate overload extracts the RSA key and delegates to the key overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// dkim 検証
/// <para>
/// EMLメッセージのDKIM-Signatureヘッダからドメインと暗号化情報を読み取る。<br/>
/// 公開鍵でのデジタル署名検証の照合を行い、パスしていればSuccess、失敗していれば失敗理由をもたせた<br/>
/// バリデーション結果を返す。
/// </para>
/// </summary>
public static class DkimVerifier
{
    /// <summary>
    /// EML 文字列と RSA 公開鍵を直接渡して dkim を検証する
    /// </summary>
    /// <param name="emlContent">.emlフォーマットで読み込んだ文字列。</param>
    /// <param name="publicKey">RSA 公開鍵。</param>
    /// <returns>検証結果オブジェクト。</returns>
    public static DkimValidationResult Verify(string emlContent, RSA publicKey)
    {
        // Invalid arguments throw instead of producing a failed result.
        if (string.IsNullOrEmpty(emlContent))
        {
            throw new ArgumentException("EML content is empty.", nameof(emlContent));
        }

        if (publicKey == null)
        {
            throw new ArgumentNullException(nameof(publicKey));
        }

        // The split happens at the first blank line. Its bounds are shown in SplitHeadersAndBody.
        SplitHeadersAndBody(emlContent, out string headersSection, out string bodySection);

        List<KeyValuePair<string, string>> headers = ParseHeaders(headersSection);

        // Only the first DKIM-Signature field in header order is checked. When there is none,
        // FirstOrDefault returns a default pair whose key is null.
        KeyValuePair<string, string> dkimSignatureField = headers.FirstOrDefault(h => string.Equals(h.Key, DkimCore.DkimSignatureHeaderName, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(dkimSignatureField.Key))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.MissingSignature, "DKIM-Signature header not found.");
        }

        // Tag names are looked up without regard to case.
        var dkimTags = ParseDkimTags(dkimSignatureField.Value);

        // The version value is compared exactly and case-sensitively with
        // DkimCore.CurrentDkimVersion.
        if (!dkimTags.TryGetValue(DkimCore.VersionTag, out string version) || version != DkimCore.CurrentDkimVersion)
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Unsupported or missing DKIM version.");
        }

        if (!dkimTags.TryGetValue(DkimCore.AlgorithmTag, out string algoStr))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Missing a=algorithm tag.");
        }

        // The algorithm name is matched without regard to case. Any other name maps to the default
        // HashAlgorithmName, whose Name is null.
        HashAlgorithmName hashAlg = algoStr.Equals(DkimCore.RsaSha256Algorithm, StringComparison.OrdinalIgnoreCase)
            ? HashAlgorithmName.SHA256
            : (algoStr.Equals(DkimCore.RsaSha1Algorithm, StringComparison.OrdinalIgnoreCase) ? HashAlgorithmName.SHA1 : default);

        if (hashAlg == default)
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Unsupported signature algorithm: " + algoStr);
        }

        // Both parts default to simple when c= is absent. "relaxed" alone makes only the headers
        // relaxed, "simple/relaxed" makes only the body relaxed, and any other value falls back to
        // simple.
        DkimCanonicalization headerCanon = DkimCanonicalization.Simple;
        DkimCanonicalization bodyCanon = DkimCanonicalization.Simple;
        if (dkimTags.TryGetValue(DkimCore.CanonicalizationTag, out string canonStr))
        {
            string[] parts = canonStr.Split('/');
            if (parts.Length > 0 && parts[0].Equals(DkimCore.RelaxedCanonicalization, StringComparison.OrdinalIgnoreCase))
            {
                headerCanon = DkimCanonicalization.Relaxed;
            }

            if (parts.Length > 1 && parts[1].Equals(DkimCore.RelaxedCanonicalization, StringComparison.OrdinalIgnoreCase))
            {
                bodyCanon = DkimCanonicalization.Relaxed;
            }
        }

        // A missing tag becomes an empty string, so the check below catches both an absent tag and
        // an empty one.
        string domain = dkimTags.TryGetValue(DkimCore.DomainTag, out string d) ? d : string.Empty;
        string selector = dkimTags.TryGetValue(DkimCore.SelectorTag, out string s) ? s : string.Empty;

        if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(selector))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Missing d= or s= tag.", domain, selector);
        }

        // The x= value is compared with the current UTC Unix seconds, and a value that does not
        // parse is ignored. Because the test is strictly greater, x=1000 still passes at second
        // 1000 and fails from 1001.
        if (dkimTags.TryGetValue(DkimCore.ExpirationTag, out string xStr))
        {
            if (long.TryParse(xStr, out long expirationUnix))
            {
                var now = DateTimeOffset.UtcNow;
                if (now.ToUnixTimeSeconds() > expirationUnix)
                {
                    return DkimValidationResult.Failed(DkimValidationStatus.SignatureExpired, "The signature has expired.", domain, selector);
                }
            }
        }

        // The body hash is checked before the header signature, so a changed body is reported as
        // BodyHashMismatch even when the signature would also fail.
        if (!dkimTags.TryGetValue(DkimCore.BodyHashTag, out string bh))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Missing bh= tag.", domain, selector);
        }

        // The canonicalized body is hashed as UTF-8 bytes with the algorithm chosen by a= and then
        // base64-encoded.
        string canonicalizedBody = DkimSigner.CanonicalizeBody(bodySection, bodyCanon);
        byte[] bodyBytes = Encoding.UTF8.GetBytes(canonicalizedBody);
        string computedBh = Convert.ToBase64String(hashAlg == HashAlgorithmName.SHA256 ? SHA256.HashData(bodyBytes) : SHA1.HashData(bodyBytes));

        // Only leading and trailing whitespace is removed from bh before the exact ordinal
        // comparison.
        if (!string.Equals(bh.Trim(), computedBh, StringComparison.Ordinal))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.BodyHashMismatch, "Body hash mismatch. bh tag base64 body hash '" + bh.Trim() + "' does not match computed base64 body hash '" + computedBh + "'.", domain, selector);
        }

        if (!dkimTags.TryGetValue(DkimCore.SignedHeadersTag, out string h))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Missing h= tag.", domain, selector);
        }

        // Names are trimmed and empty entries dropped, so "From : To::Subject" gives From, To,
        // Subject. The order is kept because it fixes the order in which headers are hashed.
        List<string> signedHeaderNames = h.Split(':')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .ToList();

        // A signature whose h= does not list From, in any case, is rejected as PermFail.
        if (!signedHeaderNames.Any(x => string.Equals(x, "From", StringComparison.OrdinalIgnoreCase)))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "h= tag does not include the From header field.", domain, selector);
        }

        if (!dkimTags.TryGetValue(DkimCore.SignatureTag, out string bString))
        {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Missing b= tag.", domain, selector);
        }

        byte[] signatureBytes;
        try {
            // All whitespace, including CR and LF from folding, is removed before decoding.
            // Invalid base64 returns PermFail instead of throwing.
            signatureBytes = Convert.FromBase64String(Regex.Replace(bString, @"[\r\n\s]", string.Empty));
        } catch (Exception ex) {
            return DkimValidationResult.Failed(DkimValidationStatus.PermFail, "Invalid base64 signature: " + ex.Message, domain, selector);
        }

        var sb = new StringBuilder();
        // This dictionary counts how often each name in h= has been used so far, ignoring case, so
        // repeated names pick successive instances.
        var usedInstanceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in signedHeaderNames)
        {
            usedInstanceCounts.TryGetValue(name, out int used);
            usedInstanceCounts[name] = used + 1;

            // The instances are listed in the order they appear in the header section.
            List<KeyValuePair<string, string>> instances = headers
                .Where(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // 同名ヘッダーは末尾から順に 1 つずつ対応させ、存在しない分は空として扱う
            if (used < instances.Count)
            {
                // For example, with Received fields R1 then R2 and h= listing Received three
                // times: the first pick is index 2-1-0=1 (R2), the second is index 0 (R1), and the
                // third has used=2, which is not below 2, so nothing is appended.
                KeyValuePair<string, string> matching = instances[instances.Count - 1 - used];
                sb.Append(DkimSigner.CanonicalizeHeader(matching.Key, matching.Value, headerCanon));
            }
        }

        // The DKIM-Signature value is rebuilt as it was signed, with the b= value emptied; simple
        // canonicalization keeps its folding, relaxed unfolds it. The field is appended last, and
        // its trailing CRLF is trimmed.
        string rawB = Regex.Replace(dkimSignatureField.Value, @"(^|;)(\s*b\s*=)[^;]*", "$1$2");
        // In rawB, "v=1; b=AbC; bh=Xy" becomes "v=1; b=; bh=Xy". The bh= tag is untouched because
        // the pattern needs '=' right after b and optional whitespace. The field is canonicalized
        // by the same DkimSigner method used for the other headers.
        string dkimHeaderCanon = DkimSigner.CanonicalizeHeader(DkimCore.DkimSignatureHeaderName, rawB, headerCanon);
        sb.Append(dkimHeaderCanon.TrimEnd('\r', '\n'));

        // The hash input is the concatenated canonical headers, encoded as UTF-8.
        byte[] dataToVerify = Encoding.UTF8.GetBytes(sb.ToString());

        // The hash named by a= is computed over the data and checked against the signature with
        // PKCS#1 v1.5 padding.
        bool valid = publicKey.VerifyData(dataToVerify, signatureBytes, hashAlg, RSASignaturePadding.Pkcs1);

        if (!valid)
        {
            return DkimValidationResult.Failed(DkimValidationStatus.SignatureVerificationFailed, "Signature verification failed.", domain, selector);
        }

        // The success result lists the names exactly as given in h=, including repeats and names
        // that had no matching field.
        return DkimValidationResult.Success(domain, selector, signedHeaderNames);
    }

    /// <summary>
    /// ≫ 作用
    /// - X509 証明書（.crt / .pem / .der 等）から RSA 公開鍵を抽出して dkim 検証を行う
    /// ≫ 処理内容
    /// - X509Certificate2 をパースして GetRSAPublicKey() を使い公開鍵を取得し Verify(emlContent, publicKey) に委譲
    /// </summary>
    /// <param name="emlContent">EML 全文文字列</param>
    /// <param name="certificate">公開鍵を含む証明書</param>
    /// <returns>検証結果</returns>
    public static DkimValidationResult Verify(string emlContent, X509Certificate2 certificate)
    {
        // A null certificate throws, just as a null key does in the other overload.
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }

        // GetRSAPublicKey returns null for a certificate without an RSA key. That case throws here
        // rather than returning a failed result.
        RSA publicKey = certificate.GetRSAPublicKey() ?? throw new InvalidOperationException("Failed to extract RSA public key from the certificate.");
        return Verify(emlContent, publicKey);
    }

    /// <summary>
    /// 署名ヘッダからタグ情報を一覧に変換する
    /// </summary>
    /// <param name="headerValue">ヘッダーに含まれるdkimタグの文字列。</param>
    /// <returns>一覧に変換したタグ情報。</returns>
    public static Dictionary<string, string> ParseDkimTags(string headerValue)
    {
        // Each part is split at its first '=', so "b=ab==" yields key "b" and value "ab==". Parts
        // with no '=' or a leading '=' are skipped, and a repeated tag keeps its last value.
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] parts = headerValue.Split(';');
        foreach (string part in parts)
        {
            var eqIndex = part.IndexOf('=');
            if (eqIndex > 0)
            {
                string key = part.Substring(0, eqIndex).Trim();
                string val = part.Substring(eqIndex + 1).Trim();
                tags[key] = val;
            }
        }

        return tags;
    }

    /// <summary>
    /// メール本体をヘッダーセクションと本文セクションに分離する
    /// </summary>
    /// <param name="email">分割するメール本体。</param>
    /// <param name="headersSection">ヘッダーセクションを返す変数。</param>
    /// <param name="bodySection">本文セクションを返す変数。</param>
    private static void SplitHeadersAndBody(string email, out string headersSection, out string bodySection)
    {
        // A CRLF blank line is tried first. "A: 1\r\n\r\nbody" gives headers "A: 1\r\n", which
        // keep the final line break, and body "body". Bare LF is tried next. With neither, the
        // whole text is treated as headers and the body is empty.
        var index = email.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (index >= 0)
        {
            headersSection = email.Substring(0, index + 2);
            bodySection = email.Substring(index + 4);
            return;
        }

        index = email.IndexOf("\n\n", StringComparison.Ordinal);
        if (index >= 0)
        {
            headersSection = email.Substring(0, index + 1);
            bodySection = email.Substring(index + 2);
            return;
        }

        headersSection = email;
        bodySection = string.Empty;
    }

    /// <summary>
    /// メール本体のヘッダーセクションをフィールド名と値の組み合わせの一覧に変換する。
    /// </summary>
    /// <param name="headersSection">ヘッダーセクションを表す文字列。</param>
    /// <returns>フィールド名と値の対応を格納した一覧。</returns>
    private static List<KeyValuePair<string, string>> ParseHeaders(string headersSection)
    {
        // Fields are returned in header order, and duplicates stay as separate entries. Each value
        // is the untrimmed text after the first colon.
        var headers = new List<KeyValuePair<string, string>>();

        using (var reader = new StringReader(headersSection))
        {
            var currentLine = reader.ReadLine();
            string currentFieldName = null;
            var currentFieldValue = new StringBuilder();

            while (currentLine != null)
            {
                // Parsing stops at the first empty or whitespace-only line.
                if (string.IsNullOrWhiteSpace(currentLine))
                {
                    break;
                }

                // A continuation line is joined back with a line break, so the value keeps its
                // folding, which simple canonicalization hashes as it stands.
                if (currentLine.StartsWith(" ") || currentLine.StartsWith(DkimCore.HeaderTab))
                {
                    currentFieldValue.Append(DkimCore.LineBreak);
                    currentFieldValue.Append(currentLine);
                }
                else
                {
                    // The previous field is stored only when a new field line starts.
                    if (currentFieldName != null)
                    {
                        headers.Add(new KeyValuePair<string, string>(currentFieldName, currentFieldValue.ToString()));
                        currentFieldValue.Clear();
                    }

                    var colonIdx = currentLine.IndexOf(':');
                    // A line with no colon, or one that starts with a colon, is not recorded as a
                    // field.
                    if (colonIdx > 0)
                    {
                        currentFieldName = currentLine.Substring(0, colonIdx);
                        currentFieldValue.Append(currentLine.Substring(colonIdx + 1));
                    }
                    else
                    {
                        currentFieldName = null;
                    }
                }

                currentLine = reader.ReadLine();
            }

            // The last field has no following field line to flush it, so it is stored here.
            if (currentFieldName != null)
            {
                headers.Add(new KeyValuePair<string, string>(currentFieldName, currentFieldValue.ToString()));
            }
        }

        return headers;
    }
}
