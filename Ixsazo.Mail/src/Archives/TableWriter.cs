/*
 * Encodes columns and row dictionaries as a table heap in the layout TableReader reads. Each row
 * becomes a fixed-size record of column data followed by a presence bitmap. Strings and byte
 * arrays are stored as separate values, and the row keeps their 4-byte reference. Finally the
 * rows, a B-tree of row ids and an info block go into a HeapWriter with the info block as root,
 * and the built pages are returned with any values and the row matrix kept outside the heap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Archives
{
    /// <summary>
    /// 表格写入器
    /// </summary>
    internal static class TableWriter
    {
        private const uint EntryIdTag = 0x0FFF0102;
        private const uint LtpRowIdTag = 0x67F20003;

        public static List<byte[]> BuildTable(IEnumerable<PropertyColumn> columns, IEnumerable<Dictionary<uint, object>> rows)
        {
            // With parent id 0, every value and the row matrix go into the heap, so only the pages
            // are returned.
            return BuildTable(columns, rows, 0u).GetEncodedBytes();
        }

        public static EncodedTable BuildTable(IEnumerable<PropertyColumn> columns, IEnumerable<Dictionary<uint, object>> rows, uint parentNodeId)
        {
            var heap = new HeapWriter(0x7C);
            var columnList = columns.ToList();
            var rowList = rows.ToList();

            // Example: columns at offset 0 size 4 and offset 4 size 8, with bit indexes 0 and 1,
            // give dataEnd 12, a 1-byte bitmap and rowSize 13. A bit index of 8 would need 2
            // bitmap bytes.
            ushort dataEnd = columnList.Count > 0 ? (ushort)columnList.Max(column => column.GetOffset() + column.GetSize()) : (ushort)0;
            int maxBitIndex = columnList.Count > 0 ? columnList.Max(column => (int)column.GetBitIndex()) : 0;
            byte bitmapSize = (byte)Math.Max(1, (maxBitIndex + 8) / 8);
            ushort rowSize = (ushort)(dataEnd + bitmapSize);

            var result = new EncodedTable { RowSize = rowSize };
            uint mapOffset = 0;
            if (parentNodeId != 0)
            {
                // The matrix id keeps the parent's upper bits and sets the low five. Parent 33
                // gives 63; parent 63 already has that form, so it moves on to 95.
                mapOffset = (parentNodeId >> 5) << 5 | 31u;
                if (mapOffset == parentNodeId)
                {
                    mapOffset += 32;
                }
            }
            // Values over the heap limit go to subnodes of the table, numbered past the row
            // matrix's id.
            uint AddValue(byte[] data)
            {
                if (data.Length <= HeapWriter.MaxAllocation || parentNodeId == 0)
                {
                    return heap.AddBlock(data);
                }
                // Values get ids 63, 95, 127 and so on, moved up 32 once they reach the matrix id.
                // With mapOffset 63, the first two become 95 and 127.
                uint nid = (uint)(result.LargeValues.Count + 1) << 5 | 31u;
                if (nid >= mapOffset)
                {
                    nid += 32;
                }
                result.LargeValues.Add(new KeyValuePair<uint, byte[]>(nid, data));
                return nid;
            }

            using var rowStream = new MemoryStream();
            using var rowWriter = new BinaryWriter(rowStream);

            var rowIndex = new List<(uint Id, uint Index)>();
            uint index = 0;
            foreach (var row in rowList)
            {
                var rowData = new byte[rowSize];
                var bitmap = new byte[bitmapSize];

                uint rowId = 0;
                // The id comes from key 0, else bytes 20 to 23 of an entry id of at least 24
                // bytes, else the LtpRowIdTag value. Convert.ToUInt32 throws on negative values.
                if (row.TryGetValue(0u, out var idValue) && idValue != null)
                {
                    rowId = Convert.ToUInt32(idValue);
                }
                else if (row.TryGetValue(EntryIdTag, out var entryIdValue) && entryIdValue is byte[] entryId && entryId.Length >= 24)
                {
                    rowId = BitConverter.ToUInt32(entryId, 20);
                }
                else if (row.TryGetValue(LtpRowIdTag, out var ltpValue) && ltpValue != null)
                {
                    rowId = Convert.ToUInt32(ltpValue);
                }

                foreach (var column in columnList)
                {
                    if (!row.TryGetValue(column.GetTag(), out var value) || value == null)
                    {
                        continue;
                    }

                    // Bits are set high bit first, so bit index 10 sets mask 0x20 in bitmap byte
                    // 1, matching the reader's test.
                    bitmap[column.GetBitIndex() / 8] |= (byte)(1 << (7 - column.GetBitIndex() % 8));
                    int offset = column.GetOffset();

                    switch (value)
                    {
                        case int intValue:
                            BitConverter.GetBytes(intValue).CopyTo(rowData, offset);
                            // If no id was found yet, an int in the LtpRowIdTag or tag-0 column
                            // becomes the id. For uint values below, any column qualifies.
                            if (rowId == 0 && (column.GetTag() == LtpRowIdTag || column.GetTag() == 0))
                            {
                                rowId = (uint)intValue;
                            }
                            break;
                        case uint uintValue:
                            BitConverter.GetBytes(uintValue).CopyTo(rowData, offset);
                            if (rowId == 0)
                            {
                                rowId = uintValue;
                            }
                            break;
                        case bool boolValue:
                            rowData[offset] = (byte)(boolValue ? 1 : 0);
                            break;
                        case string text:
                            // Strings are stored as UTF-16 little-endian bytes, and the row holds
                            // the reference AddValue returns.
                            BitConverter.GetBytes(AddValue(Encoding.Unicode.GetBytes(text))).CopyTo(rowData, offset);
                            break;
                        case byte[] bytes:
                            BitConverter.GetBytes(AddValue(bytes)).CopyTo(rowData, offset);
                            break;
                        case DateTime time:
                            BitConverter.GetBytes(time.ToFileTimeUtc()).CopyTo(rowData, offset);
                            break;
                        case long longValue:
                            BitConverter.GetBytes(longValue).CopyTo(rowData, offset);
                            break;
                    }
                }

                // The bitmap fills the last bitmapSize bytes, since rowSize is dataEnd plus
                // bitmapSize.
                Array.Copy(bitmap, 0, rowData, dataEnd, bitmapSize);
                rowWriter.Write(rowData);

                if (rowId == 0)
                {
                    // A row still without an id gets its 1-based position, so the third row gets
                    // 3.
                    rowId = index + 1;
                }
                rowIndex.Add((rowId, index));
                index++;
            }

            uint rowMatrixRef = 0;
            byte[]? payload = null;
            if (rowList.Count > 0)
            {
                // With a parent, the matrix is returned as Payload and referenced by mapOffset,
                // whose set low bits route the reader through its resolver. Without a parent it
                // becomes a heap block. If there are no rows, the reference stays 0.
                if (parentNodeId != 0)
                {
                    rowMatrixRef = mapOffset;
                    payload = rowStream.ToArray();
                }
                else
                {
                    rowMatrixRef = heap.AddBlock(rowStream.ToArray());
                }
            }

            // Index records are sorted by row id, each pairing the id with its position in the row
            // stream; the index is a B-tree of 4-byte keys and 4-byte values.
            var indexRecords = new List<byte[]>();
            // OrderBy is stable, so duplicate ids keep their row order.
            foreach (var entry in rowIndex.OrderBy(entry => entry.Id))
            {
                indexRecords.Add(BitConverter.GetBytes(entry.Id).Concat(BitConverter.GetBytes(entry.Index)).ToArray());
            }
            uint bthHid = heap.AddBTree(indexRecords, 4, 4);

            using var infoStream = new MemoryStream();
            using var infoWriter = new BinaryWriter(infoStream);
            // The info block is 22 header bytes and then 8 bytes per column, the wide layout with
            // columns at 22 that TableReader detects. dataEnd fills three of the header fields.
            infoWriter.Write((byte)0x7C);
            infoWriter.Write((byte)columnList.Count);
            infoWriter.Write(dataEnd);
            infoWriter.Write(dataEnd);
            infoWriter.Write(dataEnd);
            infoWriter.Write(rowSize);
            infoWriter.Write(bthHid);
            infoWriter.Write(rowMatrixRef);
            infoWriter.Write(0u);
            foreach (var column in columnList)
            {
                infoWriter.Write(column.GetTag());
                infoWriter.Write(column.GetOffset());
                infoWriter.Write(column.GetSize());
                infoWriter.Write(column.GetBitIndex());
            }

            uint infoHid = heap.AddBlock(infoStream.ToArray());
            heap.SetRoot(infoHid);

            result.SetEncodedBytes(heap.Build());
            result.Payload = payload;
            result.SetMapOffset(mapOffset);
            return result;
        }
    }
}
