/*
 * Builds a 256-entry lookup table once, in the static constructor, before either method runs. The
 * table drives a byte-at-a-time reflected CRC over a slice of an array, and a separate
 * rotate-and-XOR checksum needs no table.
 */
using System;
using System.Runtime.CompilerServices;

namespace Archives;

/// <summary>
/// CRC32를 계산하는 유틸리티 클래스
/// </summary>
internal static class Crc32
{
    // CRC32 테이블 (IEEE 802.3 표준)
    private static readonly uint[] Table;

    static Crc32()
    {
        Table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (int j = 8; j > 0; j--)
            {
                if ((crc & 1) == 1)
                    crc = (crc >> 1) ^ 0xEDB88320;
                else
                    crc >>= 1;
            }
            Table[i] = crc;
        }
    }

    /// <summary>
    /// 바이트 배열의 CRC32 계산
    /// </summary>
    public static uint ComputeCrc32(byte[] data, int offset, int length, uint initial = 0u)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        // No inversion is applied before or after, so callers supply and finish any inversion
        // themselves; `initial` lets a CRC continue across chunks.
        uint crc = initial;
        for (int i = 0; i < length; i++)
        {
            crc = Table[(int)(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }

    /// <summary>
    /// 바이트 배열의 64비트 회전 XOR 체크섬 계산
    /// </summary>
    public static ulong ComputeCrc64(byte[] data, int offset, int length)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        ulong crc = 0UL;

        for (int i = 0; i < length; i++)
        {
            // Rotates left by eight bits, then XORs in the byte: bytes 0x01, 0x02 give 0x01, then
            // 0x0102.
            crc = (crc << 8) ^ (crc >> 56) ^ data[offset + i];
        }

        return crc;
    }
}
