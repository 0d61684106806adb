using System.Drawing;

namespace Selmetra.Thermography.IRAccess.Interfaces
{
    /// <summary>
    /// Walks the sensor pixels a marker covers, one raster line at a time.
    /// </summary>
    public interface IRasterizedIRMarkerIterator
    {
        /// <summary>Number of raster lines.</summary>
        int RasterLineCount { get; }

        /// <summary>Part of the marker's bounding box that lies on the sensor.</summary>
        Rectangle IRSensorAreaOverlap { get; }

        /// <summary>
        /// Sensor columns covered on the first raster line, or null; rowIndex is its sensor row.
        /// </summary>
        int[] GetFirstRasterLine(out int rowIndex);

        /// <summary>
        /// Sensor columns covered on the current raster line, or null; rowIndex is its sensor row.
        /// </summary>
        int[] GetNextRasterLine(out int rowIndex);

        /// <summary>Moves to the next raster line; false past the last.</summary>
        bool MoveNext();
    }
}
