/*
 * Presents a thermal image's palette as an IRPalette3 by reading the palette record from a shared
 * source dictionary. Saturation, range and child settings go to an
 * IRPaletteSettings_Implementation built on the same dictionary and calibration. Scheme, range and
 * alarm state become colours, temperature lists and bar bitmaps. Isotherm and colour alarm states
 * share one alarm-mode field, so turning one on replaces the other. Single-temperature colours and
 * overlays come from an externally assigned ColorEngine, and until one is set those lookups give
 * black and overlays leave the scheme ramp unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    public class IRPalette_Implementation : IRPalette3
    {
        #region data members

        public event PropertyChangedEventHandler PropertyChanged;

        private Dictionary<string, object> _sourceData = null;
        private IRPaletteSettings_Implementation _paletteSettings = null;
        /// <summary>
        /// Set from outside through OperatingColorEngine and null until then.
        /// </summary>
        private ColorEngine _operatingColorEngine = null;
        private const int SATURATION_COLOR_ROWCOUNT = 2;

        #endregion

        #region Constructor and Factory helpers

        /// <summary>
        /// Returns null unless both sourceData and calInfo are non-null.
        /// </summary>
        public static IRPalette_Implementation New(ref Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            IRPalette_Implementation newPalette = null;

            if (sourceData != null && calInfo != null)
            {
                newPalette = new IRPalette_Implementation();
                newPalette.LoadFrom(ref sourceData, calInfo);
            }

            return newPalette;
        }

        /// <summary>
        /// Settings receives the same dictionary reference, so both objects read and write the
        /// palette record through the same lookup. The result is always true.
        /// </summary>
        private bool LoadFrom(ref Dictionary<string, object> sourceData, CalibrationInfo calInfo)
        {
            _sourceData = sourceData;

            _paletteSettings = IRPaletteSettings_Implementation.New(sourceData, calInfo);

            return true;
        }

        /// <summary>
        /// Looked up anew on every access, so each field read or write performs its own lookup.
        /// </summary>
        private IR_PALETTE_DATA_VGPB PaletteData
        {
            get
            {
                IR_PALETTE_DATA_VGPB paletteData = null;
                DictionaryBufferHelpers.GetPaletteData(DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, ref _sourceData, out paletteData);

                return paletteData;
            }
        }
        #endregion

        #region IRPalette Implementation & Helpers

        /// <summary>
        /// Assigning null returns single-temperature lookups to black and switches overlays off in
        /// GetPaletteColorEntries.
        /// </summary>
        public ColorEngine OperatingColorEngine
        {
            get { return _operatingColorEngine; }
            set { this._operatingColorEngine = value; }
        }

        public IRPaletteSettings Settings
        {
            get { return _paletteSettings; }
        }
        #endregion

        #region IRPalette2 Implementation

        /// <summary>
        /// Returns null.
        /// </summary>
        public IRImg IRImage
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the isotherm settings
        /// </summary>
        public Selmetra.Thermography.IRAccess.IRIsothermSettings IsothermSettings
        {
            get { return this._paletteSettings.IsothermSettings; }
        }

        /// <summary>
        /// Gets the color alarm settings
        /// </summary>
        public Selmetra.Thermography.IRAccess.IRColorAlarmSettings ColorAlarmSettings
        {
            get { return this._paletteSettings.ColorAlarmSettings; }
        }

        /// <summary>
        /// Indicates whether Isotherms are enabled
        /// </summary>
        public bool IsIsothermsEnabled
        {
            get
            {
                // Only the isotherm alarm mode counts; any colour alarm mode reads false.
                if (PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM)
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
        /// Indicates whether ColorAlarms are enabled
        /// </summary>
        public bool IsColorAlarmsEnabled
        {
            get
            {
                // The four threshold modes count as enabled; disabled, isotherm and any other
                // value do not.
                switch (PaletteData.tempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:

                        return true;

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Enables or disables the Isotherms in the palette
        /// </summary>
        ///
        public bool EnableIsotherms(bool enable)
        {
            // Enabling replaces any colour alarm mode with isotherm. Disabling clears only the
            // isotherm mode and leaves a colour alarm mode in place. The return value is false
            // whether or not anything changed, so callers learn of a change only through
            // PropertyChanged.
            bool anyChange = false;
            if (enable)
            {
                if (PaletteData.tempAlarmMode != TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM)
                {
                    PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM; ;
                    anyChange = true;
                }
            }

            else
            {
                if (PaletteData.tempAlarmMode == TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM)
                {
                    PaletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                    anyChange = true;
                }
            }

            if (anyChange && (PropertyChanged != null))
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsothermsEnabled"));
            }

            return false;
        }

        /// <summary>
        /// Enables or disables the ColorAlarms in the palette
        /// </summary>
        public bool EnableColorAlarms(bool enable)
        {
            bool anyChange = false;
            IR_PALETTE_DATA_VGPB paletteData = null;

            DictionaryBufferHelpers.GetPaletteData(
                DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX,
                ref this._sourceData, out paletteData);

            // Enabling moves disabled, isotherm or any threshold mode to between-min-and-max, so a
            // stored above, below or outside mode is replaced as well. Disabling writes disabled
            // unconditionally, which also turns isotherms off. The switch reads through a fresh
            // lookup while the write goes through the local record.
            if (enable)
            {
                switch (PaletteData.tempAlarmMode)
                {
                    case TEMP_ALARM_MODE.TEMP_ALARM_DISABLED:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS:
                    case TEMP_ALARM_MODE.TEMP_ALARM_ISOTHERM:
                        paletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS;
                        anyChange = true;
                        break;

                    default:
                        break;
                }
            }
            else
            {
                paletteData.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                anyChange = true;
            }

            if (anyChange && (PropertyChanged != null))
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ColorAlarmsEnabled"));
            }

            return false;
        }
        #endregion

        #region Other Methods

        /// <summary>
        /// Uses colour map 0 of the engine and hands it the temperature in Celsius as a float.
        /// Example: 98.6 °F is looked up as 37 °C. Black comes back when no engine is set or the
        /// engine gives no map.
        /// </summary>
        public System.Drawing.Color GetPaletteColorForTemp([In] double dblTemp, [In] Selmetra.Thermography.IRAccess.TEMP_UNIT tu)
        {
            Color returnColor = Color.Black;
            if (this.OperatingColorEngine != null)
            {
                ColorMapper colorMap = this.OperatingColorEngine.GetColorMap(0);
                if (colorMap != null)
                {
                    float tempInC = (float)TemperatureMath.ConvertTemperatureUnits(dblTemp, tu, Selmetra.Thermography.IRAccess.TEMP_UNIT.CELSIUS);
                    returnColor = colorMap.MapTemperature(tempInC);
                }
            }
            return returnColor;
        }

        /// <summary>
        /// returns the Palette Bar Bitmap
        /// </summary>
        public object GetPaletteBarBitmap([In] BITMAP_OBJECT_TYPE bmpType,
                                                bool vertical,
                                                [In] System.Drawing.Color borderColor,
                                                [In] System.Drawing.Color transparentColor,
                                                [In] int requiredWidth,
                                                [In] int requiredHeight)
        {
            int frameIndex = 0;

            if (this._operatingColorEngine != null)
            {
                this._operatingColorEngine.GetColorMap(frameIndex);
            }

            // The bar comes from the scheme's definition built with 256 entries, so the colour
            // engine and the alarm, isotherm and saturation settings do not affect it.
            IRPaletteDef iRPaletteDef = IRPaletteDef.GetIRPaletteDefinition(
                PaletteData.paletteScheme, 256);

            // A horizontal bar is the vertical one turned a quarter clockwise, hot end to the right.
            Bitmap bitmapObj = vertical ? iRPaletteDef.GetPaletteImage(false, requiredWidth, requiredHeight) : iRPaletteDef.GetPaletteImage(false, requiredHeight, requiredWidth);
            if (!vertical)
            {
                bitmapObj.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }

            return bitmapObj;
        }

        #endregion

        #region IRPalette extension for .NET
        public bool IsAssociatedWithIRImage
        {
            get
            {
                return true;
            }
        }

        public int PaletteEntriesCount
        {
            get { return 0; }
        }

        /// <summary>
        /// The temperatures of numEntries palette entries, coldest first: the middles of numEntries
        /// equal steps from the low to the high boundary of the palette range.
        /// </summary>
        public float[] GetPaletteTemperatureEntries(int numEntries, TEMP_UNIT desiredTempUnits)
        {
            double low = PaletteData.paletteRangeMinTempC;
            // Example: a range of 20 to 30 °C with four entries gives a step of 2.5 and entries
            // 21.25, 23.75, 26.25 and 28.75. Zero entries give an empty array, and a negative
            // count makes the allocation throw OverflowException.
            double step = (PaletteData.paletteRangeMaxTempC - low) / numEntries;
            float[] temps = new float[numEntries];
            for (int i = 0; i < numEntries; i++)
            {
                temps[i] = (float)TemperatureMath.ConvertTemperatureUnits(low + ((i + 0.5) * step), TEMP_UNIT.CELSIUS, desiredTempUnits);
            }
            return temps;
        }

        /// <summary>
        /// GetPaletteColorEntries as ARGB values.
        /// </summary>
        [CLSCompliant(false)]
        public uint[] GetPaletteARGBEntries(int numEntries, bool useIsothermSettings, bool useColorAlarmsSettings)
        {
            // The cast keeps the bits under the default unchecked arithmetic, so opaque black,
            // whose ToArgb is -16777216, becomes 0xFF000000.
            return Array.ConvertAll(GetPaletteColorEntries(numEntries, useIsothermSettings, useColorAlarmsSettings), color => (uint)color.ToArgb());
        }

        /// <summary>
        /// The scheme's ramp over numEntries entries, coldest first. Where the image shows the
        /// temperature of an entry (GetPaletteTemperatureEntries) in the isotherm colour or as a
        /// colour alarm, the entry takes that colour when its flag asks: the isotherm colour
        /// opaque, the alarm transparent.
        /// </summary>
        public System.Drawing.Color[] GetPaletteColorEntries(int numEntries, bool useIsothermSettings, bool useColorAlarmsSettings)
        {
            // Falls back to the blue-red scheme when CommonPalettes has nothing for the stored
            // scheme.
            Palette palette = CommonPalettes.GetPalette(PaletteData.paletteScheme) ?? CommonPalettes.GetPalette(PaletteSchemes.PALSCHEME_BLUERED);
            // The table holds two extra entries, and only entries 1 to numEntries are used, so its
            // first and last are skipped. With numEntries 3 the table has 5 entries, and entries
            // 1, 2 and 3 fill the result.
            int[] ramp = palette.Generate32bppLookupTable(numEntries + 2);
            float[] temps = GetPaletteTemperatureEntries(numEntries, TEMP_UNIT.CELSIUS);
            // Overlay applies only when a flag asks for a mode the record has on. With no engine,
            // GetPaletteColorForTemp returns opaque black, whose alpha is 255, so the ramp colour
            // stays.
            bool overlay = (useIsothermSettings && IsIsothermsEnabled) || (useColorAlarmsSettings && IsColorAlarmsEnabled);
            Color[] colors = new Color[numEntries];
            for (int i = 0; i < numEntries; i++)
            {
                colors[i] = Color.FromArgb(ramp[i + 1]);
                // The colour engine's isotherm and alarm entries are the ones with alpha 0.
                Color shown = overlay ? GetPaletteColorForTemp(temps[i], TEMP_UNIT.CELSIUS) : colors[i];
                if (shown.A == 0)
                {
                    // A colour whose ARGB is all zero stays fully transparent; any other
                    // zero-alpha colour is made opaque with the same red, green and blue.
                    colors[i] = (shown.ToArgb() == 0) ? shown : Color.FromArgb(255, shown);
                }
            }
            return colors;
        }

        public Bitmap BuildIRPaletteBarBitmap(
                bool horizontalBmp,
                int borderWidthPixels,
                int saturationAreaLengthPixels,
                int saturationAreaDividerWidthPixels,
                int paletteAreaWidthPixels,
                int paletteAreaHeightPixels,
                Color borderColor,
                bool invertedDirection,
                bool useIsothermSettings,
                bool useColorAlarmsSettings)
        {
            // Along the bar, coldest first: the low saturation area, a divider, the palette area
            // with one entry of GetPaletteColorEntries per pixel, a divider, the high saturation
            // area. Without saturation colours the areas take the palette's end colours.
            int length = horizontalBmp ? paletteAreaWidthPixels : paletteAreaHeightPixels;
            int thickness = horizontalBmp ? paletteAreaHeightPixels : paletteAreaWidthPixels;
            // Without a saturation area the dividers vanish too, so the strip holds only the
            // palette entries.
            int divider = (saturationAreaLengthPixels > 0) ? saturationAreaDividerWidthPixels : 0;
            Color[] colors = GetPaletteColorEntries(length, useIsothermSettings, useColorAlarmsSettings);
            Color lowColor = colors[0];
            // A zero-length palette area makes this index -1, which throws.
            Color highColor = colors[length - 1];
            // The saturation getters are reached only when a choice other than off is stored, so
            // the low getter's false result for off never occurs here.
            if (Settings.AreSaturationColorsInUse)
            {
                Settings.GetLowTempSaturationColor(out lowColor);
                Settings.GetHighTempSaturationColor(out highColor);
            }

            // Example: length 4, saturation area 3 and divider 1 give 12 entries: indices 0 to 2
            // low colour, 3 border, 4 to 7 the palette, 8 border and 9 to 11 high colour.
            Color[] strip = new Color[length + (2 * (saturationAreaLengthPixels + divider))];
            for (int i = 0; i < strip.Length; i++)
            {
                int p = i - saturationAreaLengthPixels - divider;
                strip[i] = (p < -divider) ? lowColor : (p < 0) ? borderColor : (p < length) ? colors[p] : (p < length + divider) ? borderColor : highColor;
            }

            // Hot end at the top of a vertical bar and at the right of a horizontal one, unless
            // inverted; the border frames it all.
            int barWidth = (horizontalBmp ? strip.Length : thickness) + (2 * borderWidthPixels);
            int barHeight = (horizontalBmp ? thickness : strip.Length) + (2 * borderWidthPixels);
            Bitmap bar = new Bitmap(barWidth, barHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int x = 0; x < barWidth; x++)
            {
                for (int y = 0; y < barHeight; y++)
                {
                    // For a vertical bar along counts up from the bottom. With border 2 and a bar
                    // 16 rows high, row 13 gives along 0, the coldest entry.
                    int along = (horizontalBmp ? x : barHeight - 1 - y) - borderWidthPixels;
                    int across = (horizontalBmp ? y : x) - borderWidthPixels;
                    if (invertedDirection)
                    {
                        // Inverting before the bounds test keeps border pixels outside: along -1
                        // maps to strip.Length, which still fails the test.
                        along = strip.Length - 1 - along;
                    }
                    bool inside = (along >= 0) && (along < strip.Length) && (across >= 0) && (across < thickness);
                    bar.SetPixel(x, y, inside ? strip[along] : borderColor);
                }
            }
            return bar;
        }

        public void AutoScale(TEMP_UNIT desiredTempUnits, ref float rangeMin, ref float rangeMax)
        {
            return;
        }

        #region These Methods and Properties are undefined for now
        public ColorAlarmMode AlarmMode
        {
            get
            {
                return ColorAlarmMode.ABSOLUTE;
            }
            set
            {
                return;
            }
        }
        #endregion

        #endregion

        #region Helpers
        /// <summary>
        /// The schemes in the first group are valid regardless of allowCustom, including the
        /// grayscale and NTSC variants whose names end in custom. Of the three custom schemes in
        /// the fall-through group, only IR_RAINBOW_CUSTOM is accepted, and only when allowCustom is
        /// true. Any unlisted value is invalid.
        /// </summary>
        public static bool IsValidIRPaletteScheme(IR_PALETTE scheme, bool allowCustom)
        {
            switch (scheme)
            {
                case IR_PALETTE.IRP_ARTIC_OR:
                case IR_PALETTE.IRP_FUSION_XR:
                case IR_PALETTE.IR_PALETTE_GRAY_SCALE:
                case IR_PALETTE.IR_PALETTE_IRON_BOW:
                case IR_PALETTE.IR_PALETTE_USER:
                case IR_PALETTE.IRP_INVERTED_RAINBOW_OR:
                case IR_PALETTE.IR_PALETTE_RAINBOW:
                case IR_PALETTE.IR_PALETTE_REVERSE_GRAY_SCALE:
                case IR_PALETTE.IR_GRAYSCALE_BW_CUSTOM:
                case IR_PALETTE.IR_SELMETRA_NTSC:
                case IR_PALETTE.IR_SELMETRA_NTSC_CUSTOM:
                case IR_PALETTE.IR_SELMETRA_NTSC_SNOW_CUSTOM:
                    return true;

                //Custom
                case IR_PALETTE.IR_ARCTIC_CUSTOM:
                case IR_PALETTE.IR_IRONBOW_CUSTOM:
                case IR_PALETTE.IR_RAINBOW_CUSTOM:
                default:
                    if (scheme == IR_PALETTE.IR_RAINBOW_CUSTOM && allowCustom)
                    {
                        return true;
                    }
                    return false;

            }
        }

        /// <summary>
        /// Accepts exactly the four listed scale modes; any other value, such as an arbitrary
        /// integer cast to the enum, is invalid.
        /// </summary>
        public static bool IsValidPaletteScaleMode(PaletteScaleMode mode)
        {
            switch (mode)
            {
                case PaletteScaleMode.PSM_AUTO:
                case PaletteScaleMode.PSM_FIX_MAX:
                case PaletteScaleMode.PSM_FIX_MIN:
                case PaletteScaleMode.PSM_FIX_BOTH:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts only the five listed choices; any other value cast to the enum is invalid.
        /// </summary>
        public static bool IsValidPaletteSaturationColorChoice(PaletteSaturationColorChoice choice)
        {
            switch (choice)
            {
                case PaletteSaturationColorChoice.PSCC_OFF:
                case PaletteSaturationColorChoice.PSCC_STANDARD:
                case PaletteSaturationColorChoice.PSCC_WHITEBLACK:
                case PaletteSaturationColorChoice.PSCC_REDBLUE:
                case PaletteSaturationColorChoice.PSCC_CUSTOM:
                    return true;
                default:
                    return false;
            }
        }
        #endregion
    }
}
