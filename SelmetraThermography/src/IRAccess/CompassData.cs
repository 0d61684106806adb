namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Compass heading stored with an image.
    /// </summary>
    public interface CompassData
    {
    }
}
