namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Which temperatures a colour alarm marks, relative to its low and high boundaries.
    /// </summary>
    public enum ColorAlarmRangeSelection
    {
        /// <summary>Between the low and high boundary.</summary>
        ColorAlarmRangeInside = 0,
        /// <summary>Above the high boundary.</summary>
        ColorAlarmRangeAbove = 1,
        /// <summary>Below the low boundary.</summary>
        ColorAlarmRangeBelow = 2,
        /// <summary>Outside the low and high boundaries.</summary>
        ColorAlarmRangeOutside = 3
    }
}
