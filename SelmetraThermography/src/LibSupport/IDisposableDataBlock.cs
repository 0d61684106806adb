using System;

namespace Selmetra.Thermography.LibSupport
{
    /// <summary>
    /// A block of per-pixel data handed to the host (temperature or colour maps), released by
    /// Dispose.
    /// </summary>
    public interface IDisposableDataBlock : IDisposable
    {
        /// <summary>
        /// The values, indexed [x, y]: float[,] or double[,] temperatures, or int[,] ARGB colours;
        /// null once disposed.
        /// </summary>
        Array Data { get; }
    }
}
