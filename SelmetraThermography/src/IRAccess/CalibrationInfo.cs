namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Temperature limits of a camera's calibration, in the unit asked for.
    /// </summary>
    public interface CalibrationInfo
    {
        /// <summary>Lowest calibrated temperature.</summary>
        double GetCalibrationRangeMinTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Highest calibrated temperature.</summary>
        double GetCalibrationRangeMaxTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Lowest temperature that can be displayed.</summary>
        double GetDisplayRangeMinTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Highest temperature that can be displayed.</summary>
        double GetDisplayRangeMaxTemp(TEMP_UNIT desiredTempUnits);
    }
}
