using System.Text;

namespace Ixsazo.Mail.DataFile.Nsf;

/// <summary>
/// Options for loading NSF files
/// </summary>
public class NsfLoadOptions
{
    /// <summary>
    /// Character encoding for text content (default: UTF-8)
    /// </summary>
    public Encoding Encoding { get; set; } = Encoding.UTF8;

    /// <summary>
    /// Whether to extract attachments (default: true)
    /// </summary>
    public bool LoadAttachments { get; set; } = true;

    /// <summary>
    /// Whether to extract rich text content (default: true)
    /// </summary>
    public bool ExtractRichText { get; set; } = true;
}
