/*
 * Exposes a thermal image's palette settings by reading and writing one palette record held in a
 * shared source dictionary. The settings are the scheme, the saturation colours, the
 * ultra-contrast and autoscale modes and the palette temperature range. Each access looks the
 * record up again through DictionaryBufferHelpers for the default single frame, so only the
 * display unit, the calibration data and the two child settings objects are kept in fields.
 * Temperatures are stored in Celsius as floats and converted to and from TempUnits on each call.
 * Setters compare before writing and raise PropertyChanged with a fixed name string when the value
 * differs. Events from the colour alarm and isotherm children are forwarded through the same
 * event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Serves as its own IRTempRange, which TempRange hands out; build it through New so the source
    /// data and child settings are loaded before use.
    /// </summary>
    public class IRPaletteSettings_Implementation : IRPaletteSettings, IRTempRange
    {
        /// <summary>
        /// Unit for every temperature this class returns or accepts. The record itself stays in
        /// Celsius, so changing this alters what the getters report without touching the record.
        /// Starts as Celsius.
        /// </summary>
        private Selmetra.Thermography.IRAccess.TEMP_UNIT _tempUnits = TEMP_UNIT.CELSIUS;

        /// <summary>
        /// The same dictionary is handed to both child settings objects, so all of them reach the
        /// same palette record through it.
        /// </summary>
        private Dictionary<string, object> _sourceData = null;
        /// <summary>
        /// Supplies the display range limits behind LowBoundaryTempLimit and HighBoundaryTempLimit;
        /// New builds no instance without it.
        /// </summary>
        private CalibrationInfo _calData = null;
        private IRColorAlarmSettings_Implementation _colorAlarmSettings = null;
        private IRIsothermSettings_Implementation _isothermSettings = null;

        /// <summary>
        /// Returns null when calInfo is null, so callers must check the result. sourceData is not
        /// checked here and is passed on as given.
        /// </summary>
        public static IRPaletteSettings_Implementation New(Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            IRPaletteSettings_Implementation newPaletteSettings = null;

            if (calInfo != null)
            {
                newPaletteSettings = new IRPaletteSettings_Implementation();
                newPaletteSettings.LoadFrom(sourceData, calInfo);
            }

            return newPaletteSettings;
        }

        /// <summary>
        /// Stores the data before creating the children, which receive the same dictionary and
        /// calibration. It then subscribes to their change events so the owner hears about alarm
        /// and isotherm edits through this object. The result is always true.
        /// </summary>
        private bool LoadFrom(Dictionary<string, object> sourceData, CalibrationInfo calData)
        {
            _calData = calData;
            _sourceData = sourceData;

            _colorAlarmSettings = IRColorAlarmSettings_Implementation.New(_sourceData, _calData);
            _colorAlarmSettings.PropertyChanged += new PropertyChangedEventHandler(ChildSettingPropertyChanged);
            _isothermSettings = IRIsothermSettings_Implementation.New(_sourceData, _calData);
            _isothermSettings.PropertyChanged += new PropertyChangedEventHandler(ChildSettingPropertyChanged);

            return true;
        }

        #region Palette Change Listener Stuff
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Forwards the child's event unchanged, so listeners see the child settings object, not
        /// this one, as sender.
        /// </summary>
        private void ChildSettingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, e);
            }
        }
        #endregion

        #region IRPaletteSettings implementation
        public Selmetra.Thermography.IRAccess.IRColorAlarmSettings ColorAlarmSettings
        {
            get { return _colorAlarmSettings; }
        }

        public Selmetra.Thermography.IRAccess.IRIsothermSettings IsothermSettings
        {
            get { return _isothermSettings; }
        }

        /// <summary>
        /// The class implements IRTempRange itself, so this returns the same object viewed through
        /// that interface.
        /// </summary>
        public Selmetra.Thermography.IRAccess.IRTempRange TempRange
        {
            get
            {
                return this as Selmetra.Thermography.IRAccess.IRTempRange;
            }
        }

        /// <summary>
        /// The as cast yields this object only if it is an IRPalette and null otherwise; no
        /// separate palette object is created.
        /// </summary>
        public Selmetra.Thermography.IRAccess.IRPalette Palette
        {
            get
            {
                return this as Selmetra.Thermography.IRAccess.IRPalette;
            }
        }

        /// <summary>
        /// Fetched anew on every read, so a member that tests or writes several fields through this
        /// property performs one lookup per use.
        /// </summary>
        private IR_PALETTE_DATA_VGPB PaletteData
        {
            get
            {
                IR_PALETTE_DATA_VGPB paletteData = null;
                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX,
                    ref _sourceData, out paletteData);

                return paletteData;
            }
        }

        /// <summary>
        /// Converts between IR_PALETTE and the record's PaletteSchemes by plain enum casts, so each
        /// scheme must have the same numeric value in both enums.
        /// </summary>
        public IR_PALETTE PaletteScheme
        {
            get
            {
                return (IR_PALETTE)PaletteData.paletteScheme;
            }

            set
            {
                bool anyChange = false;
                IR_PALETTE_DATA_VGPB paletteData = null;

                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX,
                    ref _sourceData, out paletteData);

                if (paletteData.paletteScheme != (PaletteSchemes)value)
                {
                    paletteData.paletteScheme = (PaletteSchemes)value;
                    anyChange = true;
                }

                if (anyChange && PropertyChanged != null)
                {
                    // This event name has no Palette. prefix, unlike the other setters; listeners
                    // must match each of these strings exactly.
                    PropertyChanged(this, new PropertyChangedEventArgs("PaletteScheme"));
                }
            }
        }

        /// <summary>
        /// Returns false with Color.Empty only when saturation colours are off. The red/blue and
        /// white/black choices give blue and black. Any other choice, such as standard or custom,
        /// takes the low colour of the scheme's common palette, or a fixed fallback colour when
        /// CommonPalettes has no entry for the scheme.
        /// </summary>
        public bool GetLowTempSaturationColor(out Color saturationColor)
        {
            PaletteSaturationColorChoice choice = PaletteData.paletteSaturationColorsChoice;

            switch (choice)
            {
                case PaletteSaturationColorChoice.PSCC_OFF:
                    saturationColor = Color.Empty;
                    return false;

                case PaletteSaturationColorChoice.PSCC_REDBLUE:
                    saturationColor = Color.Blue;
                    break;

                case PaletteSaturationColorChoice.PSCC_WHITEBLACK:
                    saturationColor = Color.Black;
                    break;

                default:
                    Palette palDef = CommonPalettes.GetPalette(PaletteData.paletteScheme);
                    if (palDef != null)
                    {
                        saturationColor = (Color)palDef.SaturateLowColor;
                    }
                    else
                    {
                        saturationColor = Color.FromArgb(92, 64, 51);
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Stores the colour as a 32-bit ARGB integer in the record's minimum saturation field.
        /// Equal ARGB values count as no change, so Color.Blue and Color.FromArgb(0, 0, 255) are
        /// treated the same here.
        /// </summary>
        public void SetLowTempSaturationColor([In] Color saturationColor)
        {
            bool anyChange = false;
            if (PaletteData.paletteMinSaturationColorRGB32 != saturationColor.ToArgb())
            {
                PaletteData.paletteMinSaturationColorRGB32 = saturationColor.ToArgb();
                anyChange = true;
            }

            if (anyChange && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Palette.LowTempSaturationColor"));
            }
        }

        /// <summary>
        /// The red/blue and white/black choices give red and white. Other choices use the scheme
        /// palette's high colour, or white when the scheme has none. Returns true in every case.
        /// </summary>
        public bool GetHighTempSaturationColor(out Color saturationColor)
        {
            PaletteSaturationColorChoice choice = PaletteData.paletteSaturationColorsChoice;

            switch (choice)
            {
                case PaletteSaturationColorChoice.PSCC_OFF:
                    saturationColor = Color.Green;
                    break;

                case PaletteSaturationColorChoice.PSCC_REDBLUE:
                    saturationColor = Color.Red;
                    break;

                case PaletteSaturationColorChoice.PSCC_WHITEBLACK:
                    saturationColor = Color.White;
                    break;

                default:
                    Palette palDef = CommonPalettes.GetPalette(PaletteData.paletteScheme);
                    if (palDef != null)
                    {
                        saturationColor = (Color)palDef.SaturateHighColor;
                    }
                    else
                    {
                        saturationColor = Color.White;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Mirrors SetLowTempSaturationColor for the record's maximum saturation field, with its
        /// own event name.
        /// </summary>
        public void SetHighTempSaturationColor([In] Color saturationColor)
        {
            bool anyChange = false;
            if (PaletteData.paletteMaxSaturationColorRGB32 != saturationColor.ToArgb())
            {
                PaletteData.paletteMaxSaturationColorRGB32 = saturationColor.ToArgb();
                anyChange = true;
            }

            if (anyChange && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Palette.HighTempSaturationColor"));
            }
        }

        /// <summary>
        /// Switches the choice to standard from any other value, including off, so calling it also
        /// turns saturation colours on.
        /// </summary>
        public void SelectStdSaturationColors()
        {
            bool anyChange = false;
            if (PaletteData.paletteSaturationColorsChoice != PaletteSaturationColorChoice.PSCC_STANDARD)
            {
                PaletteData.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_STANDARD;
                anyChange = true;
            }

            if (anyChange && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Palette.SaturationColors"));
            }
        }

        /// <summary>
        /// Every choice other than off counts as in use, including standard, custom, red/blue and
        /// white/black.
        /// </summary>
        public bool AreSaturationColorsInUse
        {
            get
            {
                if (PaletteData.paletteSaturationColorsChoice == PaletteSaturationColorChoice.PSCC_OFF)
                    return false;

                return true;
            }
        }

        public bool AreStdSaturationColorsInUse
        {
            get
            {
                if (PaletteData.paletteSaturationColorsChoice == PaletteSaturationColorChoice.PSCC_STANDARD)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Enabling always lands on the standard choice, so a record set to red/blue or white/black
        /// is switched to standard rather than kept. Disabling writes off. The record is fetched
        /// once into a local, and both the test and the write go through it.
        /// </summary>
        public void EnableSaturationColors(bool enable)
        {
            bool anyChange = false;
            IR_PALETTE_DATA_VGPB paletteData = null;

            DictionaryBufferHelpers.GetPaletteData(
                DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX,
                ref _sourceData, out paletteData);

            if (enable)
            {
                if (paletteData.paletteSaturationColorsChoice != PaletteSaturationColorChoice.PSCC_STANDARD)
                {
                    paletteData.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_STANDARD;
                    anyChange = true;
                }
            }
            else
            {
                if (paletteData.paletteSaturationColorsChoice != PaletteSaturationColorChoice.PSCC_OFF)
                {
                    paletteData.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_OFF;
                    anyChange = true;
                }
            }

            if (anyChange && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Palette.SaturationColorsEnabled"));
            }
        }
        
        /// <summary>
        /// Only the exact pairs low blue with high red and low black with high white select a named
        /// choice; every other pair selects standard. Color equality in System.Drawing also
        /// compares known-colour identity, so a low colour of Color.FromArgb(0, 0, 255) does not
        /// match Color.Blue and the pair ends up as standard.
        /// </summary>
        public void SetSaturationColors([In] Color lowSaturationColor, [In] Color highSaturationColor)
        {
            bool anyChange = false;
            PaletteSaturationColorChoice choice = PaletteSaturationColorChoice.PSCC_STANDARD;

            if (lowSaturationColor == Color.Blue && highSaturationColor == Color.Red)
            {
                choice = PaletteSaturationColorChoice.PSCC_REDBLUE;
            }
            else if (lowSaturationColor == Color.Black && highSaturationColor == Color.White)
            {
                choice = PaletteSaturationColorChoice.PSCC_WHITEBLACK;
            }

            {
                IR_PALETTE_DATA_VGPB paletteData = null;

                DictionaryBufferHelpers.GetPaletteData(
                    DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX,
                    ref _sourceData, out paletteData);

                if (paletteData.paletteSaturationColorsChoice != choice)
                {
                    paletteData.paletteSaturationColorsChoice = choice;
                    anyChange = true;
                }

                if (anyChange && PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Palette.SaturationColors"));
                }
            }
        }

        /// <summary>
        /// Reads true only for ULTRA_CONTRAST. Assigning false writes LINEAR, so any other stored
        /// mode reads as false and is replaced by LINEAR on the next false assignment.
        /// </summary>
        public bool UltraContrastMode
        {
            get
            {
                if (PaletteModeType.ULTRA_CONTRAST == PaletteData.ultraContrastMode)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            set
            {
                bool anyChange = false;
                if (value == true)
                {
                    if (PaletteData.ultraContrastMode != PaletteModeType.ULTRA_CONTRAST)
                    {
                        PaletteData.ultraContrastMode = PaletteModeType.ULTRA_CONTRAST;
                        anyChange = true;
                    }
                }
                else
                {
                    if (PaletteData.ultraContrastMode != PaletteModeType.LINEAR)
                    {
                        PaletteData.ultraContrastMode = PaletteModeType.LINEAR;
                        anyChange = true;
                    }
                }

                if (anyChange && PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Palette.UltracontrastMode"));
                }
            }
        }

        public bool IsUltraContrastModeSupported
        {
            get { return false; }
        }

        public bool AutoscaleMode
        {
            get
            {
                // Any exception from the lookup or the field access, such as a null record, is
                // swallowed and reported as false. Only PSM_AUTO reads as true, so the
                // fixed-minimum and fixed-maximum modes read as false like PSM_FIX_BOTH.
                try
                {
                    return (PaletteData.paletteScaleMode == PaletteScaleMode.PSM_AUTO);
                }
                catch { }

                return false;
            }

            set
            {
                bool anyChange = true;

                // True writes PSM_AUTO and false writes PSM_FIX_BOTH, so this setter never
                // produces PSM_FIX_MIN or PSM_FIX_MAX.
                if (value == true)
                {
                    if (PaletteData.paletteScaleMode != PaletteScaleMode.PSM_AUTO)
                    {
                        PaletteData.paletteScaleMode = PaletteScaleMode.PSM_AUTO;
                        anyChange = true;
                    }
                }
                else
                {
                    if (PaletteData.paletteScaleMode != PaletteScaleMode.PSM_FIX_BOTH)
                    {
                        PaletteData.paletteScaleMode = PaletteScaleMode.PSM_FIX_BOTH;
                        anyChange = true;
                    }
                }

                if (anyChange && PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Palette.AutoscaleMode"));
                }
            }
        }

        /// <summary>
        /// Changing the unit raises no PropertyChanged event and leaves the record as it is.
        /// </summary>
        public Selmetra.Thermography.IRAccess.TEMP_UNIT TempUnits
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
        /// The calibration's display range in the current unit: the outer limit for the palette
        /// range, not the palette's present low boundary.
        /// </summary>
        public double LowBoundaryTempLimit
        {
            get
            {
                return _calData.GetDisplayRangeMinTemp(_tempUnits);
            }
        }

        public double HighBoundaryTempLimit
        {
            get
            {
                return _calData.GetDisplayRangeMaxTemp(_tempUnits);
            }
        }

        /// <summary>
        /// Example: a stored minimum of 20 °C reads as 68 with TempUnits set to Fahrenheit.
        /// </summary>
        public double GetLowBoundaryTemp()
        {
            return TemperatureMath.ConvertTemperatureUnits(
                PaletteData.paletteRangeMinTempC,
                Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS,
                _tempUnits);
        }

        /// <summary>
        /// Converts the input to Celsius and narrows it to float for both the comparison and the
        /// store. It returns the stored value converted back, so the caller sees the value as kept.
        /// Example: 212 in Fahrenheit stores 100 °C and returns 212, while a Celsius input with
        /// more precision than a float holds comes back rounded.
        /// </summary>
        public double SetLowBoundaryTemp(double newTemp)
        {
            double celsiusTemp = TemperatureMath.ConvertTemperatureUnits(
                newTemp, _tempUnits, Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS);

            bool anyChange = false;
            if (PaletteData.paletteRangeMinTempC != (float)celsiusTemp)
            {
                PaletteData.paletteRangeMinTempC = (float)celsiusTemp;
                anyChange = true;
            }

            if (anyChange && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Palette.LowBoundaryTemp"));
            }

            return TemperatureMath.ConvertTemperatureUnits(
                PaletteData.paletteRangeMinTempC,
                Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS,
                _tempUnits);
        }

        public double GetHighBoundaryTemp()
        {
            return TemperatureMath.ConvertTemperatureUnits(
                PaletteData.paletteRangeMaxTempC,
                Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS,
                _tempUnits);
        }

        /// <summary>
        /// Unlike SetLowBoundaryTemp, it writes the record even when the value is unchanged. The
        /// event is still raised only on a real change, and the stored value is returned in the
        /// current unit.
        /// </summary>
        public double SetHighBoundaryTemp(double newTemp)
        {
            double celsiusTemp = TemperatureMath.ConvertTemperatureUnits(
                newTemp, _tempUnits, Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS);

            bool anyChange = (PaletteData.paletteRangeMaxTempC != (float)celsiusTemp);
            PaletteData.paletteRangeMaxTempC = (float)celsiusTemp;

            if (anyChange && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Palette.HighBoundaryTemp"));
            }

            return TemperatureMath.ConvertTemperatureUnits(
                PaletteData.paletteRangeMaxTempC,
                Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS,
                _tempUnits);
        }

        // Those methods and Properties are mostly undefined for now.
        public bool SupportsInversion
        {
            get { return true; }
        }

        public bool SupportsSingleBoundary
        {
            get { return true; }
        }

        /// <summary>
        /// Derived from the record's temperature alarm mode: the above-maximum, below-minimum and
        /// outside modes count as inverted, and any other mode, such as between, does not.
        /// </summary>
        public bool IsInverted
        {
            get
            {
                if (PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public void Invert()
        {
            return;
        }

        /// <summary>
        /// Enabled for the below-minimum, between and outside modes. Example: the outside mode
        /// makes IsInverted, IsLowBoundaryEnabled and IsHighBoundaryEnabled all true.
        /// </summary>
        public bool IsLowBoundaryEnabled
        {
            get
            {
                if (PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS)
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
        /// Enabled for the above-maximum, between and outside modes; below-minimum alone leaves it
        /// off.
        /// </summary>
        public bool IsHighBoundaryEnabled
        {
            get
            {
                if (PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS ||
                    PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public void EnableLowBoundary(bool enable)
        {
            return;
        }

        public void EnableHighBoundary(bool enable)
        {
            return;
        }

        public void GetAdjustmentIntervalForHighBoundary(bool constrained, out double boundaryLowerLimit, out double boundaryUpperLimit)
        {
            boundaryLowerLimit = boundaryUpperLimit = 0.0;
            return;
        }

        public void GetAdjustmentIntervalForLowBoundary(bool constrained, out double boundaryLowerLimit, out double boundaryUpperLimit)
        {
            boundaryLowerLimit = boundaryUpperLimit = 0.0;
            return;
        }

        public int GetTempLocationWithinRange([In] double temp, [In] Selmetra.Thermography.IRAccess.TEMP_UNIT tempUnits)
        {
            return 0;
        }

        /// <summary>
        /// A constant that does not follow TempUnits.
        /// </summary>
        public float MinSpan
        {
            get { return (float)0.1; }
        }

        #endregion
    }
}
