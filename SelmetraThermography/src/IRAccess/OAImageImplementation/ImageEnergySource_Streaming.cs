using Selmetra.Thermography.IRAccess.Streaming;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy source over frames of a streaming camera, each of which carries the header the
    /// camera sent with it.
    /// </summary>
    public abstract class ImageEnergySource_Streaming : ImageEnergySource_Common
    {
        /// <summary>
        /// The header of a frame (-1: of the first or current frame), or null when the frame
        /// cannot be read.
        /// </summary>
        public StreamingHeaderHandler.StreamingHeader? GetIRHeader(int frameIndex)
        {
            IRDataFrame_Streaming frame = GetIRDataFrameForSingleFrame(frameIndex) as IRDataFrame_Streaming;
            if (frame == null)
            {
                return null;
            }
            return frame.IrHeader;
        }
    }
}
