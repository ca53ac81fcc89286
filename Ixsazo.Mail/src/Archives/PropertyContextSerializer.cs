/*
 * Turns properties into the heap pages of a property context, the reverse of
 * PropertyContextReader. Properties are sorted by id. Each value is stored either as an inline
 * 32-bit number or as a heap allocation or large-value entry whose id goes into the record. The
 * 8-byte records are then placed in a heap B-tree, and the tree's header becomes the heap root.
 * The shared HeapWriter keeps allocations in call order, so values are added first, the tree next,
 * and Build is called last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;

namespace Archives;

internal static class PropertyContextSerializer
{
	/// <summary>
	/// One 8-byte record of the property B-tree before it becomes bytes; equality and hashing
	/// compare all three fields.
	/// </summary>
	private struct PropertyRecord : IEquatable<PropertyRecord>
	{
		private ushort id;

		private ushort propertyType;

		private uint value;

		public PropertyRecord(ushort id, ushort propertyType, uint value)
		{
			this.id = id;
			this.propertyType = propertyType;
			this.value = value;
		}

		public readonly ushort GetId()
		{
			return id;
		}

		public void SetId(ushort newId)
		{
			id = newId;
		}

		public readonly ushort GetPropertyType()
		{
			return propertyType;
		}

		public void SetPropertyType(ushort newPropertyType)
		{
			propertyType = newPropertyType;
		}

		public readonly uint GetValue()
		{
			return value;
		}

		public void SetValue(uint newValue)
		{
			value = newValue;
		}

		/// <summary>
		/// Prints as, for example, "MailApiPropertyRecord { PropertyId = 1, PropertyType = 3, Value
		/// = 5 }".
		/// </summary>
		public override readonly string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("MailApiPropertyRecord");
			stringBuilder.Append(" { ");
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private readonly bool PrintMembers(StringBuilder stringBuilderBeforePrint)
		{
			stringBuilderBeforePrint.Append("PropertyId");
			stringBuilderBeforePrint.Append(" = ");
			stringBuilderBeforePrint.Append(GetId().ToString());
			stringBuilderBeforePrint.Append(", ");
			stringBuilderBeforePrint.Append("PropertyType");
			stringBuilderBeforePrint.Append(" = ");
			stringBuilderBeforePrint.Append(GetPropertyType().ToString());
			stringBuilderBeforePrint.Append(", ");
			stringBuilderBeforePrint.Append("Value");
			stringBuilderBeforePrint.Append(" = ");
			stringBuilderBeforePrint.Append(GetValue().ToString());
			return true;
		}

		public static bool operator !=(PropertyRecord left, PropertyRecord right)
		{
			return !(left == right);
		}

		public static bool operator ==(PropertyRecord left, PropertyRecord right)
		{
			return left.Equals(right);
		}

		public override readonly int GetHashCode()
		{
			return (((EqualityComparer<ushort>.Default.GetHashCode(id) * -1521134295) + EqualityComparer<ushort>.Default.GetHashCode(propertyType)) * -1521134295) + EqualityComparer<uint>.Default.GetHashCode(value);
		}

		public override readonly bool Equals(object obj)
		{
			if (obj is PropertyRecord other)
			{
				return Equals(other);
			}
			return false;
		}

		public readonly bool Equals(PropertyRecord other)
		{
			if (EqualityComparer<ushort>.Default.Equals(id, other.id) && EqualityComparer<ushort>.Default.Equals(propertyType, other.propertyType))
			{
				return EqualityComparer<uint>.Default.Equals(value, other.value);
			}
			return false;
		}

		public readonly void Deconstruct(out ushort recordId, out ushort recordPropertyType, out uint recordValue)
		{
			recordId = GetId();
			recordPropertyType = GetPropertyType();
			recordValue = GetValue();
		}
	}

	/// <summary>
	/// Builds the heap pages of a property context. A value larger than the heap allows is
	/// added to largeValues under a new subnode id (low five bits 0x1F), which the record then
	/// holds in place of a heap id; the caller stores those values as the node's subnodes.
	/// </summary>
	public static List<byte[]> SerializeProperties(IEnumerable<MailApiProperty> properties, List<KeyValuePair<uint, byte[]>> largeValues = null)
	{
		HeapWriter heapWriter = new HeapWriter();
		List<PropertyRecord> list = new List<PropertyRecord>();
		// Example: with largeValues given, the first oversized value gets id 0x3F and the second
		// 0x5F. HeapReader.ReadBlock returns null for such ids, so reading them back needs the
		// reader's resolver. Without largeValues, every value goes on the heap whatever its size.
		uint AddValue(byte[] data)
		{
			if (data.Length <= HeapWriter.MaxAllocation || largeValues == null)
			{
				return heapWriter.AddBlock(data);
			}
			uint nid = (uint)(largeValues.Count + 1) << 5 | 0x1F;
			largeValues.Add(new KeyValuePair<uint, byte[]>(nid, data));
			return nid;
		}
		// orderby keeps the input order among equal ids, and the B-tree is built on keys sorted
		// this way.
		foreach (MailApiProperty item in from property in properties
			orderby property.Id
			select property)
		{
			ushort id = item.Id;
			ushort type = (ushort)item.Type;
			uint value = 0u;
			// A null value writes no record at all.
			if (item.Value == null)
			{
				continue;
			}
			switch (item.Type)
			{
			case MailApiPropertyType.Short:
				// Example: -1 becomes 0xFFFF, stored in the low 16 bits.
				value = (ushort)(short)item.GetInt32(0);
				break;
			case MailApiPropertyType.Long:
			case MailApiPropertyType.Error:
				value = (uint)item.GetInt32(0);
				break;
			case MailApiPropertyType.Boolean:
				value = (item.GetBoolean(false) ? 1u : 0u);
				break;
			case MailApiPropertyType.String:
			case MailApiPropertyType.Unicode:
			{
				string text = item.GetString() ?? string.Empty;
				// 8-bit text that ASCII cannot hold is stored as Unicode, unless a Unicode value
				// with the same id is written too.
				bool unicode = item.Type == MailApiPropertyType.Unicode || (text.Any((char c) => c > '\u007f')
					&& !properties.Any((MailApiProperty p) => p.Id == id && p.Type == MailApiPropertyType.Unicode));
				if (unicode)
				{
					type = (ushort)MailApiPropertyType.Unicode;
				}
				// Encoding.ASCII replaces each non-ASCII char with '?', which only happens here
				// when a Unicode value with the same id is also written.
				byte[] array = (unicode ? Encoding.Unicode.GetBytes(text) : Encoding.ASCII.GetBytes(text));
				value = AddValue(array);
				break;
			}
			case MailApiPropertyType.Guid:
			case MailApiPropertyType.Binary:
			{
				// A null binary becomes a zero-length allocation, so the record still refers to
				// the heap.
				byte[] binary = item.GetBinary() ?? Array.Empty<byte>();
				value = AddValue(binary);
				break;
			}
			case MailApiPropertyType.SysTime:
			{
				DateTime? dateTime = item.GetDateTime();
				// A missing DateTime falls back to the raw Int64 value; the 8 bytes always go on
				// the heap because they are far below MaxAllocation.
				byte[] bytes = BitConverter.GetBytes(dateTime?.ToFileTimeUtc() ?? item.GetInt64(0L));
				value = heapWriter.AddBlock(bytes);
				break;
			}
			default:
			{
				// Other types are stored as their ToString text in UTF-16, which the reader's
				// default case decodes back as text.
				string text2 = item.Value?.ToString() ?? "";
				byte[] bytes2 = Encoding.Unicode.GetBytes(text2);
				value = AddValue(bytes2);
				break;
			}
			}
			list.Add(new PropertyRecord(id, type, value));
		}
		List<byte[]> records = new List<byte[]>();
		foreach (PropertyRecord record in list)
		{
			// Layout: id at 0, type at 2, value at 4, matching the key size 2 and entry size 6
			// passed to AddBTree.
			byte[] bytes = new byte[8];
			BitConverter.GetBytes(record.GetId()).CopyTo(bytes, 0);
			BitConverter.GetBytes(record.GetPropertyType()).CopyTo(bytes, 2);
			BitConverter.GetBytes(record.GetValue()).CopyTo(bytes, 4);
			records.Add(bytes);
		}
		// The B-tree header becomes the heap root, which PropertyContextReader reads first.
		heapWriter.SetRoot(heapWriter.AddBTree(records, 2, 6));
		return heapWriter.Build();
	}
}
