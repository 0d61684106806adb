using System.Drawing;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Maps the energy values or temperatures of one frame to colours.
    /// </summary>
    public interface ColorMapper
    {
        /// <summary>Replaces each energy value of the grid by its ARGB colour and returns the grid.</summary>
        int[,] MapEnergyGridInPlace(ref int[,] energyGrid);

        /// <summary>ARGB colours of the energy values of a grid.</summary>
        int[,] MapEnergyGrid(int[,] energyGrid);

        /// <summary>Colour of a temperature in Celsius.</summary>
        Color MapTemperature(float temperatureC);
    }
}
