using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Archives;

/// <summary>
/// Reads an OLE compound file and provides access to its directory entries and streams.
/// </summary>
internal class CompoundFileReader : IDisposable
{
	private readonly Stream stream;
	private readonly bool leaveOpen;
	private readonly int sectorSize;       // Physical sector size (512 or 4096)
	private readonly int miniSectorSize;  // Mini sector size (usually 64)
	private readonly uint[] fat;
	private readonly uint[] miniFat;
	private byte[]? miniStreamData;
	private readonly List<DirectoryEntry> directoryEntries = [];

	/// <summary>
	/// Gets the root directory entry
	/// </summary>
	public DirectoryEntry GetRootEntry() => this.directoryEntries.Count > 0 ? this.directoryEntries[0] : new DirectoryEntry();

	/// <summary>
	/// Gets all directory entries
	/// </summary>
	public IReadOnlyList<DirectoryEntry> GetDirectoryEntries() => this.directoryEntries;

	/// <summary>
	/// Initializes a new instance of the CompoundFileReader class
	/// </summary>
	/// <param name="stream">Stream containing the compound file</param>
	/// <param name="leaveOpen">Whether to leave the stream open when disposing</param>
	public CompoundFileReader(Stream stream, bool leaveOpen = false)
	{
		this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
		this.leaveOpen = leaveOpen;

		if (!this.stream.CanRead || !this.stream.CanSeek)
		{
			throw new ArgumentException("Stream must be readable and seekable", nameof(stream));
		}

		// The header is always read from the start, whatever position the caller left the stream
		// at.
		this.stream.Position = 0;

		// Read header (512 bytes)
		byte[] header = new byte[CompoundFileConstants.DefaultSectorSize];
		this.stream.ReadExactly(header, 0, CompoundFileConstants.DefaultSectorSize);

		// Validate OLE signature
		for (int i = 0; i < 8; i++)
		{
			if (header[i] != CompoundFileConstants.SignatureBytes[i])
			{
				throw new InvalidDataException("Invalid OLE compound document signature (not a PST file).");
			}
		}

		// Get sector shift values (usually 9 for 512 bytes, 12 for 4096 bytes)
		ushort sectorShift = BitConverter.ToUInt16(header, 30);
		if (sectorShift != CompoundFileConstants.SectorShift512 && sectorShift != CompoundFileConstants.SectorShift4096)
		{
			throw new InvalidDataException("Unsupported sector size in OLE compound document header.");
		}
		// Shift 9 gives 512-byte sectors and 12 gives 4096; no other size is accepted.
		this.sectorSize = 1 << sectorShift;

		ushort miniSectorShift = BitConverter.ToUInt16(header, 32);
		if (miniSectorShift != CompoundFileConstants.MiniSectorShift)
		{
			throw new InvalidDataException("Unsupported mini sector size in OLE compound document header.");
		}
		this.miniSectorSize = 1 << miniSectorShift;

		// Upper bound for the number of sectors the file can hold
		long maxSectorCount = (this.stream.Length + this.sectorSize - 1) / this.sectorSize;

		// Read header counts and start sectors
		uint totalFatSectors = BitConverter.ToUInt32(header, 44);
		uint firstDirectorySector = BitConverter.ToUInt32(header, 48);
		uint firstMiniFatSector = BitConverter.ToUInt32(header, 60);
		uint totalMiniFatSectors = BitConverter.ToUInt32(header, 64);
		uint firstDifatSector = BitConverter.ToUInt32(header, 68);
		uint totalDifatSectors = BitConverter.ToUInt32(header, 72);

		// Read FAT sector numbers from header (up to 109 entries)
		List<uint> fatSectorNumbers = [];
		// The header holds 109 FAT sector slots at offsets 76 to 511; free and end-of-chain slots
		// are skipped rather than ending the scan.
		for (int i = 0; i < 109; i++)
		{
			uint sectorNumber = BitConverter.ToUInt32(header, 76 + (i * 4));
			if (sectorNumber != CompoundFileConstants.FreeSectorId && sectorNumber != CompoundFileConstants.EndOfChainId)
			{
				fatSectorNumbers.Add(sectorNumber);
			}
		}

		// Read additional FAT sectors from DIFAT if any
		uint currentDifatSector = firstDifatSector;
		var visitedDifatSectors = new HashSet<uint>();
		// The loop ends on the header count, a chain terminator, an out-of-range sector, or a
		// sector seen before, so a cyclic chain cannot loop forever.
		for (int i = 0; i < totalDifatSectors && currentDifatSector != CompoundFileConstants.EndOfChainId && currentDifatSector != CompoundFileConstants.FreeSectorId &&
			currentDifatSector < maxSectorCount && visitedDifatSectors.Add(currentDifatSector); i++)
		{
			byte[] difatData = ReadSector(currentDifatSector);

			// DIFAT sector contains (sectorSize / 4 - 1) entries, last entry is next DIFAT pointer
			int entriesPerSector = this.sectorSize / 4 - 1;
			for (int j = 0; j < entriesPerSector; j++)
			{
				uint sectorNumber = BitConverter.ToUInt32(difatData, j * 4);
				if (sectorNumber != CompoundFileConstants.FreeSectorId && sectorNumber != CompoundFileConstants.EndOfChainId)
				{
					fatSectorNumbers.Add(sectorNumber);
				}
			}

			if (fatSectorNumbers.Count > maxSectorCount)
			{
				throw new InvalidDataException("Invalid FAT sector count in OLE compound document.");
			}

			currentDifatSector = BitConverter.ToUInt32(difatData, entriesPerSector * 4);
		}

		if (fatSectorNumbers.Count > maxSectorCount)
		{
			throw new InvalidDataException("Invalid FAT sector count in OLE compound document.");
		}

		// Build main FAT from FAT sectors
		int entriesPerFatSector = this.sectorSize / 4;
		// Example: 3 FAT sectors of 512 bytes give 384 entries, one per sector number.
		this.fat = new uint[fatSectorNumbers.Count * entriesPerFatSector];
		for (int i = 0; i < fatSectorNumbers.Count; i++)
		{
			byte[] fatSector = ReadSector(fatSectorNumbers[i]);
			for (int j = 0; j < entriesPerFatSector; j++)
			{
				this.fat[(i * entriesPerFatSector) + j] = BitConverter.ToUInt32(fatSector, j * 4);
			}
		}

		// Read all directory entries
		byte[] directoryBytes = ReadSectorStream(firstDirectorySector);
		int totalEntries = directoryBytes.Length / CompoundFileConstants.DirectoryEntrySize;
		for (int i = 0; i < totalEntries; i++)
		{
			int entryOffset = i * CompoundFileConstants.DirectoryEntrySize;
			// Unused slots (object type 0) are kept too, so list indices stay the directory stream
			// ids that sibling and child links point at.
			this.directoryEntries.Add(DirectoryEntry.FromBytes(directoryBytes, entryOffset));
		}

		// Build mini FAT and read the mini stream (root entry's data)
		if (firstMiniFatSector != CompoundFileConstants.EndOfChainId && totalMiniFatSectors > 0)
		{
			byte[] miniFatBytes = ReadSectorStream(firstMiniFatSector);
			this.miniFat = new uint[miniFatBytes.Length / 4];
			for (int i = 0; i < this.miniFat.Length; i++)
			{
				this.miniFat[i] = BitConverter.ToUInt32(miniFatBytes, i * 4);
			}

			// The mini stream is the root entry's data; it is read through the regular FAT chain,
			// not the mini FAT.
			if (this.directoryEntries.Count > 0 && this.directoryEntries[0].GetStartSectorId() != CompoundFileConstants.EndOfChainId)
			{
				this.miniStreamData = ReadSectorStream(this.directoryEntries[0].GetStartSectorId());
			}
		}
		else
		{
			this.miniFat = Array.Empty<uint>();
		}
	}

	/// <summary>
	/// Reads the data of a stream entry using the FAT or mini FAT
	/// </summary>
	/// <param name="entry">Directory entry to read</param>
	/// <returns>Raw byte array of the stream data</returns>
	public byte[] ReadStream(DirectoryEntry entry)
	{
		if (entry == null || entry.GetObjectType() != CompoundFileConstants.StreamObjectType)
		{
			return Array.Empty<byte>();
		}

		if (entry.GetStreamSize() == 0 || entry.GetStartSectorId() == CompoundFileConstants.EndOfChainId)
		{
			return Array.Empty<byte>();
		}

		// Small streams are stored in the mini stream
		if (entry.GetStreamSize() < CompoundFileConstants.MiniStreamCutoff &&
			this.miniFat.Length != 0 &&
			this.miniStreamData != null)
		{
			return ReadMiniStream(entry.GetStartSectorId(), (int)entry.GetStreamSize());
		}

		// Regular stream (uses main FAT), trimmed to the stream size
		byte[] data = ReadSectorStream(entry.GetStartSectorId());
		// Whole sectors are read, so the result is trimmed to the declared size; a chain shorter
		// than the size is returned as is.
		if (data.Length > (int)entry.GetStreamSize())
		{
			byte[] result = new byte[entry.GetStreamSize()];
			Array.Copy(data, 0, result, 0, (int)entry.GetStreamSize());
			return result;
		}

		return data;
	}

	/// <summary>
	/// Finds a directory entry by name (case-insensitive)
	/// </summary>
	/// <param name="name">Name of the entry to find</param>
	/// <returns>DirectoryEntry or null if not found</returns>
	public DirectoryEntry? FindEntry(string name)
	{
		return this.directoryEntries.FirstOrDefault(e => string.Equals(e.GetName(), name, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Enumerates the entries of the directory tree below an entry
	/// </summary>
	/// <param name="parentEntry">Parent directory entry</param>
	/// <returns>Child entries</returns>
	public IEnumerable<DirectoryEntry> EnumerateChildren(DirectoryEntry parentEntry)
	{
		if (parentEntry == null || parentEntry.GetChildId() == CompoundFileConstants.NoStreamId)
		{
			yield break;
		}

		// Queue-based traversal to avoid recursion
		var processed = new HashSet<uint>();
		var queue = new Queue<uint>();
		queue.Enqueue(parentEntry.GetChildId());

		while (queue.Count > 0)
		{
			uint currentId = queue.Dequeue();
			// Ids beyond the list or already seen are skipped, so bad or cyclic sibling links end
			// the walk instead of repeating entries.
			if (currentId >= this.directoryEntries.Count || processed.Contains(currentId)) continue;

			processed.Add(currentId);
			var currentEntry = this.directoryEntries[(int)currentId];
			// Only the sibling tree under the child is walked; the children of yielded storages
			// are not descended into. Order is breadth first, not sorted by name.
			yield return currentEntry;

			// Add siblings to queue
			if (currentEntry.GetLeftSiblingId() != CompoundFileConstants.NoStreamId)
				queue.Enqueue(currentEntry.GetLeftSiblingId());
			if (currentEntry.GetRightSiblingId() != CompoundFileConstants.NoStreamId)
				queue.Enqueue(currentEntry.GetRightSiblingId());
		}
	}

	/// <summary>
	/// Reads a stream from mini sectors via the mini FAT chain
	/// </summary>
	private byte[] ReadMiniStream(uint startSector, int expectedSize)
	{
		if (this.miniStreamData == null)
		{
			return Array.Empty<byte>();
		}

		using (var dataStream = new MemoryStream(expectedSize))
		{
			var visited = new HashSet<uint>();
			uint currentSector = startSector;
			int remaining = expectedSize;
			// Stops at end of chain, an id past the mini FAT, the size reached, or a repeated id;
			// the result can be shorter than expectedSize.
			while (currentSector != CompoundFileConstants.EndOfChainId &&
				   currentSector < this.miniFat.Length &&
				   remaining > 0 &&
				   visited.Add(currentSector))
			{
				// Example: mini sector 5 starts at byte 320 of the mini stream.
				int position = (int)currentSector * this.miniSectorSize;
				int length = Math.Min(remaining, this.miniSectorSize);

				// Check bounds before reading
				if (position + length <= this.miniStreamData.Length)
				{
					dataStream.Write(this.miniStreamData, position, length);
					remaining -= length;
				}

				currentSector = this.miniFat[(int)currentSector];
			}

			return dataStream.ToArray();
		}
	}

	/// <summary>
	/// Reads a stream from sectors via the FAT chain
	/// </summary>
	private byte[] ReadSectorStream(uint startSector)
	{
		using (var dataStream = new MemoryStream())
		{
			var visited = new HashSet<uint>();
			uint currentSector = startSector;
			// Any id at or beyond the FAT length, including the special markers, ends the chain; a
			// repeated sector also ends it.
			while (currentSector != CompoundFileConstants.EndOfChainId &&
				   currentSector < this.fat.Length &&
				   !visited.Contains(currentSector))
			{
				visited.Add(currentSector);
				byte[] sectorData = ReadSector(currentSector);
				dataStream.Write(sectorData, 0, sectorData.Length);
				currentSector = this.fat[(int)currentSector];
			}

			return dataStream.ToArray();
		}
	}

	/// <summary>
	/// Reads one sector from the file; missing parts of the sector are returned as zeros
	/// </summary>
	private byte[] ReadSector(uint sectorNumber)
	{
		// Sector 0 follows the 512-byte header block; example: with 512-byte sectors, sector 2
		// starts at byte 1536.
		long seekPosition = (sectorNumber + 1) * this.sectorSize;
		byte[] buff;
		// A sector running past the end of the file is zero-filled beyond the available bytes; one
		// wholly past the end is all zeros.
		if (seekPosition + this.sectorSize > this.stream.Length)
		{
			buff = new byte[this.sectorSize];
			if (seekPosition < this.stream.Length)
			{
				this.stream.Position = seekPosition;
				this.stream.ReadExactly(buff, 0, (int)(this.stream.Length - seekPosition));
			}
			return buff;
		}

		buff = new byte[this.sectorSize];
		this.stream.Position = seekPosition;
		this.stream.ReadExactly(buff, 0, this.sectorSize);
		return buff;
	}

	public void Dispose()
	{
		// The stream is disposed only when the caller did not ask to keep it open.
		if (!this.leaveOpen)
		{
			this.stream.Dispose();
		}
	}
}
