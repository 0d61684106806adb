/*
 * Holds one set of emissivity, background temperature and transmissivity as an
 * EmissivityBGTempTransmission. The background temperature is kept in Celsius and converted
 * through TemperatureMath on every get and set. Instances come only from New, and the setters
 * change the stored values in place. The three temperature conversion methods compute nothing and
 * return NaN.
 */
using System;


namespace Selmetra.Thermography.IRAccess.Utilities
{
    public class EBTShim : EmissivityBGTempTransmission
    {

        public static EBTShim New(double emissivity, double backgroundTempInCelsius,
            double transmissivity)
        {
            
            EBTShim ebtShim = new EBTShim(emissivity, backgroundTempInCelsius, transmissivity);

            return ebtShim;
        }

        /// <summary>
        /// The only constructor overwrites these initial values, so every instance holds what was
        /// passed to New.
        /// </summary>
        double _emissivity = 1.0;
        double _backgroundTempInCelsius = -274.15;
        double _transmissivity = 1.0;
                                       
        private EBTShim(double emissivity, double backgroundTempInCelsius, double transmissivity)
        {
            _emissivity = emissivity;
            _backgroundTempInCelsius = backgroundTempInCelsius;
            _transmissivity = transmissivity;
        }

        public double GetEmissivity()
        {
            return _emissivity;
        }

        public double SetEmissivity(double newEmissivity)
        {
            _emissivity = newEmissivity;
            return _emissivity;
        }

        public double GetBackgroundTemp(TEMP_UNIT desiredTempUnits)
        {
            return TemperatureMath.ConvertTemperatureUnits(_backgroundTempInCelsius,
                TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        /// <summary>
        /// Returns newBgTemp as given, in the caller's units, not the Celsius value now stored.
        /// </summary>
        public double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits)
        {
            _backgroundTempInCelsius = TemperatureMath.ConvertTemperatureUnits(newBgTemp,
                newBgTempUnits, TEMP_UNIT.CELSIUS);

            return newBgTemp;
        }


        /// <summary>
        /// The value is stored as a double and narrowed to float here and in the setter, so
        /// precision beyond float is lost on read.
        /// </summary>
        public float GetTransmissionCorrectionCoefficient()
        {
            return (float)_transmissivity;
        }

        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff)
        {
            _transmissivity = transmissionCorrectionCoeff;
            return (float)_transmissivity;
        }

        /// <summary>
        /// Returns NaN for any arguments, as do both sensor conversion methods below.
        /// </summary>
        public double GetTemperatureValueUnderDifferentAssumptions(double temperatureC,
            double origEmiss, double origBGTemp, double origTransmission, double newEmiss, double newBGTemp,
            double newTransmission)
        {
            return Double.NaN;
        }

        public double ConvertSensorValue2TempC(int frameIndex, float sensorValue, float em, float bgTempC,
            float transmissionCoeff)
        {
            return Double.NaN;
        }

        public double ConvertTempC2SensorValue(int frameIndex, float tempC, float em, float bgTempC,
             float transmissionCoeff)
        {
            return Double.NaN;
        }

    }
}
