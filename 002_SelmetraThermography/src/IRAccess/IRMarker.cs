namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A marker on an IR image.
    /// </summary>
    public interface IRMarker
    {
        /// <summary>Average temperature of the marker's pixels in frame 0.</summary>
        double GetAvgTemp(TEMP_UNIT desiredTempUnits);
    }
}
