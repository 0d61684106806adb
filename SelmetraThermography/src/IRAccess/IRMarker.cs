using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A marker on an IR image: its kind, name and geometry in sensor pixels (box corners and
    /// line ends are covered pixels), its own emissivity and background, and the statistics of
    /// the pixels it covers in frame 0.
    /// </summary>
    public interface IRMarker : EmissivityBGTempTransmission
    {
        /// <summary>Kind of marker.</summary>
        IR_MARKER_TYPE Type { get; }

        /// <summary>Name of the marker.</summary>
        string Name { get; set; }

        /// <summary>Lowest temperature of the marker's pixels.</summary>
        double GetMinTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Highest temperature of the marker's pixels.</summary>
        double GetMaxTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Average temperature of the marker's pixels in frame 0.</summary>
        double GetAvgTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Standard deviation of the marker's pixel temperatures.</summary>
        double GetStdDev(TEMP_UNIT desiredTempUnits);

        /// <summary>Sensor pixel of the lowest temperature.</summary>
        Point GetMinTempLocation();

        /// <summary>Sensor pixel of the highest temperature.</summary>
        Point GetMaxTempLocation();

        /// <summary>Moves a point, rectangle or ellipse marker; a point takes the box's corner.</summary>
        bool SetPointRectEllipseCoordinates(bool irSensorCoordinates, Rectangle markerBoundary);

        /// <summary>Moves a line marker.</summary>
        bool SetLineCoordinates(bool irSensorCoordinates, Point starPoint, Point endPoint);

        /// <summary>The ends of a line marker.</summary>
        void GetLineCoordinates(bool irSensorCoordinates, out Point startPoint, out Point endPoint);

        /// <summary>Replaces the corners of a polygon marker.</summary>
        bool SetPolygonCoordinates(bool irSensorCoordinates, Point[] polygonPoints);

        /// <summary>The corners of a polygon marker.</summary>
        Point[] GetPolygonCoordinates(bool irSensorCoordinates);
    }
}
