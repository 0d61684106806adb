/*
 * Turns calibration data into one range descriptor per entry of calRangesInfo, keeping the limits
 * in Kelvin and converting them back to Celsius or another unit on each read. Each descriptor
 * carries the camera resolution and frame rate passed to Load. The display range reuses the
 * calibration limits but caps the lower bound at 0 °C. GetDisplayLabel combines resolution, frame
 * rate and rounded limits into one text label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    internal class Streaming_CalibrationRangeInfo : CalibrationRangeInfo_Interface
    {
        private String _description = String.Empty;
        private int _calibRangeIndex;
        private double _TminKelvin;
        private double _TmaxKelvin;
        private double _apertureIndex;
        private UInt32 _framesPerSecond;
        private Size _cameraNativeResolution;




        /// <summary>
        /// Produces one entry per calRangesInfo element, in order, with its list position as
        /// CalibRangeIndex; an empty input gives an empty list. Every entry shares the given
        /// resolution and fps, with aperture 0 and an empty description.
        /// </summary>
        public static List<CalibrationRangeInfo_Interface> Load(Size cameraNativeResolution, UInt32 fps, Selmetra.Thermography.IRAccess.ProtocolBuffers.CALIBRATION_DATA_VGPB calData)
        {
            List<CalibrationRangeInfo_Interface> calInfo = null;
            calInfo = new List<CalibrationRangeInfo_Interface>();
            for(int calIdx=0; calIdx < calData.calRangesInfo.Count; calIdx++)
            {
                Streaming_CalibrationRangeInfo calRangeinfo = new Streaming_CalibrationRangeInfo();
                calRangeinfo._cameraNativeResolution = cameraNativeResolution;
                calRangeinfo._calibRangeIndex = calIdx;
                // Stored in Kelvin, so the Celsius getters convert back through TemperatureMath on
                // every read.
                calRangeinfo._TmaxKelvin = TemperatureMath.ConvertTemperatureUnits(calData.calRangesInfo[calIdx].calRangeMaxTempC, TEMP_UNIT.CELSIUS, TEMP_UNIT.KELVIN);
                calRangeinfo._TminKelvin = TemperatureMath.ConvertTemperatureUnits(calData.calRangesInfo[calIdx].calRangeMinTempC, TEMP_UNIT.CELSIUS, TEMP_UNIT.KELVIN);
                calRangeinfo._apertureIndex = 0;
                calRangeinfo._description = "";
                calRangeinfo._framesPerSecond = fps;

                calInfo.Add(calRangeinfo);
            }

            return calInfo;
        }


        public int CalibRangeIndex
        {
            get { return this._calibRangeIndex; }
        }


        public double TminKelvin
        {
            get { return this._TminKelvin; }
        }


        public double TmaxKelvin
        {
            get { return this._TmaxKelvin; }
        }


        public double CalRange_MinC
        {
            get
            {
                return TemperatureMath.ConvertTemperatureUnits(this._TminKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
            }
        }


        public double CalRange_MaxC
        {
            get
            {
                return TemperatureMath.ConvertTemperatureUnits(this._TmaxKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
            }
        }


        /// <summary>
        /// Caps the lower display bound at 0 °C, so a range starting at 10 °C shows 0 while one
        /// starting at -20 °C keeps -20. The upper bound is not capped.
        /// </summary>
        public double DisplayRange_MinC
        {
            get
            {
                double dispRangeMinC = TemperatureMath.ConvertTemperatureUnits(this._TminKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                if (dispRangeMinC  > 0.0)
                    dispRangeMinC = 0.0;
                return dispRangeMinC;
            }
        }


        public double DisplayRange_MaxC
        {
            get
            {
                return TemperatureMath.ConvertTemperatureUnits(this._TmaxKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
            }
        }


        public double ApertureIndex
        {
            get { return this._apertureIndex; }
        }


        public String Description
        {
            get { return this._description; }
        }


        public System.Drawing.Size Resolution
        {
            get { return this._cameraNativeResolution; }
        }


        public int FramesPerSecond
        {
            get { return (int)this._framesPerSecond; }
        }


        /// <summary>
        /// Each limit is converted to the requested unit and rounded to a whole number by F0. A
        /// 640×480 range at 30 fps spanning -20.4 to 120.6 gives "640x480 @ 30, (-20..121)".
        /// </summary>
        public String GetDisplayLabel(TEMP_UNIT units)
        {
            double tMinConverted = TemperatureMath.ConvertTemperatureUnits(this.TminKelvin, TEMP_UNIT.KELVIN, units);
            double tMaxConverted = TemperatureMath.ConvertTemperatureUnits(this.TmaxKelvin, TEMP_UNIT.KELVIN, units);

            String tempString = "(" + tMinConverted.ToString("F0") + ".." + tMaxConverted.ToString("F0") + ")";

            return this.Resolution.Width + "x" + this.Resolution.Height + " @ " + this.FramesPerSecond + ", " + tempString;
        }

    /// <summary>
    /// Adds 0.15 only when the value has no fractional part, so 273 becomes 273.15 while 273.15 or
    /// 273.5 is returned unchanged.
    /// </summary>
    private static double AdjustKelvinTemperature(double kelvinTemp)
    {
      // SP0 would sometimes end in .0, meaning there would be two Sp0s with the same name.  Appending a .15 prevents this messiness.
      if(kelvinTemp % 1 == 0)
        kelvinTemp += .15;
      return kelvinTemp;
    }
    };
}
