namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Distance to the target stored with an image.
    /// </summary>
    public interface DistanceMeasurementData
    {
    }
}
