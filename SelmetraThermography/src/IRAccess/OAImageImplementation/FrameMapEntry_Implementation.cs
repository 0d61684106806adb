namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// One IR frame of a Matroska movie: when it was recorded, where its block lies in the file
    /// and what kind of block it is.
    /// </summary>
    public class FrameMapEntry_Implementation : FrameMapEntry
    {
        private int _msReading;
        private long _blockPosition;
        private byte _frameType;

        /// <summary>
        /// msReading: milliseconds from the start of the movie; frameIndex: the entry's place in
        /// the map; blockPosition: file position of the block's ID; frameType: the block's first
        /// payload byte (its CompressionAlgorithm).
        /// </summary>
        public FrameMapEntry_Implementation(int msReading, int frameIndex, long blockPosition, byte frameType)
        {
            _msReading = msReading;
            _blockPosition = blockPosition;
            _frameType = frameType;
        }

        /// <summary>
        /// Milliseconds from the start of the movie.
        /// </summary>
        public int GetMSReading()
        {
            return _msReading;
        }

        /// <summary>
        /// The block's first payload byte, compared with FrameMapEntry.FrameBlockTypes.
        /// </summary>
        public byte GetFrameType()
        {
            return _frameType;
        }

        /// <summary>
        /// File position of the block's ID.
        /// </summary>
        public long GetBlockPositionInMKVFile()
        {
            return _blockPosition;
        }
    }
}
