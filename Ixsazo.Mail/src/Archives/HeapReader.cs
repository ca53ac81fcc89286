/*
 * Parses the heap pages of a node and returns allocations by heap id. The constructor copies the
 * pages and runs ParsePages once. ParsePages reads the first page header and each page's
 * allocation map into four lists, all indexed by page: the pages, their allocation offsets, their
 * map offsets and their allocation counts. After that, ReadBlock only reads these lists. The page
 * layout is the one HeapWriter.Build produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StringTables;

namespace Archives;

internal class HeapReader
{
	/// <summary>
	/// These header values come from the first page only; each page's own map offset is kept in
	/// pageMapOffsets.
	/// </summary>
	private ushort pageMapOffset;

	private byte heapSignature;

	private byte clientSignature;

	private uint rootHid;

	public ushort GetPageMapOffset()
	{
		return pageMapOffset;
	}

	private void SetPageMapOffset(ushort value)
	{
		pageMapOffset = value;
	}

	public byte GetHeapSignature()
	{
		return heapSignature;
	}

	private void SetHeapSignature(byte value)
	{
		heapSignature = value;
	}

	public byte GetClientSignature()
	{
		return clientSignature;
	}

	private void SetClientSignature(byte value)
	{
		clientSignature = value;
	}

	public uint GetRootHid()
	{
		return rootHid;
	}

	private void SetRootHid(uint value)
	{
		rootHid = value;
	}

	public HeapReader(byte[] page)
		: this(new byte[1][] { page ?? throw new ArgumentNullException(StringTable.fhq()) })
	{
	}

	private readonly List<byte[]> pages = new List<byte[]>();

	private readonly List<List<ushort>> allocations = new List<List<ushort>>();

	private readonly List<ushort> pageMapOffsets = new List<ushort>();

	private readonly List<int> allocationCounts = new List<int>();

	public HeapReader(IEnumerable<byte[]> pageData)
	{
		if (pageData == null)
		{
			throw new ArgumentNullException(StringTable.fhr());
		}
		pages.AddRange(pageData);
		// Twelve bytes is the first page header: map offset, heap signature, client signature and
		// root heap id.
		if (pages.Count == 0 || pages[0].Length < 12)
		{
			throw new InvalidDataException(StringTable.fhs());
		}
		ParsePages();
	}

	private void ParsePages()
	{
		byte[] header = pages[0];
		SetPageMapOffset(BitConverter.ToUInt16(header, 0));
		SetHeapSignature(header[2]);
		SetClientSignature(header[3]);
		SetRootHid(BitConverter.ToUInt32(header, 4));
		// 236 is the value HeapWriter writes as HeapSignature; any other value makes the
		// constructor throw InvalidDataException.
		if (GetHeapSignature() != 236)
		{
			throw new InvalidDataException($"Invalid page type signature 0x{GetHeapSignature():X2}, expected 0x{(byte)236:X2}");
		}
		int i = 0;
		for (int count = pages.Count; i < count; i++)
		{
			byte[] page = pages[i];
			List<ushort> offsets = new List<ushort>();
			// Every page, the first included, starts with the offset of its map.
			ushort pageMapOffset = BitConverter.ToUInt16(page, 0);
			pageMapOffsets.Add(pageMapOffset);
			// A zero offset, or a map with no room for its 4-byte head, leaves the page with no
			// offsets and a count of 0, so ReadBlock returns null for every id on it.
			if (pageMapOffset > 0 && pageMapOffset + 4 <= page.Length)
			{
				ushort allocationCount = BitConverter.ToUInt16(page, pageMapOffset);
				allocationCounts.Add(allocationCount);
				// The 2 bytes after the count are skipped; HeapWriter writes a zero free count
				// there.
				int j = pageMapOffset + 4;
				int read = 0;
				// Reads count + 1 offsets, the last marking the end of the last allocation; a
				// truncated page yields fewer.
				while (read <= allocationCount && j + 2 <= page.Length)
				{
					offsets.Add(BitConverter.ToUInt16(page, j));
					j += 2;
					read++;
				}
			}
			else
			{
				allocationCounts.Add(0);
			}
			allocations.Add(offsets);
		}
	}

	public byte[] ReadBlock(uint hid)
	{
		// A reference whose low five bits are not zero is a subnode id, not a heap id.
		if (hid == 0 || (hid & 0x1F) != 0)
		{
			return null;
		}
		// Example: hid 0x00010040 gives page 1 and allocation 2, and hid 0x20 gives page 0 and
		// allocation 1.
		int pageIndex = (int)(hid >> 16);
		int blockIndex = (int)(hid & 0xFFFF) >> 5;
		if (pageIndex < 0 || pageIndex >= pages.Count)
		{
			return null;
		}
		byte[] src = pages[pageIndex];
		List<ushort> offsets = allocations[pageIndex];
		ushort pageMapOffset = pageMapOffsets[pageIndex];
		if (blockIndex <= 0 || blockIndex > offsets.Count || blockIndex > allocationCounts[pageIndex])
		{
			return null;
		}
		// The map holds one offset more than the allocation count: the end of the last one.
		int start = offsets[blockIndex - 1];
		// With a complete map, blockIndex is always below offsets.Count; the map offset only
		// serves as the end when the map was cut short.
		int end = blockIndex < offsets.Count ? offsets[blockIndex] : pageMapOffset;
		int length = end - start;
		// Bad offsets give null rather than an exception. Example: with offsets [12, 20], hid 0x20
		// copies bytes 12 to 19.
		if (start < 0 || length < 0 || start + length > src.Length)
		{
			return null;
		}
		byte[] array = new byte[length];
		Array.Copy(src, start, array, 0, length);
		return array;
	}
}
