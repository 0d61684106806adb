namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Kinds of marker on an image. The five standard kinds are also the slots of an image's
    /// standard markers (0 to 4); the user kinds follow.
    /// </summary>
    public enum IR_MARKER_TYPE
    {
        /// <summary>No kind given: a user marker takes its kind from the shape it holds.</summary>
        DUMMY = -1,
        /// <summary>Standard centre point marker.</summary>
        MARKER_TYPE_POINT_UNDEFINED = 0,
        /// <summary>Standard centre box marker.</summary>
        MARKER_TYPE_RECT_MIN = 1,
        /// <summary>Standard hot point marker: follows the frame's highest temperature.</summary>
        MARKER_TYPE_POINT_MAX = 2,
        /// <summary>Standard cold point marker: follows the frame's lowest temperature.</summary>
        MARKER_TYPE_POINT_MIN = 3,
        /// <summary>Standard whole-sensor rectangle holding the image statistics.</summary>
        MARKER_TYPE_RECT_MAX = 4,
        /// <summary>User point marker.</summary>
        MARKER_TYPE_POINT_USER = 5,
        /// <summary>User rectangle marker.</summary>
        MARKER_TYPE_RECT_USER = 6,
        /// <summary>User ellipse marker.</summary>
        MARKER_TYPE_ELLIPSE_USER = 7,
        /// <summary>User line marker.</summary>
        MARKER_TYPE_LINE_USER = 8,
        /// <summary>User polygon marker.</summary>
        MARKER_TYPE_POLYGON_USER = 9
    }
}
