using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Temperature limits of a Romulus calibration, as stored in old IS2 files.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ROMULUS_OVERALL_CAL_DATA
    {
        /// <summary>Lowest temperature of the calibration model, °C.</summary>
        public float minModelTempC;
        /// <summary>Highest temperature of the calibration model, °C.</summary>
        public float maxModelTempC;
        /// <summary>Lowest displayable temperature, °C.</summary>
        public float minDisplayableTempC;
        /// <summary>Highest displayable temperature, °C.</summary>
        public float maxDisplayableTempC;
        /// <summary>Lowest temperature the camera was calibrated at, °C.</summary>
        public float lowestCalTempC;
        /// <summary>Highest temperature the camera was calibrated at, °C.</summary>
        public float highestCalTempC;
    }
}
