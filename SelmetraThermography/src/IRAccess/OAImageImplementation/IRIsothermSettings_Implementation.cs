using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Isotherm view over the palette data of the default single frame in a shared source map. Both
    /// boundaries are always enabled, and inversion and single-boundary toggles do nothing. The
    /// color choice and the boundaries are written into the stored palette data.
    /// </summary>
    public class IRIsothermSettings_Implementation : IRIsothermSettings, IRTempRange
    {
        /// <summary>
        /// Source for the IR_PALETTE_DATA_VP image data that represents all frames
        /// </summary>
        /// <remarks>
        /// Hold onto the source map. We continue to monitor it and we also change it
        /// through our .Set functions.
        /// </remarks>
        private Dictionary<string, object> _sourceData = null;

        /// <summary>
        /// TEMP_UNIT value used for returning temp values to the caller
        /// </summary>
        private TEMP_UNIT _tempUnits = TEMP_UNIT.CELSIUS;

        /// <summary>
        /// CalibrationInfo object used to determine absolute temp ranges based on current
        /// CalibrationInfo.CalibrationRangeId value
        /// </summary>
        private CalibrationInfo _calData;


        /// <summary>
        /// This returns null when calInfo is null, so callers must check before use.
        /// </summary>
        public static IRIsothermSettings_Implementation New(Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            IRIsothermSettings_Implementation instance = null;
            if (calInfo != null)
            {
                instance = new IRIsothermSettings_Implementation();
                instance.LoadFrom(sourceData, calInfo);
            }
            return instance;
        }

        private bool LoadFrom(Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            // The map is held by reference, so color and boundary changes go into the caller's
            // source map.
            _sourceData = sourceData;
            _calData = calInfo;

            return true;
        }

        #region IRIsothermSettings


        public event PropertyChangedEventHandler PropertyChanged;


        #region IRTempRange

        /// <summary>
        /// //Interface which represents the adjustable temperature range (which may include the hotspot isotherm, cold spot isotherm and color alarm)
        /// </summary>
        public IRTempRange TempRange
        {
            get
            {
                // This object is its own temperature range, so both share one state and one
                // PropertyChanged event.
                return this;
            }
        }

        #endregion


        /// <summary>
        /// IR palette implementation for isotherm settings is not object oriented.  
        /// There is no separate palette object that application of isotherm settings applies to, so this property
        /// will always return null
        /// </summary>
        public IRPalette Palette
        {
            get
            {
                //Using IR palettes to manipulate color alarm settings is not object oriented
                return null;
            }
        }

        /// <summary>
        /// Color fill color used for isotherm mode
        /// </summary>
        /// <remarks>
        /// Color is applicable only for IsothermMode
        /// </remarks>
        public System.Drawing.Color IsothermColor
        {
            get
            {
                System.Drawing.Color alarmColor = System.Drawing.Color.Black;
                // Unrecognised choices fall back to black.
                switch (PaletteData.isothermColorChoice)
                {
                    case IsothermColorChoice.ICC_RED:
                        alarmColor = System.Drawing.Color.Red;
                        break;
                    case IsothermColorChoice.ICC_BLACK:
                        alarmColor = System.Drawing.Color.Black;
                        break;
                    case IsothermColorChoice.ICC_WHITE:
                        alarmColor = System.Drawing.Color.White;
                        break;
                    case IsothermColorChoice.ICC_CUSTOM:
                        // The stored int is read as a full ARGB value, alpha included.
                        alarmColor = System.Drawing.Color.FromArgb(PaletteData.isothermColorRGB);
                        break;
                }
                return alarmColor;
            }

            set
            {
                bool modified = false;

                IR_PALETTE_DATA_VGPB currentPalleteData = null;
                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, ref _sourceData, out currentPalleteData
                    );

                IsothermColorChoice isothermChoice = IsothermColorChoice.ICC_CUSTOM;
                // Color.Equals compares the known-color identity as well as the ARGB value. A
                // color built with FromArgb that has red's value is therefore not equal to
                // Color.Red and is stored as a custom color.
                if (value.Equals(System.Drawing.Color.Red))
                {
                    isothermChoice = IsothermColorChoice.ICC_RED;
                }
                else if (value.Equals(System.Drawing.Color.Black))
                {
                    isothermChoice = IsothermColorChoice.ICC_BLACK;
                }
                else if (value.Equals(System.Drawing.Color.White))
                {
                    isothermChoice = IsothermColorChoice.ICC_WHITE;
                }
                else
                {
                    //Isotherm color set to a custom color choice
                    if (currentPalleteData.isothermColorRGB != value.ToArgb())
                    {
                        modified = true;
                        currentPalleteData.isothermColorRGB = value.ToArgb();
                    }
                }

                if (currentPalleteData.isothermColorChoice != isothermChoice)
                {
                    modified = true;
                }
                // The choice is assigned every time; the comparisons only decide whether listeners
                // hear about it. The event fires when either the RGB or the choice changed.
                currentPalleteData.isothermColorChoice = isothermChoice;

                if (modified && PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Isotherm.IsothermColor"));
                }
            }
        }
        /// <summary>
        /// Checks if the specified IR 2.5 isotherm color choice is supported in earlier IR Access releases.
        /// </summary>
        /// <param name="choice"></param>
        /// <returns></returns>
        public static bool IsValidIsothermColorChoice(IsothermColorChoice choice)
        {
            // Only these four choices are accepted. Any other enum value, including an integer
            // cast outside the defined range, returns false.
            if (choice != IsothermColorChoice.ICC_RED && choice != IsothermColorChoice.ICC_BLACK && choice != IsothermColorChoice.ICC_WHITE && choice != IsothermColorChoice.ICC_CUSTOM)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Units only affect conversion of boundary values in and out. Storage stays in Celsius,
        /// and no event is raised.
        /// </summary>
        public TEMP_UNIT TempUnits
        {
            get
            {
                return _tempUnits;
            }

            set
            {
                _tempUnits = value;
            }
        }

        /// <summary>
        /// Legal lower limit for setting low temperature boundary value
        /// </summary>
        public double LowBoundaryTempLimit
        {
            // Limits come from the calibration display range in the current units. Setters here do
            // not clamp to them.
            get { return _calData.GetDisplayRangeMinTemp(_tempUnits); }
        }

        /// <summary>
        /// Legal upper limit for setting high temperature boundary value
        /// </summary>
        public double HighBoundaryTempLimit
        {
            get { return _calData.GetDisplayRangeMaxTemp(_tempUnits); }
        }

        /// <summary>
        /// Lower range of color alarm settings, expressed in TempUnits
        /// </summary>
        /// <remarks>
        /// This value can be set using the ISetProperties.TempRange property
        /// </remarks>
        public double GetLowBoundaryTemp()
        {
            // These boundaries are the same tempAlarmRangeMinTempC and tempAlarmRangeMaxTempC
            // palette fields that the color alarm settings use.
            double lowBoundary = (double)PaletteData.tempAlarmRangeMinTempC;
            return TemperatureMath.ConvertTemperatureUnits(lowBoundary, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Set lower boundary temperature to the target value.
        /// </summary>
        /// <param name="newTemp"></param>
        /// <returns>The resulting boundary temperature value</returns>
        public double SetLowBoundaryTemp(double newTemp)
        {
            // Kept in Celsius as float. For example, with Fahrenheit units 32 is stored as 0. The
            // compare below uses the rounded value, so a request that rounds to the stored value
            // raises no event.
            float newTempAsC = (float)TemperatureMath.ConvertTemperatureUnits(newTemp, _tempUnits, TEMP_UNIT.CELSIUS);

            bool modified = false;
            if (PaletteData.tempAlarmRangeMinTempC != newTempAsC)
            {
                PaletteData.tempAlarmRangeMinTempC = newTempAsC;
                modified = true;
            }

            if (modified && PropertyChanged != null )
            {
                // The "Isotherm." prefix keeps these notifications apart from the color alarm's
                // "ColorAlarm." names.
                PropertyChanged(this, new PropertyChangedEventArgs("Isotherm.LowBoundaryTemp"));
            }

            // Returns the stored value after the Celsius float round trip, which may differ
            // slightly from newTemp.
            return TemperatureMath.ConvertTemperatureUnits((double)PaletteData.tempAlarmRangeMinTempC, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Upper range of color alarm, expressed in TempUnits
        /// </summary>
        /// <remarks>
        /// This value can be set using the ISetProperties.TempRange property
        /// </remarks>
        public double GetHighBoundaryTemp()
        {
            double highBoundary = (double)PaletteData.tempAlarmRangeMaxTempC;
            return TemperatureMath.ConvertTemperatureUnits(highBoundary, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Set upper boundary temperature to the target value.
        /// </summary>
        /// <param name="newTemp"></param>
        /// <returns>The resulting boundary temperature value</returns>
        public double SetHighBoundaryTemp(double newTemp)
        {
            // Same conversion as the low boundary; an unchanged float raises no HighBoundaryTemp
            // event.
            float newTempAsC = (float)TemperatureMath.ConvertTemperatureUnits(newTemp,
                _tempUnits, TEMP_UNIT.CELSIUS);

            bool modified = false;
            if (PaletteData.tempAlarmRangeMaxTempC != newTempAsC)
            {
                PaletteData.tempAlarmRangeMaxTempC = newTempAsC;
                modified = true;
            }

            if (modified && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Isotherm.HighBoundaryTemp"));
            }

            return TemperatureMath.ConvertTemperatureUnits((double)PaletteData.tempAlarmRangeMaxTempC, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Indicates whether inversion is supported.
        /// Always returns false for isotherm settings.
        /// </summary>
        public bool SupportsInversion
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// Indicates whether isotherm upper and lower boundaries can be toggled independently
        /// When true, EnableLowBoundary() and EnableHighBoundary() can be called
        /// 
        /// Always false for isotherm settings
        /// </summary>
        public bool SupportsSingleBoundary
        {
            get
            {
                //Isotherm lower and upper bounds cannot be enabled separately
                return false;
            }
        }

        /// <summary>
        /// Indicates whether color alarm is currently inverted
        /// Always false for isotherm settings 
        /// </summary>
        public bool IsInverted
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// NoOp for isotherm settings 
        /// </summary>
        public void Invert()
        {
            return;
        }

        /// <summary>
        /// Indicates whether low boundary is currently enabled
        /// Always enabled for isotherm settings
        /// </summary>
        public bool IsLowBoundaryEnabled
        {
            get
            {
                //Low boundary is always enabled for isothermal settings
                return true;
            }
        }

        /// <summary>
        /// Indicates whether high boundary is currently enabled
        /// Always enabled for isotherm settings
        /// </summary>
        public bool IsHighBoundaryEnabled
        {
            get
            {
                //High boundary is always enabled for isothermal settings
                return true;
            }
        }

        /// <summary>
        /// NoOp for isotherm settings 
        /// </summary>
        public void EnableLowBoundary(bool enable)
        {
            //NoOp
            return;
        }

        /// <summary>
        /// NoOp for isotherm settings 
        /// </summary>
        public void EnableHighBoundary(bool enable)
        {
            //NoOp
            return;
        }


        /// <summary>
        /// Get the range over which the user can adjust the high boundary
        /// 
        /// Constrained: adjustments will be nudge, coupled with each other (if the top of the range is pushed up, the bottom of the range will be nudged up first). This guarantees the span will not be collapsed
        /// Unconstrained: adjustments will adjust the low boundary independently such that the span can be collapsed
        /// 
        /// </summary>
        /// <remarks>
        /// The returned range may not be valid to set if the color alarm is not enabled
        /// </remarks>
        public void GetAdjustmentIntervalForHighBoundary(bool constrained, out double boundaryLowerLimit, out double boundaryUpperLimit)
        {
            //Eliminate impossible boundaryLowerLimit/limit values
            boundaryLowerLimit = boundaryUpperLimit = 0;

            return;
        }

        /// <summary>
        /// Get the range over which the user can adjust the low boundary
        /// 
        /// Constrained: adjustments will be nudge, coupled with each other (if the top of the range is pushed up, the bottom of the range will be nudged up first). This guarantees the span will not be collapsed
        /// Unconstrained: adjustments will adjust the low boundary independently such that the span can be collapsed
        /// 
        /// </summary>
        /// <remarks>
        /// The returned range may not be valid to set if the color alarm is not enabled
        /// </remarks>
        public void GetAdjustmentIntervalForLowBoundary(bool constrained, out double boundaryLowerLimit, out double boundaryUpperLimit)
        {
            //Eliminate impossible boundaryLowerLimit/limit values
            boundaryLowerLimit = boundaryUpperLimit = 0;

            return;
        }

        /// <summary>
        /// Determine target's temperature position within valid temperature range bounds.
        /// Returns -1 if temperature is below valid range, 0 if temp is within valid range, +1 if temperature is above valid range
        /// </summary>
        /// <param name="temp"></param>
        /// <param name="tempUnits"></param>
        /// <returns></returns>
        public int GetTempLocationWithinRange([In]double temp, [In]TEMP_UNIT tempUnits)
        {
            //Impossible case here, returning 0.
            //the concept isn't needed at this level.
            return 0;
        }

        public float MinSpan
        {
            get { return 0.1f; }
        }
        #endregion

        /// <summary>
        /// Current IR IR_PALETTE_DATA_VGPB data
        /// </summary>
        private IR_PALETTE_DATA_VGPB PaletteData
        {
            // This is looked up again on every access and never cached, so each read reflects the
            // current contents of _sourceData.
            get
            {
                IR_PALETTE_DATA_VGPB currentPaletteData = null;
                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, ref _sourceData, out currentPaletteData
                    );
                return currentPaletteData;
            }
        }
    }

}
