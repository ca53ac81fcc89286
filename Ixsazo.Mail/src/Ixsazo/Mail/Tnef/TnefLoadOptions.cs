using System.Text;

namespace Ixsazo.Mail.Tnef
{
    /// <summary>
    /// Options for reading a TNEF stream.
    /// </summary>
    public class TnefLoadOptions
    {
        /// <summary>
        /// Encoding of the text attributes: UTF-8, as Save writes them.
        /// </summary>
        public Encoding PreferredTextEncoding { get; set; } = Encoding.UTF8;
    }
}
