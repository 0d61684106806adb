using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The markers of an image, by kind and index, and the making of user markers.
    /// </summary>
    public interface ISimpleMarkerCollection : MarkersCollection
    {
        /// <summary>The user marker at the index, or null.</summary>
        IRMarker2 GetMarkerByIndex(IR_MARKER_TYPE markerType, int markerIndex);

        /// <summary>
        /// Adds a user point, rectangle or ellipse marker; a point sits at the box's centre.
        /// Null for another kind.
        /// </summary>
        IRMarker2 CreatePointRectEllipseMarker(IR_MARKER_TYPE markerType, Rectangle markerLocation, string markerName, bool visible, bool sensorLocation);

        /// <summary>Adds a user line marker.</summary>
        IRMarker2 CreateLineMarker(Point lineStart, Point lineEnd, string markerName, bool visible, bool sensorLocation);

        /// <summary>Adds a user polygon marker.</summary>
        IRMarker2 CreatePolygonMarker(Point[] polygonPoints, string markerName, bool visible, bool sensorLocation);
    }
}
