namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Humidity adjustment stored with an image.
    /// </summary>
    public interface HumidityAdjustmentData
    {
    }
}
