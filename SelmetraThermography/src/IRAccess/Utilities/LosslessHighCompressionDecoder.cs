/*
 * Decodes one frame from a buffer laid out like LosslessHighCompressionEncoder output without its
 * first byte. The buffer holds a format byte, a keyframe flag, a chunk count, a tree type and
 * three little-endian 16-bit fields, followed by the compressed body. Key frames go to
 * OptVarIntDecoder. Delta frames go to SpHuffDecoder, and each resulting byte is added as a signed
 * step to the matching 16-bit pixel of previousData. On success, both paths leave previousData
 * holding the new frame for the next call.
 */
using System;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    unsafe public class LosslessHighCompressionDecoder
    {
        private enum VideoFrameType
        {
            DeltaFrame = 0,
            KeyFrame = 1
        }

        /// <summary>
        /// Offsets are one less than in the encoder's WriteHeader because that encoder's byte 0 is
        /// absent here. A buffer shorter than 10 bytes makes this return false.
        /// </summary>
        private static bool ReadHeader(byte[] inputData, DataFormatType dataFormatType, ref LosslessHighCompressionStandardHeader header)
        {
            try
            {
                header.DataFormatType = dataFormatType;
                header.KeyFrame = inputData[1];
                header.NumOfChunks = inputData[2];
                header.TreeType = (StaticHuffmanTree)inputData[3];
                header.HeaderLength = (ushort)((inputData[5] << 8) + inputData[4]);
                header.IrWidth = (ushort)((inputData[7] << 8) + inputData[6]);
                header.IrHeight = (ushort)((inputData[9] << 8) + inputData[8]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the header can't be read, when the keyframe flag is neither 0 nor 1,
        /// or when decoding throws, which includes a delta frame with no previous frame.
        /// </summary>
        public static byte[] Decode(byte[] inputData, ref byte[] previousData, DecodeStaticTree tree)
        {
            DataFormatType dataFormatType = (DataFormatType)inputData[0];

            LosslessHighCompressionStandardHeader header = new LosslessHighCompressionStandardHeader();

            if (!ReadHeader(inputData, dataFormatType, ref header))
            {
                return null;
            }

            byte[] data = new byte[inputData.Length - sizeof(LosslessHighCompressionStandardHeader)];

            Array.Copy(inputData, sizeof(LosslessHighCompressionStandardHeader), data, 0, data.Length);

            try
            {
                if (header.KeyFrame == (byte)VideoFrameType.KeyFrame)
                {
                    return DecodeKeyFrameData(data, ref previousData, header);
                }
                else
                {
                    if (header.KeyFrame == (byte)VideoFrameType.DeltaFrame)
                    {
                        return DecodeDeltaData(data, ref previousData, tree, header);
                    }

                }
               
            }
            catch(Exception)
            {
                
            }

            return null;
        }

        private static byte[] DecodeKeyFrameData(byte[] inputData, ref byte[] previousData, LosslessHighCompressionStandardHeader header)
        {
            previousData = OptVarIntDecoder.DecodeData(inputData, header);
            return previousData;
        }

        private static byte[] DecodeDeltaData(byte[] inputData, ref byte[] previousData, DecodeStaticTree tree, LosslessHighCompressionStandardHeader header)
        {
            inputData = SpHuffDecoder.DecodeData(inputData, tree, header);
            ushort headerLength = header.HeaderLength;

            // The output is sized to the previous frame, so any bytes past the last decoded pixel
            // stay zero.
            byte[] outData = new byte[previousData.Length];

            // Each input byte past the header fills two output bytes; e.g. headerLength 4 with 7
            // decoded bytes needs 4 + 2*3 = 10 bytes of previous frame.
            if (headerLength > inputData.Length ||
                headerLength + 2L * (inputData.Length - headerLength) > previousData.Length)
            {
                throw new ArgumentException("Delta frame data does not match the size of the previous frame.");
            }

            fixed (byte* previousDataP = previousData)
            fixed (byte* inpDataP = inputData)
            fixed (byte* outDataP = outData)

            {
                for (int x = 0; x < headerLength; x++)
                {
                    outDataP[x] = inpDataP[x];
                }

                int inpDataP_Iter = headerLength;
                int outDataP_Iter = headerLength;
                while (inpDataP_Iter < inputData.Length)
                {
                    // E.g. a previous pixel of 0x1234 with byte 0xFE (-2) gives 0x1232, and a
                    // previous pixel of 1 with -2 wraps to 65535.
                    sbyte deltaValue = (sbyte)(inpDataP[inpDataP_Iter]);

                    // pixels are 16bit unsigned int, commands are sbyte
                    ushort value = (ushort)((ushort)((previousDataP[outDataP_Iter + 1] << 8) + previousDataP[outDataP_Iter]) + deltaValue);
                    outDataP[outDataP_Iter] = (byte)value;
                    outDataP[outDataP_Iter + 1] = (byte)(value >> 8);

                    inpDataP_Iter++;
                    outDataP_Iter += 2;
                }
            }

            previousData = outData;
            return outData;
        }
    }
}
