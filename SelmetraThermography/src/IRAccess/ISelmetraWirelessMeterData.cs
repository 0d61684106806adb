namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Readings of wireless meters stored with an image.
    /// </summary>
    public interface ISelmetraWirelessMeterData
    {
        /// <summary>Number of readings stored.</summary>
        int MeasurementCount { get; }

        /// <summary>The meters that recorded readings, or null when none is stored.</summary>
        SelmetraWirelessDeviceInfo[] GetDeviceInfoList();

        /// <summary>The latest reading of each meter up to the given frame.</summary>
        SelmetraWirelessMeterMeasurement[] GetMeasurementList(int frameNumber);
    }
}
