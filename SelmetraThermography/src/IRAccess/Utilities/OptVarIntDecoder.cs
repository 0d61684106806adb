/*
 * Decodes a key frame whose body is a raw header block, a table of 4-byte chunk lengths, a
 * block-size byte and the chunk bit streams. VarInt decodes the chunks in parallel with OVInt and
 * joins their values after the header words. RowDeltaDecodeData then turns those values back into
 * pixels, where each row starts with an absolute value followed by differences from the preceding
 * pixel. The result is the frame as little-endian 16-bit bytes.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    unsafe public class OptVarIntDecoder
    {
        /// <summary>
        /// Writes the headerLength/2 header words back as little-endian bytes, then rebuilds each
        /// row of IrWidth values as a running sum with 16-bit wraparound, e.g. 500, 3, -1 gives
        /// 500, 503, 502. The values after the header must form whole rows, or the inner check
        /// throws.
        /// </summary>
        private static byte[] RowDeltaDecodeData(short[] inputData, LosslessHighCompressionStandardHeader header)
        {
            fixed (short* rp = inputData)
            {
                ushort headerLength = header.HeaderLength;
                ushort rowLength = header.IrWidth;

                if (headerLength / 2 > inputData.Length)
                {
                    throw new ArgumentException("Compressed data is shorter than its header describes.");
                }

                byte[] outData = new byte[inputData.Length * 2];
                fixed (byte* orp = outData)
                {
                    int orp_pos = 0;

                    for (int ii = 0; ii < headerLength / 2; ii++)
                    {
                        orp[orp_pos] = (byte)(rp[ii]);
                        orp_pos++;
                        orp[orp_pos] = (byte)(rp[ii] >> 8);
                        orp_pos++;
                    }

                    int rp_pos = headerLength / 2;

                    while (rp_pos < inputData.Length)
                    {
                        ushort tmp = (ushort)(rp[rp_pos]);
                        rp_pos++;
                        orp[orp_pos] = (byte)tmp;
                        orp_pos++;
                        orp[orp_pos] = (byte)(tmp >> 8);
                        orp_pos++;
                        // With IrWidth 0 or 1 this loop never runs, so every value is taken as an
                        // absolute pixel.
                        for (int ii = 1; ii < rowLength; ii++)
                        {
                            if (rp_pos >= inputData.Length)
                            {
                                throw new ArgumentException("Compressed data ends inside a row.");
                            }
                            short deltaVal = rp[rp_pos++];
                            ushort outVal = (ushort)(tmp + deltaVal);
                            orp[orp_pos] = (byte)outVal;
                            orp_pos++;
                            orp[orp_pos] = (byte)(outVal >> 8);
                            orp_pos++;
                            tmp = outVal;
                        }
                    }
                }
                return outData;
            }
        }

        public static byte[] DecodeData(byte[] inputData, LosslessHighCompressionStandardHeader header)
        {
            return RowDeltaDecodeData(VarInt(inputData, header), header);
        }

        /// <summary>
        /// Expects headerLength raw bytes, then numOfChunks chunk lengths read with BitConverter,
        /// then one byte giving the values per block, then the chunks back to back. For example,
        /// headerLength 40 with 4 chunks puts the block-size byte at 56 and the first chunk at 57.
        /// </summary>
        private static short[] VarInt(byte[] inputData, LosslessHighCompressionStandardHeader header)
        {
            fixed (byte* irP = inputData)
            {
                int numOfChunks = header.NumOfChunks;
                ushort headerLength = header.HeaderLength;

                // At least one byte must follow the length table, for the block-size byte.
                if (headerLength + numOfChunks * 4 >= inputData.Length)
                {
                    throw new ArgumentException("Compressed data is shorter than its header describes.");
                }

                byte numPerBlock = irP[headerLength + numOfChunks * 4];
                // decompress chunk lengths from inputData to chunk_length
                int[] chunkLength = new int[numOfChunks];
                for (int ii = 0; ii < numOfChunks; ii++)
                    chunkLength[ii] = BitConverter.ToInt32(inputData, ii * 4 + headerLength);

                List<byte[]> chunkData = new List<byte[]>(numOfChunks);
                Task[] chuncksTasks = new Task[numOfChunks];
                OVInt[] ovints = new OVInt[numOfChunks];
                

                int pos = headerLength + numOfChunks * 4  + 1;
                for (int ii = 0; ii < numOfChunks; ii++)
                {
                    chunkData.Add(new byte[chunkLength[ii]]);
                    // A chunk length that runs past the end of inputData makes Array.Copy throw.
                    Array.Copy(inputData, pos, chunkData[ii], 0, chunkLength[ii]);
                    pos += chunkLength[ii];
                }
                //async decode
                for (int ii = 0; ii < numOfChunks; ii++)
                {
                    // ovint is declared inside the loop, so each lambda captures its own decoder
                    // rather than the last one.
                    OVInt ovint = new OVInt(chunkData[ii], numPerBlock);
                    ovints[ii] = ovint;
                    chuncksTasks[ii] = Task.Factory.StartNew(() => ovint.DecodeData());
                }

                // Exceptions from any chunk surface here wrapped in an AggregateException, and
                // LosslessHighCompressionDecoder.Decode turns them into a null result.
                Task.WaitAll(chuncksTasks);
                //store in one array
                int outDataLength = headerLength/2;
                for (int ii = 0; ii < numOfChunks; ii++)
                {
                    outDataLength += ovints[ii].OutData.Length;
                }
                short[] outData = new short[outDataLength];
                pos = headerLength/2;
                for (int ii = 0; ii < numOfChunks; ii++)
                {
                    Array.Copy(ovints[ii].OutData, 0, outData, pos,
                        ovints[ii].OutData.Length);
                    pos += ovints[ii].OutData.Length;
                }
                // The header words are filled last, straight from the input bytes, into the slots
                // left free at the start.
                int x = 0, y = 0;
                while (x < headerLength/2)
                {
                    outData[x] = (short)((irP[y + 1] << 8) + irP[y]);
                    x++;
                    y += 2;
                }
                return outData;
            }
        }

        /// <summary>
        /// Decodes one chunk: a 4-byte little-endian count of output bytes, then a bit stream read
        /// most significant bit first. Each block starts with an 8-bit width. A width byte of 0xFF
        /// instead introduces one 16-bit literal that counts toward the current block. Any other
        /// width applies to every remaining value of the block, each stored as one sign bit plus
        /// width-1 magnitude bits.
        /// </summary>
        private class OVInt
        {
            /// <summary>
            /// Indexed by bit position within a byte, so the first stream bit of each byte is its
            /// top bit.
            /// </summary>
            static readonly byte[] mask = new byte[] { 128, 64, 32, 16, 8, 4, 2, 1 };
            #region Fields
            private byte[] _inData;
            private short[] _outData;
            //Control run
            private ManualResetEvent _doneEvent;
            private int _width;
            private byte _numPerBlock;
            #endregion
            #region Constructor
            public OVInt(byte[] inputData, byte  numPerBlock)
            {
                _numPerBlock = numPerBlock;
                _inData = inputData;
                _outData = null;
            }
            #endregion
            #region Properties
            public short[] OutData { get { return _outData; } }
            #endregion

            /// <summary>
            /// Decode assigns _outData before decoding, so one call ends this loop; an exception
            /// from Decode leaves the loop and reaches the task.
            /// </summary>
            public void DecodeData()
            {
                //if algorithm fail, try again
                for (int ii = 2; _outData == null && ii > 0; ii--)
                    Decode();
            }

            private unsafe void Decode()
            {
                if (_inData.Length < 4)
                {
                    throw new ArgumentException("Compressed chunk is too short.");
                }
                fixed (byte* inDataP = _inData)
                {
                    // This is a byte count, so lengthD 200 gives 100 values.
                    int lengthD = (inDataP[3] << 24) + (inDataP[2] << 16) + (inDataP[1] << 8) + inDataP[0];
                    _outData = new short[lengthD / 2];
                    int position = 4
                        , dirCounter = 0;
                    int decodedLength = 0;
                    short code = 0;
                    byte length;

                    int rowCounter = 0;

                    byte value;

                    while (decodedLength < _outData.Length)
                    {
                        code = 0;
                        length = 0;
                        while (length <= 7)
                        {
                            length++;
                            code = (byte)(code << 1);
                            if (dirCounter >= 8) { position++; dirCounter = 0; }
                            if ((_inData[position] & mask[dirCounter]) > 0) { code++; }
                            dirCounter++;
                        }
                        value = (byte)code;

                        // 0xFF marks a literal: the next 16 bits are stored as the value, with
                        // 0xFFFF becoming -1 as a short.
                        if (value == 0xFF)
                        {
                            code = 0;
                            length = 0;
                            while (length <= 15)
                            {
                                length++;
                                code <<= 1;
                                if (dirCounter >= 8) { position++; dirCounter = 0; }
                                if ((_inData[position] & mask[dirCounter]) > 0) { code++; }
                                dirCounter++;
                            }
                            _outData[decodedLength] = (short)(code);
                            decodedLength++; rowCounter++;
                            continue;
                        }

                        // Fills the rest of the block: with numPerBlock 4 and one literal already
                        // counted, three values are read at this width. A block cut short by the
                        // end of the chunk indexes past _outData and throws, so chunks must end on
                        // block boundaries.
                        while (rowCounter < _numPerBlock)
                        {
                            code = 0;
                            length = 0;
                            bool isNegative = false;

                            // real logic start from 1 not 0
                            if (dirCounter >= 8) { position++; dirCounter = 0; }
                            if ((_inData[position] & mask[dirCounter]) > 0)
                                isNegative = true;

                            dirCounter++;
                            length++;

                            // E.g. width 5 reads sign bit 1 and then 0110, giving -6; widths 0 and
                            // 1 read only the sign bit and give 0.
                            while( length < value )
                            {
                                length++;
                                code <<= 1;
                                if (dirCounter >= 8) { position++; dirCounter =0; }
                                if ( (_inData[position] & mask[dirCounter])>0) { code++; }
                                dirCounter++;
                            }

                            if (isNegative)
                                code *= -1;

                            _outData[decodedLength] = code;
                            decodedLength++;
                            rowCounter++;
                        }

                        rowCounter = 0;
                    }
                }
            }
        }
    }
}
