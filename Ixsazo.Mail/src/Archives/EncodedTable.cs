using System;
using System.Collections.Generic;

namespace Archives
{
    /// <summary>
    /// 编码后的表格数据
    /// </summary>
    internal class EncodedTable
    {
        private List<byte[]> _encodedBytes = new List<byte[]>();
        /// <summary>
        /// Row bytes kept out of the heap when the writer was given a parent node id; null
        /// otherwise.
        /// </summary>
        private byte[]? _payload;
        /// <summary>
        /// Id under which Payload is referenced from the table info; zero when the rows live in the
        /// heap.
        /// </summary>
        private uint _mapOffset;

        /// <summary>
        /// Heap pages of the table, one data block each.
        /// </summary>
        public List<byte[]> GetEncodedBytes() => _encodedBytes;

        public void SetEncodedBytes(List<byte[]> encodedBytes) => _encodedBytes = encodedBytes;

        /// <summary>
        /// Bytes of one row; a payload split over blocks keeps whole rows in each.
        /// </summary>
        public int RowSize { get; set; }

        /// <summary>
        /// Cell values too large for the heap, keyed by the subnode id the row holds for them.
        /// </summary>
        public List<KeyValuePair<uint, byte[]>> LargeValues { get; } = new List<KeyValuePair<uint, byte[]>>();

        public byte[]? Payload
        {
            get => _payload;
            set => _payload = value;
        }

        public uint GetMapOffset() => _mapOffset;

        public void SetMapOffset(uint mapOffset) => _mapOffset = mapOffset;
    }
}
