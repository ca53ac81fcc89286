/*
 * Imports the messages of one mbox file into a PST folder. The folder is named by the option or,
 * by default, after the mbox file. The path-based overload opens an existing PST for writing or
 * creates a new one, hands it to the instance overload, and disposes it afterwards. The instance
 * overload finds or adds the target folder under the root and reads the mbox messages one by one.
 * For each message it sets the message class when one is configured, adds the message to the
 * folder and reports progress. It then saves the PST once and returns the number of messages
 * added.
 */
using System;
using System.IO;

namespace Ixsazo.Mail.Conversion;

/// <summary>
/// MBox ファイルから Outlook PST ファイルへのコンバータ
/// </summary>
public static class MboxToPstConverter
{
    /// <summary>
    /// 指定された Mbox ファイルを読み込み、指定された PST ファイルに出力
    /// PST ファイルが存在しない場合は新しく作成し、ルートフォルダ直下に
    /// 指定したフォルダ名（TargetFolderName）のフォルダを作って追加します。（同名のフォルダが存在する場合にはそちらを利用。）
    /// </summary>
    /// <param name="mboxFilePath">変換元の Mbox ファイルパス</param>
    /// <param name="pstFilePath">変換先の PST ファイルパス</param>
    /// <param name="options">変換オプション。</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(string mboxFilePath, string pstFilePath, MboxToPstOptions options = null)
    {
        // The source is checked before any PST is opened or created, so a missing mbox file throws
        // without creating a new PST file.
        if (!File.Exists(mboxFilePath))
        {
            throw new FileNotFoundException($"Source Mbox file not found: {mboxFilePath}", mboxFilePath);
        }

        if (options == null)
        {
            options = new MboxToPstOptions();
        }

        Ixsazo.Mail.DataFile.OutlookDataFile pfile;
        // An existing PST is opened with writing enabled and the messages are appended to it.
        // Otherwise a new PST is created in options.Version, which is Unicode unless changed.
        if (File.Exists(pstFilePath))
        {
            // 書き込み可能なストリームを開く
            pfile = Ixsazo.Mail.DataFile.OutlookDataFile.FromFile(pstFilePath, true);
        }
        else
        {
            // 新規作成
            pfile = Ixsazo.Mail.DataFile.OutlookDataFile.Create(pstFilePath, options.Version, Ixsazo.Mail.Common.FileFormat.Pst);
        }

        // The finally block disposes the PST even when conversion throws. On success the instance
        // overload has already saved the file before this disposal runs.
        try
        {
            return Convert(pfile, mboxFilePath, options);
        }
        finally
        {
            pfile.Dispose();
        }
    }

    /// <summary>
    /// 指定された Mbox ファイルを読み込み、渡された PST ファイルインスタンス（OutlookDataFile）のルートフォルダ直下に、
    /// 指定したフォルダ名（TargetFolderName）のフォルダを作って追加します。
    /// （同名のフォルダが存在する場合にはそちらを利用。）
    /// </summary>
    /// <param name="pst">変換先の PST ファイルインスタンス（書き込み状態である必要があります）</param>
    /// <param name="mboxFilePath">変換元の Mbox ファイルパス</param>
    /// <param name="options">変換オプション</param>
    /// <returns>変換に成功したメッセージ数</returns>
    public static int Convert(Ixsazo.Mail.DataFile.OutlookDataFile pst, string mboxFilePath, MboxToPstOptions options = null)
    {
        if (pst == null)
        {
            throw new ArgumentNullException(nameof(pst));
        }

        // This check is repeated because callers may use this overload directly with a PST they
        // opened themselves.
        if (!File.Exists(mboxFilePath))
        {
            throw new FileNotFoundException($"Source Mbox file not found: {mboxFilePath}", mboxFilePath);
        }

        if (options == null)
        {
            options = new MboxToPstOptions();
        }

        // With no TargetFolderName, "/data/inbox.mbox" yields "inbox". An empty TargetFolderName
        // is not null, so it passes the ?? operator, and the whitespace check below turns it into
        // "Mbox Import".
        var folderName = options.TargetFolderName ?? Path.GetFileNameWithoutExtension(mboxFilePath);
        if (string.IsNullOrWhiteSpace(folderName))
        {
            folderName = "Mbox Import";
        }

        // 出力先のフォルダを準備
        var targetParentFolder = pst.RootFolder.GetSubFolder(folderName, true);
        // When the lookup returns no folder, a new mail folder of class IPF.Note is added directly
        // under the root.
        if (targetParentFolder == null)
        {
            // 新規作成
            targetParentFolder = pst.RootFolder.AddSubFolder(folderName, "IPF.Note");
        }

        int count = 0;
        // The reader is disposed when the block ends, including on a throw.
        using (var mboxReader = Archives.MboxReader.OpenFile(mboxFilePath, null))
        {
            foreach (var message in mboxReader.ReadMessages())
            {
                // A null or empty MessageClass leaves each message's own class unchanged. The
                // default "IPM.Note" overwrites the class of every imported message.
                if (!string.IsNullOrEmpty(options.MessageClass))
                {
                    message.MessageClass = options.MessageClass;
                }

                targetParentFolder.AddMessage(message);
                count++;

                // The callback runs after the message is added. It receives the running count,
                // starting at 1, and the message subject.
                options.ProgressCallback?.Invoke(count, message.Subject);
            }

            // The save happens once, after the last message. If an exception leaves the loop, this
            // save is not reached.
            pst.Save();

            return count;
        }
    }
}
