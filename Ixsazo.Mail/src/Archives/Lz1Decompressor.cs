/*
 * Decodes an LZ-style compressed bitstream into a buffer supplied by the caller. A cursor made of
 * inPos (byte) and bitPos (bit) walks the input, reading bits least-significant first. Each token
 * starts with a flag bit that picks either an 8-bit literal or a back-reference. A
 * back-reference's length, and the high part of its distance, use a unary-prefixed variable-length
 * code, and an 8-bit low distance byte follows. Decoding stops at the end of input or at an
 * end-marker length, and a truncated input, an out-of-range distance or an output overflow throws
 * InvalidOperationException.
 */
using System;

namespace Archives
{
	internal static class Lz1Decompressor
	{
		/// <summary>
		/// Returns the output index just past the last written byte, so outputStart is counted in
		/// it. An empty input returns 0 rather than outputStart.
		/// </summary>
		public static uint Decompress(byte[] input, uint inputLength, byte[] output, uint outputLength, uint outputStart)
		{
			// Check for null arrays to prevent NullReferenceException
			if (input == null)
			{
				throw new ArgumentNullException(StringTables.StringTable.fcd());
			}
			if (output == null)
			{
				throw new ArgumentNullException(StringTables.StringTable.fce());
			}
			uint inPos = 0U;
			uint outPos = outputStart;
			if (inputLength == 0U)
			{
				return 0U;
			}
			// The low three bits of the first byte are a header whose value must be 4 to 7.
			// Decoding starts at bit 3.
			if ((input[(int)inPos] & 7) <= 3)
			{
				throw new InvalidOperationException(StringTables.StringTable.fcf());
			}
			byte bitPos = 3;
			while (inPos < inputLength)
			{
				if (inPos >= inputLength)
				{
					throw new InvalidOperationException(StringTables.StringTable.fcg());
				}
				byte matchFlag = (byte)((input[(int)inPos] >> bitPos) & 1);
				bitPos += 1;
				if (bitPos >= 8)
				{
					bitPos = 0;
					inPos += 1U;
				}
                ushort bits;
                if (matchFlag == 0)
				{
					if (inPos + 1U >= inputLength)
					{
						throw new InvalidOperationException(StringTables.StringTable.fch());
					}
				    // Two bytes are joined so that 8 bits starting mid-byte can be read. Advancing
				    // inPos by one while keeping bitPos consumes exactly 8 bits.
				    bits = input[(int)inPos + 1];
				    bits <<= 8;
				    bits |= input[(int)inPos];
				    bits >>= bitPos;
					inPos += 1U;
					if (outPos >= outputLength)
					{
						throw new InvalidOperationException(StringTables.StringTable.fci());
					}
					output[(int)(outPos++)] = (byte)bits;
				}
				else
				{
					if (inPos >= inputLength)
					{
						throw new InvalidOperationException(StringTables.StringTable.fcj());
					}
					byte shortLengthFlag = (byte)((input[(int)inPos] >> bitPos) & 1);
					bitPos += 1;
					if (bitPos >= 8)
					{
						bitPos = 0;
						inPos += 1U;
					}
					ushort distance = 0;
					ushort length = 0;
				    // A set flag means a match of length 2 with no extra length bits.
				    if (shortLengthFlag == 0)
				    {
				        if (inPos + 1U >= inputLength)
				        {
				            throw new InvalidOperationException(StringTables.StringTable.fck());
				        }
				        bits = input[(int)inPos + 1];
				        bits <<= 8;
				        bits |= input[(int)inPos];
				        bits >>= bitPos;
				        bits &= 255;
				        bits |= 256;

				        // Counts the bits up to and including the first 1, and the 256 sentinel
				        // caps the count at 9. Example: a prefix of 0 then 1 gives lengthBits 2,
				        // and two value bits holding 3 give 3+3=6, which becomes 8 after the +2
				        // below.
				        byte lengthBits = 1;
				        while ((bits & 1) == 0)
				        {
				            lengthBits += 1;
				            bits >>= 1;
				        }
				        bitPos += lengthBits;
				        if (bitPos >= 8)
				        {
				            bitPos &= 7;
				            inPos += 1U;
				        }
				        if (inPos >= inputLength)
				        {
				            throw new InvalidOperationException(StringTables.StringTable.fcl());
				        }
				        bits = (ushort)(input[(int)inPos] >> bitPos);
				        bitPos += lengthBits;
				        if (bitPos >= 8 && inPos + 1U < inputLength)
				        {
				            bits |= (ushort)(input[(int)inPos + 1] << (8 + lengthBits - bitPos));
				            bitPos &= 7;
				            inPos += 1U;
				        }
				        length = (ushort)((1 << lengthBits) - 1);
				        length += (ushort)(bits & length);
				    }
				    length += 2;
					// A length of 258 or more marks the end of the stream.
					if (length >= 258)
					{
						break;
					}
					// Only matches longer than 2 carry a high distance part. Length-2 matches use
					// just the 8-bit low byte, so they reach back at most 255 bytes.
					if (length > 2)
					{
						if (inPos >= inputLength)
						{
							throw new InvalidOperationException(StringTables.StringTable.fcm());
						}
						byte shortDistanceFlag = (byte)((input[(int)inPos] >> bitPos) & 1);
						bitPos += 1;
						if (bitPos >= 8)
						{
							bitPos = 0;
							inPos += 1U;
						}
						if (shortDistanceFlag == 0)
						{
							if (inPos + 1U >= inputLength)
							{
								throw new InvalidOperationException(StringTables.StringTable.fcn());
							}
							bits = input[(int)inPos + 1];
				        bits <<= 8;
				        bits |= input[(int)inPos];
				        bits >>= bitPos;
				        bits &= 255;
				        bits |= 256;
				        byte distanceBits = 1;
				        while ((bits & 1) == 0)
				        {
				            distanceBits += 1;
				            bits >>= 1;
				        }
				        bitPos += distanceBits;
				        if (bitPos >= 8)
				        {
				            bitPos &= 7;
				            inPos += 1U;
				        }
				        if (inPos >= inputLength)
				        {
				            throw new InvalidOperationException(StringTables.StringTable.fco());
				        }
				        bits = (ushort)(input[(int)inPos] >> bitPos);
				        bitPos += distanceBits;
				        if (bitPos >= 8 && inPos + 1U < inputLength)
				        {
				            bits |= (ushort)(input[(int)inPos + 1] << (8 + distanceBits - bitPos));
				            bitPos &= 7;
				            inPos += 1U;
				        }
				        // Decoded with the same code as the length, this value becomes the part of
				        // distance above the low byte.
				        distance = (ushort)((1 << distanceBits) - 1);
				        distance += (ushort)(bits & distance);
				        distance <<= 8;

						}
					}
					if (inPos + 1U >= inputLength)
					{
						throw new InvalidOperationException(StringTables.StringTable.fcp());
					}
				    bits = input[(int)inPos + 1];
				    bits <<= 8;
				    bits |= input[(int)inPos];
				    bits >>= bitPos;
					inPos += 1U;
					// The low 8 bits of distance come from the next 8 input bits.
					distance |= (byte)bits;
					if (distance > outPos)
					{
						throw new InvalidOperationException(string.Format("{0}{1}{2}{3}", new object[]
						{
							StringTables.StringTable.fcq(),
							distance,
							StringTables.StringTable.fcr(),
							outPos
						}));
					}
					if (outPos + length > outputLength)
					{
						throw new InvalidOperationException(StringTables.StringTable.fci());
					}
					// Copying one byte at a time lets a match overlap its own output. For example,
					// distance 1 with length 5 repeats the last byte five times.
					while (0 < length)
					{
						output[(int)outPos] = output[(int)(outPos - distance)];
						outPos += 1U;
						length -= 1;
					}
				}
			}
			return outPos;
		}
	}
}
