/*
 * Defines a GigE floating-point register node with a value, min and max bounds, an optional
 * increment and a unit; ImposeMin and ImposeMax take long bounds.
 */
namespace Selmetra.Thermography.GigE
{
    public interface IFloatRegNode
    {
        double GetValue();

        void SetValue(double value);

        double GetMin();

        double GetMax();

        bool HasInc();

        long GetInc();

        string GetUnit();

        void ImposeMin(long min);
        void ImposeMax(long max);
    }
}
