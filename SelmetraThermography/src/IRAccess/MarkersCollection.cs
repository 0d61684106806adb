namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The markers of an image.
    /// </summary>
    public interface MarkersCollection
    {
        /// <summary>The standard marker of the given kind, or null.</summary>
        IRMarker GetStdMarker(IR_MARKER_TYPE stdMarkerType);

        /// <summary>Number of user markers.</summary>
        int GetMarkerCount(IR_MARKER_TYPE userDefinedMarkerType);

        /// <summary>Number of user markers of any kind.</summary>
        int GetUserDefinedMarkerCount();

        /// <summary>The user marker at the index, in the order they were added, or null.</summary>
        IRMarker GetUserDefinedMarkerByIndex(int markerIndex);

        /// <summary>Removes a user marker; standard markers stay.</summary>
        void DeleteMarker(IRMarker markerParam);
    }
}
