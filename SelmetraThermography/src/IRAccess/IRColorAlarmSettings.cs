namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Colour alarm settings of a palette: the boundaries and which side of them is marked.
    /// </summary>
    public interface IRColorAlarmSettings
    {
        /// <summary>Low and high alarm boundaries.</summary>
        IRTempRange TempRange { get; }

        /// <summary>Which temperatures, relative to the boundaries, are marked.</summary>
        ColorAlarmRangeSelection AlarmRange { get; set; }
    }
}
