namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// GPS position stored with an image.
    /// </summary>
    public interface GPSData
    {
    }
}
