/*
 * Float Celsius constants for the smallest palette span and for absolute zero, in a namespace
 * apart from the fuller class.
 */
namespace IRAccess.Utilities
{
    public static class TempConstFloatC
    {
        public const float MIN_PALETTE_SPAN = 0.1f;
        public const float ABSOLUTE_ZERO = -273.15f;
        public const float OFFSET_FROM_ABSOLUTE_ZERO = 273.15f;
    }
}
