namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gemini conversions between temperatures and measured energy counts under given emissivity,
    /// background temperature and transmission.
    /// </summary>
    public interface ImageTemperatureSource_GeminiSpecific
    {
        /// <summary>Energy count the sensor measures for an object at tempC.</summary>
        int ComputePMeasured(int calRangeIndex, double tempC, double em, double bgTempC, double tr);

        /// <summary>Object temperature in Celsius for a measured energy count.</summary>
        double ComputeTempC(int calRangeIndex, int Pmeasured, double em, double bgTempC, double tr);
    }
}
