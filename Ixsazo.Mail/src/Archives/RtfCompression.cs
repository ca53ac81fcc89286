/*
 * Decodes and encodes the RTF body format. Each body has a 16-byte header (two sizes, a signature
 * and a checksum) followed by either plain bytes or an LZ-style stream. That stream copies from a
 * 4096-byte ring dictionary seeded with a fixed string. Decompress accepts both forms, while
 * Compress writes only the uncompressed form.
 */
using System;
using System.IO;
using System.Text;
using Ixsazo.Mail.Common;
using StringTables;

namespace Archives;

internal static class RtfCompression
{
	public const uint CompressedSignature = 1967544908u;

	public const uint UncompressedSignature = 1095517517u;

	private static readonly byte[] InitialDictionary = Encoding.ASCII.GetBytes(StringTable.fhp());

	public static string Decompress(byte[] data)
	{
		if (data == null || data.Length < 16)
		{
			return string.Empty;
		}
		// The fields at 0 and 12 are read but not used for decoding.
		BitConverter.ToUInt32(data, 0);
		uint rawSize = BitConverter.ToUInt32(data, 4);
		uint signature = BitConverter.ToUInt32(data, 8);
		BitConverter.ToUInt32(data, 12);
		if (signature == UncompressedSignature)
		{
			// Example: rawSize 100 with 40 data bytes reads 40; a rawSize above int range casts
			// negative and gives an empty string.
			int count = Math.Min((int)rawSize, data.Length - 16);
			return Encoding.UTF8.GetString(data, 16, Math.Max(0, count));
		}
		if (signature != CompressedSignature)
		{
			// With an unknown signature the whole buffer, header included, is decoded as UTF-8.
			return Encoding.UTF8.GetString(data);
		}
		byte[] dictionary = new byte[4096];
		Array.Copy(InitialDictionary, dictionary, Math.Min(InitialDictionary.Length, 4096));
		int writePosition = InitialDictionary.Length;
		using MemoryStream output = new MemoryStream((int)Math.Min(rawSize, (long)(data.Length - 16) * 8));
		int position = 16;
		while (position < data.Length && output.Length < rawSize)
		{
			// Each flag byte governs the next eight items, low bit first: 1 marks a 2-byte
			// dictionary reference, 0 a literal byte.
			int flags = data[position++];
			for (int i = 0; i < 8; i++)
			{
				if (position >= data.Length || output.Length >= rawSize)
				{
					break;
				}
				if (((flags >> i) & 1) == 1)
				{
					if (position + 1 >= data.Length)
					{
						break;
					}
					// Example: bytes 0x12 0x34 give offset 0x123 and length 4 + 2 = 6.
					int offset = ((data[position++] << 4) | (data[position++] >> 4)) & 0xFFF;
					int length = (data[position - 1] & 0xF) + 2;
					// A reference to the current write position is taken as the end marker and
					// leaves the inner loop without output.
					if (offset == writePosition)
					{
						break;
					}
					for (int j = 0; j < length; j++)
					{
						if (output.Length >= rawSize)
						{
							break;
						}
						byte b = dictionary[(offset + j) % 4096];
						output.WriteByte(b);
						// Copied bytes go back into the dictionary one at a time, so a reference
						// may overlap the bytes it is writing.
						dictionary[writePosition] = b;
						writePosition = (writePosition + 1) % 4096;
					}
				}
				else
				{
					byte literal = data[position++];
					output.WriteByte(literal);
					dictionary[writePosition] = literal;
					writePosition = (writePosition + 1) % 4096;
				}
			}
		}
		return CharsetDetector.DecodeRtf(output.ToArray());
	}

	public static byte[] Compress(string text, bool compress = true)
	{
		if (string.IsNullOrEmpty(text))
		{
			return Array.Empty<byte>();
		}
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		byte[] array = new byte[16 + bytes.Length];
		// The first field counts the 12 header bytes after it plus the data; for 5 data bytes it
		// is 17.
		BitConverter.GetBytes((uint)(bytes.Length + 12)).CopyTo(array, 0);
		BitConverter.GetBytes((uint)bytes.Length).CopyTo(array, 4);
		BitConverter.GetBytes(UncompressedSignature).CopyTo(array, 8);
		BitConverter.GetBytes(Crc32.ComputeCrc32(bytes, 0, bytes.Length, 0u)).CopyTo(array, 12);
		Buffer.BlockCopy(bytes, 0, array, 16, bytes.Length);
		return array;
	}
}
