using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixsazo.Mail.Clients.Imap;

public partial class ImapClient : EmailClient, IImapClient
{
    #region 하위 폴더 동기화

    /// <summary>
    /// 메일함과 하위폴더를 동기화 시킵니다.
    /// </summary>
    /// <param name="dataFolder">대상 폴더</param>
    /// <param name="folder">메일함 이름</param>
    /// <param name="progress">동기화 경과 상황 반영</param>
    /// <param name="cancellationToken">작업 취소를 위한 토큰</param>
    /// <exception cref="ArgumentNullException">dataFolder가 null인 경우</exception>
    public async Task SyncFolderAsync(DataFolder? dataFolder, string folder, Action<int, int>? progress = null, CancellationToken cancellationToken = default)
    {
        // The target mailbox is created on the server before any message is appended to it.
        if (dataFolder == null) throw new ArgumentNullException(nameof(dataFolder));

        // 폴더 존재 여부 확인 및 생성
        if (!await ExistFolderAsync(folder, cancellationToken).ConfigureAwait(false))
            await CreateFolderAsync(folder, cancellationToken).ConfigureAwait(false);

        // The count is taken once, so progress reports run from 1 up to total; null items are
        // skipped without counting, so the last report can stay below total.
        var items = dataFolder.GetMessages();
        var total = items.Count;
        var count = 0;

        foreach (var item in items)
        {
            if (item == null) continue;

            // 메시지 동기화
            await AppendMessageAsync(item, folder, cancellationToken: cancellationToken).ConfigureAwait(false);

            // 진행상황 보고
            progress?.Invoke(++count, total);
        }
    }
    #endregion

    #region 폴더 선택 관리
    /// <summary>
    /// 지정된 폴더를 선택합니다.
    /// </summary>
    /// <param name="folderName">선택할 폴더 이름</param>
    /// <param name="readOnly">읽기 전용 선택 여부</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <exception cref="ArgumentException">폴더 이름이 비어 있는 경우</exception>
    public async Task<ImapFolder> SelectFolderAsync(string folderName, bool readOnly = false, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folderName))
            throw new ArgumentException("Folder name cannot be empty", nameof(folderName));

        // Connects and logs in first when the client is not connected yet.
        await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);

        string command = readOnly ? "EXAMINE" : "SELECT";
        string tag = NextTag();

        await SendLineAsync($"{tag} {command} \"{EscapeQuoted(folderName)}\"").ConfigureAwait(false);

        var (responses, statusLine) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);
        CheckTaggedStatus(statusLine, $"{command} {folderName}", tag);

        // CurrentFolder and ReadOnly change only after CheckTaggedStatus accepts the status line,
        // so a refused SELECT leaves the previous state.
        CurrentFolder = folderName;
        // A server may answer SELECT with READ-ONLY on the status line, so ReadOnly is set even
        // when readOnly is false.
        ReadOnly = readOnly || statusLine.Contains("READ-ONLY", StringComparison.OrdinalIgnoreCase);

        var info = new ImapFolder(folderName) { ReadOnly = ReadOnly };
        ApplyFolderStatus(responses, info);

        return info;
    }

    #endregion

    #region 폴더 선택 해제 (Deselect)
    /// <summary>
    /// 현재 선택된 폴더 선택을 해제합니다 (IMAP UNSELECT).
    /// </summary>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>비동기 작업</returns>
    public async Task DeselectFolderAsync(CancellationToken cancellationToken = default)
    {
        await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);

        string tag = NextTag();
        await SendLineAsync($"{tag} UNSELECT").ConfigureAwait(false);

        // Read until tagged response
        (_, string statusLine) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);

        // The selection state is cleared only on OK; any other status leaves CurrentFolder and
        // ReadOnly as they were and throws nothing.
        if (statusLine.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
        {
            CurrentFolder = string.Empty;
            ReadOnly = false;
        }
    }
    #endregion

    #region 메시지 수신 및 파싱

    /// <summary>
    /// IMAP 따옴표 문자열에 넣을 수 있도록 값을 이스케이프합니다.
    /// </summary>
    /// <param name="value">원본 값</param>
    /// <returns>이스케이프된 값</returns>
    private static string EscapeQuoted(string? value)
    {
        // CR and LF are removed because a quoted string cannot hold them; backslash is escaped
        // before the quote so the added backslashes are not doubled.
        return (value ?? string.Empty)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"");
    }
    #endregion

    #region IMAP 폴더(IMAP Folder) 관리

    /// <summary>
    /// 메일함 이름을 변경합니다.
    /// </summary>
    /// <param name="sourceFolder">원래 메일함 이름</param>
    /// <param name="targetFolder">새 메일함 이름</param>
    /// <param name="cancellationToken">취소 토큰</param>
    public async Task RenameFolderAsync(string sourceFolder, string targetFolder, CancellationToken cancellationToken = default)
    {
        await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);

        string tag = NextTag();

        await SendLineAsync($"{tag} RENAME \"{EscapeQuoted(sourceFolder)}\" \"{EscapeQuoted(targetFolder)}\"").ConfigureAwait(false);

        var (_, statusLine) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);
        CheckTaggedStatus(statusLine, $"RENAME {sourceFolder} {targetFolder}", tag);
    }
    #endregion

    #region 연결 다과 검증

    /// <summary>
    /// 서비스에 연결이 되었는지 확인합니다.
    /// </summary>
    /// <returns>성공 여부</returns>
    public async Task<bool> CheckConnectedAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any exception raised while connecting, including cancellation, is reported as a lost
            // connection by returning false.
            await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }
    #endregion
}
