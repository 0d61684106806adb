/*
 * Compresses one Phantom_IR_U16 frame of little-endian 16-bit pixels and falls back to
 * NoCompressionEncoder for other formats. Unless a key frame is forced, DiffEncode decides whether
 * the frame is sent as a delta against previousData. Key frames go through OptVarIntEncoder, and
 * delta frames go through SpHuffEncoder with the given tree. The output is an encoding byte (5 for
 * key, 4 for delta), then the header written by WriteHeader, then the payload, and previousData is
 * left holding the unencoded input.
 */
using System;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    unsafe public partial class LosslessHighCompressionEncoder
    {
        const int HeaderSize = 1;

        public static bool CanHandle(DataFormatType dft)
        {
            if (dft == DataFormatType.Phantom_IR_U16)
                return true;
            return false;
        }

        /// <summary>
        /// Writes the header little-endian into bytes 1 to 10, after the encoding byte at 0; the
        /// decoder reads the same fields one byte earlier.
        /// </summary>
        private static void WriteHeader(ref byte[] data, LosslessHighCompressionStandardHeader header)
        {
            data[1] = (byte)header.DataFormatType;
            data[2] = header.KeyFrame;
            data[3] = header.NumOfChunks;
            data[4] = (byte)header.TreeType;
            data[5] = (byte)header.HeaderLength;
            data[6] = (byte)(header.HeaderLength >> 8);
            data[7] = (byte)(header.IrWidth);
            data[8] = (byte)(header.IrWidth >> 8);
            data[9] = (byte)(header.IrHeight);
            data[10] = (byte)(header.IrHeight >> 8);

           
        }

        public static byte[] EncodeData(byte[] inputData,
            ref byte[] previousData, bool forceKeyFrame,  ref bool isKeyFrame, ushort[] tree, StaticHuffmanTree treeType,
            DataFormatType dataFormatType, byte numOfChunks )
        {
            // Starts as true so that a forced key frame, which skips DiffEncode, reports itself as
            // a key frame.
            isKeyFrame = true;
            byte[] orig = inputData;

            LosslessHighCompressionStandardHeader header = new LosslessHighCompressionStandardHeader();
            int headerSize = HeaderSize;
            
            if (dataFormatType == DataFormatType.Phantom_IR_U16)
            {
                header.DataFormatType = DataFormatType.Phantom_IR_U16;
                header.KeyFrame = (byte)0;
                header.NumOfChunks = numOfChunks;
                header.TreeType = treeType;
                // Header length, width and height are read from the frame itself, little-endian,
                // at byte offsets 0, 34 and 36.
                header.HeaderLength = (ushort)((inputData[1] << 8) + inputData[0]);
                header.IrWidth = (ushort)((inputData[35] << 8) + inputData[34]);
                header.IrHeight = (ushort)((inputData[37] << 8) + inputData[36]);
                headerSize += sizeof(LosslessHighCompressionStandardHeader);
            }
            else
            {
                return NoCompressionEncoder.EncodeData(inputData);
            }

            if (!forceKeyFrame)
                inputData = DiffEncode(inputData, previousData, ref isKeyFrame, header);


            ////encode
            byte[] encData;
            if (isKeyFrame)
            {
                encData = OptVarIntEncoder.EncodeData(inputData, header);
            }
            else
            {
                encData = SpHuffEncoder.EncodeData(inputData, tree, header);
            }


            byte[] encDataRes = new byte[headerSize + encData.Length];

            //write encoding byte
            encDataRes[0] = (byte)((isKeyFrame) ? (byte)5 : (byte)4);
            // This is set before WriteHeader so the written flag agrees with the encoding byte and
            // with the branch taken above.
            header.KeyFrame = (isKeyFrame) ? (byte)1 : (byte)0;
            WriteHeader(ref encDataRes, header);
            Buffer.BlockCopy(encData, 0, encDataRes, headerSize, encData.Length);

            // The raw input, not the difference result, becomes the reference for the next frame.
            previousData = orig;

            return encDataRes;
        }

        /// <summary>
        /// Computes per-pixel differences between two frames of little-endian 16-bit pixels, one
        /// signed byte per pixel, as a thread pool work item that signals doneEvent when finished.
        /// Failed is set when any difference falls outside -127 to 127, and OutData then holds only
        /// the bytes written before that point.
        /// </summary>
        private class TimeDelta
        {
            private readonly byte[] _current;
            private readonly byte[] _previous;
            private byte[] _outData;
            private bool _failed;
            private System.Threading.ManualResetEvent _doneEvent;

            public bool Failed
            {
                get { return _failed; }
            }
            public byte[] OutData
            {
                get { return _outData; }
            }

            public TimeDelta(byte[] current, byte[] previous, System.Threading.ManualResetEvent doneEvent)
            {
                _current = current;
                _previous = previous;
                _doneEvent = doneEvent;
                _outData = null;
            }

            // Wrapper method for use with thread pool.
            public void ThreadPoolCallback(Object threadContext)
            {
                // DiffEncode assigns _outData before scanning, so one pass ends this loop, and a
                // failed pass is reported through Failed instead of being repeated.
                for (int ii = 2; _outData == null && ii > 0; ii--)
                    DiffEncode();
                _doneEvent.Set();

            }

            private void DiffEncode()
            {
                fixed (byte*
                    cur = _current,
                     pre = _previous)
                {
                    _failed = false;
                    _outData = new byte[_current.Length/2];

                    int i = 0;
                    for (int x = 0; x < _current.Length; x += 2)
                    {
                        ushort prev = (ushort)((pre[x + 1] << 8) + pre[x]);
                        // The difference is taken modulo 65536: 1000 to 1100 gives 100, 1000 to
                        // 1200 gives 200 and fails, and 65535 to 0 gives +1, matching the
                        // decoder's wraparound.
                        short tmpVal = (short)((ushort)((cur[x + 1] << 8) + cur[x]) - prev);
                        if (tmpVal >= 128 || tmpVal <= -128)
                        {
                            _failed = true;
                            break;
                        }
                        _outData[i++] = (byte)((sbyte)tmpVal);
                    }
                }
            }
        }
    }
}
