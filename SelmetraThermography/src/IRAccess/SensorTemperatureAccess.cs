namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Temperatures of an image's sensor pixels.
    /// </summary>
    public interface SensorTemperatureAccess
    {
    }
}
