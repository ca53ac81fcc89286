using System.Text;
using Ixsazo.Mail.Common;

namespace Ixsazo.Mail.MailApi;

/// <summary>
/// A collection of <see cref="MailApiContact"/> objects, with a <c>Save()</c>
/// method that serialises the whole collection to a single <c>.vcf</c> file
/// (or any stream).
/// </summary>
public class MailApiContactCollection : List<MailApiContact>
{
	public MailApiContactCollection()
	{
	}

	public MailApiContactCollection(IEnumerable<MailApiContact> collection) : base(collection)
	{
	}

	/// <summary>
	/// Save the vCards of all contacts in this collection to a single
	/// <c>.vcf</c> file, creating its directory if needed.
	/// </summary>
	public void Save(string filePath)
	{
		// GetDirectoryName returns null or empty for a bare file name, in which case the file goes
		// in the current directory and nothing is created.
		string? directory = Path.GetDirectoryName(filePath);
		if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		using StreamWriter writer = new StreamWriter(filePath, append: false, Encoding.UTF8);
		// The file is overwritten, not appended, and each contact's vCard is written back to back
		// with no separator added here.
		foreach (MailApiContact contact in this)
		{
			writer.Write(contact.ToVCard());
		}
	}

	/// <summary>
	/// Save the vCards of all contacts in this collection to any writable
	/// stream, leaving the stream open.
	/// </summary>
	public void Save(Stream stream)
	{
		using StreamWriter writer = new StreamWriter(stream, Encoding.UTF8, bufferSize: 4096, leaveOpen: true);
		foreach (MailApiContact contact in this)
		{
			writer.Write(contact.ToVCard());
		}

		// Flushing is needed because the writer leaves the stream open; without it, buffered text
		// could stay unwritten when the writer is disposed.
		writer.Flush();
	}

	/// <summary>
	/// Returns the concatenation of all contacts' vCards.
	/// </summary>
	public string ToVCard()
	{
		// An empty collection yields an empty string.
		StringBuilder builder = new StringBuilder();
		foreach (MailApiContact contact in this)
		{
			builder.Append(contact.ToVCard());
		}

		return builder.ToString();
	}
}
