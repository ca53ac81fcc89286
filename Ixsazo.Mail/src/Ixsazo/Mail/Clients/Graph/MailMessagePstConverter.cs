using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Writes MIME messages into a new PST file.</summary>
internal static class MailMessagePstConverter
{
	/// <summary>
	/// Creates the PST at <paramref name="path"/>, adds the messages to a folder of that name under
	/// the root, saves it and returns how many messages were written.
	/// </summary>
	public static int SaveToPst(string path, List<MailMessage> messages, string folderName)
	{
		using var pst = OutlookDataFile.Create(path);
		var folder = pst.RootFolder.AddSubFolder(folderName);
		foreach (var message in messages)
			folder.AddMessage(message.ToMapiMessage());
		pst.Save();
		return messages.Count;
	}
}
