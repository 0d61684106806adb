using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Nemesis calibration block ("CalibrationData.Nemesis") of old IS2 files, version 1.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NEMESIS_CALIBRATION_DATA_V1
    {
        /// <summary>Version of the block; 0 when no block is present.</summary>
        public uint version;
        /// <summary>The calibration range.</summary>
        public NEMESIS_CAL_RANGE_DATA calRangeData;
    }
}
