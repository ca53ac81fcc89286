using System;

namespace Ixsazo.Mail.Conversion;

/// <summary>
/// Mbox から PST への変換オプション
/// </summary>
public class MboxToPstOptions
{
    private string targetFolderName;
    private Action<int, string> progressCallback;
    /// <summary>
    /// By default every message gets this class. Setting it to null or empty keeps each message's
    /// own class.
    /// </summary>
    private string messageClass = "IPM.Note";

    /// <summary>
    /// 出力先のフォルダ名（未指定時は Mbox ファイル名）
    /// </summary>
    public string TargetFolderName
    {
        get => targetFolderName;
        set => targetFolderName = value;
    }

    /// <summary>
    /// 変換進捗コールバック
    /// </summary>
    public Action<int, string> ProgressCallback
    {
        get => progressCallback;
        set => progressCallback = value;
    }

    /// <summary>
    /// メールクラス（デフォルトは IPM.Note）
    /// </summary>
    public string MessageClass
    {
        get => messageClass;
        set => messageClass = value;
    }

    /// <summary>
    /// PST 出力時のバージョン（デフォルトは Unicode）
    /// </summary>
    public Ixsazo.Mail.Common.FileFormatVersion Version
    {
        get => version;
        set => version = value;
    }
    /// <summary>
    /// New PST files are created in the Unicode format unless another version is set. This value is
    /// ignored when the target PST file already exists.
    /// </summary>
    private Ixsazo.Mail.Common.FileFormatVersion version = Ixsazo.Mail.Common.FileFormatVersion.Unicode;
}

/// <summary>
/// OLM から PST への変換オプション
/// </summary>
public class OlmToPstOptions
{
    private Action<int, string> progressCallback;

    /// <summary>
    /// 変換進捗コールバック
    /// </summary>
    public Action<int, string> ProgressCallback
    {
        get => progressCallback;
        set => progressCallback = value;
    }

    /// <summary>
    /// PST 出力時のバージョン（デフォルトは Unicode）
    /// </summary>
    public Ixsazo.Mail.Common.FileFormatVersion Version
    {
        get => version;
        set => version = value;
    }
    private Ixsazo.Mail.Common.FileFormatVersion version = Ixsazo.Mail.Common.FileFormatVersion.Unicode;
}

/// <summary>
/// PST から Mbox への変換オプション
/// </summary>
public class PstToMboxOptions
{
    /// <summary>
    /// When this is true, the target path is used as a directory with one mbox file per folder.
    /// When false, the target path is a single mbox file.
    /// </summary>
    private bool exportPerFolder;
    private Action<int, string> progressCallback;

    /// <summary>
    /// フォルダごとに個別の Mbox ファイルへ出力するか
    /// </summary>
    public bool ExportPerFolder
    {
        get => exportPerFolder;
        set => exportPerFolder = value;
    }

    /// <summary>
    /// 変換進捗コールバック
    /// </summary>
    public Action<int, string> ProgressCallback
    {
        get => progressCallback;
        set => progressCallback = value;
    }
}
