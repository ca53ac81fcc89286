using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StringTables;

namespace Archives;

internal class HeapWriter
{
	public const byte HeapSignature = 236;

	public const byte DefaultClientSignature = 188;

	public const byte FillMarker = 124;

	private readonly byte clientSignature;

	private uint rootHid;

	/// <summary>
	/// Largest allocation the format allows on a heap; larger values go to subnodes.
	/// </summary>
	public const int MaxAllocation = 3580;

	/// <summary>
	/// Largest heap page: one data block (8192 bytes less the 16-byte block trailer).
	/// </summary>
	public const int MaxPageSize = 8176;

	private readonly List<List<byte[]>> pages = new List<List<byte[]>> { new List<byte[]>() };

	private int pageUsed = 12;

	public HeapWriter(byte clientSignature = DefaultClientSignature)
	{
		this.clientSignature = clientSignature;
	}

	/// <summary>
	/// Page header size: 12 bytes on the first page, 66 on the bitmap pages (8, 136, 264, ...),
	/// 2 on the others.
	/// </summary>
	private static int HeaderSize(int pageIndex) => pageIndex == 0 ? 12 : pageIndex % 128 == 8 ? 66 : 2;

	/// <summary>
	/// Adds an allocation and returns its heap id: page index in the high 16 bits, the 1-based
	/// allocation index in bits 5-15. A new page starts when the allocation and the page map no
	/// longer fit the current one.
	/// </summary>
	public uint AddBlock(byte[] block)
	{
		if (block == null)
		{
			throw new ArgumentNullException(StringTable.fba());
		}
		List<byte[]> page = pages[pages.Count - 1];
		if (page.Count > 0 && (page.Count == 2047 || pageUsed + block.Length + 2 * (page.Count + 2) + 5 > MaxPageSize))
		{
			page = new List<byte[]>();
			pages.Add(page);
			pageUsed = HeaderSize(pages.Count - 1);
		}
		page.Add(block);
		pageUsed += block.Length;
		return (uint)((pages.Count - 1) << 16 | page.Count << 5);
	}

	/// <summary>
	/// Adds the sorted records of a B-tree on the heap (key first in each record) and returns the
	/// heap id of its header. Records are cut into leaves of at most MaxAllocation bytes; index
	/// levels of (key, heap id) entries are added above them until one allocation holds the root.
	/// </summary>
	public uint AddBTree(IReadOnlyList<byte[]> records, byte keySize, byte entrySize)
	{
		byte levels = 0;
		uint rootHid = 0;
		List<byte[]> level = new List<byte[]>(records);
		while (level.Count > 0)
		{
			int perLeaf = MaxAllocation / level[0].Length;
			List<byte[]> parents = new List<byte[]>();
			for (int i = 0; i < level.Count; i += perLeaf)
			{
				List<byte[]> group = level.GetRange(i, Math.Min(perLeaf, level.Count - i));
				uint hid = AddBlock(group.SelectMany(r => r).ToArray());
				byte[] parent = new byte[keySize + 4];
				Array.Copy(group[0], parent, keySize);
				BitConverter.GetBytes(hid).CopyTo(parent, keySize);
				parents.Add(parent);
				rootHid = hid;
			}
			if (parents.Count == 1)
			{
				break;
			}
			level = parents;
			levels++;
		}
		return AddBlock(new byte[] { 0xB5, keySize, entrySize, levels }.Concat(BitConverter.GetBytes(rootHid)).ToArray());
	}

	public void SetRoot(uint hid)
	{
		rootHid = hid;
	}

	/// <summary>
	/// Builds the heap pages, one data block each. Each page ends with its map: the allocation
	/// count, a zero free count, and the start of every allocation followed by the end of the
	/// last, so no padding is read back as data.
	/// </summary>
	public List<byte[]> Build()
	{
		List<byte[]> result = new List<byte[]>();
		for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
		{
			using MemoryStream stream = new MemoryStream();
			using BinaryWriter binaryWriter = new BinaryWriter(stream);
			binaryWriter.Write(new byte[HeaderSize(pageIndex)]);
			List<ushort> offsets = new List<ushort>();
			foreach (byte[] block in pages[pageIndex])
			{
				offsets.Add((ushort)stream.Position);
				binaryWriter.Write(block);
			}
			offsets.Add((ushort)stream.Position);
			if (stream.Position % 2L != 0L)
			{
				binaryWriter.Write((byte)0);
			}
			ushort pageMapOffset = (ushort)stream.Position;
			binaryWriter.Write((ushort)(offsets.Count - 1));
			binaryWriter.Write((ushort)0);
			foreach (ushort offset in offsets)
			{
				binaryWriter.Write(offset);
			}
			byte[] array = stream.ToArray();
			BitConverter.GetBytes(pageMapOffset).CopyTo(array, 0);
			if (pageIndex == 0)
			{
				array[2] = HeapSignature;
				array[3] = clientSignature;
				BitConverter.GetBytes(rootHid).CopyTo(array, 4);
			}
			result.Add(array);
		}
		return result;
	}
}
