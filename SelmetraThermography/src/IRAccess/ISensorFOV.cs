using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Field of view of a sensor.
    /// </summary>
    public interface ISensorFOV
    {
        /// <summary>Offset of the field of view on the other sensor.</summary>
        Point CurrentOffset { get; }
    }
}
