using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Archives;
/// <summary>
/// Represents a directory entry of an OLE compound file
/// </summary>
internal class DirectoryEntry
{
	private string name = string.Empty;
	private byte objectType = CompoundFileConstants.StreamObjectType;
	private byte colorFlag = CompoundFileConstants.BlackColor; // 0 = red, 1 = black
	private uint leftSiblingId = CompoundFileConstants.NoStreamId;
	private uint rightSiblingId = CompoundFileConstants.NoStreamId;
	private uint childId = CompoundFileConstants.NoStreamId;
	private Guid classId = Guid.Empty;
	private uint stateBits = 0;
	private long creationTime = 0;
	private long modifiedTime = 0;
	private uint startSectorId = CompoundFileConstants.EndOfChainId;
	private ulong streamSize = 0;
	private byte[] data = Array.Empty<byte>();

	/// <summary>
	/// Gets the name of the directory entry (max 31 Unicode chars)
	/// </summary>
	public string GetName() => this.name;

	/// <summary>
	/// Sets the name of the directory entry
	/// </summary>
	public void SetName(string value) => this.name = value;

	/// <summary>
	/// Gets the object type of the entry
	/// </summary>
	public byte GetObjectType() => this.objectType;

	/// <summary>
	/// Sets the object type of the entry
	/// </summary>
	public void SetObjectType(byte value) => this.objectType = value;

	/// <summary>
	/// Gets the color flag (0=red, 1=black) for balanced tree
	/// </summary>
	public byte GetColorFlag() => this.colorFlag;

	/// <summary>
	/// Sets the color flag (0=red, 1=black) for balanced tree
	/// </summary>
	public void SetColorFlag(byte value) => this.colorFlag = value;

	/// <summary>
	/// Gets the stream ID of the left sibling in directory tree
	/// </summary>
	public uint GetLeftSiblingId() => this.leftSiblingId;

	/// <summary>
	/// Sets the stream ID of the left sibling in directory tree
	/// </summary>
	public void SetLeftSiblingId(uint value) => this.leftSiblingId = value;

	/// <summary>
	/// Gets the stream ID of the right sibling in directory tree
	/// </summary>
	public uint GetRightSiblingId() => this.rightSiblingId;

	/// <summary>
	/// Sets the stream ID of the right sibling in directory tree
	/// </summary>
	public void SetRightSiblingId(uint value) => this.rightSiblingId = value;

	/// <summary>
	/// Gets the stream ID of the child entry
	/// </summary>
	public uint GetChildId() => this.childId;

	/// <summary>
	/// Sets the stream ID of the child entry
	/// </summary>
	public void SetChildId(uint value) => this.childId = value;

	/// <summary>
	/// Gets the CLSID for storage objects
	/// </summary>
	public Guid GetClassId() => this.classId;

	/// <summary>
	/// Sets the CLSID for storage objects
	/// </summary>
	public void SetClassId(Guid value) => this.classId = value;

	/// <summary>
	/// Gets the state bits of the entry
	/// </summary>
	public uint GetStateBits() => this.stateBits;

	/// <summary>
	/// Sets the state bits of the entry
	/// </summary>
	public void SetStateBits(uint value) => this.stateBits = value;

	/// <summary>
	/// Gets the creation time of the entry
	/// </summary>
	public long GetCreationTime() => this.creationTime;

	/// <summary>
	/// Sets the creation time of the entry
	/// </summary>
	public void SetCreationTime(long value) => this.creationTime = value;

	/// <summary>
	/// Gets the modification time of the entry
	/// </summary>
	public long GetModifiedTime() => this.modifiedTime;

	/// <summary>
	/// Sets the modification time of the entry
	/// </summary>
	public void SetModifiedTime(long value) => this.modifiedTime = value;

	/// <summary>
	/// Gets the first sector of the stream
	/// </summary>
	public uint GetStartSectorId() => this.startSectorId;

	/// <summary>
	/// Sets the first sector of the stream
	/// </summary>
	public void SetStartSectorId(uint value) => this.startSectorId = value;

	/// <summary>
	/// Gets the size of the stream in bytes
	/// </summary>
	public ulong GetStreamSize() => this.streamSize;

	/// <summary>
	/// Sets the size of the stream in bytes
	/// </summary>
	public void SetStreamSize(ulong value) => this.streamSize = value;

	/// <summary>
	/// Gets the data attached to the entry
	/// </summary>
	public byte[] GetData() => this.data;

	/// <summary>
	/// Sets the data attached to the entry
	/// </summary>
	public void SetData(byte[] value) => this.data = value;

	public DirectoryEntry() { }

	/// <summary>
	/// Initializes a new instance of the DirectoryEntry class with name and type
	/// </summary>
	/// <param name="name">Entry name</param>
	/// <param name="objectType">Entry type</param>
	/// <param name="data">Optional data for the stream</param>
	public DirectoryEntry(string name, byte objectType, byte[]? data = null)
	{
		SetName(name);
		SetObjectType(objectType);
		SetData(data ?? Array.Empty<byte>());
		// Size follows the attached data, so an entry built with no data reports a size of zero.
		SetStreamSize((ulong)GetData().Length);
	}

	/// <summary>
	/// Parses a directory entry from a byte buffer
	/// </summary>
	/// <param name="buffer">Buffer containing the directory entry data</param>
	/// <param name="offset">Offset in the buffer where the entry begins</param>
	/// <returns>Parsed DirectoryEntry</returns>
	public static DirectoryEntry FromBytes(byte[] buffer, int offset)
	{
		// Read name length and convert from Unicode
		ushort nameLength = BitConverter.ToUInt16(buffer, offset + 64);
		string name = string.Empty;

		// A stored length of 0 or 2 yields an empty name; the stored length counts bytes including
		// the two-byte terminator, so 2 means no characters.
		if (nameLength > 2) // Ensure there's at least 1 character (plus null terminator)
		{
			// Subtract 2 for null terminator, limit to the maximum name length
			int actualLength = Math.Min(nameLength - 2, CompoundFileConstants.MaxNameLength);
			name = Encoding.Unicode.GetString(buffer, offset, actualLength);
		}

		byte objectType = buffer[offset + 66];
		byte colorFlag = buffer[offset + 67];
		uint leftSiblingId = BitConverter.ToUInt32(buffer, offset + 68);
		uint rightSiblingId = BitConverter.ToUInt32(buffer, offset + 72);
		uint childId = BitConverter.ToUInt32(buffer, offset + 76);

		byte[] clsidBytes = new byte[16];
		Array.Copy(buffer, offset + 80, clsidBytes, 0, 16);
		// The 16 bytes go through the Guid byte constructor, which WriteTo mirrors with
		// ToByteArray, so a read and write round-trip keeps the same bytes.
		Guid classId = new Guid(clsidBytes);

		uint stateBits = BitConverter.ToUInt32(buffer, offset + 96);
		long creationTime = BitConverter.ToInt64(buffer, offset + 100);
		long modifiedTime = BitConverter.ToInt64(buffer, offset + 108);
		uint startSectorId = BitConverter.ToUInt32(buffer, offset + 116);
		ulong streamSize = BitConverter.ToUInt64(buffer, offset + 120);

		// Data is not read here; the entry only records where the stream starts and how long it
		// is, and GetData stays empty.
		DirectoryEntry entry = new DirectoryEntry();
		entry.SetName(name);
		entry.SetObjectType(objectType);
		entry.SetColorFlag(colorFlag);
		entry.SetLeftSiblingId(leftSiblingId);
		entry.SetRightSiblingId(rightSiblingId);
		entry.SetChildId(childId);
		entry.SetClassId(classId);
		entry.SetStateBits(stateBits);
		entry.SetCreationTime(creationTime);
		entry.SetModifiedTime(modifiedTime);
		entry.SetStartSectorId(startSectorId);
		entry.SetStreamSize(streamSize);

		return entry;
	}

	/// <summary>
	/// Writes the directory entry to a buffer
	/// </summary>
	/// <param name="buffer">Buffer to write to</param>
	/// <param name="offset">Offset in the buffer where to write</param>
	public void WriteTo(byte[] buffer, int offset)
	{
		// Clear the entry space first
		Array.Clear(buffer, offset, CompoundFileConstants.DirectoryEntrySize);

		// Convert name to Unicode bytes and ensure it fits
		byte[] nameBytes = Encoding.Unicode.GetBytes(this.GetName());
		// Names longer than 31 characters are cut to 62 bytes so the terminator still fits before
		// the length field at offset 64.
		int actualNameLength = Math.Min(nameBytes.Length, CompoundFileConstants.MaxNameLength);
		Array.Copy(nameBytes, 0, buffer, offset, actualNameLength); // Copy name

		// Already zero after Array.Clear; kept so the terminator does not depend on the clear.
		buffer[offset + actualNameLength] = 0;   // Null terminator (low byte)
		buffer[offset + actualNameLength + 1] = 0; // Null terminator (high byte)

		// Write name length (including null terminator)
		BitConverter.GetBytes((ushort)(actualNameLength + 2)).CopyTo(buffer, offset + 64);

		// Write directory entry fields
		buffer[offset + 66] = GetObjectType();
		buffer[offset + 67] = GetColorFlag();
		BitConverter.GetBytes(GetLeftSiblingId()).CopyTo(buffer, offset + 68);
		BitConverter.GetBytes(GetRightSiblingId()).CopyTo(buffer, offset + 72);
		BitConverter.GetBytes(GetChildId()).CopyTo(buffer, offset + 76);

		// Write CLSID
		Array.Copy(GetClassId().ToByteArray(), 0, buffer, offset + 80, 16);

		// Write metadata fields
		BitConverter.GetBytes(GetStateBits()).CopyTo(buffer, offset + 96);
		BitConverter.GetBytes(GetCreationTime()).CopyTo(buffer, offset + 100);
		BitConverter.GetBytes(GetModifiedTime()).CopyTo(buffer, offset + 108);
		BitConverter.GetBytes(GetStartSectorId()).CopyTo(buffer, offset + 116);
		BitConverter.GetBytes(GetStreamSize()).CopyTo(buffer, offset + 120);
	}
}

/// <summary>
/// Contains constants for the OLE compound file format
/// </summary>
internal static class CompoundFileConstants
{
	// OLE compound document signature
	public static readonly byte[] SignatureBytes = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
	/// <summary>
	/// Must stay equal to SignatureBytes read little endian; the reader checks the bytes, not this
	/// value.
	/// </summary>
	public const ulong HeaderSignatureValue = 0xE11AB1A1E011CFD0UL; // Signature bytes read as 64-bit little endian

	// Name and version constants
	public const ushort MaxNameLength = 62;      // 31 chars max for name (UTF-16)
	public const ushort MajorVersion3 = 3;
	public const ushort MajorVersion4 = 4;

	// Sector shift constants
	public const ushort SectorShift512 = 9;
	public const ushort SectorShift4096 = 12;
	public const ushort MiniSectorShift = 6;

	// Size constants
	public const int DefaultSectorSize = 512;    // Header block size
	public const int MiniSectorSize = 64;        // Mini stream sector size
	public const int DirectoryEntrySize = 128;   // Directory entry size
	/// <summary>
	/// Streams of exactly 4096 bytes or more use regular sectors; ReadStream compares with strict
	/// less-than.
	/// </summary>
	public const int MiniStreamCutoff = 4096;    // Streams below this size live in the mini stream

	// Sector ID constants
	public const uint MaxRegularSectorId = 0xFFFFFFFA;
	public const uint DifatSectorId = 0xFFFFFFFC;
	public const uint FatSectorId = 0xFFFFFFFD;
	public const uint EndOfChainId = 0xFFFFFFFE;  // End of FAT chain
	public const uint FreeSectorId = 0xFFFFFFFF;  // Free sector
	/// <summary>
	/// Same value as FreeSectorId; sibling and child fields use this name, sector chains use the
	/// other.
	/// </summary>
	public const uint NoStreamId = 0xFFFFFFFF;    // Terminator

	// Object entry type constants
	public const byte UnknownObjectType = 0;
	public const byte StorageObjectType = 1;
	public const byte StreamObjectType = 2;
	public const byte LockBytesObjectType = 3;
	public const byte PropertyObjectType = 4;
	public const byte RootStorageObjectType = 5;

	// Color flag constants
	public const byte RedColor = 0;
	public const byte BlackColor = 1;
}
