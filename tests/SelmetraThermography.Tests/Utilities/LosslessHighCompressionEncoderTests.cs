/*
 * Encodes header-plus-16-bit-pixel frames with LosslessHighCompressionEncoder and decodes them
 * with LosslessHighCompressionDecoder, checking byte-exact round trips and whether a key frame or
 * a delta frame is produced. Encoder and decoder each keep the previous frame in a field passed by
 * ref. Frames must therefore be encoded and decoded in the same order, with each encoded frame
 * decoded before the next. xUnit gives each test a new instance, so both fields start null.
 */
using System;
using System.Linq;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.Utilities
{
    public class LosslessHighCompressionEncoderTests
    {
        /// <summary>
        /// A 13×7 frame has 91 pixels, so each frame is 64 + 182 = 246 bytes.
        /// </summary>
        private const int HeaderLength = 64, Width = 13, Height = 7;

        private readonly ushort[] _tree = new EncodeStaticTree().GetTree();
        private byte[] _encoderPrevious;
        private byte[] _decoderPrevious;

        [Fact]
        public void KeyFrameAndDeltaFrameDecodeToTheFramesEncoded()
        {
            byte[] first = MakeFrame(0);
            byte[] second = MakeFrame(0);
            // Pixel changes of +127, −127 and +1 still leave the second frame encodable as a
            // delta.
            SetPixel(second, 0, GetPixel(second, 0) + 127);
            SetPixel(second, 20, GetPixel(second, 20) - 127);
            SetPixel(second, 50, GetPixel(second, 50) + 1);
            // A header byte also changes, so the delta must carry header differences as well as
            // pixels.
            second[10] = 128;

            byte[] key = Encode(first, true, true);
            byte[] delta = Encode(second, false, false);

            Assert.Equal(first, Decode(key));
            Assert.Equal(second, Decode(delta));
        }

        [Fact]
        public void ChangeTooLargeForADeltaForcesAKeyFrame()
        {
            byte[] first = MakeFrame(0);
            byte[] second = MakeFrame(0);
            // A single pixel moved by 128 is enough to turn an unforced encode into a key frame.
            SetPixel(second, 30, GetPixel(second, 30) + 128);

            // The first frame is decoded only to set the decoder's previous frame to match the
            // encoder's.
            Decode(Encode(first, true, true));
            byte[] key = Encode(second, false, true);

            Assert.Equal(second, Decode(key));
        }

        private byte[] Encode(byte[] frame, bool forceKeyFrame, bool expectKeyFrame)
        {
            bool isKeyFrame = false;
            byte[] encoded = LosslessHighCompressionEncoder.EncodeData(frame, ref _encoderPrevious, forceKeyFrame, ref isKeyFrame,
                _tree, StaticHuffmanTree.StandardTree, DataFormatType.Phantom_IR_U16, 8);
            Assert.Equal(expectKeyFrame, isKeyFrame);
            // The first encoded byte names the algorithm, key frame or delta.
            Assert.Equal((byte)(expectKeyFrame ? CompressionAlgorithm.LosslessHighCompressionKeyFrame
                                               : CompressionAlgorithm.LosslessHighCompressionDelta), encoded[0]);
            return encoded;
        }

        // As the IS3 reader does: the algorithm byte is stripped, the rest goes to the decoder.
        private byte[] Decode(byte[] encoded)
        {
            using (DecodeStaticTree tree = new DecodeStaticTree())
            {
                // The decoder takes the bytes after the algorithm byte; using disposes the tree
                // after each call.
                return LosslessHighCompressionDecoder.Decode(encoded.Skip(1).ToArray(), ref _decoderPrevious, tree);
            }
        }

        // A Phantom IR data header (length at 0, width at 34, height at 36) and a scene of 16-bit
        // pixels with a hot spot, a saturated pixel beside a zero one, and steps between rows.
        private static byte[] MakeFrame(int seed)
        {
            byte[] frame = new byte[HeaderLength + Width * Height * 2];
            for (int i = 0; i < HeaderLength; i++)
                frame[i] = (byte)(i * 37 + seed);
            // These header fields overwrite the filler pattern written above them.
            BitConverter.GetBytes((ushort)HeaderLength).CopyTo(frame, 0);
            BitConverter.GetBytes((ushort)Width).CopyTo(frame, 34);
            BitConverter.GetBytes((ushort)Height).CopyTo(frame, 36);
            for (int i = 0; i < Width * Height; i++)
                SetPixel(frame, i, 3000 + (i % Width) * 5 + (i / Width) * 400 + (i == 40 ? 9000 : 0));
            // Adjacent pixels 60 and 61 hold the largest and smallest 16-bit values, the biggest
            // possible step between neighbours.
            SetPixel(frame, 60, 65535);
            SetPixel(frame, 61, 0);
            return frame;
        }

        private static int GetPixel(byte[] frame, int index)
        {
            return BitConverter.ToUInt16(frame, HeaderLength + index * 2);
        }

        private static void SetPixel(byte[] frame, int index, int value)
        {
            // The cast keeps only the low 16 bits, so callers' values must stay within 0..65535.
            // Pixel 30's 3820 + 128 does.
            BitConverter.GetBytes((ushort)value).CopyTo(frame, HeaderLength + index * 2);
        }
    }
}
