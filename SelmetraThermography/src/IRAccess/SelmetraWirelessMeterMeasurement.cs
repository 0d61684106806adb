namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// One reading of a wireless meter.
    /// </summary>
    public interface SelmetraWirelessMeterMeasurement
    {
        /// <summary>Number of the meter that took the reading.</summary>
        int DeviceNumber { get; }

        /// <summary>The reading as shown to a user.</summary>
        string PrettifiedMeasurementString { get; }
    }
}
