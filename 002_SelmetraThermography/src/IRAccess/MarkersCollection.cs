namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The markers of an image.
    /// </summary>
    public interface MarkersCollection
    {
        /// <summary>The standard marker of the given kind, or null.</summary>
        IRMarker GetStdMarker(IR_MARKER_TYPE stdMarkerType);
    }
}
