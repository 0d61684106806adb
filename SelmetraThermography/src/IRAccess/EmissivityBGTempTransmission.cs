namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Emissivity, background (reflected) temperature and transmission used to turn sensor
    /// readings into object temperatures.
    /// </summary>
    public interface EmissivityBGTempTransmission
    {
        /// <summary>Gets the emissivity (0..1).</summary>
        double GetEmissivity();

        /// <summary>Sets the emissivity and returns the value now in force.</summary>
        double SetEmissivity(double newEmissivity);

        /// <summary>Gets the background temperature in the given unit.</summary>
        double GetBackgroundTemp(TEMP_UNIT desiredTempUnits);

        /// <summary>Sets the background temperature, given in the given unit, and returns it.</summary>
        double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits);

        /// <summary>Gets the transmission correction coefficient (0..1).</summary>
        float GetTransmissionCorrectionCoefficient();

        /// <summary>Sets the transmission correction coefficient and returns the value now in force.</summary>
        float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff);
    }
}
