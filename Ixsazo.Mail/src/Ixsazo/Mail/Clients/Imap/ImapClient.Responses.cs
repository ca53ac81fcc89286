using Ixsazo.Mail.MailApi;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixsazo.Mail.Clients.Imap;

public partial class ImapClient
{
	// ==================== Low-level protocol methods ====================

	/// <summary>
	/// Reads multi-line response until tag completion
	/// </summary>
	private (List<string> Lines, string Status) ReadTaggedResponse(string tag)
	{
		// Untagged and continuation lines are collected in arrival order. The tagged completion
		// line is never among them; it is split off and returned as Status.
		List<string> lines = [];
		while (true)
		{
			string line = ReadLine();
			// The trailing space stops tag "A1" from matching a line tagged "A10". This loops
			// until that tag arrives, so a stream that never sends it blocks here.
			if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase))
			{
				// Skips the tag and its space. For "A5 OK done" this yields "OK done".
				string status = line.Substring(tag.Length + 1).Trim();
				return (lines, status);
			}
			lines.Add(line);
		}
	}

	/// <summary>
	/// Asynchronously reads multi-line response until tag completion
	/// </summary>
	private async Task<(List<string> Lines, string Status)> ReadTaggedResponseAsync(string tag)
	{
		List<string> lines = [];
		while (true)
		{
			string line = await ReadLineAsync().ConfigureAwait(false);
			// Same rule as the sync reader: the tag must be followed by a space, and the match
			// ignores case.
			if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase))
			{
				string status = line.Substring(tag.Length + 1).Trim();
				return (lines, status);
			}
			lines.Add(line);
		}
	}

	/// <summary>
	/// Reads multi-line response until tag completion, handling literals {size} properly
	/// </summary>
	private string ReadLiteralResponse(string tag)
	{
		// Collects literal payloads plus plain text lines. Untagged lines outside a literal are
		// dropped, so the result holds message data rather than protocol framing.
		StringBuilder lines = new();
		bool inLiteral = false;
		while (true)
		{
			string line = ReadLine();

			if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase))
			{
				// check status
				CheckTaggedStatus(line.Substring(tag.Length + 1).Trim(), "Literal response", tag);
				// A non-OK status has already thrown inside CheckTaggedStatus, so only a
				// successful completion reaches this break.
				break;
			}

			// Check for literal start
			if (!inLiteral)
			{
				// Only the first {n} on a line is taken. For "* 1 FETCH (BODY[] {342}" the literal
				// is 342 bytes.
				Match litMatch = Regex.Match(line, @"\{(\d+)\}");
				// Sizes too large for int fail TryParse, and such a line is handled as plain text.
				if (litMatch.Success && int.TryParse(litMatch.Groups[1].Value, out int size))
				{
					// After the payload, the rest of the FETCH item comes as ordinary lines up to
					// the closing parenthesis, so that tail is tracked as literal state.
					inLiteral = true;
					// Read the specified number of bytes. The size counts UTF-8 bytes, so each read
					// asks for no more chars than the bytes left could hold (at most 3 bytes a char)
					// and subtracts the bytes of what it got.
					char[] buffer = new char[Math.Min(size, 8192)];
					Encoder bytes = Encoding.UTF8.GetEncoder();
					int remaining = size;
					while (remaining > 0)
					{
						int read = _reader.Read(buffer, 0, Math.Clamp(remaining / 3, 1, buffer.Length));
						// The stream ended early: whatever was read is kept and the loop goes back
						// to reading lines.
						if (read <= 0)
							break;
						lines.Append(buffer, 0, read);
						remaining -= bytes.GetByteCount(buffer, 0, read, false);
					}
					continue;
				}
				// Skips untagged server lines that carry no literal, such as "* 3 EXISTS".
				if (!line.StartsWith("*", StringComparison.Ordinal))
					lines.AppendLine(line);
			}
			else
			{
				// Check for literal end - server should send data followed by closing parenthesis
				if (line == ")" || line.EndsWith(")"))
				{
					// The line ending the FETCH item is not added to the output.
					inLiteral = false;
				}
				else
				{
					lines.AppendLine(line);
				}
			}
		}
		return lines.ToString();
	}

	/// <summary>
	/// Asynchronously reads multi-line response until tag completion, handling literals {size} properly
	/// </summary>
	private async Task<string> ReadLiteralResponseAsync(string tag)
	{
		StringBuilder lines = new();
		bool inLiteral = false;
		while (true)
		{
			// Mirrors ReadLiteralResponse, with the same literal, skip and tag rules.
			string line = await ReadLineAsync().ConfigureAwait(false);

			if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase))
			{
				// check status
				CheckTaggedStatus(line.Substring(tag.Length + 1).Trim(), "Literal response", tag);
				break;
			}

			// Check for literal start
			if (!inLiteral)
			{
				Match litMatch = Regex.Match(line, @"\{(\d+)\}");
				if (litMatch.Success && int.TryParse(litMatch.Groups[1].Value, out int size))
				{
					inLiteral = true;
					// Read the specified number of bytes, counted as in ReadLiteralResponse
					char[] buffer = new char[Math.Min(size, 8192)];
					Encoder bytes = Encoding.UTF8.GetEncoder();
					int remaining = size;
					while (remaining > 0)
					{
						int read = await _reader!.ReadAsync(buffer, 0, Math.Clamp(remaining / 3, 1, buffer.Length)).ConfigureAwait(false);
						if (read <= 0)
							break;
						lines.Append(buffer, 0, read);
						remaining -= bytes.GetByteCount(buffer, 0, read, false);
					}
					continue;
				}
				if (!line.StartsWith("*", StringComparison.Ordinal))
					lines.AppendLine(line);
			}
			else
			{
				// Check for literal end - server should send data followed by closing parenthesis
				if (line == ")" || line.EndsWith(")"))
				{
					inLiteral = false;
				}
				else
				{
					lines.AppendLine(line);
				}
			}
		}
		return lines.ToString();
	}

	/// <summary>
	/// Returns null for any line that is not a LIST response, so callers can feed it every untagged
	/// line.
	/// </summary>
	private static ImapFolder? ParseFolderListLine(string line)
	{
		// * LIST (\HasNoChildren) "/" INBOX
		Match match = Regex.Match(line, @"^\* LIST \((.*?)\) ""(.*?)"" (.*)$", RegexOptions.IgnoreCase);
		if (match.Success)
		{
			string attrs = match.Groups[1].Value;
			// The delimiter sits in group 2. Quotes and spaces around the name are trimmed, so
			// "INBOX" and INBOX give the same folder name.
			string name = match.Groups[3].Value.Trim('\"', ' ');

			// A folder is selectable unless the server flags it \Noselect. Backup skips folders
			// that are not selectable.
			bool selectable = !attrs.Contains(@"\Noselect", StringComparison.OrdinalIgnoreCase);
			bool hasChildren = attrs.Contains(@"\HasChildren", StringComparison.OrdinalIgnoreCase);

			return new ImapFolder(name) { Selectable = selectable, HasChildren = hasChildren };
		}
		return null;
	}

	/// <summary>
	/// Sets only the counters whose lines are present and leaves the others as they were. A later
	/// line of the same kind overwrites an earlier one.
	/// </summary>
	private static void ApplyFolderStatus(List<string> lines, ImapFolder folder)
	{
		foreach (string line in lines)
		{
			// * 172 EXISTS
			Match exists = Regex.Match(line, @"^\* (\d+) EXISTS", RegexOptions.IgnoreCase);
			if (exists.Success)
				folder.TotalMessageCount = int.Parse(exists.Groups[1].Value);

			// * 1 RECENT
			Match recent = Regex.Match(line, @"^\* (\d+) RECENT", RegexOptions.IgnoreCase);
			if (recent.Success)
				folder.RecentMessageCount = int.Parse(recent.Groups[1].Value);

			// * OK [UNSEEN 12]
			Match unseen = Regex.Match(line, @"^\* OK \[UNSEEN (\d+)\]", RegexOptions.IgnoreCase);
			if (unseen.Success)
				folder.UnseenMessageCount = int.Parse(unseen.Groups[1].Value);

			// * OK [UIDVALIDITY 3]
			Match uidvalidity = Regex.Match(line, @"^\* OK \[UIDVALIDITY (\d+)\]", RegexOptions.IgnoreCase);
			if (uidvalidity.Success)
				folder.UidValidity = long.Parse(uidvalidity.Groups[1].Value);

			// * OK [UIDNEXT 567]
			Match uidnext = Regex.Match(line, @"^\* OK \[UIDNEXT (\d+)\]", RegexOptions.IgnoreCase);
			if (uidnext.Success)
				folder.UidNext = long.Parse(uidnext.Groups[1].Value);
		}
	}

	/// <summary>
	/// Lines that are not FETCH lines are ignored. Missing items default to empty flags, UID 0 and
	/// an empty date.
	/// </summary>
	private static ImapMessageInfoCollection ParseMessageInfos(List<string> lines)
	{
		ImapMessageInfoCollection result = new();
		foreach (string line in lines)
		{
			// * 1 FETCH (FLAGS (\Seen) UID 1 INTERNALDATE "17-Jul-1996 02:44:25 -0700")
			Match match = Regex.Match(line, @"^\* (\d+) FETCH \((.*)\)$", RegexOptions.IgnoreCase);
			if (match.Success)
			{
				int seq = int.Parse(match.Groups[1].Value);
				string content = match.Groups[2].Value;

				string flags = string.Empty;
				long uid = 0;
				string date = string.Empty;

				// The lazy match stops at the first ")" after FLAGS, so "(\Seen \Flagged)" yields
				// "\Seen \Flagged".
				Match flagMatch = Regex.Match(content, @"FLAGS \((.*?)\)", RegexOptions.IgnoreCase);
				if (flagMatch.Success)
					flags = flagMatch.Groups[1].Value;

				Match uidMatch = Regex.Match(content, @"UID (\d+)", RegexOptions.IgnoreCase);
				if (uidMatch.Success)
					uid = long.Parse(uidMatch.Groups[1].Value);

				Match dateMatch = Regex.Match(content, @"INTERNALDATE ""(.*?)""", RegexOptions.IgnoreCase);
				if (dateMatch.Success)
					date = dateMatch.Groups[1].Value;

				result.Add(new ImapMessageInfo(seq, uid.ToString(), 0, flags)
				{
					Date = DateTime.TryParse(date, CultureInfo.InvariantCulture, out DateTime parsed) ? parsed : null
				});
			}
		}
		return result;
	}

	/// <summary>
	/// Only OK returns. NO maps to No, and BAD or any other status maps to Bad, so an unknown
	/// status still throws.
	/// </summary>
	private static void CheckTaggedStatus(string status, string? response, string tag)
	{
		if (status.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
			return;

		ImapStatusCode code = ImapStatusCode.Bad;
		if (status.StartsWith("NO", StringComparison.OrdinalIgnoreCase))
			code = ImapStatusCode.No;
		else if (status.StartsWith("BAD", StringComparison.OrdinalIgnoreCase))
			code = ImapStatusCode.Bad;

		throw new ImapException($"Server A Response: {response}. Status: {status}", code, tag);
	}
}
