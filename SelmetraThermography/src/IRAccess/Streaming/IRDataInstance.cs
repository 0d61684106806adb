namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// The decoded IR bytes of one movie frame.
    /// </summary>
    public class IRDataInstance
    {
        /// <summary>Keeps the decoded bytes of the given movie frame.</summary>
        public IRDataInstance(int frameNumber, byte[] irData)
        {
            FrameNumber = frameNumber;
            IRData = irData;
        }

        /// <summary>Movie frame number the bytes belong to.</summary>
        public int FrameNumber { get; private set; }

        /// <summary>The decoded bytes of the frame.</summary>
        public byte[] IRData { get; private set; }
    }
}
