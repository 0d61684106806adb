namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Readings of wireless meters stored with an image.
    /// </summary>
    public interface ISelmetraWirelessMeterData
    {
        /// <summary>Number of readings stored.</summary>
        int MeasurementCount { get; }
    }
}
