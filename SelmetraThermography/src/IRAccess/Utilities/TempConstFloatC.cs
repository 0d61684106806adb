/*
 * Limits, tolerances and unit factors for temperature, emissivity and transmission, in Celsius
 * unless a name says otherwise.
 */
namespace Selmetra.Thermography.IRAccess.Utilities
{
    public static class TempConstFloatC
    {
        public const float MIN_PALETTE_SPAN = 0.1f;
        public const float ABSOLUTE_ZERO = -273.15f;
        public const float OFFSET_FROM_ABSOLUTE_ZERO = 273.15f;
        public const double MIN_EMISSIVITY_VALUE = 0.01;
        public const double MAX_EMISSIVITY_VALUE = 1d;
        public const double EMISSIVITY_EPSILON = 0.005;
        /// <summary>
        /// This equals 0.3f widened to double, not exactly 0.3;
        /// TRANSMISSION_CORRECTION_COEFFICIENT_EPSILON below is 0.05f widened the same way.
        /// </summary>
        public const double MIN_TRANSMISSION_CORRECTION_COEFFICIENT_VALUE = 0.30000001192092896;
        public const double MAX_TRANSMISSION_CORRECTION_COEFFICIENT_VALUE = 1d;
        public const double TRANSMISSION_CORRECTION_COEFFICIENT_EPSILON = 0.05000000074505806;
        public const double TEMP_C_INTERVAL_EPSILON = 0.001;
        public const double ABSOLUTE_ZERO_TEMP_CELSIUS = -273.15;
        public const double ABSOLUTE_ZERO_TEMP_KELVIN = 0d;
        public const double ABSOLUTE_ZERO_TEMP_FAHRENHEIT = -459.67;
        public const double FAHRENHEIT_INTO_C_FACTOR = 0.5555555555555555;
        /// <summary>
        /// For absolute temperatures this is applied with +32: 100 °C × 1.8 + 32 = 212 °F.
        /// </summary>
        public const double CELSIUS_INTO_FAHRENHEIT_FACTOR = 1.8;
        public const double MIN_TEMP_C_INTERVAL = 0.1;
        public const double MIN_PAL_SCALE_INTERVAL = 0.1;
        /// <summary>
        /// This is a span, not a temperature, so only the factor applies: 0.1 °C × 1.8 = 0.18 °F,
        /// with no 32 offset.
        /// </summary>
        public const double MIN_PAL_SCALE_INTERVAL_F = 0.18000000000000002;
    }
}
