/*
 * Turns an infrared frame's raw energy values into 32-bit ARGB colors through two cached lookups,
 * energy to Celsius and temperature to palette color. GetColorMap drops cached tables when the
 * frame's calibration range changes or, in autoscale mode, when another frame is requested. It
 * then rebuilds energy-to-temperature, temperature-to-color and energy-to-color in that order,
 * since each step reads fields set by the one before. Temperature tables are linear or, in
 * ultra-contrast mode, histogram-equalized per camera family, with alarm or isotherm spans painted
 * over them. Property-change events null the affected tables, and rebuilding waits for the next
 * request.
 */
namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.ComponentModel;

    using Selmetra.Thermography.IRAccess.LegacyIS2;

    using Selmetra.Thermography.IRAccess.ProtocolBuffers;

    using Selmetra.Thermography.IRAccess.Utilities;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Owns the cached tables and the ColorMapper built from them. Instances come from New, which
    /// runs Init, so the event subscriptions and the camera family are in place before GetColorMap
    /// is called.
    /// </summary>
    public class ColorEngine_Implementation : ColorEngine
    {
        /// <summary>
        /// Creates the engine and wires it to its sources in one step. The dictionary is stored by
        /// reference, so later changes to it are seen by the engine and by the EBT object built
        /// from it.
        /// </summary>
        public static ColorEngine_Implementation New(  
            ImageEnergySource energyDataSource,
            ImageTemperatureSource temperatureDataSource,
            IRPalette palette,
            ref Dictionary<String, Object> sourceData
            )
        {

            var ce = new ColorEngine_Implementation();
            ce.Init(energyDataSource, temperatureDataSource, palette, ref sourceData);

            return ce;
        }

        /// <summary>
        /// Describes a half-open span [firstBucketIndex, lastBucketIndex) of a temperature-to-color
        /// table that OverrideColors paints with one ARGB value. It is used for the below-range and
        /// above-range fills and for alarm and isotherm spans.
        /// </summary>
        protected struct ColorOverrideRecord
        {
            public int colorValue;
            public int firstBucketIndex;
            public int lastBucketIndex;
        };

        private ImageEnergySource _energyDataSource;
        private ImageTemperatureSource _temperatureDataSource;

        private IRPalette _palette;

        /// <summary>
        /// Calibration range the energy-to-temperature table was built for. It is -1 until the
        /// first build, and GetColorMap compares it with each requested frame's range.
        /// </summary>
        private int _calRangeIndex = -1;
        /// <summary>
        /// Celsius temperature per energy value, indexed by energy minus _minEnergyValueInTables;
        /// null means it must be rebuilt.
        /// </summary>
        private float[] _energyToTemperatureTable;
        /// <summary>
        /// ARGB color per energy value, indexed the same way as _energyToTemperatureTable; a copy
        /// of it is what the ColorMapper receives.
        /// </summary>
        private int[] _energyToColorTable;
        /// <summary>
        /// ARGB color per temperature step; entry k stands for _minTemperature + k /
        /// _temperatureScalingFactor degrees Celsius.
        /// </summary>
        private int[] _temperatureToColorTable;
        /// <summary>
        /// Lower end of _temperatureToColorTable in Celsius. These initial values are replaced by
        /// the out parameters of GetTemperatureToColorTable on each rebuild, as is _maxTemperature.
        /// </summary>
        private float _minTemperature = -20;
        private float _maxTemperature = 2000;
        /// <summary>
        /// Table entries per degree Celsius: 1, 16 or 64, depending on the width of the displayed
        /// range.
        /// </summary>
        private float _temperatureScalingFactor = 1;
        /// <summary>
        /// Cached result of GetColorMap; null forces the next call to rebuild whichever tables are
        /// also null.
        /// </summary>
        private ColorMapper _colorMapper;
        /// <summary>
        /// Frame the temperature-to-color table was built from. It only matters in autoscale mode,
        /// where the table depends on that frame's extremes.
        /// </summary>
        private int _colorFrameIndex = -1;
        /// <summary>
        /// Energy range covered by the energy tables, inclusive at both ends;
        /// GetEnergyToCelsiusTemperatureTable sets it.
        /// </summary>
        private int _minEnergyValueInTables = 0;
        private int _maxEnergyValueInTables = ushort.MaxValue;
        private Dictionary<String, Object> _sourceData;
        /// <summary>
        /// Emissivity, background temperature and transmission values read from the source
        /// dictionary, used in energy and temperature conversions.
        /// </summary>
        private EBT_Implementation _ebtInfo;
        
        /// <summary>
        /// Selects the ultra-contrast algorithm and the palette bucket count. It is taken from the
        /// camera info in the dictionary when that is present.
        /// </summary>
        private TI_FAMILY _cameraFamily = TI_FAMILY.TI_FAMILY_GEMINI;//GEMINI is the default family type.

        private bool ULTRACONTRAST_CALCULATIONS_USING_SIMD = false;

        private const bool DEBUG_ULTRACONTRAST = false;

        /// <summary>
        /// Palette generators created on first use and reused for later tables, keyed by scheme.
        /// </summary>
        private Dictionary<IR_PALETTE, Palette> _palettes = new Dictionary<IR_PALETTE,Palette>();
        /// <summary>
        /// Entries generated per palette outside ultra-contrast mode; ultra-contrast replaces this
        /// with a count per camera family.
        /// </summary>
        private int _paletteBucketCount = 1024;

        /// <summary>
        /// Internal temperature units per degree Celsius for the Romulus ultra-contrast arithmetic,
        /// so one unit is 1/64 °C.
        /// </summary>
        double Romulus_DeviceInfo_ScaleFactor = 64.0;


        /// <summary>
        /// Stores the sources and subscribes one handler to the palette settings, the palette and
        /// the energy source, so a change from any of them invalidates the cached tables. The EBT
        /// object is created from the same dictionary the engine keeps.
        /// </summary>
        private void Init(ImageEnergySource energyDataSource, 
            ImageTemperatureSource temperatureDataSource, 
            IRPalette palette,
            ref Dictionary<String, Object> sourceData
            )
        {
            _sourceData = sourceData;
            _energyDataSource = energyDataSource;
            _temperatureDataSource = temperatureDataSource;
 
            this._palette = palette;

            this._ebtInfo = EBT_Implementation.New(ref this._sourceData);
            _palette.Settings.PropertyChanged += Settings_PropertyChanged;
            _palette.PropertyChanged += Settings_PropertyChanged;
            _energyDataSource.PropertyChanged += Settings_PropertyChanged;


            // Without camera info the family stays Gemini, which selects the Gemini ultra-contrast
            // path and its 256-entry palette.
            var p = DictionaryBufferHelpers.GetCameraInfo(this._sourceData);
            if(p != null)
            {
                _cameraFamily = p.cameraFamily;
            }

        }

        /// <summary>
        /// Invalidates cached tables by property-name prefix, compared without regard to case, so a
        /// name such as CalibrationRange also matches. Calibration, emissivity, transmissivity and
        /// background changes drop the energy-based tables. Palette, alarm and isotherm changes
        /// drop both color tables but keep energy-to-temperature. The mapper is dropped whenever
        /// any table is, and rebuilding happens lazily in GetColorMap, not here.
        /// </summary>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            bool invalidate = false;
            if (e.PropertyName.StartsWith("Calibration", StringComparison.InvariantCultureIgnoreCase))
            {
                // The energy-to-color table is built from the temperatures, so it is dropped along
                // with them.
                this._energyToTemperatureTable = null;
                this._energyToColorTable = null;
                invalidate = true;
            }

            if (e.PropertyName.StartsWith("Emissivity", StringComparison.InvariantCultureIgnoreCase) ||
                e.PropertyName.StartsWith("Transmissivity", StringComparison.InvariantCultureIgnoreCase) ||
                e.PropertyName.StartsWith("BackgroundTemperature", StringComparison.InvariantCultureIgnoreCase))
            {
                this._energyToTemperatureTable = null;
                this._energyToColorTable = null;
                invalidate = true;
            }

            if (e.PropertyName.StartsWith("Palette", StringComparison.InvariantCultureIgnoreCase) ||
                e.PropertyName.StartsWith("ColorAlarm", StringComparison.InvariantCultureIgnoreCase) ||
                e.PropertyName.StartsWith("Isotherm", StringComparison.InvariantCultureIgnoreCase))
            {
                // The energy-to-temperature table holds no colors and is kept, so a palette change
                // does not pay for rebuilding it.
                this._energyToColorTable = null;
                this._temperatureToColorTable = null;
                invalidate = true;
            }

            // Names that match none of the prefixes leave every cache as it is.
            if (invalidate)
            {
                this._colorMapper = null;
            }
        }
 
        /// <summary>
        /// Returns the cached mapper or rebuilds it for the frame. The frame's calibration range is
        /// read first because a change of range invalidates all four caches, temperatures included.
        /// Tables that are still present are reused, so a palette change rebuilds only the color
        /// tables.
        /// </summary>
        public ColorMapper GetColorMap(int frameIndex)
        {
            var irDataFrame = this._energyDataSource.GetIRDataFrameForSingleFrame(frameIndex);

            // A different calibration range means a different energy-to-temperature curve, so
            // nothing cached can be reused.
            if(this._calRangeIndex != irDataFrame.CalRangeIndex )
            {
                this._colorMapper = null;
                this._energyToTemperatureTable = null;
                this._temperatureToColorTable = null;
                this._energyToColorTable = null;
            }

            // In autoscale mode the color tables depend on the frame's own min and max, so they
            // are rebuilt when a different frame is requested.
            if (this._palette.Settings.AutoscaleMode && this._colorFrameIndex != frameIndex)
            {
                // Only the color tables are dropped here; energy-to-temperature does not depend on
                // which frame is shown.
                this._colorMapper = null;
                this._temperatureToColorTable = null;
                this._energyToColorTable = null;
            }

            // The build order matters. In autoscale mode the temperature-to-color step reads
            // _energyToTemperatureTable through GetTemperature. GetEnergyToColorTable then reads
            // both tables plus the minimum, maximum and scaling values set by the steps before it.
            if (this._colorMapper == null)
            {
                if (this._energyToTemperatureTable == null)
                {
                    // This call also fills the inclusive energy range the table covers. The
                    // calibration range is recorded only here, so it always describes the table
                    // actually built.
                    this._energyToTemperatureTable = this._temperatureDataSource.GetEnergyToCelsiusTemperatureTable(irDataFrame.CalRangeIndex, this._ebtInfo, out this._minEnergyValueInTables, out this._maxEnergyValueInTables);
                    this._calRangeIndex = irDataFrame.CalRangeIndex;
                }

                if (this._temperatureToColorTable == null)
                {
                    // Its out parameters set _minTemperature, _maxTemperature and
                    // _temperatureScalingFactor, which index both this table and the
                    // energy-to-color build.
                    this._temperatureToColorTable = this.GetTemperatureToColorTable(frameIndex, out this._minTemperature, out this._maxTemperature, out this._temperatureScalingFactor);
                    this._colorFrameIndex = frameIndex;
                }
                if (this._energyToColorTable == null)
                {
                    this._energyToColorTable = this.GetEnergyToColorTable();
                }

                // The mapper gets its own copies, so changes made through it can't alter the
                // cached tables used by the next rebuild.
                var t = new int[this._temperatureToColorTable.Length];
                Array.Copy(this._temperatureToColorTable, t, this._temperatureToColorTable.Length);
                var e = new int[this._energyToColorTable.Length];
                Array.Copy(this._energyToColorTable, e, this._energyToColorTable.Length);
                // Both tables and the ranges needed to index them are handed over; this mapper is
                // returned until something invalidates it.
                this._colorMapper = ColorMapper_Implementation.New(this._minEnergyValueInTables, this._maxEnergyValueInTables, this._minTemperature, this._maxTemperature, this._temperatureScalingFactor, e, t);
                
            }

            return this._colorMapper;
        }


        /// <summary>
        /// Picks the table builder. Ultra-contrast mode uses the Romulus variant for Nemesis and
        /// Romulus cameras and the Gemini variant for Gemini, Aurora and streaming cameras. Other
        /// families, and ultra-contrast off, fall through to the linear builder, which also runs if
        /// a branch leaves the table null. The scaling factor comes from whichever builder runs
        /// last.
        /// </summary>
        private int[] GetTemperatureToColorTable(int frameIndex, out float minTemperature, out float maxTemperature, out float temperatureScalingFactor)
        {
            int[] temperatureToColorTable = null;
            float localMinTemperature = 0f;
            float localMaxTemperature = 0f;
            temperatureScalingFactor = 1f;
            if (this._palette.Settings.UltraContrastMode)
            {
                switch (_cameraFamily)
                {
                    case TI_FAMILY.TI_FAMILY_NEMESIS:
                    case TI_FAMILY.TI_FAMILY_ROMULUS:
                        temperatureToColorTable = this.GetTemperatureToColorTable_RomulusUltracontrast(frameIndex, out localMinTemperature, out localMaxTemperature, out temperatureScalingFactor);
                        break;

                    case TI_FAMILY.TI_FAMILY_GEMINI:
                    case TI_FAMILY.TI_FAMILY_AURORA:
                    case TI_FAMILY.TI_FAMILY_STREAMING:
                        temperatureToColorTable = this.GetTemperatureToColorTable_GeminiUltracontrast(frameIndex, out localMinTemperature, out localMaxTemperature, out temperatureScalingFactor);
                        break;

                    default:
                        break;
                }
            }
            // Reached for families without an ultra-contrast builder in the switch above, such as
            // combotool, and whenever ultra-contrast mode is off.
            if (temperatureToColorTable == null)
            {
                temperatureToColorTable = this.GetTemperatureToColorTable_Linear(frameIndex, out localMinTemperature, out localMaxTemperature, out temperatureScalingFactor);
            }
            // Both out temperatures are assigned from the locals, which hold the values of the
            // builder that ran.
            minTemperature = localMinTemperature;
            maxTemperature = localMaxTemperature;
            return temperatureToColorTable;
        }

        /// <summary>
        /// Fills colorValueTable[first..last) with one color after clamping both ends into the
        /// table. Example: first -5 and last 300 on a 256-entry table fill entries 0 to 255; a last
        /// index at or below the first fills nothing. The result is always true. The record is a
        /// struct passed by value, so the clamping doesn't reach the caller's copy.
        /// </summary>
        protected bool OverrideColors(int[] colorValueTable, ColorOverrideRecord record)
        {
            bool succeeded = true;   // Out with Errors

            // a negative first index is clipped to the start of the table
            record.firstBucketIndex = Math.Min(Math.Max(record.firstBucketIndex, 0), colorValueTable.Length);
            record.lastBucketIndex = Math.Min(record.lastBucketIndex, colorValueTable.Length);// note that the last index could be larger, but these values are non-inclusive.

            for (int i = record.firstBucketIndex; i < record.lastBucketIndex; ++i)
            {
                colorValueTable[i] = record.colorValue;
            }

            return (succeeded);
        }

        /// <summary>
        /// The low or high boundary of a range in Celsius, the unit of the tables, whatever unit
        /// the range's owner reads and writes it in.
        /// </summary>
        private static double BoundaryTempCelsius(IRTempRange range, bool high)
        {
            double boundary = high ? range.GetHighBoundaryTemp() : range.GetLowBoundaryTemp();
            return TemperatureMath.ConvertTemperatureUnits(boundary, range.TempUnits, TEMP_UNIT.CELSIUS);
        }

        /// <summary>
        /// Palette at the default bucket count, or at the ultra-contrast count when that mode is
        /// on.
        /// </summary>
        private int[] GetColorTable(IR_PALETTE palScheme)
        {
            return this.GetColorTable(palScheme, this._paletteBucketCount);
        }

        /// <summary>
        /// Builds an ARGB lookup for a palette scheme. The generator object is cached per scheme,
        /// and the bucket count is the requested one unless ultra-contrast mode fixes it per camera
        /// family. The first and last entries are reserved for saturation colors, and the table
        /// builders use entry 0 and the last entry as the below-range and above-range colors.
        /// </summary>
        private int[] GetColorTable(IR_PALETTE palScheme, int requestedBucketCount)
        {

            Palette p = null;
            if (!this._palettes.TryGetValue(palScheme, out p))
            {
                //we don't want to recreate palatte object every time we calls.
                switch (palScheme)
                {
                    case IR_PALETTE.IR_PALETTE_GRAY_SCALE:
                        p = new GrayScalePalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_REVERSE_GRAY_SCALE:
                        p = new GrayScalePalette(true, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_BLUE_RED:
                        p = new BlueRedPalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_HIGH_CONTRAST:
                        p = new HighContrastPalette(false, true);
                        break;
                    // Both hot-metal schemes share one generator type.
                    case IR_PALETTE.IR_PALETTE_HOT_METAL:
                    case IR_PALETTE.IR_PALETTE_HOT_METAL_TINT:
                        p = new HotMetalPalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_IRON_BOW:
                        p = new IronBowPalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_AMBER:
                        p = new AmberPalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_AMBER_REVERSE:
                        p = new AmberPalette(true, true);
                        break;
                    // Qualitative A uses the high-contrast generator.
                    case IR_PALETTE.IR_PALETTE_QUALITATIVE_A:
                        p = new HighContrastPalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_RAINBOW:
                        p = new RainbowPalette(false, true);
                        break;
                    // The user scheme gets the iron-bow generator.
                    case IR_PALETTE.IR_PALETTE_USER:
                        p = new IronBowPalette(false, true);
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_BLACK_RED:
                        p = new PhantomPalette_thvblred();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_BLACK_WHITE:
                        p = new PhantomPalette_thvbw();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_IRON:
                        p = new PhantomPalette_thviron();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_RAINBOW:
                        p = new PhantomPalette_thvrainb();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_VARIO:
                        p = new PhantomPalette_thvvario();
                        break;
                    case IR_PALETTE.IR_PALETTE_STUFE10:
                        p = new PhantomPalette_stuf10();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_BLACK_HOT_RED:
                        p = new PhantomPalette_thvbkred();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_FIRE:
                        p = new PhantomPalette_thvfire();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_MENTHOL:
                        p = new PhantomPalette_thvmenthol();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_SEPHIA:
                        p = new PhantomPalette_thvsepia();
                        break;
                    case IR_PALETTE.IR_PALETTE_THERMOVISION_STUFE_VARIO:
                        p = new PhantomPalette_thvswvario();
                        break;
                    // Unknown schemes fall back to blue-red. palScheme is rewritten, so the object
                    // is cached under the blue-red key and shared with that scheme, while the
                    // unknown scheme itself stays uncached and goes through this lookup again on
                    // each call.
                    default:
                        palScheme = IR_PALETTE.IR_PALETTE_BLUE_RED;
                        if (!this._palettes.TryGetValue(palScheme, out p))
                        {
                            p = new BlueRedPalette(false, true);
                        }
                        break;
                }
                this._palettes[palScheme] = p;
            }
            // Ultra-contrast also overrides the length asked for by GetEnergyToColorTable, so in
            // that mode the result can be shorter than requested.
            int bucketCount = requestedBucketCount;
            if (this._palette.Settings.UltraContrastMode)
            {

                switch (_cameraFamily)
                {
                    case TI_FAMILY.TI_FAMILY_NEMESIS:
                    case TI_FAMILY.TI_FAMILY_ROMULUS:
                        // 243 buckets (30 × 8 + 3) for Nemesis and Romulus ultra-contrast.
                        bucketCount = 30 * 8 + 3;
                        break;

                    case TI_FAMILY.TI_FAMILY_GEMINI:
                    case TI_FAMILY.TI_FAMILY_AURORA:
                    case TI_FAMILY.TI_FAMILY_COMBOTOOL:
                    case TI_FAMILY.TI_FAMILY_STREAMING:
                        // 256 buckets (32 × 8), which GenerateUltraContrastColorMap_Gemini also
                        // uses as its number of histogram groups.
                        bucketCount = 32 * 8;
                        break;

                    default:
                        break;
                }
            }
            // The generated table needs at least two entries, because the saturation handling
            // below reads the second entry and the next-to-last entry.
            var tempColors = p.Generate32bppLookupTable(bucketCount);
            if (this._palette.Settings.AreSaturationColorsInUse)
            {
                // Set the Low Saturation Color for Bucket 0
                Color highTempSatColor, lowTempSatColor;
                this._palette.Settings.GetLowTempSaturationColor(out lowTempSatColor);
                this._palette.Settings.GetHighTempSaturationColor(out highTempSatColor);
                tempColors[0] = lowTempSatColor.ToArgb();
                // Set the High Temp Saturation Color for last Bucket
                tempColors[tempColors.Length - 1] = highTempSatColor.ToArgb();
            }
            else
            {
                // Copy the first and last bucket color to the saturation colors
                // When the saturation colors are not in use
                tempColors[0] = tempColors[1];
                tempColors[tempColors.Length - 1] = tempColors[tempColors.Length - 2];
            }

            return tempColors;
        }

        /// <summary>
        /// Looks up the Celsius temperature of one energy value in the cached table, or returns NaN
        /// when no table has been built. Both branches give the offset -_minEnergyValueInTables, so
        /// the index is the energy minus the table's minimum energy. Out-of-range indices are
        /// clamped to the first or last entry. Example: a minimum of -100 and an energy of 50 give
        /// index 150.
        /// </summary>
        private float GetTemperature(int calRangeIndex, int energyValue)
        {
            float retTemp = float.NaN;

            if (this._energyToTemperatureTable != null)
            {
                int min = -this._minEnergyValueInTables;
                if (this._minEnergyValueInTables < 0)
                {
                    min = Math.Abs(this._minEnergyValueInTables);
                }
                int idx = energyValue + min;


                if (idx < 0)
                {
                    idx = 0;
                }
                else if (idx >= this._energyToTemperatureTable.Length)
                {
                    idx = this._energyToTemperatureTable.Length - 1;
                }

                retTemp = this._energyToTemperatureTable[idx];
            }

            return (retTemp);
        }
 
        /// <summary>
        /// Builds the energy-to-color table with one entry per energy value from
        /// _minEnergyValueInTables to _maxEnergyValueInTables, so a minimum of 0 and a maximum of
        /// 65535 give 65536 entries. With neither temperature table present, the palette is sampled
        /// straight across the energy range. Otherwise each energy's temperature is looked up and
        /// mapped through _temperatureToColorTable.
        /// </summary>
        private int[] GetEnergyToColorTable()
        {
            int energyToColorTableLength = this._maxEnergyValueInTables - this._minEnergyValueInTables + 1;
            int[] energyToColorTable = new int[energyToColorTableLength];

            if ((this._temperatureToColorTable == null) && (this._energyToTemperatureTable == null))
            {
                // Without temperatures, color follows energy linearly. In ultra-contrast mode
                // GetColorTable fixes the length, so the returned array can differ from
                // energyToColorTableLength.
                IR_PALETTE pal = this._palette.Settings.PaletteScheme;

                energyToColorTable = this.GetColorTable(pal, energyToColorTableLength);
            }
            else
            {
                int color = 0;

                for (int i = this._minEnergyValueInTables; i <= this._maxEnergyValueInTables; i++)
                {
                    try
                    {
                        float temp = this._energyToTemperatureTable[i - this._minEnergyValueInTables];
                        // Temperatures below _minTemperature take the first entry and those at or
                        // above _maxTemperature take the last, so the table's ends color the whole
                        // energy span beyond the displayed range.
                        if (temp < this._minTemperature)
                        {
                            color = this._temperatureToColorTable[0];
                        }
                        else if (temp >= this._maxTemperature)
                        {
                            color = this._temperatureToColorTable[this._temperatureToColorTable.Length - 1];
                        }
                        else
                        {
                            // Example: _minTemperature 19, factor 64 and temperature 25.5 give
                            // index (6.5 × 64) = 416; the cast truncates any fraction.
                            int tempIndex = (int)((temp - this._minTemperature) * this._temperatureScalingFactor);
                            if (tempIndex >= this._temperatureToColorTable.Length)
                            {
                                tempIndex = this._temperatureToColorTable.Length - 1;
                            }

                            try
                            {
                                color = this._temperatureToColorTable[tempIndex];
                            }
                            catch (Exception)
                            {

                                // An index that fails is colored opaque black instead.
                                color = Color.Black.ToArgb();
                            }
                        }

                        if (i - this._minEnergyValueInTables < energyToColorTable.Length)
                        {
                            try
                            {
                                energyToColorTable[i - this._minEnergyValueInTables] = color;
                            }
                            catch (Exception)
                            {
                            }

                        }
                    }
                    catch (Exception)
                    {
                    }

                }
            }

            return (energyToColorTable);
        }

        /// <summary>
        /// Builds a temperature-to-color table that spreads the palette evenly between the range's
        /// low and high boundaries, converted to Celsius. In autoscale mode the ends are the
        /// temperatures of the frame's coldest and hottest pixels instead. The table reaches one
        /// degree past each end, and those margin entries get the palette's first and last colors.
        /// Alarm or isotherm spans are painted last, so they replace palette colors.
        /// </summary>
        private int[] GetTemperatureToColorTable_Linear(int frameIndex,out float minTemperature, out float maxTemperature, out float temperatureScalingFactor)
        {

            // ============ GENERATE INITIAL TEMP --> COLOR TABLE ==============
            float minTemperature_int = (float)BoundaryTempCelsius(this._palette.Settings.TempRange, false);
            float maxTemperature_int = (float)BoundaryTempCelsius(this._palette.Settings.TempRange, true);

            if (this._palette.Settings.AutoscaleMode)
            {
                // The pixel energies at the min and max locations are converted with the cached
                // energy-to-temperature table, so that table must already exist; GetColorMap
                // builds it first.
                int energyValue = 0;
                int minEnergyValue, maxEnergyValue;
                int calRangeIndex = 0;

                Point ptMin, ptMax;
                this._energyDataSource.GetMinMaxLocations(frameIndex, out ptMin, out ptMax);
                // The return value, not the energyValue out parameter, is taken as the pixel's
                // energy.
                minEnergyValue = this._energyDataSource.GetEnergyValue(frameIndex, ptMin, this._ebtInfo, out energyValue, out calRangeIndex);
                maxEnergyValue = this._energyDataSource.GetEnergyValue(frameIndex, ptMax, this._ebtInfo, out energyValue, out calRangeIndex);

                minTemperature_int = this.GetTemperature(calRangeIndex, minEnergyValue);
                maxTemperature_int = this.GetTemperature(calRangeIndex, maxEnergyValue);
            }

            // Adds one degree of margin on each side. From here on, minTemperature and
            // maxTemperature mark the table's ends, while the _int values mark where the palette
            // ramp starts and stops.
            minTemperature = minTemperature_int;
            minTemperature -= 1;
            maxTemperature = maxTemperature_int;
            maxTemperature += 1;
      
            // Example: boundaries 20 and 30 give ends 19 and 31, a range of 12 and factor 64, so
            // the table has 768 entries. Wider ranges get fewer entries per degree, which keeps
            // the length bounded: 600 degrees at factor 1 is 600 entries.
            double displayRange = maxTemperature - minTemperature;
            if (displayRange > 500)
            {
                temperatureScalingFactor = 1;
            }
            else if (displayRange > 100)
            {
                temperatureScalingFactor = 16;
            }
            else
            {
                temperatureScalingFactor = 64;
            }

            // The length is truncated to int. A maximum below the minimum makes it negative, and
            // an empty table is returned.
            int len = (int)(temperatureScalingFactor * displayRange);
            int[] temperatureToColorTable;
            if (len >= 0)
            {
                temperatureToColorTable = new int[len];
            }
            else
            {
                return new int[] {};
            }

            // With the 20 to 30 example these are (20 − 19) × 64 = 64 and (30 − 19) × 64 = 704, so
            // entries 0..63 and 704..767 are the margins.
            int minTempIndex = (int)((minTemperature_int - minTemperature) * temperatureScalingFactor);
            int maxTempIndex = (int)((maxTemperature_int - minTemperature) * temperatureScalingFactor);
            IR_PALETTE pal = this._palette.Settings.PaletteScheme;
            // Palette entries 0 and the last one are the saturation colors prepared by
            // GetColorTable.
            int[] paletteColors = this.GetColorTable(pal);

            ColorOverrideRecord topBucketOverride = new ColorOverrideRecord();
            topBucketOverride.colorValue = paletteColors[0];// pass int instead Color, so don t need call ToArgb
            topBucketOverride.firstBucketIndex = 0;
            topBucketOverride.lastBucketIndex = minTempIndex;
            
             // Entries below the ramp get the palette's first color.
             this.OverrideColors(temperatureToColorTable, topBucketOverride);

            ColorOverrideRecord bottomBucketOverride = new ColorOverrideRecord();
            bottomBucketOverride.colorValue = paletteColors[paletteColors.Length - 1];// pass int instead Color, so don t need call ToArgb
            bottomBucketOverride.firstBucketIndex = maxTempIndex;
            bottomBucketOverride.lastBucketIndex = len;
           
             // Entries from maxTempIndex to the end get the palette's last color; OverrideColors
             // clamps the span to the table.
             this.OverrideColors(temperatureToColorTable, bottomBucketOverride);

            // Fills only [minTempIndex, maxTempIndex), leaving the margins painted above
            // untouched.
            this.PopulateColorTable_Linear(paletteColors, minTemperature_int, maxTemperature_int, minTempIndex, maxTempIndex, ref temperatureToColorTable);
            
            // ============ OVERRIDE TABLE FOR COLOR ALARMS/ISOTHERMS ============
            ColorOverrideRecord[] alarmRanges = null;  

            // Alarms take precedence: isotherms are applied only when color alarms are off, and
            // the two are never combined.
            if (this._palette.IsColorAlarmsEnabled)
            {
                // Alarm spans are set to ARGB 0, which is fully transparent black.
                int alarmColor = Color.FromArgb(0, 0, 0, 0).ToArgb();
                // alarmMaxTemp receives the range's low boundary and alarmMinTemp its high
                // boundary, both in Celsius.
                double alarmMaxTemp = BoundaryTempCelsius(this._palette.ColorAlarmSettings.TempRange, false);
                double alarmMinTemp = BoundaryTempCelsius(this._palette.ColorAlarmSettings.TempRange, true);

                // Index of the low boundary, clamped to 0. Example: a low boundary of 25 with a
                // table starting at 19 and factor 64 gives 384.
                int calcIndexAlarmMinTemp = (int)((alarmMaxTemp - minTemperature) * temperatureScalingFactor);
                if (calcIndexAlarmMinTemp < 0)
                {
                    calcIndexAlarmMinTemp = 0;
                }
                
                // Index of the high boundary, left unclamped; OverrideColors trims it to the
                // table.
                int calcIndexAlarmMaxTemp = (int)((alarmMinTemp - minTemperature) * temperatureScalingFactor);
             
                    switch (_palette.ColorAlarmSettings.AlarmRange)
                    {
                        // Each record covers the temperatures that break the alarm, up to the
                        // table's end (the temperatures beyond the scale) where the alarm is open.
                        case ColorAlarmRangeSelection.ColorAlarmRangeOutside:
                            {
                                // Outside paints [0, low index) and [high index, end).
                                alarmRanges = new ColorOverrideRecord[2];
                                alarmRanges[0].firstBucketIndex = 0;
                                alarmRanges[0].lastBucketIndex = calcIndexAlarmMinTemp;
                                alarmRanges[1].firstBucketIndex = calcIndexAlarmMaxTemp;
                                alarmRanges[1].lastBucketIndex = temperatureToColorTable.Length;
                                alarmRanges[1].colorValue = alarmColor;
                                break;
                            }

                        // Above paints from the high index to the end.
                        case ColorAlarmRangeSelection.ColorAlarmRangeAbove:
                            {
                                alarmRanges = new ColorOverrideRecord[1];
                                alarmRanges[0].firstBucketIndex = calcIndexAlarmMaxTemp;
                                alarmRanges[0].lastBucketIndex = temperatureToColorTable.Length;
                                break;
                            }

                        // Below paints from the start to the low index.
                        case ColorAlarmRangeSelection.ColorAlarmRangeBelow:
                            {
                                alarmRanges = new ColorOverrideRecord[1];
                                alarmRanges[0].firstBucketIndex = 0;
                                alarmRanges[0].lastBucketIndex = calcIndexAlarmMinTemp;
                                break;
                            }

                        // Inside paints [low index, high index).
                        case ColorAlarmRangeSelection.ColorAlarmRangeInside:
                            {
                                alarmRanges = new ColorOverrideRecord[1];
                                alarmRanges[0].firstBucketIndex = calcIndexAlarmMinTemp;
                                alarmRanges[0].lastBucketIndex = calcIndexAlarmMaxTemp;
                                break;
                            }
                    }

                // Sets the color of the first record for every selection. The "outside" case also
                // sets its second record explicitly.
                alarmRanges[0].colorValue = alarmColor;
            }
            else if (this._palette.IsIsothermsEnabled)
            {
                // Isotherm color with Aplha channel =0 indicates don't use isotherm  
                var isothermColor = this._palette.IsothermSettings.IsothermColor.ToArgb();
                isothermColor &= 0x00FFFFFF; // force alpha channel to 0

                // As with alarms, isoThermMaxTemp receives the low boundary and isoThermMinTemp
                // the high one, so the record spans [low index, high index). Indices outside the
                // table are clamped when the record is painted.
                double isoThermMaxTemp = BoundaryTempCelsius(this._palette.IsothermSettings.TempRange, false);
                double isoThermMinTemp = BoundaryTempCelsius(this._palette.IsothermSettings.TempRange, true);
                int calcIsoThermMinTemp = (int)((isoThermMaxTemp - minTemperature) * temperatureScalingFactor);
                int calcIsoThermMaxTemp = (int)((isoThermMinTemp - minTemperature) * temperatureScalingFactor);

                alarmRanges = new ColorOverrideRecord[1];
                alarmRanges[0].colorValue = isothermColor;
                alarmRanges[0].firstBucketIndex = calcIsoThermMinTemp;
                alarmRanges[0].lastBucketIndex = calcIsoThermMaxTemp;
            }

            // Records are painted in order, so where spans overlap the later one wins.
            if (alarmRanges != null)
            {
                for (int i = 0; i < alarmRanges.Length; ++i)
                {
                    this.OverrideColors(temperatureToColorTable, alarmRanges[i]);
                }
            }
            return temperatureToColorTable;
        }


        /// <summary>
        /// Stretches the whole palette across table entries [min index, max index): entry i takes
        /// palette entry floor(paletteLength × (i − min) / (max − min)). Example: a 1024-entry
        /// palette over indices 64..704 gives entry 384 palette entry 512. The result depends only
        /// on the palette and the two indices, and the method always reports no error; equal
        /// indices fill nothing.
        /// </summary>
        private ErrorCodes PopulateColorTable_Linear(int[] paletteColorTable,
            float resultPaletteColorTable_minTemperature,
            float resultPaletteColorTable_maxTemperature,
            int resultPaletteColorTable_minTemperatureIndex,
            int resultPaletteColorTable_maxTemperatureIndex,
            ref int[] paletteColorTable_Result)
        {
            ErrorCodes err = ErrorCodes.LIB_NO_ERR;

            double originalTableLength = paletteColorTable.Length;

            double displayTableLength = resultPaletteColorTable_maxTemperatureIndex - resultPaletteColorTable_minTemperatureIndex;
            for (int i = resultPaletteColorTable_minTemperatureIndex; i < resultPaletteColorTable_maxTemperatureIndex; i++)
            {
                double tableIndexPercent = (i - resultPaletteColorTable_minTemperatureIndex) / displayTableLength;
                int origTableIndex = (int)(originalTableLength * tableIndexPercent);

                paletteColorTable_Result[i] = paletteColorTable[origTableIndex];
            }
            return err;
        }

        /// <summary>
        /// Gemini-family counterpart of the linear builder, with the same margins, scaling factors
        /// and edge fills. The middle is filled by GenerateUltraContrastColorMap_Gemini from the
        /// frame's energy histogram. Range boundaries are taken as the range returns them, without
        /// the Celsius conversion the linear builder applies, and autoscale reads pixel energies
        /// without EBT data.
        /// </summary>
        private int[] GetTemperatureToColorTable_GeminiUltracontrast(int frameIndex, out float minTemperature, out float maxTemperature, out Single temperatureScalingFactor)
        {
            // ============ GENERATE INITIAL TEMP --> COLOR TABLE ==============
            float minTemperature_int = (float)this._palette.Settings.TempRange.GetLowBoundaryTemp();
            float maxTemperature_int = (float)this._palette.Settings.TempRange.GetHighBoundaryTemp();

            if (this._palette.Settings.AutoscaleMode)
            {
                int energyValue, minEnergyValue, maxEnergyValue;
                int calRangeIndex =0 ;

                this._energyDataSource.GetMinMaxLocations(frameIndex, out var ptMin, out var ptMax);

                // Null is passed here where the linear builder passes _ebtInfo.
                minEnergyValue = this._energyDataSource.GetEnergyValue(frameIndex, ptMin, null, out energyValue, out calRangeIndex);
                maxEnergyValue = this._energyDataSource.GetEnergyValue(frameIndex, ptMax, null, out energyValue, out calRangeIndex);

                minTemperature_int = this.GetTemperature(calRangeIndex, minEnergyValue);
                maxTemperature_int = this.GetTemperature(calRangeIndex, maxEnergyValue);
            }

            minTemperature = minTemperature_int;
            minTemperature -= 1;
            maxTemperature = maxTemperature_int;
            maxTemperature += 1;

            double displayRange = maxTemperature - minTemperature;

            if (displayRange > 500)
            {
                temperatureScalingFactor = 1;
            }
            else if (displayRange > 100)
            {
                temperatureScalingFactor = 16;
            }
            else
            {
                temperatureScalingFactor = 64;
            }

            // Example: ends 19 and 31 give 768 entries at factor 64.
            int len = (int)(temperatureScalingFactor * displayRange);
            int[] temperatureToColorTable = new int[len];

            int minTempIndex = (int)((minTemperature_int - minTemperature) * temperatureScalingFactor);
            int maxTempIndex = (int)((maxTemperature_int - minTemperature) * temperatureScalingFactor);
            IR_PALETTE pal = this._palette.Settings.PaletteScheme;
            // In ultra-contrast mode this palette has 256 entries for Gemini-family cameras, one
            // per histogram group.
            int[] paletteColors = this.GetColorTable(pal);

            ColorOverrideRecord topBucketOverride = new ColorOverrideRecord();
            topBucketOverride.colorValue = paletteColors[0];// pass int instead Color, so don t need call ToArgb
            topBucketOverride.firstBucketIndex = 0;
            topBucketOverride.lastBucketIndex = minTempIndex;
         
             this.OverrideColors(temperatureToColorTable, topBucketOverride);

            ColorOverrideRecord bottomBucketOverride = new ColorOverrideRecord();
            bottomBucketOverride.colorValue = paletteColors[paletteColors.Length - 1];// pass int instead Color, so don t need call ToArgb
            bottomBucketOverride.firstBucketIndex = maxTempIndex;
            bottomBucketOverride.lastBucketIndex = len;
      
             this.OverrideColors(temperatureToColorTable, bottomBucketOverride);

            // Fills the span between the two ramp indices through the histogram mapping, or
            // linearly when the histogram doesn't support equalization.
            this.GenerateUltraContrastColorMap_Gemini(frameIndex, paletteColors, minTemperature_int,
                maxTemperature_int, minTempIndex, maxTempIndex, ref temperatureToColorTable);

            ColorOverrideRecord[] alarmRanges = null;
            // Alarm handling follows the linear builder's pattern but reads boundaries without
            // unit conversion and leaves both indices unclamped. The selections map to the spans
            // listed case by case below.
            if (this._palette.IsColorAlarmsEnabled)
            {
                int alarmColor = Color.FromArgb(0, 0, 0, 0).ToArgb();
                double alarmMaxTemp = this._palette.ColorAlarmSettings.TempRange.GetLowBoundaryTemp();
                double alarmMinTemp = this._palette.ColorAlarmSettings.TempRange.GetHighBoundaryTemp();
                int calcIndexAlarmMinTemp = (int)((alarmMaxTemp - minTemperature) * temperatureScalingFactor);
                int calcIndexAlarmMaxTemp = (int)((alarmMinTemp - minTemperature) * temperatureScalingFactor);

                switch (_palette.ColorAlarmSettings.AlarmRange)
                {

                    // Inside paints [0, low index) and [high index, last entry), with the last
                    // entry itself excluded.
                    case ColorAlarmRangeSelection.ColorAlarmRangeInside:
                        {
                            alarmRanges = new ColorOverrideRecord[2];
                            alarmRanges[0].firstBucketIndex = 0;
                            alarmRanges[0].lastBucketIndex = calcIndexAlarmMinTemp;
                            alarmRanges[1].firstBucketIndex = calcIndexAlarmMaxTemp;
                            alarmRanges[1].lastBucketIndex = temperatureToColorTable.Length - 1;
                            alarmRanges[1].colorValue = alarmColor;
                            break;
                        }

                    // Above paints [low index, high index).
                    case ColorAlarmRangeSelection.ColorAlarmRangeAbove:
                        {
                            alarmRanges = new ColorOverrideRecord[1];
                            alarmRanges[0].firstBucketIndex = calcIndexAlarmMinTemp;
                            alarmRanges[0].lastBucketIndex = calcIndexAlarmMaxTemp;
                            break;
                        }

                    // Below paints [0, low index).
                    case ColorAlarmRangeSelection.ColorAlarmRangeBelow:
                        {
                            alarmRanges = new ColorOverrideRecord[1];
                            alarmRanges[0].firstBucketIndex = 0;
                            alarmRanges[0].lastBucketIndex = calcIndexAlarmMinTemp;
                            break;
                        }

                    // Outside paints [high index, last entry).
                    case ColorAlarmRangeSelection.ColorAlarmRangeOutside:
                        {
                            alarmRanges = new ColorOverrideRecord[1];
                            alarmRanges[0].firstBucketIndex = calcIndexAlarmMaxTemp;
                            alarmRanges[0].lastBucketIndex = temperatureToColorTable.Length - 1;
                            break;
                        }
                }

                // Colors the first record for every selection; the two-record case already colored
                // its second record above.
                alarmRanges[0].colorValue = alarmColor;
            }
            else if (this._palette.IsIsothermsEnabled)
            {
                // Isotherm color with Aplha channel =0 indicates don't use isotherm  
                var isothermColor = this._palette.IsothermSettings.IsothermColor.ToArgb();
                isothermColor &= 0x00FFFFFF; // force alpha channel to 0

                // isoThermMaxTemp receives the low boundary and isoThermMinTemp the high one, as
                // in the linear builder.
                double isoThermMaxTemp = this._palette.IsothermSettings.TempRange.GetLowBoundaryTemp();
                double isoThermMinTemp = this._palette.IsothermSettings.TempRange.GetHighBoundaryTemp();
                int calcIsoThermMinTemp = (int)((isoThermMaxTemp - minTemperature) * temperatureScalingFactor);
                int calcIsoThermMaxTemp = (int)((isoThermMinTemp - minTemperature) * temperatureScalingFactor);

                alarmRanges = new ColorOverrideRecord[1];
                alarmRanges[0].colorValue = isothermColor;
                alarmRanges[0].firstBucketIndex = calcIsoThermMinTemp;
                alarmRanges[0].lastBucketIndex = calcIsoThermMaxTemp;
            }

            if (alarmRanges != null)
            {
                for (int i = 0; i < alarmRanges.Length; ++i)
                {
                    this.OverrideColors(temperatureToColorTable, alarmRanges[i]);
                }
            }
            return temperatureToColorTable;
        }

        /// <summary>
        /// Fills the middle of a Gemini temperature-to-color table by histogram equalization over
        /// the frame's raw energy values. It converts the displayed temperature range to energies,
        /// bins the pixel energies, and narrows to the part of the histogram inside the displayed
        /// range. It then folds bins into one group per palette entry and hands per-group ratios to
        /// AssignColorsBasedOnRatios. Whenever the data are too narrow, too sparse or outside the
        /// range, it falls back to PopulateColorTable_Linear.
        /// </summary>
        private ErrorCodes GenerateUltraContrastColorMap_Gemini(int frameIndex,
            int[] paletteColors_Starting,
            float resultPaletteColorTable_minTemperature,
            float resultPaletteColorTable_maxTemperature,
            int resultPaletteColorTable_minTemperatureIndex,
            int resultPaletteColorTable_maxTemperatureIndex,
            ref int[] paletteColorTable_Result)
        {
            int numColorsBeingOffered = 0;
            int calRangeIndex = 0;
            // Pixel energies of the frame as one flat array. The calibration range reported here
            // is the one used for every energy and temperature conversion below.
            var pixelCorrectionTable = PixelUtilities.Flatten(this._energyDataSource.GetEnergyValues(frameIndex, false, out numColorsBeingOffered, out calRangeIndex));
            bool isPatchEnable = true;

            // Variables for computing the table bounds.
            int temperatureRange = resultPaletteColorTable_maxTemperatureIndex - resultPaletteColorTable_minTemperatureIndex;
            // With histogram bins of 2^shift energies, a group covers 2^(8 − shift) bins, so every
            // group is 256 energies wide.
            int numberStaticLocations = 8;// 8 shades of gray between black and color

            int pixelCorrectionTable_Count = pixelCorrectionTable.Length;
            // safe_histogram is false here, so the narrowing block below runs.
            bool safe_histogram = false;

            int i, j;

            // The Gemini-specific temperature source supplies the energy and temperature
            // conversions this method needs.
            var gs = this._temperatureDataSource as ImageTemperatureSource_GeminiSpecific;

            // first go for temp to p table
            int pMeasuredLow = (int)gs.ComputePMeasured(calRangeIndex, resultPaletteColorTable_minTemperature,
                this._ebtInfo.GetEmissivity(), this._ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS), this._ebtInfo.GetTransmissionCorrectionCoefficient());
            // pMeasuredLow and pMeasuredHigh are the energies, under the current EBT values, of
            // the palette ramp's low and high temperatures.
            int pMeasuredHigh = (int)gs.ComputePMeasured(calRangeIndex, resultPaletteColorTable_maxTemperature,
                this._ebtInfo.GetEmissivity(), this._ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS), this._ebtInfo.GetTransmissionCorrectionCoefficient());

            // The histogram reports the lowest and highest energies it met; shifting them right by
            // BinCountProducingShift gives their bin numbers.
            UltraContrast_Histogram_Gemini histogram = new UltraContrast_Histogram_Gemini(pixelCorrectionTable, 3);
            int iminP = histogram.MinEncounteredValue;
            int imaxP = histogram.MaxEncounteredValue;
            int iminPHist = iminP >> histogram.BinCountProducingShift;
            int imaxPHist = imaxP >> histogram.BinCountProducingShift;

            // If the image's whole energy span has no more values than there are table entries, it
            // is filled linearly. Example: energies 1000..1500 (501 values) against 640 entries go
            // linear.
            if ((int)(imaxP - iminP + 1) <= temperatureRange)
            {
                var err = this.PopulateColorTable_Linear(paletteColors_Starting, resultPaletteColorTable_minTemperature,
                                resultPaletteColorTable_maxTemperature,
                                resultPaletteColorTable_minTemperatureIndex,
                                resultPaletteColorTable_maxTemperatureIndex,
                                ref paletteColorTable_Result);

                return err;
            }// early return the default table

            if (!safe_histogram)
            {
                // If the measured range doesn't overlap the image content, use the linear table
                if (pMeasuredHigh <= iminP || pMeasuredLow >= imaxP)
                {
                    var err = this.PopulateColorTable_Linear(paletteColors_Starting, resultPaletteColorTable_minTemperature,
                                    resultPaletteColorTable_maxTemperature,
                                    resultPaletteColorTable_minTemperatureIndex,
                                    resultPaletteColorTable_maxTemperatureIndex,
                                    ref paletteColorTable_Result);

                    return err;
                }

                /* perform some optimization */
                /*                   pLow
                *         iminP|-------*-------|imaxP
                *   pHigh*	  *       *        |
                */
                int minP = Math.Max(iminP, pMeasuredLow);
                // [minP, maxP] is the overlap of the image's energies and the displayed range's
                // energies. Example: image 1000..9000 and range 2000..12000 give 2000..9000.
                int maxP = Math.Min(imaxP, pMeasuredHigh);

                // The same width test as above, now applied to the overlap.
                if ((int)(maxP - minP + 1) <= temperatureRange)
                {
                    var err = this.PopulateColorTable_Linear(paletteColors_Starting, resultPaletteColorTable_minTemperature,
                                    resultPaletteColorTable_maxTemperature,
                                    resultPaletteColorTable_minTemperatureIndex,
                                    resultPaletteColorTable_maxTemperatureIndex,
                                    ref paletteColorTable_Result);

                    return err;
                }

                // The overlap's bin numbers replace the image-wide ones, so only bins inside the
                // range are summed later.
                iminPHist = (int)minP >> histogram.BinCountProducingShift;
                imaxPHist = (int)maxP >> histogram.BinCountProducingShift;

                // fix the end points
                pMeasuredLow = (int)minP;
                pMeasuredHigh = (int)maxP;

                // An overlap that lies inside a single bin isn't equalized; the else branch falls
                // back to linear.
                if ((int)(minP >> histogram.BinCountProducingShift)
                    != (int)(maxP >> histogram.BinCountProducingShift))
                {
                    /* fix the end histograms */
                    if (((int)minP & ((1 << histogram.BinCountProducingShift) - 1)) != 0)
                    {
                        // Here shift is the number of the bin holding minP. That bin's count is
                        // scaled by (T(nextEnd) − T(minP)) / (T(nextEnd) − T(shift)), where T is
                        // ComputeTempC with emissivity 1.0, background 20.0 and transmission 1.0.
                        int shift = (int)minP >> histogram.BinCountProducingShift;
                        int nextEnd = (int)Math.Min(
                                        shift + (1 << histogram.BinCountProducingShift),
                                        ushort.MaxValue);

                        if (minP < nextEnd)
                        {
                            double nextEndTemperature = gs.ComputeTempC(calRangeIndex, nextEnd, 1.0, 20.0, 1.0);
                            double denominator = nextEndTemperature - gs.ComputeTempC(calRangeIndex, shift, 1.0, 20.0, 1.0);
                            double ratio = (nextEndTemperature - gs.ComputeTempC(calRangeIndex, (int)minP, 1.0, 20.0, 1.0)) / denominator;

                            histogram.Counts[shift] =
                                (int)(histogram.Counts[shift] * ratio);
                        }
                    }
                    // The same treatment applies to the bin holding maxP, with ratio (T(maxP) −
                    // T(shift)) / (T(nextEnd) − T(shift)). It runs only when maxP isn't on a bin
                    // boundary.
                    var p = maxP & ((1 << histogram.BinCountProducingShift) - 1);
                    if (p != 0)
                    {
                        int shift = (int)maxP >> histogram.BinCountProducingShift;
                        int nextEnd = (int)Math.Min(
                                        shift + (1 << histogram.BinCountProducingShift),
                                        ushort.MaxValue);

                        if (maxP < nextEnd)
                        {
                            double initialValue = gs.ComputeTempC(calRangeIndex, shift, 1.0, 20.0, 1.0);
                            double denominator = (gs.ComputeTempC(calRangeIndex, nextEnd, 1.0, 20.0, 1.0) - initialValue);
                            double ratio = (gs.ComputeTempC(calRangeIndex, maxP, 1.0, 20.0, 1.0) - initialValue) / denominator;

                            histogram.Counts[shift] =
                                (int)(histogram.Counts[shift] * ratio);
                        }
                    }
                }
                else
                {
                    var err = this.PopulateColorTable_Linear(paletteColors_Starting, resultPaletteColorTable_minTemperature,
                                    resultPaletteColorTable_maxTemperature,
                                    resultPaletteColorTable_minTemperatureIndex,
                                    resultPaletteColorTable_maxTemperatureIndex,
                                    ref paletteColorTable_Result);

                    return err;
                }
            }


            /* Now do the histogram postprocessing.
             * Step 1
             * Compress to 256 buckets */
            int totalCounts = 0;
            // Sums the pixel counts of each group of bins, with one group per palette entry.
            int[] intPaletteNonlinearTransformTable_P_StartingValues = new int[paletteColors_Starting.Length];
            // organizedCounts is filled with each group's starting energy: group g starts at g <<
            // 8, that is g × 256.
            int[] organizedCounts = new int[paletteColors_Starting.Length];
            int ccshifts = numberStaticLocations - histogram.BinCountProducingShift;

            for (i = 0; i < histogram.Counts.Length;)
            {
                organizedCounts[i >> (ccshifts)] = i << histogram.BinCountProducingShift;
                i += 1 << ccshifts;
            }

            // Only bins inside the overlap are summed, so totalCounts is the number of pixels
            // whose energies lie in the displayed range.
            for (j = iminPHist; j <= imaxPHist; j++)
            {
                totalCounts += histogram.Counts[j];
                intPaletteNonlinearTransformTable_P_StartingValues[j >> ccshifts] += histogram.Counts[j];
            }

            // First and last group touched by the overlap; equalization needs them to differ.
            int tmpSaturation = iminPHist >> ccshifts;
            int tmpSaturationEnd = imaxPHist >> ccshifts;

            // Fewer pixels in range than table entries, or a single group, falls back to linear.
            if (totalCounts <= (uint)temperatureRange || tmpSaturation == tmpSaturationEnd)
            {
                var err = this.PopulateColorTable_Linear(paletteColors_Starting, resultPaletteColorTable_minTemperature,
                                resultPaletteColorTable_maxTemperature,
                                resultPaletteColorTable_minTemperatureIndex,
                                resultPaletteColorTable_maxTemperatureIndex,
                                ref paletteColorTable_Result);

                return err;
            }

            // Drops one isolated sparse group. With N pixels the clip level is round(sqrt(N /
            // 64)); for example, 76800 pixels give sqrt(1200) ≈ 34.6, so 35. If exactly one
            // non-empty group in the span holds at most that many pixels, and totalCounts / 34.6
            // is at least 63, that group's pixels are removed from the totals and get no palette
            // space.
            if (isPatchEnable)
            {
                double loadStandardDepth = 64.0;
                double standardDeviation = Math.Sqrt(pixelCorrectionTable_Count / loadStandardDepth);
                uint max_clip = (uint)(standardDeviation + 0.5);


                if (max_clip > 0 && standardDeviation != 0)
                {
                    int flag = 0;
                    int locatedValue = -1;
                    for (int k = tmpSaturation; k <= tmpSaturationEnd; k++)
                    {
                        if (intPaletteNonlinearTransformTable_P_StartingValues[k] != 0)
                        {
                            if (intPaletteNonlinearTransformTable_P_StartingValues[k] <= max_clip)
                            {
                                if (locatedValue < 0)
                                {
                                    locatedValue = k;
                                }
                                flag++;
                            }
                        }
                    }
                    if (flag == 1 && (float)totalCounts / standardDeviation >= loadStandardDepth - 1)
                    {
                        totalCounts -= intPaletteNonlinearTransformTable_P_StartingValues[locatedValue];
                        intPaletteNonlinearTransformTable_P_StartingValues[locatedValue] = 0;

                    }
                }
            }

            // If removing the sparse group left no pixels, the table is filled linearly.
            if (totalCounts == 0)
            {
                var err = this.PopulateColorTable_Linear(paletteColors_Starting, resultPaletteColorTable_minTemperature,
                                resultPaletteColorTable_maxTemperature,
                                resultPaletteColorTable_minTemperatureIndex,
                                resultPaletteColorTable_maxTemperatureIndex,
                                ref paletteColorTable_Result);

                return err;
            }

            { // Recalculate the ratios
                // Each group's share of the in-range pixels, filled only for groups in the span;
                // the rest stay 0 and get no palette entries.
                double totalCounts_Double = totalCounts;
                double[] _paletteNonlinearTransformTable_P_Ratios = new double[paletteColors_Starting.Length];
                for (i = tmpSaturation; i <= tmpSaturationEnd; i++)
                {
                    _paletteNonlinearTransformTable_P_Ratios[i] = intPaletteNonlinearTransformTable_P_StartingValues[i] / totalCounts_Double;
                }

                // organizedCounts carries the group starting energies that the assignment walks
                // through.
                var err = this.AssignColorsBasedOnRatios(histogram,
                paletteColors_Starting, organizedCounts,
                _paletteNonlinearTransformTable_P_Ratios,
                tmpSaturation, tmpSaturationEnd,
                        resultPaletteColorTable_minTemperature,
                        resultPaletteColorTable_maxTemperature,
                        resultPaletteColorTable_minTemperatureIndex,
                       resultPaletteColorTable_maxTemperatureIndex,
                        ref paletteColorTable_Result

                        ,calRangeIndex);

                return err;
            }
        }

        /// <summary>
        /// Walks the temperature table from the min index to the max index inclusive, converting
        /// each step's temperature to energy and placing it in the palette by group. Each group
        /// owns a run of palette entries proportional to its pixel share. Within a group, the
        /// position follows where the energy falls between that group's start and the next group's
        /// start. PStartingValues holds the groups' starting energies.
        /// </summary>
        private ErrorCodes AssignColorsBasedOnRatios(
            UltraContrast_Histogram_Gemini histogram,
            int[] paletteColorTable,
            int[] PStartingValues,
            double[] ratios,
            int firstBinIndex,
            int lastBinIndex,
            double resultPaletteColorTable_minTemperature,
            double resultPaletteColorTable_maxTemperature,
            int resultPaletteColorTable_minTemperatureIndex,
            int resultPaletteColorTable_maxTemperatureIndex,
            ref int[] paletteColorTable_Result
            ,int calRangeIndex)
        {
            ErrorCodes err = ErrorCodes.LIB_NO_ERR;

            double paramEmissivity = this._ebtInfo.GetEmissivity();
            double paramBackgroundTemperature = this._ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS);
            double paramTransmissionCorrection = this._ebtInfo.GetTransmissionCorrectionCoefficient();
            var gs = this._temperatureDataSource as ImageTemperatureSource_GeminiSpecific;
          
            int pMeasuredLow;
            // Degrees per table entry; for example, 20 to 30 over indices 64..704 is 10 / 640 =
            // 0.015625.
            double scale_factor_per_location_increase = (resultPaletteColorTable_maxTemperature - resultPaletteColorTable_minTemperature) / (resultPaletteColorTable_maxTemperatureIndex - resultPaletteColorTable_minTemperatureIndex);

            // Energy of the lowest displayed temperature under the current EBT values; it decides
            // which group the walk starts in.
            pMeasuredLow = gs.ComputePMeasured(calRangeIndex, resultPaletteColorTable_minTemperature, paramEmissivity, paramBackgroundTemperature, paramTransmissionCorrection);
            gs.ComputePMeasured(calRangeIndex, resultPaletteColorTable_maxTemperature, paramEmissivity, paramBackgroundTemperature, paramTransmissionCorrection);

            // go for the temperature the user asked for
            double temperature_point = resultPaletteColorTable_minTemperature;//Temperature to scan with
            // go for counts
            int running_i = 0;
            int tempPidxMin = 0;
            int tempPidxMax = 0;
            int i;
            // Finds the first group that starts above pMeasuredLow; the walk starts in the group
            // before it, with a sub-range from pMeasuredLow to that start. Example: starts 0, 256
            // and 512 with pMeasuredLow 300 give running_i 1 and the sub-range 300..512. If no
            // start is higher, running_i and the sub-range stay 0.
            for (i = 0; i < PStartingValues.Length - 1; i++)
            {
                if (pMeasuredLow < PStartingValues[i])
                {
                    running_i = i - 1;
                    tempPidxMin = pMeasuredLow;
                    tempPidxMax = PStartingValues[i - 1 + 1];
                    break;
                }
            }

            // running is the palette position where the current group's run begins; counting
            // starts at 1, past palette entry 0.
            int running = 1;
            // Shares become palette entry counts: round(share × palette length). For example, 0.1
            // × 256 = 25.6 rounds to 26 entries.
            for (i = 0; i < ratios.Length; i++)
            {
                //Budget the space for the ratios
                ratios[i] = (int)(Math.Round(ratios[i] * paletteColorTable.Length));
            }

            // Skips the runs of the groups below the starting group.
            for (i = 0; i < running_i; i++)
            {//table index  for low temp
                running += (int)ratios[i];
            }

            int palEntries_m_1 = paletteColorTable.Length - 1;

            for (int tableIndexOfCurrentTemperatureInTempToColorTable = resultPaletteColorTable_minTemperatureIndex; tableIndexOfCurrentTemperatureInTempToColorTable <= resultPaletteColorTable_maxTemperatureIndex; tableIndexOfCurrentTemperatureInTempToColorTable++)
            {
                // Energy of this step's temperature under the current EBT values.
                int pMeasured = gs.ComputePMeasured(calRangeIndex, temperature_point, paramEmissivity, paramBackgroundTemperature, paramTransmissionCorrection);

                // Step to the next subset when the value has left the current one
                if ((pMeasured < tempPidxMin || pMeasured > tempPidxMax) && pMeasured > PStartingValues[running_i])
                {
                    // Advancing adds the finished group's run to running and makes the next
                    // group's start and the following start the new sub-range. At most one group
                    // is passed per table entry.
                    running += (int)ratios[running_i];

                    running_i++;

                    // running_i is capped at the last group.
                    if (running_i > PStartingValues.Length - 1)
                        running_i = PStartingValues.Length - 1;

                    tempPidxMin = PStartingValues[running_i];
                    tempPidxMax = PStartingValues[running_i + 1];
                }

                // Position within the sub-range, 0 at its start and 1 at its end. For example,
                // energy 384 in 256..512 gives 0.5, so the color sits halfway through the group's
                // run.
                double ratio = ((double)pMeasured - (double)tempPidxMin) / ((double)tempPidxMax - (double)tempPidxMin);

                // Energies below the sub-range, possible in the starting group, are pinned to its
                // beginning.
                if (ratio < 0)
                {
                    ratio = 0;
                }

                // Example: running 40, ratio 0.5 and a run of 26 entries give palette entry 40 +
                // 13 = 53.
                int data = running + (int)(ratio * ratios[running_i]);

                //don't overflow
                if (data > palEntries_m_1)
                    data = palEntries_m_1;

                // The max index is filled too, one entry past where the linear fill stops.
                paletteColorTable_Result[tableIndexOfCurrentTemperatureInTempToColorTable] = paletteColorTable[data];

                // The temperature advances by the fixed step whether or not the group changed.
                temperature_point += scale_factor_per_location_increase;

            }
            return err;
        }

        /// <summary>
        /// Stretches the palette evenly over [min index, max index), with entry i taking palette
        /// entry floor(length × (i − min) / (max − min)). The result depends only on the palette
        /// and the two indices, the same mapping PopulateColorTable_Linear applies.
        /// </summary>
        private ErrorCodes AssignColorsBasedOnRatios_old(
            int[] paletteColorTable,
            double[] ratios,
            float resultPaletteColorTable_minTemperature,
            float resultPaletteColorTable_maxTemperature,
            int resultPaletteColorTable_minTemperatureIndex,
            int resultPaletteColorTable_maxTemperatureIndex,
            ref int[] paletteColorTable_Result)
        {
            ErrorCodes err = ErrorCodes.LIB_NO_ERR;

            double originalTableLength = paletteColorTable.Length;

            double displayTableLength = resultPaletteColorTable_maxTemperatureIndex - resultPaletteColorTable_minTemperatureIndex;
            for (int i = resultPaletteColorTable_minTemperatureIndex; i < resultPaletteColorTable_maxTemperatureIndex; i++)
            {
                double tableIndexPercent = (i - resultPaletteColorTable_minTemperatureIndex) / displayTableLength;
                int origTableIndex = (int)(originalTableLength * tableIndexPercent);

                paletteColorTable_Result[i] = paletteColorTable[origTableIndex];
            }
            return err;
        }


        /// <summary>
        /// Romulus and Nemesis counterpart of the linear builder, with the same margins, scaling
        /// and edge fills. The middle comes from GenerateUltraContrastColorMap, which equalizes a
        /// histogram of the frame's per-pixel Celsius temperatures. Boundaries are used as the
        /// range returns them. In autoscale mode the energy extremes come straight from GetMinMax
        /// and are converted with the cached energy-to-temperature table.
        /// </summary>
        int[] GetTemperatureToColorTable_RomulusUltracontrast(int frameIndex,out Single minTemperature,out Single maxTemperature,out Single temperatureScalingFactor)
        {
            
            // ============ GENERATE INITIAL TEMP --> COLOR TABLE ==============
            float minTemperature_int = (float)this._palette.Settings.TempRange.GetLowBoundaryTemp();
            float maxTemperature_int = (float)this._palette.Settings.TempRange.GetHighBoundaryTemp();

            int minEnergyValue, maxEnergyValue;
            if (this._palette.Settings.AutoscaleMode)
            {
                int calRangeIndex = 0;
                this._energyDataSource.GetMinMax(frameIndex, out minEnergyValue, out maxEnergyValue, out calRangeIndex);

                minTemperature_int = this.GetTemperature(calRangeIndex, minEnergyValue);
                maxTemperature_int = this.GetTemperature(calRangeIndex, maxEnergyValue);
            }

            minTemperature = minTemperature_int;
            minTemperature -= 1;
            maxTemperature = maxTemperature_int;
            maxTemperature += 1;

            double displayRange = maxTemperature - minTemperature;

            if (displayRange > 500)
            {
                temperatureScalingFactor = 1;
            }
            else if (displayRange > 100)
            {
                temperatureScalingFactor = 16;
            }
            else
            {
                temperatureScalingFactor = 64;
            }

 
            // Example: autoscale extremes 20 and 30 give ends 19 and 31, factor 64, 768 entries
            // and ramp indices 64 and 704.
            int len = (int)(temperatureScalingFactor * displayRange);
            int[] temperatureToColorTable = new int[len]; 

            int minTempIndex = (int)((minTemperature_int - minTemperature) * temperatureScalingFactor);
            int maxTempIndex = (int)((maxTemperature_int - minTemperature) * temperatureScalingFactor);
            IR_PALETTE pal = this._palette.Settings.PaletteScheme;
            // In ultra-contrast mode this is the 243-entry Romulus palette.
            int[] paletteColors = this.GetColorTable(pal);

            ColorOverrideRecord topBucketOverride = new ColorOverrideRecord();
            topBucketOverride.colorValue = paletteColors[0];// pass int instead Color, so don t need call ToArgb
            topBucketOverride.firstBucketIndex = 0;
            topBucketOverride.lastBucketIndex = minTempIndex;
            this.OverrideColors(temperatureToColorTable, topBucketOverride);

            ColorOverrideRecord bottomBucketOverride = new ColorOverrideRecord();
            bottomBucketOverride.colorValue = paletteColors[paletteColors.Length - 1];// pass int instead Color, so don t need call ToArgb
            bottomBucketOverride.firstBucketIndex = maxTempIndex;
            bottomBucketOverride.lastBucketIndex = len;
            this.OverrideColors(temperatureToColorTable, bottomBucketOverride);

            // Per-pixel temperatures in Celsius, read without EBT data and flattened; they feed
            // the histogram.
            float[] ir = PixelUtilities.Flatten(this._temperatureDataSource.GetTemperatureValuesCelsius(frameIndex, false, (EmissivityBGTempTransmission)null));

            // The ramp bounds passed are the unpadded temperatures, so the histogram covers the
            // displayed range itself, not the one-degree margins.
            this.GenerateUltraContrastColorMap(frameIndex, paletteColors,
                true,
                ir,
                TEMP_UNIT.CELSIUS,
                temperatureScalingFactor, minTemperature_int,
                maxTemperature_int, minTempIndex,
                maxTempIndex,
                ref temperatureToColorTable);

            // ============ OVERRIDE TABLE FOR COLOR ALARMS/ISOTHERMS ============
            ColorOverrideRecord[] alarmRanges = null;
            // Alarms and isotherms map to the same spans as in the Gemini builder, with boundaries
            // unconverted and indices left for OverrideColors to clamp.
            if (this._palette.IsColorAlarmsEnabled)
            {
                int alarmColor = Color.FromArgb(0, 0, 0, 0).ToArgb();
                double alarmMaxTemp = this._palette.ColorAlarmSettings.TempRange.GetLowBoundaryTemp();
                double alarmMinTemp = this._palette.ColorAlarmSettings.TempRange.GetHighBoundaryTemp();
                int calcIndexAlarmMinTemp = (int)((alarmMaxTemp - minTemperature) * temperatureScalingFactor);
                int calcIndexAlarmMaxTemp = (int)((alarmMinTemp - minTemperature) * temperatureScalingFactor);

                switch (_palette.ColorAlarmSettings.AlarmRange)
                {
                    // Inside paints [0, low index) and [high index, last entry).
                    case ColorAlarmRangeSelection.ColorAlarmRangeInside:
                        {
                            alarmRanges = new ColorOverrideRecord[2];
                            alarmRanges[0].firstBucketIndex = 0;
                            alarmRanges[0].lastBucketIndex = calcIndexAlarmMinTemp;
                            alarmRanges[1].firstBucketIndex = calcIndexAlarmMaxTemp;
                            alarmRanges[1].lastBucketIndex = temperatureToColorTable.Length - 1;
                            alarmRanges[1].colorValue = alarmColor;
                            break;
                        }

                    // Above paints [low index, high index).
                    case ColorAlarmRangeSelection.ColorAlarmRangeAbove:
                        {
                            alarmRanges = new ColorOverrideRecord[1];
                            alarmRanges[0].firstBucketIndex = calcIndexAlarmMinTemp;
                            alarmRanges[0].lastBucketIndex = calcIndexAlarmMaxTemp;
                            break;
                        }

                    case ColorAlarmRangeSelection.ColorAlarmRangeBelow:
                        {
                            alarmRanges = new ColorOverrideRecord[1];
                            alarmRanges[0].firstBucketIndex = 0;
                            alarmRanges[0].lastBucketIndex = calcIndexAlarmMinTemp;
                            break;
                        }

                    // Outside paints [high index, last entry).
                    case ColorAlarmRangeSelection.ColorAlarmRangeOutside:
                        {
                            alarmRanges = new ColorOverrideRecord[1];
                            alarmRanges[0].firstBucketIndex = calcIndexAlarmMaxTemp;
                            alarmRanges[0].lastBucketIndex = temperatureToColorTable.Length-1;
                            break;
                        }
                }

                alarmRanges[0].colorValue = alarmColor;
            }
            else if (this._palette.IsIsothermsEnabled)
            {
                // Isotherm color with Aplha channel =0 indicates don't use isotherm  
                var isothermColor = this._palette.IsothermSettings.IsothermColor.ToArgb();
                isothermColor &= 0x00FFFFFF; // force alpha channel to 0

                // isoThermMaxTemp takes the low boundary and isoThermMinTemp the high one, giving
                // the span [low index, high index).
                double isoThermMaxTemp = this._palette.IsothermSettings.TempRange.GetLowBoundaryTemp();
                double isoThermMinTemp = this._palette.IsothermSettings.TempRange.GetHighBoundaryTemp();
                int calcIsoThermMinTemp = (int)((isoThermMaxTemp - minTemperature) * temperatureScalingFactor);
                int calcIsoThermMaxTemp = (int)((isoThermMinTemp - minTemperature) * temperatureScalingFactor);

                alarmRanges = new ColorOverrideRecord[1];
                alarmRanges[0].colorValue = isothermColor;
                alarmRanges[0].firstBucketIndex = calcIsoThermMinTemp;
                alarmRanges[0].lastBucketIndex = calcIsoThermMaxTemp;
            }

            if (alarmRanges != null)
            {
                for (int i = 0; i < alarmRanges.Length; ++i)
                {
                    this.OverrideColors(temperatureToColorTable, alarmRanges[i]);
                }
            }
            return temperatureToColorTable;
        }



        /// <summary>
        /// Converts a 16-bit value to 16.16 fixed point; for example, 5 becomes 327680. UC_TO_INT
        /// takes the integer part back.
        /// </summary>
        static uint UC_TO_FIXED(UInt16 x) { return (((uint)(x)) << 16); }
        static ushort UC_TO_INT(uint x) { return ((ushort)((x) >> 16)); }
        /// <summary>
        /// Converts internal units to Celsius at 64 units per degree; for example, 1280 becomes
        /// 20.0. TEMP_INTERN goes the other way, truncating to Int16 (20.5 becomes 1312), which
        /// limits it to about ±512 °C.
        /// </summary>
        double TEMP_CELSIUS(Int32 x) { return ((float)(x) / this.Romulus_DeviceInfo_ScaleFactor); }
        Int16 TEMP_INTERN(double Celsius) { return ((Int16)((Celsius) * this.Romulus_DeviceInfo_ScaleFactor)); }
 
        /// <summary>
        /// Palette index helpers. For 256 entries they give 254 colors with saturation entries and
        /// 252 without, first non-saturated index 2, low saturation index 0 and last non-saturated
        /// index 253.
        /// </summary>
        int GetColorsEntriesCountWithSaturationColors(int paletteTableColorCount) { return (paletteTableColorCount - 2); }
        int GetColorsEntriesCountWithoutSaturationColors(int paletteTableColorCount) { return (paletteTableColorCount - 4); }
        int GetFirstNonSaturatedColorIndex(int paletteTableColorCount) { return 2; }
        int GetLowSaturationColorIndex(int paletteTableColorCount) { return 0; }
        int GetLastNonSaturatedColorIndex(int paletteTableColorCount) { return paletteTableColorCount - 3; }

        /// <summary>
        /// Fills entries [min index, max index) of a Romulus temperature-to-color table by
        /// equalizing a 1024-bucket histogram of the frame's temperatures over the displayed range.
        /// It trims 0.25 % of the pixels from each end and builds a cumulative per-bucket weight
        /// curve. It then blends that curve with a straight ramp, using mixing parameters from the
        /// palette data, and looks each table temperature up in the result. Several products are
        /// kept in 16.16 fixed point.
        /// </summary>
        ErrorCodes GenerateUltraContrastColorMap(int frameIndex,
            int[] paletteColors_Starting,
            bool inputTempsRepresentIRSensorTemperatureMap,
            float[] temps,
            TEMP_UNIT tempUnits,
            Single tempToColorScalingFactor,
            float resultPaletteColorTable_minTemperature,
            float resultPaletteColorTable_maxTemperature,
            int resultPaletteColorTable_minTemperatureIndex,
            int resultPaletteColorTable_maxTemperatureIndex, ref int[] paletteColorTable_Result)
        {
            // Number of table entries to fill; it is also the divisor for the temperature step at
            // the end.
            int paletteColorTableCount = resultPaletteColorTable_maxTemperatureIndex - resultPaletteColorTable_minTemperatureIndex;

            int temperatureMapCount = temps.Length;
            UltraContrast_Histogram_Romulus histogram = new UltraContrast_Histogram_Romulus();

            int histogramResolution = 1024;
            int firstNonSaturatedColor_Index = 0;
            // Color indices used: 1 is the lowest and Length − 2 the last non-saturated. For
            // example, a 243-entry palette gives 1 and 241, leaving entries 0 and 242 for
            // saturation colors.
            int lastNonSaturatedColor_Index = paletteColors_Starting.Length - 1;

            int lowSaturationColorIndex = firstNonSaturatedColor_Index;
            bool outputHasSaturationColors = this._palette.Settings.AreSaturationColorsInUse;

            lastNonSaturatedColor_Index = lastNonSaturatedColor_Index - 1;
            int lowestColorIndex = lowSaturationColorIndex + 1;

            double minTemperature = resultPaletteColorTable_minTemperature;
            double maxTemperature = resultPaletteColorTable_maxTemperature;
            // Width of one bucket in internal units, in 16.16. For example, 20 to 30 °C is 1920 −
            // 1280 = 640 units, and (640 << 16) / 1023 = 41000.
            int tempToEnergyScaleFactor = ((TEMP_INTERN(maxTemperature) - TEMP_INTERN(minTemperature)) << 16) / (histogramResolution - 1);

            // Compute thresholds
            histogram.Process(temps, histogramResolution, minTemperature, maxTemperature);

            // Maps each bucket to a palette index, first as cumulative weights and later rescaled.
            uint[] histogramP = new uint[histogramResolution];

            int pRangeLow;
            int pRangeHigh;
            int index;

            /* Compute the equalization histogram */
            int covThresh = (int)(0.0025 * temperatureMapCount);
            // covThresh is 0.25 % of the pixels, e.g. 192 of 76800; the next loops find where the
            // coldest and hottest that many pixels end.
            int tmpSum = 0;

            pRangeLow = 0;

            // Buckets passed before the cumulative count reaches covThresh map to the lowest
            // color.
            for (; tmpSum < covThresh && pRangeLow < histogramResolution - 1; ++pRangeLow)
            {
                tmpSum += histogram.buckets[pRangeLow].count;
                if (tmpSum < covThresh)
                {
                    histogramP[pRangeLow] = (uint)lowestColorIndex;
                }
            }

            /* handle special cases */
            if (pRangeLow >= histogramResolution - 1)
            {
                // When the low scan runs through almost every bucket, the range is set to buckets
                // 1..1022.
                pRangeLow = 1;
                pRangeHigh = histogramResolution - 2;
            }
            else
            {
                if (pRangeLow > 0)
                {
                    // Steps back one bucket after the loop's final increment.
                    pRangeLow--;
                }

                pRangeHigh = histogramResolution - 1;

                tmpSum = 0;
                // Scans down from the top the same way, and the loop keeps pRangeHigh above
                // pRangeLow.
                for (; tmpSum < covThresh && pRangeHigh > pRangeLow + 1; --pRangeHigh)
                {
                    tmpSum += histogram.buckets[pRangeHigh].count;
                }
            }

            /* Accumulate floor(log2(count)) of each bucket from pLow to pHigh */
            uint tempPRange = (uint)histogram.FloorLog2OfCount(histogram.buckets[pRangeLow].count);
            // The first bucket's weight is raised to at least the lowest color index; each later
            // bucket adds its FloorLog2OfCount value to the running total.
            histogramP[pRangeLow] = (uint)(tempPRange > (uint)lowestColorIndex ? (int)tempPRange : lowestColorIndex);
            for (index = pRangeLow + 1; index <= pRangeHigh; index++)
            {
                tempPRange = (uint)histogram.FloorLog2OfCount(histogram.buckets[index].count);
                histogramP[index] = tempPRange + histogramP[index - 1];
            }

            /* Set all values after pHigh to the value at pHigh */
            for (index = pRangeHigh + 1; index < histogramResolution; index++)
            {
                histogramP[index] = histogramP[index - 1];
            }

            // Colors for temperatures outside the extended range, one step inside each end of the
            // non-saturated run: 2 and 240 for a 243-entry palette.
            int aboveRangeColorIndex = lastNonSaturatedColor_Index - 1;
            int belowRangeColorIndex = lowestColorIndex + 1;
            // Histogram lookups use 64 steps per degree.
            float temperatureResolution = 64f;

            // Widens a near-zero range so that histogramIndexScale doesn't divide by zero.
            if (Math.Abs(maxTemperature - minTemperature) < 0.01)
            {
                maxTemperature += 0.01;
                minTemperature -= 0.01;
            }
            // 16.16 factor from 1/64 °C steps to bucket numbers; for example, a 10 °C range gives
            // (1023 << 16) / 640 = 104755.
            int histogramIndexScale = ((histogramResolution - 1) << 16) / (int)((maxTemperature - minTemperature) * temperatureResolution);

            // Defaults for the log-linear mix, replaced by the frame's palette data when it
            // carries Romulus ultra-contrast values.
            ushort ultraContrastLogLinMixTemperatureUpper = 3845;
            ushort ultraContrastLogLinMix = 65;
            short ultraContrastParamA = -47;
            short ultraContrastParamB = 933;

            Selmetra.Thermography.IRAccess.ProtocolBuffers.IR_PALETTE_DATA_VGPB palData = null;
            DictionaryBufferHelpers.GetPaletteData(frameIndex, ref this._sourceData, out palData);
            if (palData.ultracontrastRomulus != null)
            {
                ultraContrastLogLinMixTemperatureUpper = (ushort)palData.ultracontrastRomulus.ultraContrastLogLinMixTempMaxMin;
                ultraContrastLogLinMix = (ushort)palData.ultracontrastRomulus.ultraContrastLogLinMix;
                ultraContrastParamA = (short)palData.ultracontrastRomulus.ultraContrastParamA;
                ultraContrastParamB = (short)palData.ultracontrastRomulus.ultraContrastParamB;
            }

            // The blended curve runs from lowestColorIndex to lastNonSaturatedColor_Index, both in
            // 16.16.
            uint equalizationSharpLowIndex = UC_TO_FIXED((ushort)lowestColorIndex);
            uint equalizationSharpHighIndex = UC_TO_FIXED((ushort)lastNonSaturatedColor_Index);

            // Mix weights are out of 256: full is 256, and ultraContrastLin is 256 × mix / 100, so
            // 65 gives 166. tmpValueA and tmpValueB are the low and high bytes of the upper value;
            // for example, 3845 gives 5 and 15.
            uint ultraContrastLin = (uint)(256 * ultraContrastLogLinMix / 100);
            uint ultraContrastFull = 256u;
            uint tmpValueA = ultraContrastLogLinMixTemperatureUpper & 0xFFu;
            uint tmpValueB = (uint)((ultraContrastLogLinMixTemperatureUpper >> 8) & 0xFF);

            /* Factor in the high temp saturated colors */
            double t = TEMP_CELSIUS(((pRangeHigh - pRangeLow) * tempToEnergyScaleFactor) >> 16);
            // t is the Celsius span of the trimmed range; buckets 10..1010 at 41000 give (1000 ×
            // 41000) >> 16 = 625 units, or 9.77 °C. The extension in buckets is A × t + B, floored
            // at 0; with A −47 and B 933 that is −459 + 933 = 474.
            int tmpData = (int)(ultraContrastParamA * t);
            tmpData = tmpData + ultraContrastParamB;
            tmpData = tmpData < 0 ? 0 : tmpData;

            /* Extend the saturated regions outside the last pixel values computed */
            int extendedLow = pRangeLow - tmpData;
            int extendedHigh = pRangeHigh + tmpData;
            // The extended ends are kept inside 0..1023; the example gives 0 and 1023.
            if (extendedLow < 0)
            {
                extendedLow = 0;
            }
            if (extendedHigh > histogramResolution - 1)
            {
                extendedHigh = histogramResolution - 1;
            }

            /* The following chunk computes the divisors needed to get a better equalized curve that takes into account
                  the coldest and hottest energies measured in the presented image */
            uint paletteFactorForDepth;
            uint tmpVal = (uint)t;

            // Weight for the ramp: full up to tmpValueA degrees, ultraContrastLin from tmpValueB,
            // and linear in between. For example, 9 with 5 and 15 gives 256 − 4 × 90 / 10 = 220.
            if (tmpVal <= tmpValueA)
            {
                paletteFactorForDepth = ultraContrastFull;
            }
            else if (tmpVal >= tmpValueB)
            {
                paletteFactorForDepth = ultraContrastLin;
            }
            else
            {
                // Equal bounds are separated by one to avoid dividing by zero.
                if ((tmpValueB - tmpValueA) == 0)
                {
                    tmpValueB++;
                }
                paletteFactorForDepth = ultraContrastFull - (tmpVal - tmpValueA) * (ultraContrastFull - ultraContrastLin) / (tmpValueB - tmpValueA);
            }

            // Remaining weight, out of 256, for the equalized curve; 36 in the example.
            uint oneMINUSfactorForDepth = 256u - paletteFactorForDepth;

            // The curve's value at pRangeHigh becomes the divisor, raised to 1 if it is zero, so
            // the curve maps to the top color index there.
            uint tmpD = histogramP[pRangeHigh];
            if (tmpD == 0u)
            {
                tmpD++;
            }

            // Per-unit scale for the equalized curve: remaining weight × top index (16.16) / curve
            // value at pRangeHigh.
            uint oneMINUSfactorForDepth_pDespot_pAmble_Divisor = (uint)((long)(oneMINUSfactorForDepth * equalizationSharpHighIndex) / (int)tmpD);
            uint factorForDepth_Rampdespot_pAmble_by_pRange_pHigh_Divisor;

            // Ramp slope per bucket across the extended range; zero when the range is a single
            // bucket.
            if (extendedHigh - extendedLow == 0)
            {
                factorForDepth_Rampdespot_pAmble_by_pRange_pHigh_Divisor = 0;
            }
            else
            {
                factorForDepth_Rampdespot_pAmble_by_pRange_pHigh_Divisor = (uint)((long)(paletteFactorForDepth * (equalizationSharpHighIndex - equalizationSharpLowIndex)) / (extendedHigh - extendedLow));
            }

            // Weighted ramp start. Together the three terms give weight × ramp + (256 − weight) ×
            // scaled curve, which is divided by 256 below.
            uint factorForDepth_by_equalizationSharpIndices_pProduct = paletteFactorForDepth * equalizationSharpLowIndex;
            uint roundingHalf = UC_TO_FIXED(1) >> 1;

            uint numeratorA;
            // Each bucket's palette index is the weighted sum over 256 plus one half, truncated
            // from 16.16 to an integer, which rounds to nearest.
            for (index = extendedLow; index <= extendedHigh; index++)
            {
                numeratorA = (uint)((long)(histogramP[index] * oneMINUSfactorForDepth_pDespot_pAmble_Divisor) + (index - extendedLow) * (long)factorForDepth_Rampdespot_pAmble_by_pRange_pHigh_Divisor + (long)factorForDepth_by_equalizationSharpIndices_pProduct) / 256u;
                numeratorA += roundingHalf;
                histogramP[index] = UC_TO_INT(numeratorA);
            }

            // Buckets above the extended range take the last non-saturated color.
            for (index = extendedHigh + 1; index < histogramResolution; index++)
            {
                histogramP[index] = (uint)lastNonSaturatedColor_Index;
            }

            // From the low end, indices below lowestColorIndex are raised to it; the scan stops at
            // the first bucket that has reached lowestColorIndex + 1.
            for (index = extendedLow; histogramP[index] < (uint)(lowestColorIndex + 1) && index < extendedHigh; index++)
            {
                if (histogramP[index] < (uint)lowestColorIndex)
                    histogramP[index] = (uint)lowestColorIndex;
            }

            /* Fix the psat */
            if (outputHasSaturationColors)
            {
                // The end buckets are pinned when saturation colors are in use.
                histogramP[0] = (uint)lowestColorIndex;
                histogramP[histogramResolution - 1] = (uint)lastNonSaturatedColor_Index;
            }

            /* Map each temperature of the result table onto the equalized histogram */
            int minTemperatureScaled = (int)(minTemperature * temperatureResolution);
            // Table temperatures step evenly from the unpadded minimum; for example, 10 °C over
            // 640 entries is 0.015625 °C per entry.
            double temperature = resultPaletteColorTable_minTemperature;
            double temperatureStep = (double)(resultPaletteColorTable_maxTemperature - resultPaletteColorTable_minTemperature) / (double)paletteColorTableCount;

            for (index = 0; index < paletteColorTableCount; index++)
            {
                try
                {
                    int paletteIndex = 0;
                    // Bucket of the temperature: its 1/64 °C steps above the minimum times the
                    // 16.16 scale. For example, 25 °C with a minimum of 20 gives 320 × 104755 /
                    // 65535 ≈ 511.5, so bucket 511.
                    int histogramIndex = (int)((temperature * temperatureResolution - minTemperatureScaled) * histogramIndexScale / 65535d);
                    if (histogramIndex < extendedLow)
                    {
                        // Outside the extended range, the fixed colors set earlier are used.
                        paletteIndex = belowRangeColorIndex;
                    }
                    else if (histogramIndex > extendedHigh)
                    {
                        paletteIndex = aboveRangeColorIndex;
                    }
                    else
                    {
                        paletteIndex = (int)histogramP[histogramIndex];
                    }

                    // Writes start at the table's min index, so the margins set by the caller are
                    // untouched.
                    paletteColorTable_Result[index + resultPaletteColorTable_minTemperatureIndex] = paletteColors_Starting[paletteIndex];
                    temperature += temperatureStep;
                }
                catch (Exception)
                {
                }
            }
            // Reports success in every case.
            return ErrorCodes.LIB_NO_ERR;
        }


        private void UpdateHistogramWithTransparency(ref UltraContrast_Histogram_Romulus histogram, uint[] pixelCorrectionTable, double em, double bgTempC)
        {
        }
    }
}
