namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Maps the energy values and temperatures of one frame to ARGB colours through the two tables
    /// that ColorEngine_Implementation builds: energy to colour, one entry per energy value from the
    /// minimum energy up, and temperature to colour, one entry per 1/scale degree from the minimum
    /// temperature up.
    /// </summary>
    public class ColorMapper_Implementation : ColorMapper
    {
        #region data members

        private int _minEnergyValue;
        private int _maxEnergyValue;
        private float _minTemperature;
        private float _maxTemperature;
        private float _temperatureScalingFactor;
        private int[] _energyToColorTable;
        private int[] _temperatureToColorTable;

        #endregion

        #region Constructor and Factory helpers

        /// <summary>
        /// Keeps the given tables, which the caller hands over and no longer changes.
        /// </summary>
        public static ColorMapper_Implementation New(
            int minEnergyValue,
            int maxEnergyValue,
            float minTemperature,
            float maxTemperature,
            float temperatureScalingFactor,
            int[] energyToColorTable,
            int[] temperatureToColorTable)
        {
            var mapper = new ColorMapper_Implementation();
            mapper._minEnergyValue = minEnergyValue;
            mapper._maxEnergyValue = maxEnergyValue;
            mapper._minTemperature = minTemperature;
            mapper._maxTemperature = maxTemperature;
            mapper._temperatureScalingFactor = temperatureScalingFactor;
            mapper._energyToColorTable = energyToColorTable;
            mapper._temperatureToColorTable = temperatureToColorTable;

            return mapper;
        }

        #endregion

        #region ColorMapper Implementation

        /// <summary>
        /// Energy values below the table's minimum take the first colour, and those above its
        /// maximum the last one.
        /// </summary>
        public int[,] MapEnergyGridInPlace(ref int[,] energyGrid)
        {
            int lastIndex = Math.Min(this._maxEnergyValue - this._minEnergyValue, this._energyToColorTable.Length - 1);
            int width = energyGrid.GetLength(0);
            int height = energyGrid.GetLength(1);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int index = energyGrid[x, y] - this._minEnergyValue;
                    if (index < 0)
                    {
                        index = 0;
                    }
                    else if (index > lastIndex)
                    {
                        index = lastIndex;
                    }

                    energyGrid[x, y] = this._energyToColorTable[index];
                }
            }

            return energyGrid;
        }

        /// <summary>
        /// Leaves the given grid as it is.
        /// </summary>
        public int[,] MapEnergyGrid(int[,] energyGrid)
        {
            var colorGrid = (int[,])energyGrid.Clone();

            return this.MapEnergyGridInPlace(ref colorGrid);
        }

        /// <summary>
        /// Same rule as the engine's energy table: below the minimum temperature the first colour,
        /// at or above the maximum the last one, in between the entry (t − min) × scale. An empty
        /// table (inverted range) gives transparent black, as the engine's energy table holds then.
        /// </summary>
        public Color MapTemperature(float temperatureC)
        {
            int length = this._temperatureToColorTable.Length;
            if (length == 0)
            {
                return Color.FromArgb(0);
            }

            int index;
            if (temperatureC < this._minTemperature)
            {
                index = 0;
            }
            else if (temperatureC >= this._maxTemperature)
            {
                index = length - 1;
            }
            else
            {
                index = (int)((temperatureC - this._minTemperature) * this._temperatureScalingFactor);
                index = Math.Max(0, Math.Min(index, length - 1));
            }

            return Color.FromArgb(this._temperatureToColorTable[index]);
        }

        #endregion
    }
}
