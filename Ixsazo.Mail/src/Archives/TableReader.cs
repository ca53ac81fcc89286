/*
 * Decodes a table stored in heap blocks into one dictionary per row, keyed by property tag.
 * HeapReader supplies the root info block, which gives the row size, the index B-tree, the row
 * matrix and the column descriptors. The B-tree maps row positions to row ids. Each fixed-size row
 * of the matrix is then decoded column by column, with variable-size values fetched through the
 * heap or a subnode resolver. Any exception ends reading and returns the rows gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixsazo.Mail.Common;

namespace Archives
{
    /// <summary>
    /// 表格读取器
    /// </summary>
    internal static class TableReader
    {
        /// <summary>
        /// Rows carry their id under key 0 as a uint and under this tag as an int, so an id such as
        /// 0x80000001 shows up as -2147483647 here.
        /// </summary>
        private const uint LtpRowIdTag = 0x67F20003;

        /// <summary>
        /// A block under 12 bytes gives an empty list. Otherwise the block is read as a one-block
        /// heap with no resolver, so any value whose reference has type bits comes back null and is
        /// left out.
        /// </summary>
        public static List<Dictionary<uint, object>> ReadRows(byte[] heapData, byte[]? externalRowMatrix = null)
        {
            if (heapData == null || heapData.Length < 12)
            {
                return new List<Dictionary<uint, object>>();
            }

            return ReadRows(new[] { heapData }, externalRowMatrix, null);
        }

        /// <summary>
        /// The resolver gets references whose low five bits are set and returns their bytes or
        /// null. A null block list gives an empty list.
        /// </summary>
        public static List<Dictionary<uint, object>> ReadRows(IEnumerable<byte[]> heapBlocks, byte[]? externalRowMatrix = null, Func<uint, byte[]>? subnodeResolver = null)
        {
            var rows = new List<Dictionary<uint, object>>();
            if (heapBlocks == null)
            {
                return rows;
            }

            try
            {
                var heap = new HeapReader(heapBlocks);
                uint rootHid = heap.GetRootHid();
                if (rootHid == 0)
                {
                    return rows;
                }

                byte[] info = heap.ReadBlock(rootHid);
                // Fewer than 14 bytes cannot hold even the compact header, so the table is treated
                // as empty.
                if (info == null || info.Length < 14)
                {
                    return rows;
                }

                byte columnCount = info[1];
                ushort rowSize;
                uint indexHid;
                uint rowMatrixHid;
                int columnOffset;
                // If the block fits 18 header bytes plus 8 per column, the row size, index id and
                // matrix id sit at 8, 10 and 14, with columns at 22 when four more bytes fit, else
                // at 18; otherwise they sit at 4, 6 and 10 with columns at 14. Example: three
                // columns in a 46-byte block pass 46 ≥ 42 and 46 ≥ 46, so columns start at 22.
                if (info.Length >= 18 + columnCount * 8)
                {
                    rowSize = BitConverter.ToUInt16(info, 8);
                    indexHid = BitConverter.ToUInt32(info, 10);
                    rowMatrixHid = BitConverter.ToUInt32(info, 14);
                    columnOffset = info.Length >= 22 + columnCount * 8 ? 22 : 18;
                }
                else
                {
                    rowSize = BitConverter.ToUInt16(info, 4);
                    indexHid = BitConverter.ToUInt32(info, 6);
                    rowMatrixHid = BitConverter.ToUInt32(info, 10);
                    columnOffset = 14;
                }

                var columns = new List<PropertyColumn>();
                // Each descriptor is 8 bytes: tag, offset, size and bit index. The loop stops at
                // the block's end, so a short block yields fewer columns than columnCount.
                for (int i = 0; i < columnCount && columnOffset + 8 <= info.Length; i++, columnOffset += 8)
                {
                    uint tag = BitConverter.ToUInt32(info, columnOffset);
                    ushort offset = BitConverter.ToUInt16(info, columnOffset + 4);
                    byte size = info[columnOffset + 6];
                    byte bitIndex = info[columnOffset + 7];
                    columns.Add(new PropertyColumn(tag, offset, size, bitIndex));
                }

                var rowIdsByIndex = new Dictionary<uint, uint>();
                var rowIds = new List<uint>();
                // The index header holds the level count at byte 3 and the root reference at byte
                // 4. rowIdsByIndex maps row position to id, and rowIds keeps ids in leaf order as
                // a fallback.
                if (indexHid != 0)
                {
                    byte[] bthHeader = heap.ReadBlock(indexHid);
                    if (bthHeader != null && bthHeader.Length >= 8)
                    {
                        byte levels = bthHeader[3];
                        uint rootRef = BitConverter.ToUInt32(bthHeader, 4);
                        var leaves = new List<byte[]>();

                        if (levels == 0)
                        {
                            if (rootRef != 0)
                            {
                                byte[] leaf = heap.ReadBlock(rootRef);
                                if (leaf != null)
                                {
                                    leaves.Add(leaf);
                                }
                            }
                            else if (bthHeader.Length > 8)
                            {
                                // With no root reference, the bytes after the 8-byte header are
                                // taken as one inline leaf.
                                var inlineLeaf = new byte[bthHeader.Length - 8];
                                Array.Copy(bthHeader, 8, inlineLeaf, 0, inlineLeaf.Length);
                                leaves.Add(inlineLeaf);
                            }
                        }
                        else
                        {
                            // Deeper trees are walked breadth first. Each inner record is 8 bytes
                            // with the child reference in its last four, and children are queued
                            // one level lower until level 0 yields leaves. Unreadable blocks and
                            // zero children are skipped.
                            var pending = new Queue<(uint Hid, int Level)>();
                            pending.Enqueue((rootRef, levels));
                            while (pending.Count > 0)
                            {
                                var (hid, level) = pending.Dequeue();
                                byte[] block = heap.ReadBlock(hid);
                                if (block == null)
                                {
                                    continue;
                                }

                                if (level == 0)
                                {
                                    leaves.Add(block);
                                }
                                else
                                {
                                    for (int pos = 0; pos + 8 <= block.Length; pos += 8)
                                    {
                                        uint childHid = BitConverter.ToUInt32(block, pos + 4);
                                        if (childHid != 0)
                                        {
                                            pending.Enqueue((childHid, level - 1));
                                        }
                                    }
                                }
                            }
                        }

                        foreach (var leaf in leaves)
                        {
                            // Leaf records are 8 bytes: row id, then row position. Id 0 is
                            // skipped. If a position appears twice, the map keeps its last id,
                            // while rowIds keeps both.
                            for (int pos = 0; pos + 8 <= leaf.Length; pos += 8)
                            {
                                uint rowId = BitConverter.ToUInt32(leaf, pos);
                                uint rowIndex = BitConverter.ToUInt32(leaf, pos + 4);
                                if (rowId != 0)
                                {
                                    rowIdsByIndex[rowIndex] = rowId;
                                    rowIds.Add(rowId);
                                }
                            }
                        }
                    }
                }

                // A reference with type bits (low five bits not zero) names a subnode and goes to
                // the resolver; any other is a heap id.
                byte[]? ReadValue(uint reference) => (reference & 0x1F) != 0 ? subnodeResolver?.Invoke(reference) : heap.ReadBlock(reference);

                // A row matrix passed in wins over the one the table references.
                byte[]? matrix = externalRowMatrix;
                if (matrix == null && rowMatrixHid != 0)
                {
                    // This goes through ReadValue, so a matrix stored as a subnode needs the
                    // resolver.
                    matrix = ReadValue(rowMatrixHid);
                }

                // Example: three columns whose data ends at byte 12 need a 1-byte bitmap. With
                // rowSize 13, the stride is 13 and the bitmap sits at 12. With rowSize 12, the
                // bitmap is placed after the row, again giving a stride of 13. With rowSize 0,
                // dataEnd decides, with the same result.
                int bitmapSize = (columnCount + 7) / 8;
                int dataEnd = columns.Count > 0 ? columns.Max(column => column.GetOffset() + column.GetSize()) : 0;

                ushort stride;
                int bitmapOffset;
                if (rowSize >= dataEnd + bitmapSize && rowSize > 0)
                {
                    stride = rowSize;
                    bitmapOffset = stride - bitmapSize;
                }
                else if (rowSize >= dataEnd && rowSize > 0)
                {
                    bitmapOffset = rowSize;
                    stride = (ushort)(rowSize + bitmapSize);
                }
                else if (dataEnd > 0)
                {
                    bitmapOffset = dataEnd;
                    stride = (ushort)(dataEnd + bitmapSize);
                }
                else
                {
                    // Reached only when no column extent is known. A rowSize of 0 then skips the
                    // matrix entirely.
                    stride = rowSize;
                    bitmapOffset = 0;
                }

                if (matrix != null && stride > 0)
                {
                    // Trailing bytes short of a full stride are ignored; a 40-byte matrix at
                    // stride 13 gives 3 rows.
                    int rowCount = matrix.Length / stride;
                    for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        int rowStart = rowIndex * stride;
                        var row = new Dictionary<uint, object>();

                        // The id comes from the index entry for this position, else the id at the
                        // same place in leaf order, else the row's first four bytes. That last
                        // fallback is stored under key 0 only.
                        if (rowIdsByIndex.TryGetValue((uint)rowIndex, out uint mappedId))
                        {
                            row[0u] = mappedId;
                            row[LtpRowIdTag] = (int)mappedId;
                        }
                        else if (rowIndex < rowIds.Count)
                        {
                            row[0u] = rowIds[rowIndex];
                            row[LtpRowIdTag] = (int)rowIds[rowIndex];
                        }
                        else if (rowStart + 4 <= matrix.Length)
                        {
                            row[0u] = BitConverter.ToUInt32(matrix, rowStart);
                        }

                        foreach (var column in columns)
                        {
                            int bitmapByte = rowStart + bitmapOffset + column.GetBitIndex() / 8;
                            // With bitmapOffset 0 the presence test is skipped and every column is
                            // read. Example: bit index 10 tests byte 1 of the bitmap with mask
                            // 0x20.
                            if (bitmapByte < matrix.Length && bitmapOffset > 0)
                            {
                                byte bits = matrix[bitmapByte];
                                // Bit 0 is the high bit of its byte, as TableWriter writes it.
                                bool present = (bits & (1 << (7 - column.GetBitIndex() % 8))) != 0;
                                if (!present)
                                {
                                    continue;
                                }
                            }

                            int valueOffset = rowStart + column.GetOffset();
                            // A value running past the end of the matrix is dropped instead of
                            // read.
                            if (valueOffset + column.GetSize() > matrix.Length)
                            {
                                continue;
                            }

                            ushort propertyType = (ushort)(column.GetTag() & 0xFFFF);
                            switch (propertyType)
                            {
                                // For these three types the row holds a 4-byte reference and the
                                // bytes live elsewhere. A null result from ReadValue leaves the
                                // tag out of the row.
                                case 0x001F:
                                {
                                    byte[] data = ReadValue(BitConverter.ToUInt32(matrix, valueOffset));
                                    if (data != null)
                                    {
                                        row[column.GetTag()] = CharsetDetector.DecodeUnicode(data);
                                    }
                                    break;
                                }
                                case 0x001E:
                                {
                                    byte[] data = ReadValue(BitConverter.ToUInt32(matrix, valueOffset));
                                    if (data != null)
                                    {
                                        row[column.GetTag()] = CharsetDetector.DecodeString8(data, null);
                                    }
                                    break;
                                }
                                case 0x0102:
                                {
                                    byte[] data = ReadValue(BitConverter.ToUInt32(matrix, valueOffset));
                                    if (data != null)
                                    {
                                        row[column.GetTag()] = data;
                                    }
                                    break;
                                }
                                // These types are read in place from the row: 0x0003 as an Int32,
                                // 0x000B as a bool from one byte, and 0x0040 as a file time.
                                case 0x0003:
                                    row[column.GetTag()] = BitConverter.ToInt32(matrix, valueOffset);
                                    break;
                                case 0x000B:
                                    row[column.GetTag()] = matrix[valueOffset] != 0;
                                    break;
                                case 0x0040:
                                {
                                    long fileTime = BitConverter.ToInt64(matrix, valueOffset);
                                    // A zero or negative file time leaves the tag out of the row.
                                    if (fileTime > 0)
                                    {
                                        try
                                        {
                                            row[column.GetTag()] = DateTime.FromFileTimeUtc(fileTime);
                                        }
                                        catch
                                        {
                                            row[column.GetTag()] = DateTime.UtcNow;
                                        }
                                    }
                                    break;
                                }
                                default:
                                    // Other types are read by column size: 4 bytes as Int32, 8
                                    // bytes as Int64. Any other size leaves the tag out.
                                    if (column.GetSize() == 4)
                                    {
                                        row[column.GetTag()] = BitConverter.ToInt32(matrix, valueOffset);
                                    }
                                    else if (column.GetSize() == 8)
                                    {
                                        row[column.GetTag()] = BitConverter.ToInt64(matrix, valueOffset);
                                    }
                                    break;
                            }
                        }

                        rows.Add(row);
                    }
                }

                // When no matrix rows were decoded but the index listed ids, each id becomes a row
                // holding only that id.
                if (rows.Count == 0 && rowIds.Count > 0)
                {
                    foreach (uint rowId in rowIds)
                    {
                        rows.Add(new Dictionary<uint, object>
                        {
                            [0u] = rowId,
                            [LtpRowIdTag] = (int)rowId
                        });
                    }
                }
            }
            catch
            {
            }

            return rows;
        }
    }
}
