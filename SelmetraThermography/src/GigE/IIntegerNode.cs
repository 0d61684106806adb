/*
 * Defines a GigE integer node with a value, min and max bounds, an increment and a unit; the
 * bounds can be imposed.
 */
namespace Selmetra.Thermography.GigE
{
    public interface IIntegerNode
    {
        long GetValue();

        void SetValue(long value);

        long GetMin();

        long GetMax();

        long GetInc();

        string GetUnit();

        void ImposeMin(long min);
        void ImposeMax(long max);
    }
}
