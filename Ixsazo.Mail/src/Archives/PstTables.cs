using System;

namespace Archives
{
    /// <summary>
    /// Prebuilt blocks of the name-to-ID map (NID 97) that WriteFile stores as they are: the
    /// map's main data block and the stream held in its subnode.
    /// </summary>
    internal static class PstTables
    {
        public static byte[] LoadNameToIdMapBlock()
            => Convert.FromBase64String(StringTables.StringTable.flu());
        public static byte[] LoadNameToIdMapStream()
            => Convert.FromBase64String(StringTables.StringTable.flv());
    }
}
