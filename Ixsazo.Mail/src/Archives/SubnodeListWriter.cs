/*
 * Writes SubnodeEntry values in the layout SubnodeListReader parses: a version 2 header with the
 * entry count, then one fixed-size entry per item in list order, in the Unicode or non-Unicode
 * width.
 */
using System;
using System.Collections.Generic;
using Ixsazo.Mail.Ltp;

namespace Archives;

internal static class SubnodeListWriter
{
	public const byte SubnodeListVersion = 2;

	public static byte[] Serialize(IReadOnlyList<SubnodeEntry> entries, bool unicode = true)
	{
		// An empty list gives zero bytes, which the reader turns back into an empty list.
		if (entries == null || entries.Count == 0)
		{
			return Array.Empty<byte>();
		}
		int count = entries.Count;
		int headerSize = (unicode ? 8 : 4);
		int entrySize = (unicode ? 24 : 12);
		// Example: three Unicode entries take 8 + 3 × 24 = 80 bytes; header bytes 4 to 7 stay
		// zero.
		byte[] array = new byte[headerSize + count * entrySize];
		array[0] = SubnodeListVersion;
		array[1] = 0;
		BitConverter.GetBytes((ushort)count).CopyTo(array, 2);
		int destinationIndex = headerSize;
		if (unicode)
		{
			for (int i = 0; i < count; i++)
			{
				SubnodeEntry subnodeEntry = entries[i];
				BitConverter.GetBytes((ulong)subnodeEntry.Nid).CopyTo(array, destinationIndex);
				BitConverter.GetBytes(subnodeEntry.BidData).CopyTo(array, destinationIndex + 8);
				BitConverter.GetBytes(subnodeEntry.BidSub).CopyTo(array, destinationIndex + 16);
				destinationIndex += 24;
			}
		}
		else
		{
			for (int j = 0; j < count; j++)
			{
				SubnodeEntry subnodeEntry2 = entries[j];
				BitConverter.GetBytes(subnodeEntry2.Nid).CopyTo(array, destinationIndex);
				// In the non-Unicode form, block ids are cut to their low 32 bits.
				BitConverter.GetBytes((uint)subnodeEntry2.BidData).CopyTo(array, destinationIndex + 4);
				BitConverter.GetBytes((uint)subnodeEntry2.BidSub).CopyTo(array, destinationIndex + 8);
				destinationIndex += 12;
			}
		}
		return array;
	}
}
