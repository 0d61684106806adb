using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// One IR frame of an image.
    /// </summary>
    public interface IRDataFrame
    {
        /// <summary>Index of the calibration range the frame was taken in.</summary>
        int CalRangeIndex { get; }

        /// <summary>Distance reading taken with the frame, or null.</summary>
        DISTANCE_READING DistanceReading { get; }
    }
}
