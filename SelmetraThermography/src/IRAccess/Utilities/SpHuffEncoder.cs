using System;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Encoding side of <see cref="SpHuffDecoder"/>: static Huffman codes for the bytes of a delta
    /// frame, in header.NumOfChunks chunks.
    /// </summary>
    public class SpHuffEncoder
    {
        static readonly byte[] mask = new byte[] { 128, 64, 32, 16, 8, 4, 2, 1 };

        // Decoded as "8 raw bits follow"; bytes without a code of their own, and 128 itself, go out so.
        private const byte EscapeSymbol = 128;

        /// <summary>
        /// Returns the chunk lengths (int32 each), then the chunks: each an int32 count of
        /// decoded bytes followed by the MSB-first codes of <paramref name="tree"/>
        /// (<see cref="EncodeStaticTree.GetTree"/>).
        /// </summary>
        public static byte[] EncodeData(byte[] inputData, ushort[] tree, LosslessHighCompressionStandardHeader header)
        {
            int numOfChunks = header.NumOfChunks;
            int chunkSize = (inputData.Length + numOfChunks - 1) / numOfChunks;

            byte[][] chunks = new byte[numOfChunks][];
            int outDataLength = numOfChunks * 4;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                int start = Math.Min(ii * chunkSize, inputData.Length);
                chunks[ii] = EncodeChunk(inputData, start, Math.Min(chunkSize, inputData.Length - start), tree);
                outDataLength += chunks[ii].Length;
            }

            byte[] outData = new byte[outDataLength];
            int pos = numOfChunks * 4;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(chunks[ii].Length), 0, outData, ii * 4, 4);
                Buffer.BlockCopy(chunks[ii], 0, outData, pos, chunks[ii].Length);
                pos += chunks[ii].Length;
            }
            return outData;
        }

        private static byte[] EncodeChunk(byte[] inputData, int start, int length, ushort[] tree)
        {
            List<byte> outData = new List<byte>(BitConverter.GetBytes(length));
            int dirCounter = 0;
            int escape = tree[EscapeSymbol];

            for (int ii = start; ii < start + length; ii++)
            {
                byte symbol = inputData[ii];
                int entry = tree[symbol];
                if (entry == 0 || symbol == EscapeSymbol)
                {
                    WriteBits(outData, ref dirCounter, escape & 0xFF, escape >> 8);
                    WriteBits(outData, ref dirCounter, symbol, 8);
                }
                else
                {
                    WriteBits(outData, ref dirCounter, entry & 0xFF, entry >> 8);
                }
            }
            return outData.ToArray();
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
