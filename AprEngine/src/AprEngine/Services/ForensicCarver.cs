using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using AprEngine.Models;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;

namespace AprEngine.Services
{
    /// <summary>
    /// Recovers messages without the file's header or index: every 64-byte boundary is tried as the
    /// end of a Unicode block (size, signature, CRC and block id in a 16-byte trailer); a block whose
    /// signature and CRC hold, and that decodes to a property context holding a message class,
    /// becomes an item.
    /// </summary>
    internal class ForensicCarver
    {
        public const string CarvedFolderName = "Carved Items";
        private const int TrailerSize = 16;
        private const long ReportEvery = 1 << 20;

        public async Task<FolderItem> CarveAsync(string filePath, ScanMode mode, IProgress<ScanProgressReport>? progress, CancellationToken ct)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("The data file does not exist.", filePath);
            return await Task.Run(() => Carve(filePath, progress, ct), ct);
        }

        private static FolderItem Carve(string filePath, IProgress<ScanProgressReport>? progress, CancellationToken ct)
        {
            var folder = new FolderItem { Name = CarvedFolderName };
            var seen = new HashSet<string>();
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long length = fs.Length;
            if (length < 64) return folder;
            using var map = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            using var view = map.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);

            for (long end = 64; end <= length; end += 64)
            {
                if (end % ReportEvery == 0 || end + 64 > length)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new ScanProgressReport
                    {
                        Percentage = (int)(end * 100 / length), CurrentPhase = "Carving blocks", CurrentFolder = folder.Name,
                        ItemsRecovered = folder.Items.Count, BytesProcessed = end, TotalFileBytes = length
                    });
                }

                long trailer = end - TrailerSize;
                ushort size = view.ReadUInt16(trailer);
                long start = end - ((size + TrailerSize + 63) & ~63);
                ulong bid = view.ReadUInt64(trailer + 8);
                uint seed = (uint)start ^ (uint)bid;
                if (size < 12 || start < 0 || bid == 0 || view.ReadUInt16(trailer + 2) != (ushort)(seed ^ (seed >> 16)))
                    continue;

                var data = new byte[size];
                view.ReadArray(start, data, 0, size);
                var plain = Decode(data, view.ReadUInt32(trailer + 4), bid);
                if (plain == null || plain[2] != 0xEC || plain[3] != 0xBC) continue;

                var item = ToItem(PropertyContextReader.ReadProperties(plain), folder.Name);
                if (item != null && seen.Add(RecoveryScanner.ItemKey(item))) folder.Items.Add(item);
            }
            return folder;
        }

        /// <summary>
        /// The block's plain bytes: stored as is, permuted, or cyclic-encoded with its block id;
        /// the trailer's CRC, taken over the plain bytes, tells which.
        /// </summary>
        private static byte[]? Decode(byte[] data, uint crc, ulong bid)
        {
            foreach (var type in new[] { PstEncryptionType.None, PstEncryptionType.Permute, PstEncryptionType.Cyclic })
            {
                var plain = (byte[])data.Clone();
                Permuter.CryptBlock(plain, 0, plain.Length, type, true, bid);
                if (Crc32.ComputeCrc32(plain, 0, plain.Length, 0u) == crc) return plain;
            }
            return null;
        }

        private static OutlookItem? ToItem(Dictionary<uint, MailApiProperty> props, string folderName)
        {
            if (!props.ContainsKey(0x001A001Fu) && !props.ContainsKey(0x001A001Eu)) return null;
            var message = new OutlookMessage();
            // The new message's own delivery time is the carve time: only the block's may stand.
            message.RemoveProperty(0x0E060040u);
            foreach (var prop in props.Values) message.SetProperty(prop);
            if (string.IsNullOrEmpty(message.Body) && props.TryGetValue(0x10090102u, out var rtf))
                message.Body = RtfCompression.Decompress(rtf.GetBinary());
            return RecoveryScanner.ToItem(message, folderName, false);
        }
    }
}
