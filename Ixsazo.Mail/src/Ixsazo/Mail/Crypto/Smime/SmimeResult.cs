using System;
using System.Security.Cryptography.X509Certificates;

namespace Ixsazo.Mail.Crypto.Smime;

/// <summary>
/// S/MIME 처리 결과를 나타내는 클래스.
/// </summary>
public class SmimeResult
{
    /// <summary>
    /// 작업 성공 여부를 나타냅니다.
    /// </summary>
    public bool IsSuccess { get; }

    /// <summary>
    /// 실패 시 예외 정보를 반환합니다.
    /// </summary>
    public Exception? Error { get; }

    /// <summary>
    /// 검증된 서명자의 인증서 목록.
    /// </summary>
    public X509Certificate2Collection SigningCertificates { get; } = new();

    /// <summary>
    /// 복호화에 성공한 수신자 인증서 목록.
    /// </summary>
    public X509Certificate2Collection EncryptionCertificates { get; } = new();

    /// <summary>
    /// SmimeResult 생성자.
    /// </summary>
    /// <param name="isSuccess">작업 성공 여부</param>
    /// <param name="error">실패 시 예외</param>
    public SmimeResult(bool isSuccess, Exception? error = null)
    {
        // Both collections start empty and are never null, so callers can enumerate them on
        // failure too.
        IsSuccess = isSuccess;
        Error = error;
    }

    /// <summary>
    /// SmimeResult 생성자 (서명자 인증서).
    /// </summary>
    /// <param name="isSuccess">작업 성공 여부</param>
    /// <param name="signingCerts">서명자 인증서</param>
    /// <param name="error">실패 시 예외</param>
    public SmimeResult(
        bool isSuccess,
        X509Certificate2Collection? signingCerts,
        Exception? error = null)
    {
        IsSuccess = isSuccess;
        Error = error;
        if (signingCerts != null)
        {
            // Certificates are copied into this result's own collection, so later changes to the
            // passed collection do not show here.
            SigningCertificates.AddRange(signingCerts);
        }
    }

    /// <summary>
    /// 성공 결과를 생성합니다.
    /// </summary>
    /// <param name="signingCerts">서명자 인증서</param>
    /// <returns>SmimeResult 객체</returns>
    public static SmimeResult Success(X509Certificate2Collection signingCerts) =>
        new(true, signingCerts);

    /// <summary>
    /// 실패 결과를 생성합니다.
    /// </summary>
    /// <param name="ex">발생한 예외</param>
    /// <returns>SmimeResult 객체</returns>
    public static SmimeResult Failed(Exception ex) =>
        new(false, ex);
}
