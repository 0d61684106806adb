using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Second generation of the marker interface: the members that take a frame index.
    /// </summary>
    public interface IRMarker2 : IRMarker
    {
        /// <summary>Extents of the marker on the sensor (empty for a polygon).</summary>
        Rectangle GetSensorLocation(int frameIndex);

        /// <summary>Box of a point (1x1), rectangle or ellipse marker.</summary>
        Rectangle GetPointRectEllipseCoordinates(int frameIndex, bool irSensorCoordinates);

        /// <summary>Number of sensor pixels the marker covers in the frame.</summary>
        int GetTemperaturePixelCount(int frameIndex);

        /// <summary>Average temperature of the marker's pixels in the frame.</summary>
        double GetAvgTemp(int frameIndex, TEMP_UNIT desiredTempUnits);
    }
}
