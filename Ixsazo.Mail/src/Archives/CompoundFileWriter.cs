using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Archives;

/// <summary>
/// Writes an OLE compound file (version 3, 512-byte sectors): storages and streams addressed by
/// "storage/stream" paths, streams under the cutoff in the mini stream, and a directory whose
/// siblings form a balanced red-black tree (only the nodes of an incomplete last level red).
/// </summary>
internal class CompoundFileWriter
{
	private const int SectorSize = CompoundFileConstants.DefaultSectorSize;
	private const int MiniSectorSize = CompoundFileConstants.MiniSectorSize;
	private const int EntriesPerSector = SectorSize / 4;

	private sealed class Node
	{
		public string Name = string.Empty;
		public byte Type;
		public byte[] Data = Array.Empty<byte>();
		public List<Node> Children = new();
		public DirectoryEntry Entry = new();
		public int Id;
	}

	private readonly Node root = new() { Name = "Root Entry", Type = CompoundFileConstants.RootStorageObjectType };

	/// <summary>
	/// Adds a storage; a path such as "a/b" adds the parents too.
	/// </summary>
	public void AddStorage(string name) => Resolve(name.Split('/'), CompoundFileConstants.StorageObjectType);

	/// <summary>
	/// Adds a stream; a path such as "storage/stream" puts it into that storage.
	/// </summary>
	public void AddStream(string path, byte[] data)
	{
		string[] parts = path.Split('/');
		Node parent = parts.Length > 1 ? Resolve(parts.Take(parts.Length - 1).ToArray(), CompoundFileConstants.StorageObjectType) : root;
		Node? stream = parent.Children.FirstOrDefault(c => SameName(c.Name, parts[^1]));
		if (stream == null)
		{
			stream = new Node { Name = parts[^1], Type = CompoundFileConstants.StreamObjectType };
			parent.Children.Add(stream);
		}
		stream.Data = data ?? Array.Empty<byte>();
	}

	private Node Resolve(string[] parts, byte type)
	{
		Node current = root;
		foreach (string part in parts.Where(p => p.Length > 0))
		{
			Node? next = current.Children.FirstOrDefault(c => SameName(c.Name, part));
			if (next == null)
			{
				next = new Node { Name = part, Type = type };
				current.Children.Add(next);
			}
			current = next;
		}
		return current;
	}

	private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The directory order: shorter names first, then by upper-cased UTF-16 code units.
	/// </summary>
	private static int CompareNames(string a, string b)
	{
		if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
		return string.CompareOrdinal(a.ToUpperInvariant(), b.ToUpperInvariant());
	}

	public void Save(Stream output)
	{
		// Directory ids in breadth-first order, the root first.
		var nodes = new List<Node>();
		var queue = new Queue<Node>();
		queue.Enqueue(root);
		while (queue.Count > 0)
		{
			Node node = queue.Dequeue();
			node.Id = nodes.Count;
			nodes.Add(node);
			node.Children.Sort((x, y) => CompareNames(x.Name, y.Name));
			foreach (Node child in node.Children) queue.Enqueue(child);
		}
		foreach (Node node in nodes)
		{
			node.Entry = new DirectoryEntry(node.Name, node.Type);
			node.Entry.SetColorFlag(CompoundFileConstants.BlackColor);
			node.Entry.SetLeftSiblingId(CompoundFileConstants.NoStreamId);
			node.Entry.SetRightSiblingId(CompoundFileConstants.NoStreamId);
			node.Entry.SetChildId(CompoundFileConstants.NoStreamId);
			// A storage has no sectors: its start sector is zero.
			node.Entry.SetStartSectorId(node.Type == CompoundFileConstants.StorageObjectType ? 0 : CompoundFileConstants.EndOfChainId);
		}
		foreach (Node node in nodes.Where(n => n.Children.Count > 0))
			node.Entry.SetChildId((uint)LinkSiblings(node.Children, 0, node.Children.Count - 1, 0, System.Numerics.BitOperations.Log2((uint)node.Children.Count)));

		var fat = new List<uint>();
		var sectors = new List<byte[]>();

		// Regular streams, then the mini stream that holds the small ones.
		var miniFat = new List<uint>();
		var miniStream = new MemoryStream();
		foreach (Node node in nodes.Where(n => n.Type == CompoundFileConstants.StreamObjectType))
		{
			node.Entry.SetStreamSize((ulong)node.Data.Length);
			if (node.Data.Length == 0) continue;
			if (node.Data.Length < CompoundFileConstants.MiniStreamCutoff)
			{
				int first = miniFat.Count;
				int count = (node.Data.Length + MiniSectorSize - 1) / MiniSectorSize;
				for (int i = 0; i < count; i++)
					miniFat.Add(i == count - 1 ? CompoundFileConstants.EndOfChainId : (uint)(first + i + 1));
				miniStream.Write(node.Data, 0, node.Data.Length);
				miniStream.Write(new byte[count * MiniSectorSize - node.Data.Length]);
				node.Entry.SetStartSectorId((uint)first);
			}
			else
			{
				node.Entry.SetStartSectorId(AddChain(fat, sectors, node.Data));
			}
		}
		if (miniStream.Length > 0)
		{
			root.Entry.SetStartSectorId(AddChain(fat, sectors, miniStream.ToArray()));
			root.Entry.SetStreamSize((ulong)miniStream.Length);
		}

		uint miniFatStart = CompoundFileConstants.EndOfChainId;
		int miniFatSectors = 0;
		if (miniFat.Count > 0)
		{
			byte[] table = ToBytes(miniFat, CompoundFileConstants.FreeSectorId);
			miniFatSectors = table.Length / SectorSize;
			miniFatStart = AddChain(fat, sectors, table);
		}

		var directory = new byte[((nodes.Count + 3) / 4) * 4 * CompoundFileConstants.DirectoryEntrySize];
		for (int i = 0; i < directory.Length / CompoundFileConstants.DirectoryEntrySize; i++)
		{
			DirectoryEntry entry = i < nodes.Count ? nodes[i].Entry : UnusedEntry();
			entry.WriteTo(directory, i * CompoundFileConstants.DirectoryEntrySize);
		}
		uint directoryStart = AddChain(fat, sectors, directory);

		// FAT and DIFAT sectors count themselves, so their numbers are found by iteration.
		int fatSectors = 0, difatSectors = 0;
		while (true)
		{
			int total = sectors.Count + fatSectors + difatSectors;
			int needFat = (total + EntriesPerSector - 1) / EntriesPerSector;
			int needDifat = needFat > 109 ? (needFat - 109 + EntriesPerSector - 2) / (EntriesPerSector - 1) : 0;
			if (needFat == fatSectors && needDifat == difatSectors) break;
			fatSectors = needFat;
			difatSectors = needDifat;
		}
		int firstFatSector = sectors.Count;
		for (int i = 0; i < fatSectors; i++) fat.Add(CompoundFileConstants.FatSectorId);
		int firstDifatSector = sectors.Count + fatSectors;
		for (int i = 0; i < difatSectors; i++) fat.Add(CompoundFileConstants.DifatSectorId);

		var header = new byte[SectorSize];
		CompoundFileConstants.SignatureBytes.CopyTo(header, 0);
		BitConverter.GetBytes((ushort)0x003E).CopyTo(header, 24);
		BitConverter.GetBytes(CompoundFileConstants.MajorVersion3).CopyTo(header, 26);
		BitConverter.GetBytes((ushort)0xFFFE).CopyTo(header, 28);
		BitConverter.GetBytes(CompoundFileConstants.SectorShift512).CopyTo(header, 30);
		BitConverter.GetBytes(CompoundFileConstants.MiniSectorShift).CopyTo(header, 32);
		BitConverter.GetBytes((uint)fatSectors).CopyTo(header, 44);
		BitConverter.GetBytes(directoryStart).CopyTo(header, 48);
		BitConverter.GetBytes((uint)CompoundFileConstants.MiniStreamCutoff).CopyTo(header, 56);
		BitConverter.GetBytes(miniFatStart).CopyTo(header, 60);
		BitConverter.GetBytes((uint)miniFatSectors).CopyTo(header, 64);
		BitConverter.GetBytes(difatSectors > 0 ? (uint)firstDifatSector : CompoundFileConstants.EndOfChainId).CopyTo(header, 68);
		BitConverter.GetBytes((uint)difatSectors).CopyTo(header, 72);
		for (int i = 0; i < 109; i++)
			BitConverter.GetBytes(i < fatSectors ? (uint)(firstFatSector + i) : CompoundFileConstants.FreeSectorId).CopyTo(header, 76 + i * 4);

		output.Write(header, 0, header.Length);
		foreach (byte[] sector in sectors) output.Write(sector, 0, sector.Length);
		byte[] fatBytes = ToBytes(fat, CompoundFileConstants.FreeSectorId);
		output.Write(fatBytes, 0, fatSectors * SectorSize);
		for (int d = 0; d < difatSectors; d++)
		{
			var difat = new byte[SectorSize];
			for (int i = 0; i < EntriesPerSector - 1; i++)
			{
				int fatIndex = 109 + d * (EntriesPerSector - 1) + i;
				BitConverter.GetBytes(fatIndex < fatSectors ? (uint)(firstFatSector + fatIndex) : CompoundFileConstants.FreeSectorId).CopyTo(difat, i * 4);
			}
			BitConverter.GetBytes(d + 1 < difatSectors ? (uint)(firstDifatSector + d + 1) : CompoundFileConstants.EndOfChainId).CopyTo(difat, SectorSize - 4);
			output.Write(difat, 0, difat.Length);
		}
		output.Flush();
	}

	/// <summary>
	/// Makes a balanced tree of the sorted siblings and gives the id of its root. Every level above
	/// the deepest one is full, so the tree keeps the red-black rules when the nodes of the deepest
	/// level (below the root) are red and all others black.
	/// </summary>
	private static int LinkSiblings(List<Node> siblings, int low, int high, int depth, int deepest)
	{
		int mid = (low + high) / 2;
		Node node = siblings[mid];
		if (depth == deepest && depth > 0) node.Entry.SetColorFlag(CompoundFileConstants.RedColor);
		if (mid > low) node.Entry.SetLeftSiblingId((uint)LinkSiblings(siblings, low, mid - 1, depth + 1, deepest));
		if (mid < high) node.Entry.SetRightSiblingId((uint)LinkSiblings(siblings, mid + 1, high, depth + 1, deepest));
		return node.Id;
	}

	/// <summary>
	/// Appends the data as a chain of whole sectors and gives its first sector.
	/// </summary>
	private static uint AddChain(List<uint> fat, List<byte[]> sectors, byte[] data)
	{
		int first = sectors.Count;
		int count = Math.Max(1, (data.Length + SectorSize - 1) / SectorSize);
		for (int i = 0; i < count; i++)
		{
			var sector = new byte[SectorSize];
			Array.Copy(data, i * SectorSize, sector, 0, Math.Min(SectorSize, data.Length - i * SectorSize));
			sectors.Add(sector);
			fat.Add(i == count - 1 ? CompoundFileConstants.EndOfChainId : (uint)(first + i + 1));
		}
		return (uint)first;
	}

	private static byte[] ToBytes(List<uint> entries, uint filler)
	{
		int count = Math.Max(1, (entries.Count + EntriesPerSector - 1) / EntriesPerSector) * EntriesPerSector;
		var bytes = new byte[count * 4];
		for (int i = 0; i < count; i++)
			BitConverter.GetBytes(i < entries.Count ? entries[i] : filler).CopyTo(bytes, i * 4);
		return bytes;
	}

	private static DirectoryEntry UnusedEntry()
	{
		var entry = new DirectoryEntry(string.Empty, CompoundFileConstants.UnknownObjectType);
		entry.SetColorFlag(CompoundFileConstants.RedColor);
		entry.SetLeftSiblingId(CompoundFileConstants.NoStreamId);
		entry.SetRightSiblingId(CompoundFileConstants.NoStreamId);
		entry.SetChildId(CompoundFileConstants.NoStreamId);
		entry.SetStartSectorId(0);
		return entry;
	}
}
