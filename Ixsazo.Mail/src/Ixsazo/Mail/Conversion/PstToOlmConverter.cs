using System;
using System.IO;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Olm;

namespace Ixsazo.Mail.Conversion;

/// <summary>
/// PST ファイルから OLM ファイルへのコンバータ
/// </summary>
public static class PstToOlmConverter
{
    /// <summary>
    /// 指定された PST ファイルを読み込み、指定された OLM ファイルに出力
    /// </summary>
    /// <param name="pstFilePath">変換元の PST ファイルパス</param>
    /// <param name="olmFilePath">変換先の OLM ファイルパス</param>
    /// <param name="progressCallback">進捗コールバック</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(string pstFilePath, string olmFilePath, Action<int, string> progressCallback = null)
    {
        if (!File.Exists(pstFilePath))
        {
            throw new FileNotFoundException($"Source PST file not found: {pstFilePath}", pstFilePath);
        }

        using (var pfile = OutlookDataFile.FromFile(pstFilePath, false))
        {
            return Convert(pfile, olmFilePath, progressCallback);
        }
    }

    /// <summary>
    /// 指定された PST ファイルインスタンス（OutlookDataFile）を読み込み、指定された OLM ファイルに出力
    /// </summary>
    /// <param name="pst">変換元の PST ファイルインスタンス</param>
    /// <param name="olmFilePath">変換先の OLM ファイルパス</param>
    /// <param name="progressCallback">進捗コールバック</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(OutlookDataFile pst, string olmFilePath, Action<int, string> progressCallback = null)
    {
        if (pst == null)
        {
            throw new ArgumentNullException(nameof(pst));
        }

        // One OLM writer receives the messages of every folder. Each message is filed under the
        // path of its PST folder below the root; the root's own messages under the root's name.
        using (var olmWriter = new OlmWriter(olmFilePath))
        {
            int count = 0;

            // PST 内の全フォルダを再帰的に取得 (the root's own messages included)
            foreach (var folder in new[] { pst.RootFolder }.Concat(pst.RootFolder.EnumerateFolders(true)))
            {
                // The path is computed once per folder and shared by all of that folder's
                // messages.
                var folderPath = folder == pst.RootFolder ? folder.DisplayName
                    : folder.RetrieveFullPath().Substring(pst.RootFolder.DisplayName.Length + 1);

                foreach (var message in folder.GetMessages())
                {
                    // フォルダパスを指定して登録
                    olmWriter.AddMessage(folderPath, message, null);
                    count++;

                    progressCallback?.Invoke(count, message.Subject);
                }
            }

            return count;
        }
    }
}
