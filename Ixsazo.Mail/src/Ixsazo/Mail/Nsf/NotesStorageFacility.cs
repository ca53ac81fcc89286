using System;
using System.Collections.Generic;
using System.IO;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Nsf
{
	/// <summary>
	/// Public facade for Notes Storage Facility (NSF) file format support
	/// Provides a unified interface for converting Lotus Notes mail to PST
	/// </summary>
	public class NotesStorageFacility : IDisposable
	{
		/// <summary>
		/// All work is delegated to this storage. The facade adds no state of its own.
		/// </summary>
		private readonly NsfStorage storage;

		/// <summary>
		/// Gets the underlying NSF storage system
		/// </summary>
		public NsfStorage Storage => storage;

		/// <summary>
		/// Gets the database title
		/// </summary>
		public string DatabaseTitle => storage.DatabaseTitle;

		/// <summary>
		/// Creates a new instance of NotesStorageFacility for an NSF file
		/// </summary>
		/// <param name="fileName">Path to the NSF file</param>
		public NotesStorageFacility(string fileName)
		{
			// Any exception thrown while opening the file reaches the caller unchanged, and no
			// object is created.
			storage = NsfStorage.FromFile(fileName);
		}

		/// <summary>
		/// Creates a new instance of NotesStorageFacility from a stream
		/// </summary>
		/// <param name="stream">Stream containing NSF data</param>
		/// <param name="leaveOpen">Whether to leave the stream open when disposing</param>
		public NotesStorageFacility(Stream stream, bool leaveOpen = false)
		{
			// When leaveOpen is true, disposing this facility leaves the stream open and the
			// caller must close it.
			storage = NsfStorage.FromStream(stream, leaveOpen);
		}

		/// <summary>
		/// Enumerates all messages in the NSF file
		/// </summary>
		/// <returns>Collection of messages</returns>
		public IEnumerable<OutlookMessage> EnumerateMessages()
		{
			// Returns the storage's sequence directly. Whether it is lazy depends on NsfStorage,
			// so enumerate it before Dispose.
			return storage.EnumerateMessages();
		}

		/// <summary>
		/// Converts the NSF file to PST format
		/// </summary>
		/// <param name="targetPstPath">Path to the target PST file</param>
		/// <param name="rootFolderName">Root folder name in the PST file</param>
		public void ConvertToPst(string targetPstPath, string rootFolderName = "Lotus Notes Archive")
		{
			// The default root folder name is used only when the caller omits the argument. An
			// explicit null is passed through as it is.
			storage.ConvertToPst(targetPstPath, rootFolderName);
		}

		/// <summary>
		/// Disposes the resources used by the facility
		/// </summary>
		public void Dispose()
		{
			// The facility cannot be used after this call, because every member forwards to the
			// disposed storage.
			storage.Dispose();
		}
	}
}
