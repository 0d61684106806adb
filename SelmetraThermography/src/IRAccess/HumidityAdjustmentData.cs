namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Humidity adjustment stored with an image.
    /// </summary>
    public interface HumidityAdjustmentData
    {
        /// <summary>Relative humidity (percent) the camera used, or NaN.</summary>
        double GetHumidityAdjustment(int frameIndex);
    }
}
