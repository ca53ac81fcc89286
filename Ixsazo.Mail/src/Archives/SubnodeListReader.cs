/*
 * Parses a subnode list block into SubnodeEntry values. The block has a header with a version and
 * a count, then fixed-size entries, which are read until the count or the data runs out. A bad
 * header gives an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using Ixsazo.Mail.Ltp;

namespace Archives;

internal static class SubnodeListReader
{
	public static List<SubnodeEntry> Deserialize(byte[] data, bool unicode = true)
	{
		List<SubnodeEntry> list = new List<SubnodeEntry>();
		// Unicode form: an 8-byte header and 24-byte entries of three 64-bit fields; otherwise a
		// 4-byte header and 12-byte entries of 32-bit fields.
		int headerSize = (unicode ? 8 : 4);
		if (data == null || data.Length < headerSize)
		{
			return list;
		}
		byte version = data[0];
		_ = data[1];
		ushort count = BitConverter.ToUInt16(data, 2);
		// Only versions 2 and 0 are read; byte 1 is ignored.
		if (version != 2 && version != 0)
		{
			return list;
		}
		int start = headerSize;
		int entrySize = (unicode ? 24 : 12);
		int position = start;
		// Example: a Unicode count of 3 with 56 bytes yields two entries, since the third would
		// need 80 bytes.
		for (int i = 0; i < count && position + entrySize <= data.Length; i++)
		{
			if (unicode)
			{
				ulong nid = BitConverter.ToUInt64(data, position);
				ulong bidData = BitConverter.ToUInt64(data, position + 8);
				ulong bidSub = BitConverter.ToUInt64(data, position + 16);
				// The 64-bit node id keeps only its low 32 bits.
				list.Add(new SubnodeEntry((uint)nid, bidData, bidSub));
				position += 24;
				continue;
			}
			uint shortNid = BitConverter.ToUInt32(data, position);
			uint shortBidData = BitConverter.ToUInt32(data, position + 4);
			uint shortBidSub = BitConverter.ToUInt32(data, position + 8);
			list.Add(new SubnodeEntry(shortNid, shortBidData, shortBidSub));
			position += 12;
		}
		return list;
	}
}
