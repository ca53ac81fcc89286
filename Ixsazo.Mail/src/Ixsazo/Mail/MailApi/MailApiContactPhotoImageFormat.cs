namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Image formats for the contact photo.
/// </summary>
public enum MailApiContactPhotoImageFormat
{
    /// <summary>Image format has not been set and will be
    /// determined by the first 8 bytes of the image bytes.</summary>
    None = 0,

    /// <summary>JPEG photo format.</summary>
    Jpeg = 1,

    /// <summary>Portable Network Graphics photo format.</summary>
    Png = 2,

    /// <summary>Bitmap photo format.</summary>
    Bmp = 3
}
