using System;

namespace Selmetra.Thermography.LibSupport
{
    /// <summary>
    /// Holds a temperature or colour map for the host until it is disposed.
    /// </summary>
    public class DisposableDataBlock : IDisposableDataBlock
    {
        private Array _data;

        private DisposableDataBlock(Array data)
        {
            _data = data;
        }

        /// <summary>
        /// A block of temperatures, kept as floats or, when tempsInDoubles, converted to doubles.
        /// </summary>
        public static DisposableDataBlock New(bool tempsInDoubles, float[,] temperatures)
        {
            if (!tempsInDoubles || temperatures == null)
            {
                return new DisposableDataBlock(temperatures);
            }

            double[,] doubles = new double[temperatures.GetLength(0), temperatures.GetLength(1)];
            for (int x = 0; x < temperatures.GetLength(0); x++)
            {
                for (int y = 0; y < temperatures.GetLength(1); y++)
                {
                    doubles[x, y] = temperatures[x, y];
                }
            }
            return new DisposableDataBlock(doubles);
        }

        /// <summary>
        /// A block of int values, e.g. ARGB colours.
        /// </summary>
        public static DisposableDataBlock New(int[,] values)
        {
            return new DisposableDataBlock(values);
        }

        /// <inheritdoc />
        public Array Data
        {
            get { return _data; }
        }

        /// <summary>
        /// Releases the data.
        /// </summary>
        public void Dispose()
        {
            _data = null;
        }
    }
}
