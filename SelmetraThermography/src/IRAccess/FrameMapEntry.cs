using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// One entry of a movie's frame map: where an IR frame lies in the file and of what type it
    /// is.
    /// </summary>
    public interface FrameMapEntry
    {
        /// <summary>
        /// Frame types that decode without a previous frame. A frame's type is the first byte of
        /// its block, the CompressionAlgorithm it was written with.
        /// </summary>
        enum FrameBlockTypes
        {
            /// <summary>A Huffman index frame.</summary>
            IrCalibrationData = (int)CompressionAlgorithm.HuffmanDecoderFrameIndex,
            /// <summary>An uncompressed Huffman frame.</summary>
            MovieIrThermalData = (int)CompressionAlgorithm.HuffmanUncompressed,
            /// <summary>An uncompressed frame.</summary>
            MovieIrMetaColorPalettes = (int)CompressionAlgorithm.NoCompression,
            /// <summary>A high-compression key frame.</summary>
            StillIrVLIR = (int)CompressionAlgorithm.LosslessHighCompressionKeyFrame
        }

        /// <summary>Milliseconds from the start of the movie.</summary>
        int GetMSReading();
    }
}
