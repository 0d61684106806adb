namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Reads a user-defined marker wrapper: which of its five shapes it holds, that shape's common
    /// characteristics, and the keys under which the marker is stored in the image state
    /// (Markers/UserDefined/&lt;group&gt;/&lt;id key&gt;).
    /// </summary>
    public class GProtoHelpers
    {
        /// <summary>
        /// The group of the wrapper's shape: "Points", "Lines", "Rectangles", "Ellipses" or
        /// "Polygons"; null when it holds none.
        /// </summary>
        public static string GetMarkerGroupName(USER_DEFINED_MARKER_WRAPPER wrapper)
        {
            if (wrapper.markerPoint != null)
            {
                return "Points";
            }
            if (wrapper.markerLine != null)
            {
                return "Lines";
            }
            if (wrapper.markerRectangle != null)
            {
                return "Rectangles";
            }
            if (wrapper.markerEllipse != null)
            {
                return "Ellipses";
            }
            if (wrapper.markerPolygon != null)
            {
                return "Polygons";
            }
            return null;
        }

        /// <summary>
        /// The key of a marker within its group: its unique id as a .gpbenc entry name; null for
        /// no characteristics.
        /// </summary>
        public static string GetMarkerIDKey(MARKER_COMMON_CHARACTERISTICS characteristics)
        {
            if (characteristics == null)
            {
                return null;
            }
            return characteristics.uniqueIDString + ".gpbenc";
        }

        /// <summary>
        /// The characteristics of the shape the wrapper holds; null when it holds none.
        /// </summary>
        public static MARKER_COMMON_CHARACTERISTICS GetMarkerCharacteristics(USER_DEFINED_MARKER_WRAPPER wrapper)
        {
            if (wrapper.markerPoint != null)
            {
                return wrapper.markerPoint.characteristics;
            }
            if (wrapper.markerLine != null)
            {
                return wrapper.markerLine.characteristics;
            }
            if (wrapper.markerRectangle != null)
            {
                return wrapper.markerRectangle.characteristics;
            }
            if (wrapper.markerEllipse != null)
            {
                return wrapper.markerEllipse.characteristics;
            }
            if (wrapper.markerPolygon != null)
            {
                return wrapper.markerPolygon.characteristics;
            }
            return null;
        }

        /// <summary>
        /// The shape message the wrapper holds, as stored on disk; null when it holds none.
        /// </summary>
        public static object UnwrapMarker(USER_DEFINED_MARKER_WRAPPER wrapper)
        {
            if (wrapper.markerPoint != null)
            {
                return wrapper.markerPoint;
            }
            if (wrapper.markerLine != null)
            {
                return wrapper.markerLine;
            }
            if (wrapper.markerRectangle != null)
            {
                return wrapper.markerRectangle;
            }
            if (wrapper.markerEllipse != null)
            {
                return wrapper.markerEllipse;
            }
            return wrapper.markerPolygon;
        }
    }
}
