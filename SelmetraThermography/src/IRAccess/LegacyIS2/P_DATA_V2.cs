using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Pixels of a Nemesis frame of old IS2 files, version 2.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class P_DATA_V2
    {
        /// <summary>Width of the frame in pixels.</summary>
        public uint irDataWidth;
        /// <summary>Height of the frame in pixels.</summary>
        public uint irDataHeight;
        /// <summary>The pixels, row by row.</summary>
        public int[] pixels;
    }
}
