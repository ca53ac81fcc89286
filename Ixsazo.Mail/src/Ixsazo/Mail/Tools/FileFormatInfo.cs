namespace Ixsazo.Mail.Tools
{
    /// <summary>
    ///     Represents information about a email file format and its determination.
    /// </summary>
    public class FileFormatInfo
    {
        /// <summary>
        ///     Gets the detected email file format.
        /// </summary>
        public FileFormatType FileFormatType { get; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="FileFormatInfo"/> class.
        /// </summary>
        /// <param name="formatType"> The file format type. </param>
        public FileFormatInfo(FileFormatType formatType) => FileFormatType = formatType;
    }
}
