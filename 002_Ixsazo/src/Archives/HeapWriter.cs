using System;
using System.Collections.Generic;
using System.IO;
using StringTables;

namespace Archives;

internal class HeapWriter
{
	public const byte HeapSignature = 236;

	public const byte DefaultClientSignature = 188;

	public const byte FillMarker = 124;

	private readonly byte clientSignature;

	private uint rootHid;

	private readonly List<byte[]> blocks = new List<byte[]>();

	public HeapWriter(byte clientSignature = 188)
	{
		this.clientSignature = clientSignature;
	}

	public uint AddBlock(byte[] block)
	{
		if (block == null)
		{
			throw new ArgumentNullException(StringTable.fba());
		}
		blocks.Add(block);
		return (uint)(blocks.Count << 5);
	}

	public void SetRoot(uint hid)
	{
		rootHid = hid;
	}

	public byte[] Build()
	{
		using MemoryStream stream = new MemoryStream();
		using BinaryWriter binaryWriter = new BinaryWriter(stream);
		binaryWriter.Write((ushort)0);
		binaryWriter.Write(HeapSignature);
		binaryWriter.Write(clientSignature);
		binaryWriter.Write(rootHid);
		binaryWriter.Write(0u);
		List<ushort> offsets = new List<ushort>();
		foreach (byte[] block in blocks)
		{
			ushort offset = (ushort)stream.Position;
			offsets.Add(offset);
			binaryWriter.Write(block);
			if (stream.Position % 2L != 0L)
			{
				binaryWriter.Write((byte)0);
			}
		}
		ushort pageMapOffset = (ushort)stream.Position;
		ushort count = (ushort)offsets.Count;
		binaryWriter.Write(count);
		binaryWriter.Write((ushort)0);
		foreach (ushort offset in offsets)
		{
			binaryWriter.Write(offset);
		}
		binaryWriter.Write(pageMapOffset);
		byte[] array = stream.ToArray();
		BitConverter.GetBytes(pageMapOffset).CopyTo(array, 0);
		return array;
	}
}
