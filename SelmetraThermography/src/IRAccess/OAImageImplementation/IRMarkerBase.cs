namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Constants shared by the marker code.
    /// </summary>
    public static class IRMarkerBase
    {
        /// <summary>
        /// Absolute zero in degrees Celsius, returned where no temperature can be given.
        /// </summary>
        public const double kABSOLUTE_ZERO = -273.15;
    }
}
