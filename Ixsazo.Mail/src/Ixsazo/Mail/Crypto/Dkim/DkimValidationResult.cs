/*
 * Holds the immutable outcome of a DKIM check: a status, the signing domain and selector, the
 * header names listed in h=, and an error message. Success builds a result with the Success status
 * and the signed header names. Failed builds a result with any other status and a message, and it
 * never carries header names. IsSuccess and ToString are both derived from Status alone.
 */
using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Crypto.Dkim;

/// <summary>
/// dkim 検証結果
/// </summary>
public class DkimValidationResult
{
    /// <summary>
    /// Every field is readonly and set only in the constructor, so a result cannot change after it
    /// is built.
    /// </summary>
    private readonly DkimValidationStatus status;
    private readonly string domain;
    private readonly string selector;
    /// <summary>
    /// This field is never null, because the constructor substitutes an empty array.
    /// </summary>
    private readonly IReadOnlyList<string> signedHeaders;

    /// <summary>
    /// ステータス
    /// </summary>
    public DkimValidationStatus Status => status;

    /// <summary>
    /// 成功したか
    /// </summary>
    public bool IsSuccess => Status == DkimValidationStatus.Success;

    /// <summary>
    /// ドメイン
    /// </summary>
    public string Domain => domain;

    /// <summary>
    /// セレクタ
    /// </summary>
    public string Selector => selector;

    /// <summary>
    /// 署名されたヘッダー一覧
    /// </summary>
    public IReadOnlyList<string> SignedHeaders => signedHeaders;

    private readonly string errorMessage;

    /// <summary>
    /// エラーメッセージ
    /// </summary>
    public string ErrorMessage => errorMessage;

    /// <summary>
    /// dkim 検証結果のインスタンスを初期化する
    /// </summary>
    public DkimValidationResult(DkimValidationStatus status, string domain = null, string selector = null, IEnumerable<string> signedHeaders = null, string errorMessage = null)
    {
        this.status = status;
        this.domain = domain;
        this.selector = selector;
        // Headers are copied into a new list, so later changes to the caller's sequence do not
        // alter the result. Null becomes an empty array, so SignedHeaders can be enumerated
        // without a null check.
        this.signedHeaders = signedHeaders == null ? Array.Empty<string>() : new List<string>(signedHeaders);
        this.errorMessage = errorMessage;
    }

    /// <summary>
    /// 成功結果
    /// </summary>
    public static DkimValidationResult Success(string domain, string selector, IEnumerable<string> headers)
    {
        // A success result carries no error message, so ErrorMessage is null.
        return new DkimValidationResult(DkimValidationStatus.Success, domain, selector, headers);
    }

    /// <summary>
    /// 失敗結果
    /// </summary>
    public static DkimValidationResult Failed(DkimValidationStatus status, string message, string domain = null, string selector = null)
    {
        // Failed results always have an empty header list. The domain and selector stay null when
        // the failure is detected before they are read.
        return new DkimValidationResult(status, domain, selector, null, message);
    }

    /// <summary>
    /// 検証結果を文字列表現で返す
    /// </summary>
    public override string ToString()
    {
        // A failure renders as, for example, "[BodyHashMismatch] Body hash mismatch...". A success
        // renders as "Verified: d=example.com; s=sel1".
        if (!IsSuccess)
        {
            return $"[{Status}] {ErrorMessage}";
        }

        return $"Verified: d={Domain}; s={Selector}";
    }
}
