/*
 * Enums and a fixed-layout header describe how IR frame data is compressed. The byte-backed enums
 * fit the one-byte fields at the start of the header.
 */
namespace Selmetra.Thermography.IRAccess.Utilities
{
    public enum CompressionAlgorithm : byte
    {
        HuffmanDecoderFrameDelta = 0,
        HuffmanDecoderFrameIndex = 1,
        HuffmanUncompressed = 2,
        NoCompression = 3,
        LosslessHighCompressionDelta = 4,
        LosslessHighCompressionKeyFrame = 5,
    }

    public enum CompressionScheme
    {
        None = 0,
        Lossless_Fast = 1,
        Lossless_HighCompression = 2,
    }

    public enum DataFormatType : byte
    {
        Phantom_IR_U16 = 0,
    }

    public enum StaticHuffmanTree : byte
    {
        StandardTree = 0,
    }

    /// <summary>
    /// Field order and sizes set the header layout: four bytes, then three ushorts, 10 bytes in all.
    /// </summary>
    public struct LosslessHighCompressionStandardHeader
    {
        public DataFormatType DataFormatType;
        public byte KeyFrame;
        public byte NumOfChunks;
        public StaticHuffmanTree TreeType;
        /// <summary>
        /// Sequential layout places HeaderLength at offset 4, IrWidth at 6 and IrHeight at 8. Each
        /// is 2-byte aligned, so no padding appears, and a width or height can reach 65535.
        /// </summary>
        public ushort HeaderLength;
        public ushort IrWidth;
        public ushort IrHeight;
    }
}
