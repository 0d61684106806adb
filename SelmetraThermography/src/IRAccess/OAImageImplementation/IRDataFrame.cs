using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// One IR frame of an image.
    /// </summary>
    public interface IRDataFrame
    {
        /// <summary>The frame's pixels (sensor counts), indexed [column, row].</summary>
        int[,] PixelData { get; }

        /// <summary>Counts per degree of the pixels.</summary>
        int IRScaleFactor { get; }

        /// <summary>Index of the calibration range the frame was taken in.</summary>
        int CalRangeIndex { get; }

        /// <summary>Distance reading taken with the frame, or null.</summary>
        DISTANCE_READING DistanceReading { get; }
    }
}
