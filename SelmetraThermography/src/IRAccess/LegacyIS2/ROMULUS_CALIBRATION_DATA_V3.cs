using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Romulus calibration block ("CalibrationData.Romulus") of old IS2 files, version 3.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ROMULUS_CALIBRATION_DATA_V3
    {
        /// <summary>Version of the block; 0 when no block is present.</summary>
        public uint version;
        /// <summary>Temperature limits of the calibration.</summary>
        public ROMULUS_OVERALL_CAL_DATA overallCalData;
    }
}
