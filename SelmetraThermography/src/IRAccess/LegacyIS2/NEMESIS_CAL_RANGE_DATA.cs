using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// The one calibration range of a Nemesis camera.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NEMESIS_CAL_RANGE_DATA
    {
        /// <summary>Lowest calibrated temperature, °C.</summary>
        public float calRangeMinTempC;
        /// <summary>Highest calibrated temperature, °C.</summary>
        public float calRangeMaxTempC;
    }
}
