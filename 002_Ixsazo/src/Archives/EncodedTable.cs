using System;

namespace Archives
{
    /// <summary>
    /// 编码后的表格数据
    /// </summary>
    internal class EncodedTable
    {
        private byte[] _encodedBytes = Array.Empty<byte>();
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

        public byte[] GetEncodedBytes() => _encodedBytes;

        public void SetEncodedBytes(byte[] encodedBytes) => _encodedBytes = encodedBytes;

        public byte[]? Payload
        {
            get => _payload;
            set => _payload = value;
        }

        public uint GetMapOffset() => _mapOffset;

        public void SetMapOffset(uint mapOffset) => _mapOffset = mapOffset;
    }
}
