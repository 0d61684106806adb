using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Romulus calibration block ("CalibrationData.Romulus") of old IS2 files, version 2.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ROMULUS_CALIBRATION_DATA_V2
    {
    }
}
