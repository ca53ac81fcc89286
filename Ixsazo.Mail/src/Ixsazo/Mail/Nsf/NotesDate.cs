namespace Ixsazo.Mail.Nsf;

/// <summary>
/// Converts Notes TIMEDATE structures to .NET <see cref="DateTime"/>.
///
/// Notes 8-byte TIMEDATE layout (LITTLE-ENDIAN):
///   Bytes 0-3: Dword Innards[0] — hundredths-of-seconds since midnight (0–8639999)
///   Bytes 4-7: Dword Innards[1] — Julian day number in the lower 24 bits;
///              the upper byte is masked out.
/// </summary>
public static class NotesDate
{
    /// <summary>
    /// Converts 8 raw bytes at <paramref name="offset"/> to <see cref="DateTime"/> (UTC).
    /// Returns <see cref="DateTime.MinValue"/> for null, all-zero, or invalid data.
    /// </summary>
    public static DateTime FromBytes(byte[] data, int offset = 0)
    {
        // Fewer than eight bytes from offset means no full TIMEDATE is available.
        if (data == null || data.Length - offset < 8)
            return DateTime.MinValue;

        // ── All integers are little-endian ────────────────────────────────
        int yyyy = BitConverter.ToInt32(data, offset + 4);   // Julian day (Innards[1])
        // Hundredths of a second since midnight, e.g. 4500000 is 12:30:00.
        int tt   = BitConverter.ToInt32(data, offset)     ;   // hundredths of seconds

        // Mask out the upper byte of Innards[1].
        int julian = yyyy & 0x00FFFFFF;

        // All-zero means an unset date and maps to MinValue rather than a Julian day 0 date.
        if (julian == 0 && tt == 0) return DateTime.MinValue;
        
        // ── Julian Day Number → Gregorian (Fliegel/Van Flandern) ──
        try
        {
            int J = julian + 68569;
            int N = 4 * J / 146097;
            J = J - (146097 * N + 3) / 4;
            int I = 4000 * (J + 1) / 1461001;
            J = J - 1461 * I / 4 + 31;
            int L = 80 * J / 2447;
            int K = J - 2447 * L / 80;
            J = L / 11;
            int month = L + 2 - 12 * J;
            int year  = 100 * (N - 49) + I + J;

            // ── Time fraction → H:M:S ─────────────────────────────────────
            int secs = tt / 100;
            int H  = secs / 3600;
            int M  = secs / 60 - H * 60;
            int S  = secs - (H * 3600 + M * 60);

            // Clamping turns out-of-range time values into the nearest valid time instead of
            // throwing.
            H = Math.Clamp(H, 0, 23);
            M = Math.Clamp(M, 0, 59);
            S = Math.Clamp(S, 0, 59);

            // Clamp all date components to valid ranges
            year  = Math.Clamp(year,  1900, 2100);

            if (month > 12)
                month = 12;

            if (month < 1)
                month = 1;
            
            // Day is limited to the month's length after year and month are clamped, so
            // DaysInMonth gets valid inputs.
            if (K > DateTime.DaysInMonth(year, month))
                K = DateTime.DaysInMonth(year, month);
            
            if (K < 1)
                K = 1;
            
            return new DateTime(year, month, K, H, M, S, DateTimeKind.Utc);
        }
        catch
        {
            // Any remaining failure in the conversion gives MinValue, matching the null and
            // all-zero cases.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Encodes a .NET <see cref="DateTime"/> to 8 raw TIMEDATE bytes.
    /// </summary>
    public static byte[] ToBytes(DateTime dt)
    {
        var bytes = new byte[8];
        // MinValue encodes as eight zero bytes, the same pattern FromBytes reads back as MinValue.
        if (dt == DateTime.MinValue) return bytes;

        // Local or unspecified values are converted to UTC before encoding.
        var u = dt.ToUniversalTime();

        // Gregorian → Julian day (Fliegel/Van Flandern)
        int a  = (14 - u.Month) / 12;
        int y  = u.Year + 4800 - a;
        int m  = u.Month + 12 * a - 3;
        int jd = u.Day + (153 * m + 2) / 5 + 365 * y + y / 4 - y / 100 + y / 400 - 32045;

        // Milliseconds are truncated to hundredths, e.g. 12:30:00.567 gives 4500056.
        int hh = (u.Hour * 3600 + u.Minute * 60 + u.Second) * 100 + u.Millisecond / 10;

        BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), hh);     // Innards[0]
        // The full day number is written, leaving the upper byte as whatever the high bits of jd
        // are.
        BitConverter.TryWriteBytes(bytes.AsSpan(4, 4), jd);     // Innards[1]
        return bytes;
    }
}
