/*
 * Holds one column descriptor of a table: its property tag, the byte offset and size of its value
 * within a row, and the bit that marks the value present in the row bitmap.
 */
namespace Archives
{
    /// <summary>
    /// 表格列描述（属性标签、偏移、大小、位图索引）
    /// </summary>
    internal class PropertyColumn
    {
        private uint _tag;
        private ushort _offset;
        private byte _size;
        private byte _bitIndex;

        public PropertyColumn(uint tag, ushort offset, byte size, byte bitIndex)
        {
            SetTag(tag);
            SetOffset(offset);
            SetSize(size);
            SetBitIndex(bitIndex);
        }

        /// <summary>
        /// TableReader chooses how to decode a cell from the low 16 bits of this tag.
        /// </summary>
        public uint GetTag() => _tag;

        public void SetTag(uint tag) => _tag = tag;

        public ushort GetOffset() => _offset;

        public void SetOffset(ushort offset) => _offset = offset;

        public byte GetSize() => _size;

        public void SetSize(byte size) => _size = size;

        public byte GetBitIndex() => _bitIndex;

        public void SetBitIndex(byte bitIndex) => _bitIndex = bitIndex;
    }
}
