using System;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Contains common funcitons for manipulating IR Image temperature data.
    /// </summary>
    public static class TemperatureMath
    {
        public static Double BackgroundTemperature_LowerLimit_Celsius{ get { return(-100.0); } }

        /// <summary>
        /// converts a temperature from 1 unit to any other supported unit
        /// </summary>
        /// <param name="temp">temperature value</param>
        /// <param name="srcTU">units of the temp parameter</param>
        /// <param name="desiredTU">the units that the temp parameter should be converted to</param>
        /// <returns>temp converted from source units to desired units</returns>
        public static Double ConvertTemperatureUnits(this Double temp, TEMP_UNIT srcTU, TEMP_UNIT desiredTU)
        {
            Double result = temp;

            if (srcTU == desiredTU) // straight copy
            {
                return (result);
            }
            switch (srcTU)
            {
                case TEMP_UNIT.CELSIUS: // source units are Celsius
                    switch (desiredTU)
                    {
                        case TEMP_UNIT.KELVIN:
                            result = Math.Max(0.0, temp + 273.15);
                            break;

                        default: // case TEMP_UNIT.FAHRENHEIT:
                            result = Math.Max(-459.67, temp * (Double)1.8f + 32.0);
                            break;
                    }
                    break;


                case TEMP_UNIT.KELVIN: // source units are Kelvin
                    switch (desiredTU)
                    {
                        case TEMP_UNIT.CELSIUS:
                            result = Math.Max(-273.15, temp - 273.15);
                            break;

                        default:  // case TEMP_UNIT.FAHRENHEIT:
                            result = Math.Max(-459.67, temp * (Double)1.8f - 459.67);
                            break;
                    }
                    break;


                default:// case TEMP_UNIT.FAHRENHEIT: // source is Fahrenheit
                    switch (desiredTU)
                    {
                        case TEMP_UNIT.CELSIUS:
                            result = Math.Max(-273.15, (temp - 32.0) * 5.0 / 9.0);
                            break;

                        default:  // case TEMP_UNIT.KELVIN:
                            result = Math.Max(0.0, (temp + 459.67) * 5.0 / 9.0);
                            break;
                    }
                    break;
            }  // End switch(srcTU)

            return (result);
        }  // End double ConvertTemperatureUnits(double temp, TEMP_UNIT srcTU, TEMP_UNIT desiredTU)

        /// <summary>
        /// converts a temperature std deviation from 1 unit to any other supported unit
        /// </summary>
        /// <param name="temp">temperature std deviation</param>
        /// <param name="srcTU">units of the temp parameter</param>
        /// <param name="desiredTU">the units that the temp parameter should be converted to</param>
        /// <returns>temp converted from source units to desired units</returns>
        public static Double ConvertStdDeviationTemperatureUnits(Double temp, TEMP_UNIT srcTU, TEMP_UNIT desiredTU)
        {
            Double result = temp;

            if (srcTU == desiredTU) // straight copy
            {
                return (result);
            }
            switch (srcTU)
            {
                case TEMP_UNIT.CELSIUS: // source units are Celsius
                    switch (desiredTU)
                    {
                        case TEMP_UNIT.KELVIN:
                            result = temp;
                            break;

                        default: // case TEMP_UNIT.FAHRENHEIT:
                            result = temp * (Double)1.8f;
                            break;
                    }
                    break;


                case TEMP_UNIT.KELVIN: // source units are Kelvin
                    switch (desiredTU)
                    {
                        case TEMP_UNIT.CELSIUS:
                            result = temp;
                            break;

                        default:  // case TEMP_UNIT.FAHRENHEIT:
                            result = temp * (Double)1.8f;
                            break;
                    }
                    break;


                default:// case TEMP_UNIT.FAHRENHEIT: // source is Fahrenheit
                    switch (desiredTU)
                    {
                        case TEMP_UNIT.CELSIUS:
                            result = temp * 5.0 / 9.0;
                            break;

                        default:  // case TEMP_UNIT.KELVIN:
                            result = temp * 5.0 / 9.0;
                            break;
                    }
                    break;
            }  // End switch(srcTU)

            return (result);
        }  // End double ConvertStdDeviationTemperatureUnits(double temp, TEMP_UNIT srcTU, TEMP_UNIT desiredTU)

        /// <summary>
        /// Converts an array of temperatures from one unit to another supported unit"
        /// </summary>
        /// <param name="temp">array of temperature values</param>
        /// <param name="srcTU">units of the temp parameter</param>
        /// <param name="desiredTU">the units that the temp parameter should be converted to</param>
        /// <returns>array of temps converted to desiredTU</returns>
        public static Single[] ConvertTemperatureUnits(Single[] temp, TEMP_UNIT srcTU, TEMP_UNIT desiredTU)
        {
            int i;
            Single[] result = new Single[temp.Length];

            if (srcTU == desiredTU) // straight copy
            {
                for (i = 0; i < temp.Length; i++)
                {
                    result[i] = temp[i];
                }
            }
            else
            {
                for (i = 0; i < temp.Length; i++)
                {
                    switch (srcTU)
                    {
                        case TEMP_UNIT.CELSIUS: // source units are Celsius
                            switch (desiredTU)
                            {
                                case TEMP_UNIT.KELVIN:
                                    result[i] = (Single)Math.Max(0.0, temp[i] + 273.15);
                                    break;

                                default: // case TEMP_UNIT.FAHRENHEIT:
                                    result[i] = (Single)Math.Max(-459.67, (Double)(temp[i] * 1.8f + 32f));
                                    break;
                            }
                            break;


                        case TEMP_UNIT.KELVIN: // source units are Kelvin
                            switch (desiredTU)
                            {
                                case TEMP_UNIT.CELSIUS:
                                    result[i] = (Single)Math.Max(-273.15, temp[i] - 273.15);
                                    break;

                                default:  // case TEMP_UNIT.FAHRENHEIT:
                                    result[i] = (Single)Math.Max(-459.67, temp[i] * 1.8f - 459.67);
                                    break;
                            }
                            break;


                        default:// case TEMP_UNIT.FAHRENHEIT: // source is Fahrenheit
                            switch (desiredTU)
                            {
                                case TEMP_UNIT.CELSIUS:
                                    result[i] = (Single)Math.Max(-273.15, (Double)((temp[i] - 32f) * 5f / 9f));
                                    break;

                                default:  // case TEMP_UNIT.KELVIN:
                                    result[i] = (Single)Math.Max(0.0, (temp[i] + 459.67) * 5.0 / 9.0);
                                    break;
                            }
                            break;
                    }  // End switch(srcTU)
                }  // End for(i=0; i<temp.Length; i++)
            }  // End else[srcTU != desiredTU]

            return (result);
        }  // End float[] ConvertTemperatureUnits(float[] temp, TEMP_UNIT srcTU, TEMP_UNIT desiredTU)

    }  // End class TemperatureMath
}  // End namespace
