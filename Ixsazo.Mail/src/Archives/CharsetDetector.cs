using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Archives
{
    /// <summary>
    /// Decodes stored text: UTF-16 strings, 8-bit strings in their code page (or UTF-8 when
    /// they are valid UTF-8), HTML with its declared charset, and RTF.
    /// </summary>
    internal static class CharsetDetector
    {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        static CharsetDetector()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// UTF-16LE text, without trailing NULs.
        /// </summary>
        public static string DecodeUnicode(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            return Encoding.Unicode.GetString(data, 0, data.Length & ~1).TrimEnd('\0');
        }

        /// <summary>
        /// 8-bit text in the given code page; without one, UTF-8 when the bytes are valid UTF-8,
        /// else Windows-1252.
        /// </summary>
        public static string DecodeString8(byte[] data, int? codePage = null)
        {
            if (data == null || data.Length == 0) return string.Empty;
            Encoding encoding = GetEncoding(codePage) ?? (IsUtf8(data) ? Encoding.UTF8 : Encoding.GetEncoding(1252));
            return encoding.GetString(data).TrimEnd('\0');
        }

        /// <summary>
        /// HTML in the given code page, else in the charset its meta tag declares, else as 8-bit text.
        /// </summary>
        public static string DecodeHtml(byte[] data, int? codePage)
        {
            if (data == null || data.Length == 0) return string.Empty;
            Encoding? encoding = GetEncoding(codePage);
            if (encoding == null)
            {
                string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 2048));
                var match = Regex.Match(head, @"charset\s*=\s*[""']?([A-Za-z0-9_\-:.]+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    try { encoding = Encoding.GetEncoding(match.Groups[1].Value); }
                    catch (ArgumentException) { }
                }
            }
            return encoding != null ? encoding.GetString(data).TrimEnd('\0') : DecodeString8(data);
        }

        /// <summary>
        /// RTF is 7-bit text with escapes; other bytes are read as Windows-1252.
        /// </summary>
        public static string DecodeRtf(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            return Encoding.GetEncoding(1252).GetString(data).TrimEnd('\0');
        }

        private static Encoding? GetEncoding(int? codePage)
        {
            if (codePage == null || codePage <= 0) return null;
            try { return Encoding.GetEncoding(codePage.Value); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException) { return null; }
        }

        private static bool IsUtf8(byte[] data)
        {
            try
            {
                StrictUtf8.GetString(data);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }
}
