/*
 * Defines a GigE string register node with a value and the limit GetMaxLenght reports.
 */
namespace Selmetra.Thermography.GigE
{
    public interface IStringRegNode
    {
        string GetValue();

        void SetValue(string value);

        long GetMaxLenght();
    }
}
