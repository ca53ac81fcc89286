using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Nsf
{

	/// <summary>
	/// Contains information about an NSF note without loading full content
	/// </summary>
	public class NsfNoteInfo
	{
		/// <summary>
		/// These start empty rather than null, so callers can read them before a scan fills them
		/// in. The setters still accept null.
		/// </summary>
		private string subject = string.Empty;
		private string sender = string.Empty;
		private string senderAddress = string.Empty;
		private List<string> recipients = new List<string>();

		/// <summary>
		/// Note ID of the message
		/// </summary>
		public uint NoteId { get; set; }

		/// <summary>
		/// File offset where the note data begins
		/// </summary>
		public long FileOffset { get; set; }

		/// <summary>
		/// Message subject
		/// </summary>
		public string Subject
		{
			get => subject;
			set => subject = value;
		}

		/// <summary>
		/// Message sender name
		/// </summary>
		public string Sender
		{
			get => sender;
			set => sender = value;
		}

		/// <summary>
		/// Message sender email address
		/// </summary>
		public string SenderAddress
		{
			get => senderAddress;
			set => senderAddress = value;
		}

		/// <summary>
		/// Message recipients
		/// </summary>
		public List<string> Recipients
		{
			// Hands out the live list, so changes made by callers change this note's recipients.
			get => recipients;
			set => recipients = value;
		}

		/// <summary>
		/// Message date
		/// </summary>
		public DateTime? Date { get; set; }

		/// <summary>
		/// Whether the message has attachments
		/// </summary>
		public bool HasAttachments { get; set; }

		/// <summary>
		/// Number of attachments
		/// </summary>
		public int AttachmentCount { get; set; }

		/// <summary>
		/// Approximate size of the message in bytes
		/// </summary>
		public long Size { get; set; }

		/// <summary>
		/// Lotus Notes message ID
		/// </summary>
		public string MessageId { get; set; }

		/// <summary>
		/// Gets a string representation of the note info
		/// </summary>
		public override string ToString()
		{
			// An X8 note ID shows as eight hex digits, for example 0x000000A4. A null Date shows
			// as an empty value.
			return $"NoteId: 0x{NoteId:X8}, Subject: {Subject}, Sender: {Sender}, Date: {Date}";
		}
	}
}
