using System;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Encoding side of <see cref="OptVarIntDecoder"/>: a key frame as row deltas, packed in
    /// blocks of sign-and-magnitude values of one bit width each.
    /// </summary>
    public class OptVarIntEncoder
    {
        static readonly byte[] mask = new byte[] { 128, 64, 32, 16, 8, 4, 2, 1 };

        private const byte NumPerBlock = 8;

        // A width byte of 0xFF means one raw 16-bit value follows instead of a block.
        private const byte RawValue = 0xFF;
        private const int RawValueBits = 8 + 16;

        /// <summary>
        /// Returns the HeaderLength header bytes as they are, the chunk lengths (int32 each), the
        /// values per block (one byte), then the chunks, each of whole rows of header.IrWidth
        /// values: an int32 count of decoded bytes followed by the MSB-first bit stream.
        /// </summary>
        public static byte[] EncodeData(byte[] inputData, LosslessHighCompressionStandardHeader header)
        {
            short[] values = RowDeltaEncodeData(inputData, header);
            int headerLength = header.HeaderLength;
            int numOfChunks = header.NumOfChunks;
            int rows = (values.Length + header.IrWidth - 1) / header.IrWidth;
            int chunkSize = (rows + numOfChunks - 1) / numOfChunks * header.IrWidth;

            byte[][] chunks = new byte[numOfChunks][];
            int outDataLength = headerLength + numOfChunks * 4 + 1;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                int start = Math.Min(ii * chunkSize, values.Length);
                chunks[ii] = EncodeChunk(values, start, Math.Min(chunkSize, values.Length - start));
                outDataLength += chunks[ii].Length;
            }

            byte[] outData = new byte[outDataLength];
            Buffer.BlockCopy(inputData, 0, outData, 0, headerLength);
            outData[headerLength + numOfChunks * 4] = NumPerBlock;
            int pos = headerLength + numOfChunks * 4 + 1;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(chunks[ii].Length), 0, outData, headerLength + ii * 4, 4);
                Buffer.BlockCopy(chunks[ii], 0, outData, pos, chunks[ii].Length);
                pos += chunks[ii].Length;
            }
            return outData;
        }

        /// <summary>
        /// The 16-bit pixels after the header: each row starts with its value, then the difference
        /// of each pixel to the one before it.
        /// </summary>
        private static short[] RowDeltaEncodeData(byte[] inputData, LosslessHighCompressionStandardHeader header)
        {
            int headerLength = header.HeaderLength;
            short[] values = new short[(inputData.Length - headerLength) / 2];
            ushort previous = 0;
            for (int ii = 0; ii < values.Length; ii++)
            {
                ushort value = (ushort)((inputData[headerLength + 2 * ii + 1] << 8) + inputData[headerLength + 2 * ii]);
                values[ii] = (ii % header.IrWidth == 0) ? (short)value : (short)(value - previous);
                previous = value;
            }
            return values;
        }

        private static byte[] EncodeChunk(short[] values, int start, int length)
        {
            List<byte> outData = new List<byte>(BitConverter.GetBytes(length * 2));
            int dirCounter = 0;
            int pos = start, end = start + length;

            while (pos < end)
            {
                // Too few values left for a block: each goes out raw.
                if (end - pos < NumPerBlock)
                {
                    WriteRawValue(outData, ref dirCounter, values[pos++]);
                    continue;
                }

                // A raw first value counts as one of the block's values. It is worth it when that
                // value alone (e.g. a row's absolute start) would widen the whole block.
                int blockEnd = pos + NumPerBlock;
                int restWidth = MaxWidth(values, pos + 1, blockEnd);
                if (RawValueBits + (NumPerBlock - 1) * restWidth < NumPerBlock * Width(values[pos]))
                {
                    WriteRawValue(outData, ref dirCounter, values[pos++]);
                }

                int width = MaxWidth(values, pos, blockEnd);
                WriteBits(outData, ref dirCounter, width, 8);
                for (; pos < blockEnd; pos++)
                {
                    WriteBits(outData, ref dirCounter, values[pos] < 0 ? 1 : 0, 1);
                    WriteBits(outData, ref dirCounter, Math.Abs((int)values[pos]), width - 1);
                }
            }
            return outData.ToArray();
        }

        // Sign bit plus the magnitude's bits.
        private static int Width(short value)
        {
            int width = 1;
            for (int magnitude = Math.Abs((int)value); magnitude != 0; magnitude >>= 1)
                width++;
            return width;
        }

        private static int MaxWidth(short[] values, int start, int end)
        {
            int width = 1;
            for (int ii = start; ii < end; ii++)
                width = Math.Max(width, Width(values[ii]));
            return width;
        }

        private static void WriteRawValue(List<byte> outData, ref int dirCounter, short value)
        {
            WriteBits(outData, ref dirCounter, RawValue, 8);
            WriteBits(outData, ref dirCounter, (ushort)value, 16);
        }

        private static void WriteBits(List<byte> outData, ref int dirCounter, int value, int length)
        {
            for (int ii = length - 1; ii >= 0; ii--)
            {
                if (dirCounter == 0) { outData.Add(0); }
                if (((value >> ii) & 1) != 0) { outData[outData.Count - 1] |= mask[dirCounter]; }
                dirCounter = (dirCounter + 1) & 7;
            }
        }
    }
}
