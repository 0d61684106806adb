using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Isotherm settings of a palette: the temperature range painted and its colour.
    /// </summary>
    public interface IRIsothermSettings
    {
        /// <summary>Temperature range the isotherm paints.</summary>
        IRTempRange TempRange { get; }

        /// <summary>Colour the isotherm paints with.</summary>
        Color IsothermColor { get; set; }
    }
}
