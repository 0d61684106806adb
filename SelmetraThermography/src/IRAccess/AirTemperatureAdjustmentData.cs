namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Air temperature adjustment stored with an image.
    /// </summary>
    public interface AirTemperatureAdjustmentData
    {
        /// <summary>Air temperature (Celsius) the camera used, or NaN.</summary>
        double GetAirTemperatureAdjustment(int frameIndex);
    }
}
