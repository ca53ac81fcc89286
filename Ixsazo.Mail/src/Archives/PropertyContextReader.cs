/*
 * Reads the properties of a property context. It opens the pages with HeapReader, follows the root
 * heap id to a B-tree header, collects the leaf allocations and decodes each 8-byte record into a
 * MailApiProperty keyed by its tag. Malformed input yields an empty or partial dictionary instead
 * of an exception, and exceptions from HeapReader's constructor are caught. Values whose reference
 * has any of its low five bits set are fetched through the optional resolveSubnode callback; other
 * references are read from the heap itself. The layout read is the one PropertyContextSerializer
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;

namespace Archives;

internal static class PropertyContextReader
{
	public static Dictionary<uint, MailApiProperty> ReadProperties(byte[] page, Func<uint, byte[]> resolveSubnode = null)
	{
		// Fewer than 12 bytes cannot hold the first page header, so an empty dictionary is
		// returned without parsing.
		if (page == null || page.Length < 12)
		{
			return new Dictionary<uint, MailApiProperty>();
		}
		return ReadProperties(new byte[1][] { page }, resolveSubnode);
	}

	public static Dictionary<uint, MailApiProperty> ReadProperties(IEnumerable<byte[]> pages, Func<uint, byte[]> resolveSubnode = null)
	{
		Dictionary<uint, MailApiProperty> properties = new Dictionary<uint, MailApiProperty>();
		if (pages == null)
		{
			return properties;
		}
		HeapReader reader;
		try
		{
			reader = new HeapReader(pages);
		}
		catch
		{
			return properties;
		}
		if (reader.GetRootHid() == 0)
		{
			return properties;
		}
		byte[] header = reader.ReadBlock(reader.GetRootHid());
		if (header == null || header.Length < 8)
		{
			return properties;
		}
		// header[0] is read but not checked; bytes 1 to 3 are key size, entry size and index
		// levels, and bytes 4 to 7 are the root heap id.
		_ = header[0];
		byte keySize = header[1];
		byte entrySize = header[2];
		byte indexLevels = header[3];
		// Only 2-byte keys (property id) with 6-byte entries (type and value) are accepted, giving
		// 8-byte records.
		if (keySize != 2 || entrySize != 6)
		{
			return properties;
		}
		uint rootHid = BitConverter.ToUInt32(header, 4);
		List<byte[]> leaves = new List<byte[]>();
		if (indexLevels == 0)
		{
			// With no index levels the root is itself the only leaf; a zero root with bytes after
			// the 8-byte header is read as records stored inline.
			if (rootHid != 0)
			{
				byte[] leaf = reader.ReadBlock(rootHid);
				if (leaf != null)
				{
					leaves.Add(leaf);
				}
			}
			else if (header.Length > 8)
			{
				byte[] inlineRecords = new byte[header.Length - 8];
				Array.Copy(header, 8, inlineRecords, 0, inlineRecords.Length);
				leaves.Add(inlineRecords);
			}
		}
		else
		{
			// Walks the index levels breadth first, carrying each node's remaining depth; a node
			// dequeued at depth 0 is a leaf. Unreadable nodes and zero child ids are skipped.
			Queue<(uint, int)> queue = new Queue<(uint, int)>();
			queue.Enqueue((rootHid, indexLevels));
			while (queue.Count > 0)
			{
				var (hid, level) = queue.Dequeue();
				byte[] node = reader.ReadBlock(hid);
				if (node == null)
				{
					continue;
				}
				if (level == 0)
				{
					leaves.Add(node);
					continue;
				}
				int indexEntrySize = keySize + 4;
				// Each index entry is a key followed by a 4-byte child heap id; a trailing partial
				// entry is ignored.
				for (int i = 0; i + indexEntrySize <= node.Length; i += indexEntrySize)
				{
					uint childHid = BitConverter.ToUInt32(node, i + keySize);
					if (childHid != 0)
					{
						queue.Enqueue((childHid, level - 1));
					}
				}
			}
		}
		int recordSize = keySize + entrySize;
		foreach (byte[] leaf in leaves)
		{
			int position = 0;
			while (position + recordSize <= leaf.Length)
			{
				ushort propertyId = BitConverter.ToUInt16(leaf, position);
				ushort propertyType = BitConverter.ToUInt16(leaf, position + 2);
				uint rawValue = BitConverter.ToUInt32(leaf, position + 4);
				position += recordSize;
				// Example: id 0x0037 with type 0x001F gives tag 0x0037001F; a later record with
				// the same tag replaces the earlier one.
				uint tag = ((uint)propertyId << 16) | propertyType;
				MailApiPropertyType mailApiPropertyType = (MailApiPropertyType)propertyType;
				byte[] subnodeData = null;
				// The resolver is called for any value with low bits set, before the type is
				// examined, so fixed-size types also trigger it.
				if ((rawValue & 0x1F) != 0 && resolveSubnode != null)
				{
					subnodeData = resolveSubnode(rawValue);
				}
				object value = null;
				switch (mailApiPropertyType)
				{
				case MailApiPropertyType.Short:
					// Example: raw 0x0000FFFF becomes -1.
					value = (short)(rawValue & 0xFFFF);
					break;
				case MailApiPropertyType.Long:
				case MailApiPropertyType.Error:
					value = (int)rawValue;
					break;
				case MailApiPropertyType.Boolean:
					value = (rawValue != 0);
					break;
				case MailApiPropertyType.Unicode:
					value = CharsetDetector.DecodeUnicode(subnodeData ?? reader.ReadBlock(rawValue));
					break;
				case MailApiPropertyType.String:
					value = CharsetDetector.DecodeString8(subnodeData ?? reader.ReadBlock(rawValue));
					break;
				case MailApiPropertyType.Guid:
				case MailApiPropertyType.Binary:
					value = subnodeData ?? reader.ReadBlock(rawValue) ?? Array.Empty<byte>();
					break;
				case MailApiPropertyType.SysTime:
				{
					// Time values are 8-byte FILETIMEs; missing or shorter data leaves the value
					// null.
					byte[] timeData = subnodeData ?? reader.ReadBlock(rawValue);
					if (timeData != null && timeData.Length >= 8)
					{
						long fileTime = BitConverter.ToInt64(timeData, 0);
						try
						{
							value = DateTime.FromFileTimeUtc(fileTime);
						}
						catch
						{
							// DateTime.FromFileTimeUtc throws for a FILETIME outside DateTime's
							// range, so the raw long is stored instead.
							value = fileTime;
						}
					}
					break;
				}
				default:
					// Unknown types are read as UTF-16 text when the reference resolves to data;
					// otherwise the raw 32-bit value is kept.
					value = (subnodeData ?? reader.ReadBlock(rawValue)) is byte[] otherData ? Encoding.Unicode.GetString(otherData) : null;
					value = value ?? rawValue;
					break;
				}
				properties[tag] = new MailApiProperty(tag, value);
			}
		}
		return properties;
	}
}
