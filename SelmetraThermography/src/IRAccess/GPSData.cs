namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// GPS position stored with an image.
    /// </summary>
    public interface GPSData
    {
        /// <summary>Latitude in signed decimal degrees (south negative), or NaN.</summary>
        double GetLatitude(int frameIndex);

        /// <summary>Longitude in signed decimal degrees (west negative), or NaN.</summary>
        double GetLongitude(int frameIndex);

        /// <summary>Altitude in metres, or NaN.</summary>
        double GetAltitude(int frameIndex);
    }
}
