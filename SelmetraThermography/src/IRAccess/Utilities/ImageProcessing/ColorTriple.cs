/*
 * Holds three double components of a color as a mutable value type, with a copy constructor, a
 * three-value constructor and a brace-wrapped text form.
 */
using Selmetra.Thermography.IRAccess.Utilities.Mathematics;

namespace Selmetra.Thermography.IRAccess.Utilities.ImageProcessing
{
    public struct ColorTriple
    {
        public double value1;
        public double value2;
        public double value3;

        public ColorTriple(ColorTriple original)
        {
            value1 = original.value1;
            value2 = original.value2;
            value3 = original.value3;
        }

        public ColorTriple(double param1, double param2, double param3)
        {
            value1 = param1;
            value2 = param2;
            value3 = param3;
        }

        public override string ToString()
        {
            // Gives text such as "{1, 0.5, 0}", with each number in the current culture's default
            // format.
            return "{" + value1.ToString() + ", " + value2.ToString() + ", " + value3.ToString() + "}";
        }
    }
}
