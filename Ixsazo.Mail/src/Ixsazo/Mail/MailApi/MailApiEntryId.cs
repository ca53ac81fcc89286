using System.Security.Cryptography;
using System.Text;
using StringTables;

namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Standard 24-byte MAPI Entry ID (PR_ENTRYID) synthesis and parsing:
/// 4 flag bytes + 16-byte store GUID + 4-byte NID.
/// </summary>
public static class MailApiEntryId
{
	/// <summary>
	/// Standard 24-byte MAPI Entry ID: 4 flag bytes + 16-byte store
	/// GUID + 4-byte NID.
	/// </summary>
	public const int StandardEntryIdSize = 24;

	/// <summary>
	/// Build a standard 24-byte MAPI Entry ID from a 4-byte NID and
	/// a 16-byte store GUID (see <see cref="GenerateStoreGuid"/> for
	/// a synthetic one). Flag bytes stay zero.
	/// </summary>
	public static byte[] Create(uint nid, Guid storeGuid)
	{
		// A new array is already zero-filled; the explicit writes below only make the flag layout
		// plain.
		byte[] entryId = new byte[StandardEntryIdSize];

		// First 4 bytes: flags - always zero.
		entryId[0] = 0;
		entryId[1] = 0;
		entryId[2] = 0;
		entryId[3] = 0;

		// Next 16 bytes: store GUID / record key.
		Array.Copy(storeGuid.ToByteArray(), 0, entryId, 4, 16);

		// Last 4 bytes: NID.
		Array.Copy(BitConverter.GetBytes(nid), 0, entryId, 20, 4);
		return entryId;
	}

	/// <summary>
	/// Parse a standard 24-byte Entry ID back into its NID and store
	/// GUID - the reverse direction of <see cref="Create"/>.
	/// </summary>
	/// <returns><c>false</c> if <paramref name="entryId"/> is shorter than
	/// <see cref="StandardEntryIdSize"/> bytes.</returns>
	public static bool TryParse(byte[] entryId, out uint nid, out Guid storeGuid)
	{
		nid = 0;
		storeGuid = Guid.Empty;
		// Longer arrays are accepted; bytes past offset 23 are ignored.
		if (entryId == null || entryId.Length < StandardEntryIdSize)
		{
			return false;
		}

		byte[] guidBytes = new byte[16];
		Array.Copy(entryId, 4, guidBytes, 0, 16);
		// Guid's byte-array constructor is the inverse of ToByteArray, so a GUID written by Create
		// reads back unchanged.
		storeGuid = new Guid(guidBytes);
		nid = BitConverter.ToUInt32(entryId, 20);
		return true;
	}

	/// <summary>
	/// Build a standard 24-byte MAPI Entry ID and return it as a Base64
	/// string.
	/// </summary>
	public static string CreateString(uint nid, Guid storeGuid)
	{
		return Convert.ToBase64String(Create(nid, storeGuid));
	}

	/// <summary>
	/// Build a standard 24-byte MAPI Entry ID and return it as an uppercase
	/// hex string.
	/// </summary>
	public static string CreateHexString(uint nid, Guid storeGuid)
	{
		return Convert.ToHexString(Create(nid, storeGuid));
	}

	/// <summary>
	/// Parse either a Base64 or a hex string Entry ID back into its
	/// NID and store GUID. See <see cref="TryParse"/>.
	/// </summary>
	public static bool TryParseString(string? entryIdString, out uint nid, out Guid storeGuid)
	{
		nid = 0;
		storeGuid = Guid.Empty;
		if (string.IsNullOrWhiteSpace(entryIdString))
		{
			return false;
		}

		string trimmed = entryIdString.Trim();

		// Prefer the Base64 interpretation only when the string looks like
		// Base64; otherwise a clean hex string could silently decode as
		// valid Base64 and produce the wrong bytes.
		byte[]? bytes = null;
		// 32 Base64 characters decode to 24 bytes, and 44 characters is the padded Base64 length
		// of 32 bytes. The 48-character hex form of a 24-byte ID matches none of these tests, so
		// it goes straight to hex decoding.
		if (trimmed.Length == 32 || trimmed.Length == 44 || trimmed.EndsWith(StringTable.fhj()) ||
		    trimmed.Contains('/') || trimmed.Contains('+'))
		{
			try
			{
				bytes = Convert.FromBase64String(trimmed);
			}
			catch (FormatException)
			{
				// Not valid Base64 - fall through to hex.
			}
		}

		// 48 hex digits is the shortest hex string that can hold 24 bytes; shorter strings are
		// left to the fallbacks below.
		if (bytes == null && trimmed.Length >= 48)
		{
			try
			{
				bytes = Convert.FromHexString(trimmed);
			}
			catch (FormatException)
			{
				// Not valid hex either - fall through.
			}
		}

		// Last resort for anything still unresolved.
		if (bytes == null)
		{
			// Strings that matched none of the Base64 tests and were too short for hex are tried
			// as Base64 here, and as hex after that.
			try
			{
				bytes = Convert.FromBase64String(trimmed);
			}
			catch (FormatException)
			{
				// ignore
			}
		}

		if (bytes == null)
		{
			try
			{
				bytes = Convert.FromHexString(trimmed);
			}
			catch (FormatException)
			{
				// ignore
			}
		}

		// Decoded input shorter than 24 bytes fails here; the out values stay zero and empty
		// because TryParse is never reached.
		return bytes != null && bytes.Length >= StandardEntryIdSize && TryParse(bytes, out nid, out storeGuid);
	}

	/// <summary>
	/// Render an Entry ID as its Base64 string form.
	/// </summary>
	public static string ToBase64String(byte[] entryId)
	{
		return Convert.ToBase64String(entryId);
	}

	/// <summary>
	/// Render an Entry ID as its hex string form.
	/// </summary>
	public static string ToHexString(byte[] entryId)
	{
		return Convert.ToHexString(entryId);
	}

	/// <summary>
	/// Parse a hex-encoded Entry ID string back into its raw bytes.
	/// </summary>
	/// <exception cref="FormatException">Invalid hex.</exception>
	public static byte[] FromHexString(string hexEntryId)
	{
		// Leading and trailing whitespace is trimmed, but a null argument throws before Convert is
		// called.
		return Convert.FromHexString(hexEntryId.Trim());
	}

	/// <summary>
	/// Parse a Base64-encoded Entry ID string back into its raw bytes.
	/// </summary>
	/// <exception cref="FormatException">Invalid Base64.</exception>
	public static byte[] FromBase64String(string base64EntryId)
	{
		return Convert.FromBase64String(base64EntryId.Trim());
	}

	/// <summary>
	/// Synthesise a random store GUID for an item that has no store
	/// record key of its own.
	/// </summary>
	public static Guid GenerateStoreGuid()
	{
		byte[] guidBytes = new byte[16];
		// All 16 bytes are random, so the result carries no GUID version or variant bits; it is
		// just an opaque 16-byte value.
		RandomNumberGenerator.Fill(guidBytes);
		return new Guid(guidBytes);
	}
}
