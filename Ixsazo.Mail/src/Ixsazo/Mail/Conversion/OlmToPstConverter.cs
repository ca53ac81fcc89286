/*
 * Copies the folder tree and messages of an OLM archive into a PST, mirroring the archive's
 * folders below the PST root. The path-based overload opens an existing PST for writing or creates
 * a new one, delegates to the instance overload, and disposes the PST afterwards. The instance
 * overload passes each top-level archive folder to RecurseFolder. RecurseFolder finds or adds the
 * matching PST folder, adds that folder's messages and then descends into the subfolders. The
 * returned counts are summed, and the PST is saved once after the whole tree is copied.
 */
using System;
using System.IO;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Olm;

namespace Ixsazo.Mail.Conversion;

/// <summary>
/// OLM ファイルから Outlook PST ファイルへのコンバータ
/// </summary>
public static class OlmToPstConverter
{
    /// <summary>
    /// 指定された OLM ファイルを読み込み、指定された PST ファイルに出力
    /// </summary>
    /// <param name="olmFilePath">変換元の OLM ファイルパス</param>
    /// <param name="pstFilePath">変換先の PST ファイルパス</param>
    /// <param name="options">変換オプション</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(string olmFilePath, string pstFilePath, OlmToPstOptions options = null)
    {
        // The source is checked before the PST is opened or created, so a missing archive leaves
        // no new PST file behind.
        if (!File.Exists(olmFilePath))
        {
            throw new FileNotFoundException($"Source OLM file not found: {olmFilePath}", olmFilePath);
        }

        if (options == null)
        {
            options = new OlmToPstOptions();
        }

        OutlookDataFile pfile;
        // An existing PST is opened with writing enabled. Otherwise a new one is created in
        // options.Version, which defaults to Unicode.
        if (File.Exists(pstFilePath))
        {
            // 書き込み可能なストリームを開く
            pfile = OutlookDataFile.FromFile(pstFilePath, true);
        }
        else
        {
            // 新規作成
            pfile = OutlookDataFile.Create(pstFilePath, options.Version, Ixsazo.Mail.Common.FileFormat.Pst);
        }

        // The finally block disposes the PST even on failure. On success the instance overload has
        // saved it before this point.
        try
        {
            return Convert(pfile, olmFilePath, options);
        }
        finally
        {
            pfile.Dispose();
        }
    }

    /// <summary>
    /// 指定された OLM ファイルを読み込み、渡された PST ファイルインスタンス（OutlookDataFile）に出力
    /// </summary>
    /// <param name="pst">変換先の PST ファイルインスタンス（書き込み状態である必要があります）</param>
    /// <param name="olmFilePath">変換元の OLM ファイルパス</param>
    /// <param name="options">変換オプション</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(OutlookDataFile pst, string olmFilePath, OlmToPstOptions options = null)
    {
        if (pst == null)
        {
            throw new ArgumentNullException(nameof(pst));
        }

        if (!File.Exists(olmFilePath))
        {
            throw new FileNotFoundException($"Source OLM file not found: {olmFilePath}", olmFilePath);
        }

        if (options == null)
        {
            options = new OlmToPstOptions();
        }

        int count = 0;
        // The archive stays open for the whole traversal and the save, and is disposed when the
        // block ends.
        using (var olmArchive = OlmArchive.FromFile(olmFilePath))
        {
            foreach (var rootFolder in olmArchive.FolderHierarchy)
            {
                // Each top-level OLM folder becomes a folder directly under the PST root, and the
                // message counts of all trees are added together.
                count += RecurseFolder(rootFolder, pst.RootFolder, options);
            }

            // 変更を保存
            pst.Save();
            return count;
        }
    }

    /// <summary>
    /// Returns the number of messages added to this folder and all of its descendants. The
    /// recursion goes as deep as the OLM folder tree.
    /// </summary>
    private static int RecurseFolder(OlmFolder olmFolder, DataFolder parentDataFolder, OlmToPstOptions options)
    {
        // 既存のフォルダを探すか、新規作成
        var targetDataFolder = parentDataFolder.GetSubFolder(olmFolder.Name, true);
        // A folder returned by the lookup is reused, so its new messages sit alongside those
        // already there. Only when nothing is found is a mail folder of class IPF.Note added.
        if (targetDataFolder == null)
        {
            targetDataFolder = parentDataFolder.AddSubFolder(olmFolder.Name, "IPF.Note");
        }

        int count = 0;

        // メッセージを抽出して DataFolder に追加
        foreach (var msg in olmFolder.EnumerateMapiMessages())
        {
            targetDataFolder.AddMessage(msg);
            count++;

            // The count passed here belongs to this folder alone, so it restarts at 1 in each
            // folder. For example, folder A with 3 messages reports 1, 2, 3, and then its
            // subfolder B with 2 messages reports 1, 2.
            options.ProgressCallback?.Invoke(count, msg.Subject);
        }

        // サブフォルダを再帰的に走査
        foreach (var subFolder in olmFolder.SubFolders)
        {
            // Each subfolder is created under targetDataFolder, which preserves the nesting. Its
            // total is added to this folder's count.
            count += RecurseFolder(subFolder, targetDataFolder, options);
        }

        return count;
    }
}
