/*
 * Decodes delta-frame bytes from chunked bit streams using the fixed code table from
 * DecodeStaticTree. DecodeData splits the input using a leading table of 4-byte chunk lengths. It
 * decodes each chunk on its own task with SPHuff, all sharing one read-only tree, and joins the
 * results in chunk order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    unsafe public class SpHuffDecoder
    {
        /// <summary>
        /// Bit masks by position within a byte, most significant bit first.
        /// </summary>
        static readonly byte[] mask = new byte[] { 128, 64, 32, 16, 8, 4, 2, 1 };

        public static byte[] DecodeData(byte[] inputData, DecodeStaticTree tree, LosslessHighCompressionStandardHeader header)
        {
            int numOfChunks = header.NumOfChunks;

            // decompress chunk lengths from inputData to chunk_length
            int[] chunkLength = new int[numOfChunks];
            for (int ii = 0; ii < numOfChunks; ii++)
                chunkLength[ii] = BitConverter.ToInt32(inputData, ii * 4);

            List<byte[]> chunkData = new List<byte[]>(numOfChunks);
            Task[] chuncksTasks = new Task[numOfChunks];
            SPHuff[] sphuffs = new SPHuff[numOfChunks];

            int pos = numOfChunks * 4;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                chunkData.Add(new byte[chunkLength[ii]]);
                Array.Copy(inputData, pos, chunkData[ii], 0, chunkLength[ii]);
                pos += chunkLength[ii];
            }
            //async decode
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                SPHuff huff = new SPHuff(chunkData[ii], tree.GetTree());
                sphuffs[ii] = huff;
                // huff is declared inside the loop, so each task decodes its own chunk.
                chuncksTasks[ii] = Task.Factory.StartNew(() => huff.DecodeData());
            }

            // A failure in any chunk is rethrown here inside an AggregateException.
            Task.WaitAll(chuncksTasks);
            //store in one array
            int outDataLength = 0;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                outDataLength += sphuffs[ii].OutData.Length;
            }
            byte[] outData = new byte[outDataLength];
            pos = 0;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                Buffer.BlockCopy(sphuffs[ii].OutData, 0, outData, pos,
                    sphuffs[ii].OutData.Length);
                pos += sphuffs[ii].OutData.Length;
            }
            return outData;
        }

        private class SPHuff
        {
            private byte[] _inData;
            private byte[] _outData;
            private int[,] huffTree;
            #region constructor

            public SPHuff(byte[] inputData, int[,] tree)
            {
                huffTree = tree;
                _inData = inputData;
                _outData = null;
            }
            #endregion
            #region Properties
            public byte[] OutData
            {
                get { return _outData; }
            }
            #endregion

            public void DecodeData()
            {
                //if algorithm fail, try again
                for (int ii = 2; _outData == null && ii > 0; ii--)
                    Decode();
            }

            /// <summary>
            /// Reads a 4-byte decoded byte count, then grows a code one bit at a time from the top
            /// bit of each byte and looks it up once it has 3 bits. For example, bits 110 give
            /// tree[3, 6] = 0, and bits 100 give 255, which the delta decoder reads as -1. Bits
            /// 101010 give tree[6, 42] = 128, the escape for an 8-bit literal.
            /// </summary>
            private void Decode()
            {
                int lengthD = BitConverter.ToInt32(_inData, 0);
                byte[] decoded = new byte[lengthD];
                int pos = 4, dirCounter = 0, decodedLength = 0;
                short code = 0;
                byte length = 0;

                while (decodedLength < lengthD)
                {
                    length++;
                    code = (short)(code << 1);
                    if (dirCounter >= 8) { pos++; dirCounter = 0; }
                    if ((_inData[pos] & mask[dirCounter]) > 0)
                    {
                        code++;
                    }
                    dirCounter++;
                    // Codes are at least 3 bits long, so shorter prefixes are not looked up.
                    if (length >= 3)
                    {
                        // A bit sequence still unmatched after 9 bits reaches row 10 or a column
                        // past 255, outside the table, and throws.
                        int tmp = huffTree[length, code];
                        if (tmp != int.MaxValue)
                        {
                            if (tmp != 128) { decoded[decodedLength] = (byte)tmp; }
                            else
                            {
                                // Escape 128 means the next 8 bits, top bit first, are the byte
                                // itself, so values absent from the table can still be sent.
                                tmp = 0; length = 0;
                                while (length <= 7)
                                {
                                    length++;
                                    tmp = (byte)(tmp << 1);
                                    if (dirCounter >= 8) { pos++; dirCounter = 0; }
                                    if ((_inData[pos] & mask[dirCounter]) > 0) { tmp++; }
                                    dirCounter++;
                                }
                                decoded[decodedLength] = (byte)tmp;
                            }
                            // Resetting code and length starts the next symbol at the next unread
                            // bit.
                            code = 0;
                            length = 0; decodedLength++;
                        }
                    }
                }
                _outData = decoded;
            }
        }
    }
}
