/*
 * Interfaces describe a camera calibration range: its index, limits in Kelvin and in Celsius,
 * picture size, frame rate and a label for a chosen unit. The Phantom interface extends the base,
 * repeats each member and adds Congruence. A class with one public member per name satisfies both
 * declarations at once.
 */
using System.Drawing;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public interface CalibrationRangeInfo_Interface
    {
        int CalibRangeIndex { get; }
        /// <summary>
        /// Kelvin here, Celsius in CalRange_MinC and CalRange_MaxC; 0 °C is 273.15 K.
        /// </summary>
        double TminKelvin { get; }
        double TmaxKelvin { get; }
        double ApertureIndex { get; }
        string Description { get; }
        Size Resolution { get; }
        int FramesPerSecond { get; }
        string GetDisplayLabel(TEMP_UNIT units);
        double CalRange_MinC { get; }
        double CalRange_MaxC { get; }
        double DisplayRange_MinC { get; }
        double DisplayRange_MaxC { get; }
    }

    public enum Phantom_CalibrationRangeCongruence
    {
        /// <summary>
        /// 0 is the default when no congruence is known.
        /// </summary>
        UNKONWN = 0,
        BEST_WITH_CURRENT_OPTIC = 1,
        BEST_WITH_ALTERNATE_OPTIC = 2,
        GOOD_WITH_SAME_OPTIC_TYPE = 3,
        WRONG_GENERATED_WITH_DIFFERENT_OPTIC_TYPE = 4,
    }

    public interface Phantom_CalibrationRangeInfo_Interface : CalibrationRangeInfo_Interface
    {
        int CalibRangeIndex { get; }
        double TminKelvin { get; }
        double TmaxKelvin { get; }
        double ApertureIndex { get; }
        Phantom_CalibrationRangeCongruence Congruence { get; }
        string Description { get; }
        Size Resolution { get; }
        int FramesPerSecond { get; }
        string GetDisplayLabel(TEMP_UNIT units);
        double CalRange_MinC { get; }
        double CalRange_MaxC { get; }
        double DisplayRange_MinC { get; }
        double DisplayRange_MaxC { get; }
    }
}
