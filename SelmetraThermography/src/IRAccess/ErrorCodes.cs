namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Result codes of the colour table routines.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>Success.</summary>
        LIB_NO_ERR = 0
    }
}
