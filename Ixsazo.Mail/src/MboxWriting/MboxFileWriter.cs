/*
 * Offers MboxStorageWriter's stream and file-path constructors under another type, plus one that
 * builds the save options from a leaveOpen flag; all writing is done by the base class.
 */
using System.IO;
using Ixsazo.Mail.Mbox;

namespace MboxWriting;

internal class MboxFileWriter : MboxStorageWriter
{
    public MboxFileWriter(Stream stream, MboxSaveOptions? options = null)
        : base(stream, options)
    {
    }

    public MboxFileWriter(Stream stream, bool leaveOpen)
        : base(stream, leaveOpen)
    {
    }

    public MboxFileWriter(string filePath, MboxSaveOptions? options = null)
        : base(filePath, options)
    {
    }

    public MboxFileWriter(string filePath, bool leaveOpen)
        : base(filePath, new MboxSaveOptions { LeaveOpen = leaveOpen })
    {
    }
}
