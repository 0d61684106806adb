namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A wireless meter that recorded readings with an image.
    /// </summary>
    public interface SelmetraWirelessDeviceInfo
    {
        /// <summary>Number of the meter.</summary>
        int DeviceNumber { get; }

        /// <summary>What the meter reports of itself.</summary>
        string DeviceInfo { get; }
    }
}
