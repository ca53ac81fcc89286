using System;

namespace Archives
{
    /// <summary>
    /// Static reference tables.
    /// </summary>
    internal static class PstTables
    {
        public static byte[] LoadTableOne()
            => Convert.FromBase64String(StringTables.StringTable.flu());
        public static byte[] LoadTableTwo()
            => Convert.FromBase64String(StringTables.StringTable.flv());
    }
}
