using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Color alarm view over the palette data of the default single frame in a shared source map.
    /// Boundaries are stored in Celsius and converted to and from TempUnits. Alarm state lives in
    /// one tempAlarmMode value, so enabling a boundary, inverting and choosing a range all change
    /// that one value.
    /// </summary>
    public class IRColorAlarmSettings_Implementation : IRColorAlarmSettings, IRTempRange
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
        /// This returns null when calInfo is null, so callers must check the result. sourceData is
        /// not checked here.
        /// </summary>
        public static IRColorAlarmSettings_Implementation New(Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            IRColorAlarmSettings_Implementation instance = null;
            if (calInfo != null)
            {
                instance = new IRColorAlarmSettings_Implementation();
                instance.LoadFrom(sourceData, calInfo);
            }
            return instance;
        }

        private bool LoadFrom(Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            // The map is held by reference, so mode and boundary changes made here land in the
            // caller's source map and are seen by anything else holding it.
            _sourceData = sourceData;
            _calData = calInfo;

            return true;
        }

        #region IRColorAlarmSettings
        public event PropertyChangedEventHandler PropertyChanged;

        #region IRTempRange

        /// <summary>
        /// //Interface which represents the adjustable temperature range (which may include the hotspot isotherm, cold spot isotherm and color alarm)
        /// </summary>
        public IRTempRange TempRange
        {
            get
            {
                // This object is its own temperature range, so TempRange and this instance share
                // one state and one PropertyChanged event.
                return this;
            }
        }

        #endregion


        /// <summary>
        /// IR palette implementation for color alarm settings is not object oriented.  
        /// There is no separate palette object that alarm settings apply to, so this property
        /// will always be null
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
        /// Indicates whether color alarm is enabled for 'Isotherm' mode
        /// </summary>
        public bool IsothermMode
        {
            get
            {
                // Only isotherm mode reports true; every range alarm mode and disabled report
                // false.
                return PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM;
            }

            set
            {
                // Switching off clears the mode only when isotherm is on, as EnableIsotherms does.
                if (value || IsothermMode)
                {
                    PaletteData.tempAlarmMode = value ? TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM : TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                }
            }
        }

        /// <summary>
        /// Color fill color used for isotherm mode
        /// </summary>
        /// <remarks>
        /// Color is applicable only for IsothermMode
        /// </remarks>
        public System.Drawing.Color IsothermModeColor
        {
            get
            {
                // Black is returned for any color choice not listed below.
                System.Drawing.Color alarmColor = System.Drawing.Color.Black;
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
            }
        }

        /// <summary>
        /// Gets and sets the selection for which alarm range mode is enabled
        /// </summary>
        /// <returns>ColorAlarmRangeSelection</returns>
        public ColorAlarmRangeSelection AlarmRange
        {
            get
            {
                // Modes with no matching selection, such as disabled or isotherm, fall through to
                // this default, so ColorAlarmRangeInside is also reported when no range alarm is active.
                ColorAlarmRangeSelection rangeSelection = ColorAlarmRangeSelection.ColorAlarmRangeInside;
                IR_PALETTE_DATA_VGPB currentPalleteData = null;
                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, ref _sourceData, out currentPalleteData
                    );

                if (currentPalleteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD)
                {
                    rangeSelection = ColorAlarmRangeSelection.ColorAlarmRangeAbove;
                }
                else if (currentPalleteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD)
                {
                    rangeSelection = ColorAlarmRangeSelection.ColorAlarmRangeBelow;
                }
                else if (currentPalleteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS)
                {
                    rangeSelection = ColorAlarmRangeSelection.ColorAlarmRangeInside;
                }
                else if (currentPalleteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS)
                {
                    rangeSelection = ColorAlarmRangeSelection.ColorAlarmRangeOutside;
                }

                return rangeSelection;

            }
            set
            {
                IR_PALETTE_DATA_VGPB currentPalleteData = null;                
                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, ref _sourceData, out currentPalleteData
                    );

                switch(value)
                {
                    case ColorAlarmRangeSelection.ColorAlarmRangeAbove:
                        currentPalleteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD;
                        break;
                    case ColorAlarmRangeSelection.ColorAlarmRangeBelow:
                        currentPalleteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD;
                        break;
                    case ColorAlarmRangeSelection.ColorAlarmRangeInside:
                        currentPalleteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS;
                        break;
                    case ColorAlarmRangeSelection.ColorAlarmRangeOutside:
                        currentPalleteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS;
                        break;
                    // A value outside the four named selections leaves the stored mode unchanged.
                    default:
                        //Unknown option
                        //Don't change the state
                        return;
                }

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarm.AlarmRange"));
                }
            }
        }


        /// <summary>
        /// Units only steer conversion on the way in and out. Stored boundaries stay in Celsius,
        /// and changing units raises no event.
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
            // The display range limits come from the calibration data in the current units.
            // Nothing in this class clamps boundary values to them.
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
            double lowBoundary = (double)PaletteData.tempAlarmRangeMinTempC;
            // The value is stored in Celsius and converted to the caller's units on every read.
            return TemperatureMath.ConvertTemperatureUnits(lowBoundary, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Set lower boundary temperature to the target value.
        /// </summary>
        /// <param name="newTemp"></param>
        /// <returns>The resulting boundary temperature value</returns>
        public double SetLowBoundaryTemp(double newTemp)
        {
            // Boundaries are kept in Celsius as float, whatever TempUnits is. For example, with
            // Fahrenheit units 212 is stored as 100. The narrowing cast can drop precision, so the
            // check below compares the rounded value.
            float newTempAsC = (float)TemperatureMath.ConvertTemperatureUnits(newTemp, _tempUnits, TEMP_UNIT.CELSIUS);

            bool modified = false;
            // The compare runs after conversion and rounding, so a request that lands on the
            // stored float leaves things unchanged and raises no PropertyChanged.
            if (PaletteData.tempAlarmRangeMinTempC != newTempAsC)
            {
                PaletteData.tempAlarmRangeMinTempC = newTempAsC;
                modified = true;
            }

            if(modified && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarm.LowBoundaryTemp"));
            }

            // This re-reads the stored value and converts it back, so the caller gets what was
            // actually kept. After the float round trip that can differ slightly from newTemp.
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
            // The value is stored in Celsius and converted to the caller's units on every read.
            return TemperatureMath.ConvertTemperatureUnits(highBoundary, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Set upper boundary temperature to the target value.
        /// </summary>
        /// <param name="newTemp"></param>
        /// <returns>The resulting boundary temperature value</returns>
        public double SetHighBoundaryTemp(double newTemp)
        {
            float newTempAsC = (float)TemperatureMath.ConvertTemperatureUnits(newTemp, 
                _tempUnits, TEMP_UNIT.CELSIUS);

            bool modified = true;
            if (PaletteData.tempAlarmRangeMaxTempC != newTempAsC)
            {
                PaletteData.tempAlarmRangeMaxTempC = newTempAsC;
                modified = true;
            }

            if (modified && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarm.HighBoundaryTemp"));
            }

            // This returns the stored value after the Celsius float round trip, which is not
            // always exactly newTemp.
            return TemperatureMath.ConvertTemperatureUnits((double)PaletteData.tempAlarmRangeMaxTempC, TEMP_UNIT.CELSIUS, _tempUnits);
        }

        /// <summary>
        /// Indicates whether color alarm inversion is supported by this color alarm instance
        /// </summary>
        public bool SupportsInversion
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// Indicates whether color alarm upper and lower boundaries can be toggled independently
        /// When true, EnableLowBoundary() and EnableHighBoundary() can be called
        /// </summary>
        public bool SupportsSingleBoundary
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Indicates whether color alarm is currently inverted
        /// </summary>
        /// <remarks>
        /// This property always returns false if SupportsInversion returns false
        /// </remarks>
        public bool IsInverted
        {
            get
            {
                // Inverted means any enabled range mode other than between-thresholds. Disabled
                // and isotherm report false.
                if (PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS
                    )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Invert the sense of color alarm such that:
        /// colder color alarm coloration (such as blue or Fe-rotate) maps 'inside box' when not inverted, 
        /// and 'outside box' when inverted
        /// and warmer color alarm coloration maps 'outside box' when not inverted, and 'inside box' when inverted
        /// </summary>
        /// <remarks>
        /// This function does not have effect if SupportsInversion returns false
        /// </remarks>
        public void Invert()
        {
            bool alarmModeChanged = false;
            TEMP_ALARM_MODE currentMode = PaletteData.tempAlarmMode;
            // Only the two two-boundary modes swap with each other. The single-boundary, disabled
            // and isotherm modes are left as they are, and then no event is raised.
            if (currentMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS)
            {
                currentMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS;
                alarmModeChanged = true;
            }
            else if (currentMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS)
            {
                currentMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS;
                alarmModeChanged = true;
            }

            if (alarmModeChanged)
            {
                PaletteData.tempAlarmMode = currentMode;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarm.Inversion"));
                }
            }
        }

        /// <summary>
        /// Indicates whether low boundary is currently enabled
        /// </summary>
        public bool IsLowBoundaryEnabled
        {
            get
            {
                // Only below-min and the two two-boundary modes use the low boundary. Above-max,
                // disabled and isotherm report false.
                TEMP_ALARM_MODE targetTempAlarmMode = PaletteData.tempAlarmMode;
                switch (targetTempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                        return true;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                        return true;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Indicates whether high boundary is currently enabled
        /// </summary>
        public bool IsHighBoundaryEnabled
        {
            get
            {
                // Only above-max and the two two-boundary modes use the high boundary. Below-min,
                // disabled and isotherm report false.
                TEMP_ALARM_MODE targetTempAlarmMode = PaletteData.tempAlarmMode;
                switch (targetTempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                        return true;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                        return true;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Enable/disable the low boundary
        /// This function has no effect if SuportsSingleBoundary returns false.
        /// </summary>
        /// <param name="enable"></param>
        public void EnableLowBoundary(bool enable)
        {
            // The mode is captured before the switch so that the event below fires only when the
            // stored mode really changed.
            TEMP_ALARM_MODE oldMode = PaletteData.tempAlarmMode;
            // Enabling turns disabled into below-min and above-max into between; modes that
            // already use the low boundary, and isotherm, stay. Disabling turns below-min into
            // disabled and either two-boundary mode into above-max.
            if (enable)
            {
                TEMP_ALARM_MODE targetTempAlarmMode = PaletteData.tempAlarmMode;
                switch (targetTempAlarmMode)
                {
                        case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                        case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                        case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                        case TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM:
                            //Already enabled
                            break;
                        case TEMP_ALARM_MODE.TEMP_ALARM_DISABLED:
                            //Enable it,this is the default low boundary state
                            PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD;
                            break;
                        case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                            //This will result in BetweenMinMax which is what we want
                            PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS;
                            break;
                }
            }
            else
            {
                TEMP_ALARM_MODE targetTempAlarmMode = PaletteData.tempAlarmMode;
                switch (targetTempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_DISABLED:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM:
                        //No change
                        break;
                }
            }

            bool modified = false;
            if (oldMode != PaletteData.tempAlarmMode)
            {
                modified = true;
            }
            if (modified && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarm.LowBoundaryEnabled"));
            }
        }

        /// <summary>
        /// Enable/disable the high boundary
        /// This function has no effect if SuportsSingleBoundary returns false.
        /// </summary>
        /// <param name="enable"></param>
        public void EnableHighBoundary(bool enable)
        {
            // The mode is captured first so that HighBoundaryEnabled is raised only when a
            // transition below changes it.
            TEMP_ALARM_MODE oldMode = PaletteData.tempAlarmMode;
            // Enabling turns disabled into above-max and below-min into between; other modes stay.
            // Disabling turns above-max into disabled and either two-boundary mode into below-min;
            // below-min, disabled and isotherm stay.
            if (enable)
            {
                TEMP_ALARM_MODE targetTempAlarmMode = PaletteData.tempAlarmMode;
                switch (targetTempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM:
                        //Already enabled
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_DISABLED:
                        //Enable it,this is the default high boundary state
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                        //This will result in BetweenMinMax which is what we want.
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                        break;
                }
            }
            else
            {
                TEMP_ALARM_MODE targetTempAlarmMode = PaletteData.tempAlarmMode;
                switch (targetTempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                        PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD;
                        break;
                    case TEMP_ALARM_MODE.TEMP_ALARM_DISABLED:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM:
                        //No change
                        break;
                }
            }

            bool modified = false;
            if (oldMode != PaletteData.tempAlarmMode)
            {
                modified = true;
            }
            if (modified && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarm.HighBoundaryEnabled"));
            }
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
        /// <summary>
        /// This is a fixed value, the same whatever TempUnits is set to.
        /// </summary>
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
            // The palette data is looked up again from _sourceData on every access and never
            // cached. One method may do several lookups, and each one sees what the map holds at
            // that moment.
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
