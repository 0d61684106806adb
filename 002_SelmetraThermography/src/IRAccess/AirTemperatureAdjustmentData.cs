namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Air temperature adjustment stored with an image.
    /// </summary>
    public interface AirTemperatureAdjustmentData
    {
    }
}
