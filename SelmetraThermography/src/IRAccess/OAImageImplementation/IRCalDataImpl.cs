/*
 * Adapts three calibration record formats to the common CalibrationInfo type.
 * IRCalData_Factory.New picks a wrapper by runtime type: a CALIBRATION_DATA_VGPB goes to
 * IRCalData_Gemini, and any other object is tried first as a ROMULUS_CALIBRATION_DATA_V3 and then
 * as a NEMESIS_CALIBRATION_DATA_V1. Null comes back when nothing matches. Each wrapper stores its
 * record when built and answers range queries from it on demand. It reads limits stored in Celsius
 * and converts them to the caller's unit with TemperatureMath.ConvertTemperatureUnits.
 */
using System;
using System.Runtime.InteropServices;
using ProtoBuf;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    public class IRCalData_Factory
    {
        /// <summary>
        /// A null source returns null. For an unrecognised type the failing casts throw
        /// InvalidCastException, and the empty catch blocks swallow it so the next format can be
        /// tried.
        /// </summary>
        public static CalibrationInfo New(Object calDataSrc)
        {
            CalibrationInfo newCalInfo = null;
            if (calDataSrc != null)
            {
                CALIBRATION_DATA_VGPB calDataBuffer = (calDataSrc as CALIBRATION_DATA_VGPB);
                if (calDataBuffer != null)
                {
                    // The as-test has already proved the type, so this cast cannot fail and the
                    // Gemini path needs no try/catch.
                    newCalInfo = IRCalData_Gemini.New((CALIBRATION_DATA_VGPB)calDataSrc);
                }
                else
                {
                    try
                    {
                        // Any exception from the cast or from building the wrapper is discarded
                        // here; newCalInfo then stays null and the Nemesis cast is attempted.
                        newCalInfo = IRCalData_Romulus.New((ROMULUS_CALIBRATION_DATA_V3)calDataSrc);
                    }
                    catch
                    {
                    }
                    if (newCalInfo == null)
                    {
                        try
                        {
                            newCalInfo = IRCalData_Nemesis.New((NEMESIS_CALIBRATION_DATA_V1)calDataSrc);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Null here means the source matched none of the three formats; for example, a string
            // passed in falls through both catch blocks.
            return newCalInfo;
        }

    }

    /// <summary>
    /// Holds a list of calibration ranges. Every getter takes its minimum from the first entry and
    /// its maximum from the last, so the result spans the whole list only if the entries run from
    /// coldest to hottest.
    /// </summary>
    public class IRCalData_Gemini : CalibrationInfo
    {
        private CALIBRATION_DATA_VGPB _calDataBuffer = null;

        /// <summary>
        /// Unlike the factory, this returns an instance for any non-null source. If the source is
        /// not a CALIBRATION_DATA_VGPB, the buffer stays null and every getter falls back to 0 °C
        /// before conversion.
        /// </summary>
        public static new IRCalData_Gemini New(Object calDataSrc)
        {
            IRCalData_Gemini newCalData = null;
            if (calDataSrc != null)
            {
                CALIBRATION_DATA_VGPB calDataBuffer = (calDataSrc as CALIBRATION_DATA_VGPB);

                newCalData = new IRCalData_Gemini();
                if (calDataBuffer != null)
                {
                    newCalData.LoadFrom(calDataBuffer);
                }
            }
            return (newCalData);
        }

        private bool LoadFrom(CALIBRATION_DATA_VGPB calDataBuffer)
        {
            this._calDataBuffer = calDataBuffer;
            return(true);
        }

        public double GetCalibrationRangeMinTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double minCalTemp = 0.0;
            
            // With a null buffer or an empty range list, the result is 0 °C passed through the
            // unit conversion rather than an exception.
            if ((this._calDataBuffer != null) && (this._calDataBuffer.calRangesInfo.Count > 0))
            {
                minCalTemp = this._calDataBuffer.calRangesInfo[0].calRangeMinTempC;
            }
            minCalTemp = TemperatureMath.ConvertTemperatureUnits(minCalTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minCalTemp);
        }

        public double GetCalibrationRangeMaxTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double maxCalTemp = 0.0;

            if ((this._calDataBuffer != null) && (this._calDataBuffer.calRangesInfo.Count > 0))
            {
                // Example: ranges [-20..120] and [100..650] give a calibration span of -20 to 650
                // °C, the first range's minimum and the last range's maximum.
                maxCalTemp = this._calDataBuffer.calRangesInfo[this._calDataBuffer.calRangesInfo.Count - 1].calRangeMaxTempC;
            }
            maxCalTemp = TemperatureMath.ConvertTemperatureUnits(maxCalTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxCalTemp);
        }

        public double GetDisplayRangeMinTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double minDisplayTemp = 0.0;

            if ((this._calDataBuffer != null) && (this._calDataBuffer.calRangesInfo.Count > 0))
            {
                minDisplayTemp = this._calDataBuffer.calRangesInfo[0].minDisplayableTempC;
            }
            minDisplayTemp = TemperatureMath.ConvertTemperatureUnits(minDisplayTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minDisplayTemp);
        }

        public double GetDisplayRangeMaxTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double maxDisplayTemp = 0.0;

            if ((this._calDataBuffer != null) && (this._calDataBuffer.calRangesInfo.Count > 0))
            {
                maxDisplayTemp = this._calDataBuffer.calRangesInfo[this._calDataBuffer.calRangesInfo.Count - 1].maxDisplayableTempC;
            }
            maxDisplayTemp = TemperatureMath.ConvertTemperatureUnits(maxDisplayTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxDisplayTemp);
        }

        public double GetBackgroundTemp_Min([In] TEMP_UNIT desiredTempUnits)
        {
            double minBackgroundTemp = 0.0;

            if ((this._calDataBuffer != null) && (this._calDataBuffer.calRangesInfo.Count > 0))
            {
                // Background limits reuse the calibration-range fields, so they equal
                // GetCalibrationRangeMinTemp and GetCalibrationRangeMaxTemp for the same unit.
                minBackgroundTemp = this._calDataBuffer.calRangesInfo[0].calRangeMinTempC;
            }
            minBackgroundTemp = TemperatureMath.ConvertTemperatureUnits(minBackgroundTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minBackgroundTemp);
        }

        public double GetBackgroundTemp_Max([In] TEMP_UNIT desiredTempUnits)
        {
            double maxBackgroundTemp = 0.0;

            if ((this._calDataBuffer != null) && (this._calDataBuffer.calRangesInfo.Count > 0))
            {
                maxBackgroundTemp = this._calDataBuffer.calRangesInfo[this._calDataBuffer.calRangesInfo.Count - 1].calRangeMaxTempC;
            }
            maxBackgroundTemp = TemperatureMath.ConvertTemperatureUnits(maxBackgroundTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxBackgroundTemp);
        }
    }

    /// <summary>
    /// Wraps a record with a single calRangeData block. Calibration, display and background queries
    /// all read its calRangeMinTempC and calRangeMaxTempC, so the three min/max pairs are
    /// identical.
    /// </summary>
    public class IRCalData_Nemesis : CalibrationInfo
    {
        private bool _initialized = false;
        private NEMESIS_CALIBRATION_DATA_V1 _calDataBuffer;

        /// <summary>
        /// The direct cast throws InvalidCastException for a source of another type, and the
        /// factory relies on that throw to detect a mismatch. A null source returns null.
        /// </summary>
        public static new IRCalData_Nemesis New(Object calDataSrc)
        {
            IRCalData_Nemesis newCalData = null;
            if (calDataSrc != null)
            {
                NEMESIS_CALIBRATION_DATA_V1 calDataBuffer = (NEMESIS_CALIBRATION_DATA_V1)calDataSrc;

                newCalData = new IRCalData_Nemesis();
                newCalData.LoadFrom(calDataBuffer);
            }
            return (newCalData);
        }

        private bool LoadFrom(NEMESIS_CALIBRATION_DATA_V1 calDataBuffer)
        {
            this._calDataBuffer = calDataBuffer;
            this._initialized = true;
            return (true);
        }

        public double GetCalibrationRangeMinTemp([In] TEMP_UNIT desiredTempUnits)
        {
            // These getters read _calDataBuffer directly, so they need an instance built by New
            // from a non-null record.
            double minCalTemp = TemperatureMath.ConvertTemperatureUnits((double)this._calDataBuffer.calRangeData.calRangeMinTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minCalTemp);
        }

        public double GetCalibrationRangeMaxTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double maxCalTemp = TemperatureMath.ConvertTemperatureUnits((double)this._calDataBuffer.calRangeData.calRangeMaxTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxCalTemp);
        }

        public double GetDisplayRangeMinTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double minDisplayTemp = TemperatureMath.ConvertTemperatureUnits(this._calDataBuffer.calRangeData.calRangeMinTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minDisplayTemp);
        }

        public double GetDisplayRangeMaxTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double maxDisplayTemp = TemperatureMath.ConvertTemperatureUnits(this._calDataBuffer.calRangeData.calRangeMaxTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxDisplayTemp);
        }

        public double GetBackgroundTemp_Min([In] TEMP_UNIT desiredTempUnits)
        {
            double minBackgroundTemp = TemperatureMath.ConvertTemperatureUnits(this._calDataBuffer.calRangeData.calRangeMinTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minBackgroundTemp);
        }

        public double GetBackgroundTemp_Max([In] TEMP_UNIT desiredTempUnits)
        {
            double maxBackgroundTemp = TemperatureMath.ConvertTemperatureUnits(this._calDataBuffer.calRangeData.calRangeMaxTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxBackgroundTemp);
        }
    }

    /// <summary>
    /// Wraps a record whose overallCalData block holds separate model, displayable and
    /// lowest/highest calibration temperatures, each pair exposed through its own getters.
    /// </summary>
    public class IRCalData_Romulus : CalibrationInfo
    {
        private ROMULUS_CALIBRATION_DATA_V3 _calDataBuffer;

        /// <summary>
        /// The source is stored without any check.
        /// </summary>
        public static new IRCalData_Romulus New(ROMULUS_CALIBRATION_DATA_V3 calDataSrc)
        {
            // Construction cannot fail here, so once the factory's cast succeeds the Romulus
            // branch yields a non-null result and Nemesis is not tried.
            IRCalData_Romulus newCalData = new IRCalData_Romulus();
            newCalData.LoadFrom(calDataSrc);
            return (newCalData);
        }

        private bool LoadFrom(ROMULUS_CALIBRATION_DATA_V3 calDataSrc)
        {
            this._calDataBuffer = calDataSrc;
            return (true);
        }

        public double GetCalibrationRangeMinTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double minCalTemp = TemperatureMath.ConvertTemperatureUnits((double)this._calDataBuffer.overallCalData.minModelTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minCalTemp);
        }

        public double GetCalibrationRangeMaxTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double maxCalTemp = TemperatureMath.ConvertTemperatureUnits((double)this._calDataBuffer.overallCalData.maxModelTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxCalTemp);
        }

        public double GetDisplayRangeMinTemp([In] TEMP_UNIT desiredTempUnits)
        {
            // The display range is pulled 0.01 °C inward at both ends before conversion: stored
            // limits of -20 and 350 °C come back as -19.99 and 349.99 °C.
            double adjustTemp = this._calDataBuffer.overallCalData.minDisplayableTempC + 0.01;
            double minDisplayTemp = TemperatureMath.ConvertTemperatureUnits(adjustTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minDisplayTemp);
        }

        public double GetDisplayRangeMaxTemp([In] TEMP_UNIT desiredTempUnits)
        {
            double adjustTemp = this._calDataBuffer.overallCalData.maxDisplayableTempC - 0.01;
            double maxDisplayTemp = TemperatureMath.ConvertTemperatureUnits(adjustTemp, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxDisplayTemp);
        }

        public double GetBackgroundTemp_Min([In] TEMP_UNIT desiredTempUnits)
        {
            // Background limits come from lowestCalTempC and highestCalTempC, not from the model
            // limits used by the calibration-range getters.
            double minBackgroundTemp = TemperatureMath.ConvertTemperatureUnits((double)this._calDataBuffer.overallCalData.lowestCalTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (minBackgroundTemp);
        }

        public double GetBackgroundTemp_Max([In] TEMP_UNIT desiredTempUnits)
        {
            double maxBackgroundTemp = TemperatureMath.ConvertTemperatureUnits((double)this._calDataBuffer.overallCalData.highestCalTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);

            return (maxBackgroundTemp);
        }
    }
}
