using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixsazo.Mail.Tools
{
    /// <summary>
    ///     Provides functionality to detect email file formats.
    /// </summary>
    public static class MailFormatDetector
    {
        // Binary format signatures
        private static readonly byte[] OleSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        private static readonly byte[] PstSignature = { 0x21, 0x42, 0x44, 0x4E }; // "!BDN"
        private static readonly byte[] TnefSignature = { 0x78, 0x9F, 0x3E, 0x22 };
        private static readonly byte[] ZipSignature = { 0x50, 0x4B, 0x03, 0x04 };
        private static readonly byte[] GzipSignature = { 0x1F, 0x8B };

        /// <summary>
        ///     Detects the email file format from a file path.
        /// </summary>
        /// <param name="filePath"> The path to the file to analyze. </param>
        /// <returns> A <see cref="FileFormatInfo"/> containing the detection result. </returns>
        public static FileFormatInfo DetectFileFormat(string filePath)
        {
            ArgumentNullException.ThrowIfNull(filePath);

            // A missing file gives Unknown rather than throwing. The extension is not consulted in
            // that case.
            if (!File.Exists(filePath)) return new FileFormatInfo(FileFormatType.Unknown);

            using var stream = File.OpenRead(filePath);
            // The extension is used only when the content matches no signature, so the leading
            // bytes take priority over the name.
            var result = DetectFileFormat(stream);

            // If detection failed, try file extension
            if (result.FileFormatType == FileFormatType.Unknown)
            {
                // Lower-casing makes the match case-insensitive, so "MAIL.EML" maps to Eml.
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                var detectedType = extension switch
                {
                    ".eml" => FileFormatType.Eml,
                    ".msg" => FileFormatType.Msg,
                    ".oft" => FileFormatType.Oft,
                    ".mbox" => FileFormatType.Mbox,
                    ".olm" => FileFormatType.Olm,
                    ".tgz" => FileFormatType.Tgz,
                    ".nsf" => FileFormatType.Nsf,
                    ".pst" => FileFormatType.Pst,
                    ".ost" => FileFormatType.Ost,
                    ".ics" => FileFormatType.Ics,
                    ".vcf" => FileFormatType.Vcf,
                    ".tnef" => FileFormatType.Tnef,
                    _ => FileFormatType.Unknown
                };
                return new FileFormatInfo(detectedType);
            }

            return result;
        }

        /// <summary>
        ///     Detects the email file format from a stream.
        /// </summary>
        /// <param name="stream"> The stream to analyze. </param>
        /// <returns> A <see cref="FileFormatInfo"/> containing the detection result. </returns>
        public static FileFormatInfo DetectFileFormat(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);

            // A non-seekable stream is read forward and cannot be rewound. Callers lose up to 1024
            // bytes from it.
            var originalPosition = stream.CanSeek ? stream.Position : 0;
            try
            {
                // The buffer is at most 1024 bytes, or smaller for short seekable streams, for
                // example 300 bytes for a 300-byte file. Only one Read call is made, so it may
                // return fewer bytes than requested.
                var buffer = new byte[stream.CanSeek && stream.Length > 0 ? (int)Math.Min(1024L, stream.Length) : 1024];
                var bytesRead = stream.Read(buffer, 0, buffer.Length);

                // Fewer than 4 bytes cannot match any signature, and the checks below index up to
                // buffer[3].
                if (bytesRead < 4) return new FileFormatInfo(FileFormatType.Unknown);

                // Check for OLE compound document (MSG)
                if (bytesRead >= 8 && HasSignature(buffer, 0, OleSignature))
                    return new FileFormatInfo(FileFormatType.Msg);

                // Check for PST signature
                if (HasSignature(buffer, 0, PstSignature))
                {
                    // The two bytes at offset 8 (the client marker PstHeader writes) are read in
                    // platform byte order. A short read counts as 0, which gives Pst.
                    var enterpriseIndicator = bytesRead >= 10 ? BitConverter.ToUInt16(buffer, 8) : (ushort)0;
                    return enterpriseIndicator == 0x4F53
                        ? new FileFormatInfo(FileFormatType.Ost)
                        : new FileFormatInfo(FileFormatType.Pst);
                }

                // Check for TNEF signature
                if (HasSignature(buffer, 0, TnefSignature))
                    return new FileFormatInfo(FileFormatType.Tnef);

                // Check for compressed formats
                if (HasSignature(buffer, 0, GzipSignature))
                    return new FileFormatInfo(FileFormatType.Tgz);

                // Every ZIP-signature file is reported as Olm, including other ZIP-based formats.
                // The checks run in order, so the first match wins.
                if (HasSignature(buffer, 0, ZipSignature))
                    return new FileFormatInfo(FileFormatType.Olm);

                // Check for Lotus Notes
                if (buffer[0] == 0x1A && (buffer[1] == '\x00' || buffer[1] == '\x01'))
                    return new FileFormatInfo(FileFormatType.Nsf);

                // Check for EMLX (a first line with the byte count of the message that follows)
                var firstLineEnd = Array.IndexOf(buffer, (byte)'\n', 0, bytesRead);
                if (firstLineEnd > 0 && char.IsAsciiDigit((char)buffer[0]) &&
                    buffer.Take(firstLineEnd).All(b => char.IsAsciiDigit((char)b) || b == '\r'))
                    return new FileFormatInfo(FileFormatType.Emlx);

                // Check for text-based formats
                var textContent = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // Check for MBOX (must start with From_ at beginning of file)
                if (textContent.StartsWith("From ", StringComparison.OrdinalIgnoreCase))
                    return new FileFormatInfo(FileFormatType.Mbox);

                // Check for ICS/vCalendar
                if (textContent.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                    return new FileFormatInfo(FileFormatType.Ics);

                // Check for VCF/vCard
                if (textContent.Contains("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
                    return new FileFormatInfo(FileFormatType.Vcf);

                // Check for EML (email headers)
                if (textContent.Contains("From:", StringComparison.OrdinalIgnoreCase) ||
                    textContent.Contains("To:", StringComparison.OrdinalIgnoreCase) ||
                    textContent.Contains("Subject:", StringComparison.OrdinalIgnoreCase) ||
                    textContent.Contains("Date:", StringComparison.OrdinalIgnoreCase))
                    return new FileFormatInfo(FileFormatType.Eml);

                return new FileFormatInfo(FileFormatType.Unknown);
            }
            finally
            {
                // Runs even when a return or exception happens inside the try, so a seekable
                // stream is always left at its starting position.
                if (stream.CanSeek) stream.Position = originalPosition;
            }
        }

        /// <summary>
        ///     Checks if a buffer has the specified signature at the given offset.
        /// </summary>
        /// <param name="buffer"> The buffer to check. </param>
        /// <param name="offset"> The offset to check. </param>
        /// <param name="signature"> The signature to compare against. </param>
        /// <returns> True if the signature matches; otherwise, false. </returns>
        private static bool HasSignature(byte[] buffer, int offset, byte[] signature)
        {
            // A buffer shorter than the signature gives false instead of an index error. The
            // buffer length, not bytesRead, bounds this check.
            if (buffer.Length < offset + signature.Length) return false;
            for (var i = 0; i < signature.Length; i++)
                if (buffer[offset + i] != signature[i]) return false;
            return true;
        }
    }
}
