namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// How colour alarm boundaries are given.
    /// </summary>
    public enum ColorAlarmMode
    {
        /// <summary>As temperatures.</summary>
        ABSOLUTE = 0
    }
}
