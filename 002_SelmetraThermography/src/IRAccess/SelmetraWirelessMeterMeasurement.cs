namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// One reading of a wireless meter.
    /// </summary>
    public interface SelmetraWirelessMeterMeasurement
    {
    }
}
