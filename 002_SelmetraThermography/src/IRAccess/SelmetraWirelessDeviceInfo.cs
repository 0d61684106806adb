namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A wireless meter that recorded readings with an image.
    /// </summary>
    public interface SelmetraWirelessDeviceInfo
    {
    }
}
