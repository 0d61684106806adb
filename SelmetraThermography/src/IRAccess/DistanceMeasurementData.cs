namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Distance to the target stored with an image.
    /// </summary>
    public interface DistanceMeasurementData
    {
        /// <summary>Distance to the target in millimetres, or NaN.</summary>
        double GetDistanceInMillimeters(int frameIndex);
    }
}
