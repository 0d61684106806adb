namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Statistic asked of a marker.
    /// </summary>
    public enum MarkerStatisticType
    {
    }
}
