using Ixsazo.Mail.Common;
using System;
using System.Text;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// MAPI özellik sınıfı - Collaboration Objects MAPI Property yapısına uygun
    /// Sınıf nesnesine özel özellikleri kolayca alıp verebilir
    /// </summary>
    public class MailApiProperty
    {
        private const uint PR_ENTRYID = 0x0FFF0102;

        private readonly uint _tag;
        private object _value;

        /// <summary>
        /// Özellik etiketi
        /// </summary>
        public uint Tag => _tag;


        /// <summary>
        /// Özellik kimliği
        /// </summary>
        public ushort Id => (ushort)(_tag >> 16);
        
        /// <summary>
        /// Özellik türü
        /// </summary>
        public MailApiPropertyType Type => (MailApiPropertyType)(_tag & 0xFFFF);
        
        /// <summary>
        /// Özellik değeri
        /// </summary>
        public object? Value
        {
            get => _value;
            // A null value is stored as given. Every getter below then falls to its default or to
            // null.
            set => _value = value!;
        }

        /// <summary>
        /// MailApiProperty oluşturur
        /// </summary>
        /// <param name="tag">Özellik etiketi</param>
        /// <param name="value">Özellik değeri</param>
        public MailApiProperty(uint tag, object? value)
        {
            _tag = tag;
            _value = value!; 
        }

        /// <summary>
        /// MailApiProperty oluşturur
        /// </summary>
        /// <param name="id">Özellik kimliği</param>
        /// <param name="type">Özellik türü</param>
        /// <param name="value">Özellik değeri</param>
        public MailApiProperty(ushort id, MailApiPropertyType type, object? value)
            : this(((uint)id << 16) | (ushort)type, value)
        {
        }

        /// <summary>
        /// String olarak özellik değeri
        /// </summary>
        public string? GetString()
        {
            if (Value is string str)
                return str;
            if (Value is byte[] bytes)
            {
                // Unicode MAPI genellikle UTF-16LE kullanır
                if (Tag == PR_ENTRYID)
                    return Convert.ToHexString(bytes);
                // Any other binary value is read as UTF-16LE, so an odd byte count leaves a
                // trailing partial character.
                return Encoding.Unicode.GetString(bytes);
            }
            return Value?.ToString();
        }

        /// <summary>
        /// Int32 olarak özellik değeri
        /// </summary>
        public int GetInt32(int defaultValue = 0)
        {
            if (Value is int intValue)
                return intValue;
            if (Value is uint uintValue)
                return (int)uintValue;
            if (Value is short shortValue)
                return shortValue;
            // A long outside the int range wraps too: 4294967297 becomes 1.
            if (Value is long longValue)
                return (int)longValue;
            // Floating values only pass through this text parse, so 3.5 gives defaultValue rather
            // than 3.
            if (int.TryParse(Value?.ToString(), out int result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Int64 olarak özellik değeri
        /// </summary>
        public long GetInt64(long defaultValue = 0)
        {
            if (Value is long longValue)
                return longValue;
            if (Value is ulong ulongValue)
                return (long)ulongValue;
            if (Value is int intValue)
                return intValue;
            if (long.TryParse(Value?.ToString(), out long result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Boolean olarak özellik değeri
        /// </summary>
        public bool GetBoolean(bool defaultValue = false)
        {
            if (Value is bool boolValue)
                return boolValue;
            // Any non-zero int counts as true, so both 1 and -1 give true.
            if (Value is int intValue)
                return intValue != 0;
            if (bool.TryParse(Value?.ToString(), out bool result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Double olarak özellik değeri
        /// </summary>
        public double GetDouble(double defaultValue = 0)
        {
            if (Value is double doubleValue)
                return doubleValue;
            if (Value is float floatValue)
                return floatValue;
            if (Value is int intValue)
                return intValue;
            if (double.TryParse(Value?.ToString(), out double result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Float olarak özellik değeri
        /// </summary>
        public float GetFloat(float defaultValue = 0)
        {
            if (Value is float floatValue)
                return floatValue;
            if (Value is double doubleValue)
                return (float)doubleValue;
            if (Value is int intValue)
                return intValue;
            if (float.TryParse(Value?.ToString(), out float result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Long olarak özellik değeri
        /// </summary>
        public long GetLong(long defaultValue = 0)
        {
            return GetInt64(defaultValue);
        }

        /// <summary>
        /// DateTime olarak özellik değeri
        /// </summary>
        public DateTime? GetDateTime()
        {
            if (Value is DateTime dateTime)
                return dateTime;
            if (Value is long longValue)
            {
                try
                {
                    // A long is read as a Windows FILETIME, counting 100 ns ticks from 1601 UTC.
                    // Negative or too-large values throw and are swallowed here.
                    return DateTime.FromFileTimeUtc(longValue);
                }
                catch
                {
                    // ignore
                }
            }
            // After a failed FILETIME conversion, the number's text rarely parses as a date, so
            // the result is usually null.
            if (DateTime.TryParse(Value?.ToString(), out DateTime result))
                return result;
            return null;
        }

        /// <summary>
        /// Byte array olarak özellik değeri
        /// </summary>
        public byte[]? GetBinary()
        {
            if (Value is byte[] bytes)
                return bytes;
            if (Value is string str)
                return Encoding.UTF8.GetBytes(str);
            return null;
        }
       
        /// <summary>
        /// MailApiProperty nesnesinin string temsili
        /// </summary>
        public override string ToString()
        {
            return $"Tag: 0x{Tag:X8}, Type: {Type}, Value: {Value}";
        }
    }
}
