/*
 * Exports PST messages to mbox. Without ExportPerFolder, every message goes into one file. With
 * it, each folder that has content gets its own file inside a directory. The path-based overload
 * opens the PST with the writing flag off, delegates to the instance overload, and disposes the
 * PST afterwards. Both modes visit the root folder first and then every folder that
 * EnumerateFolders(true) yields. One counter runs across all folders, so progress reports and the
 * return value give totals for the whole PST.
 */
using System;
using System.IO;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Mbox;

namespace Ixsazo.Mail.Conversion;

/// <summary>
/// PST ファイルから Mbox ファイルへのコンバータ
/// </summary>
public static class PstToMboxConverter
{
    /// <summary>
    /// 指定された PST ファイルを読み込み、指定された Mbox ファイルに出力
    /// </summary>
    /// <param name="pstFilePath">変換元の PST ファイルパス</param>
    /// <param name="targetPath">変換先の Mbox ファイルパスまたはディレクトリパス</param>
    /// <param name="options">変換オプション</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(string pstFilePath, string targetPath, PstToMboxOptions options = null)
    {
        // A missing source throws before anything is opened or written.
        if (!File.Exists(pstFilePath))
        {
            throw new FileNotFoundException($"Source PST file not found: {pstFilePath}", pstFilePath);
        }

        // The PST is opened with the writing flag set to false, and the using block disposes it
        // once conversion returns or throws.
        using (var pfile = OutlookDataFile.FromFile(pstFilePath, false))
        {
            return Convert(pfile, targetPath, options);
        }
    }

    /// <summary>
    /// 指定された PST ファイルインスタンス（OutlookDataFile）を読み込み、指定された Mbox ファイルに出力
    /// </summary>
    /// <param name="pst">変換元の PST ファイルインスタンス</param>
    /// <param name="targetPath">変換先の Mbox ファイルパスまたはディレクトリパス</param>
    /// <param name="options">変換オプション</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(OutlookDataFile pst, string targetPath, PstToMboxOptions options = null)
    {
        if (pst == null)
        {
            throw new ArgumentNullException(nameof(pst));
        }

        if (options == null)
        {
            options = new PstToMboxOptions();
        }

        int count = 0;

        // In per-folder mode, targetPath is treated as a directory. CreateDirectory also creates
        // missing parent directories and does nothing if the directory already exists.
        if (options.ExportPerFolder)
        {
            var outputDir = targetPath;
            Directory.CreateDirectory(outputDir);

            // Prepend puts the root ahead of the folders that EnumerateFolders(true) yields, so
            // the messages held directly in the root are exported too.
            foreach (var folder in pst.RootFolder.EnumerateFolders(true).Prepend(pst.RootFolder))
            {
                // Folders whose ContentCount is zero are skipped, so no empty mbox file is written
                // for them.
                if (folder.ContentCount == 0)
                {
                    continue;
                }

                // Characters that are not allowed in file names are replaced. For example, a
                // folder named "Inbox/Old" becomes "Inbox_Old.mbox", because '/' is invalid in
                // file names.
                var safeFolderName = SanitizeFileName(folder.DisplayName) + ".mbox";
                var outPath = Path.Combine(outputDir, safeFolderName);

                // One writer is used per folder and disposed when that folder's messages are done.
                using (var writer = new Ixsazo.Mail.Mbox.MboxStorageWriter(outPath, null))
                {
                    foreach (var msg in folder.GetMessages())
                    {
                        writer.WriteMessage(msg);
                        count++;
                        // The count is not reset between folders, so the callback sees a running
                        // total across the PST.
                        options.ProgressCallback?.Invoke(count, msg.Subject);
                    }
                }
            }
        }
        else
        {
            // 単一ファイルにすべて出力
            var outDir = Path.GetDirectoryName(targetPath);
            // GetDirectoryName returns an empty string for a bare name such as "all.mbox". In that
            // case nothing is created and the path resolves against the current directory.
            if (!string.IsNullOrEmpty(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            // A single writer receives every message, in folder-visit order with the root first.
            // Folders with no messages simply add nothing.
            using (var writer = new Ixsazo.Mail.Mbox.MboxStorageWriter(targetPath, null))
            {
                foreach (var folder in pst.RootFolder.EnumerateFolders(true).Prepend(pst.RootFolder))
                {
                    foreach (var msg in folder.GetMessages())
                    {
                        writer.WriteMessage(msg);
                        count++;
                        options.ProgressCallback?.Invoke(count, msg.Subject);
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Every character in Path.GetInvalidFileNameChars() for the current platform is replaced with
    /// '_'. If the result is empty or only whitespace, for example "   ", the name "Export" is used
    /// instead.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return "Export";
        }

        return name;
    }
}
