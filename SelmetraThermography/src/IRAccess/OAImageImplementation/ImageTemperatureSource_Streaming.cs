/*
 * Converts per-pixel energy values from a streaming energy source into Celsius temperatures for
 * whole frames, regions, single pixels and frame min/max. Whole frames are flattened to 16-bit
 * values, read as hundredths of a kelvin, converted to Celsius and cached under a key made of the
 * frame index plus emissivity, background temperature and transmission. Single pixels and min/max
 * instead index an energy-to-Celsius table. That table is built from the streaming header's
 * tmin/tmax and cached per emissivity/background/transmission key. Building or reusing a table
 * sets the shared _minEnergy offset, so that must happen before any indexing. Instances come from
 * New, which fills in the sources and calibration info.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using System;
using Selmetra.Thermography.IRAccess.Streaming;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    public class ImageTemperatureSource_Streaming : ImageTemperatureSource
    {

        /// <summary>
        /// Upper energy bound of the most recently built table; it is overwritten through an out
        /// parameter whenever EnergyToTempTable builds a new table.
        /// </summary>
        private int _maxEnergy = UInt16.MaxValue;
        /// <summary>
        /// LimitCache trims to this count before each insert, so after an insert the frame cache
        /// can hold up to 11 entries.
        /// </summary>
        private const int _MAXIMUM_CACHED_TEMPERATURE_FRAMES = 10;
        /// <summary>
        /// Keyed by GetKeyForData; element i of a table is the Celsius value for energy (table
        /// minimum + i).
        /// </summary>
        private Dictionary<string, float[]> _energyToTempTables = new Dictionary<string, float[]>();
        /// <summary>
        /// Same keys as _energyToTempTables; this is needed because _minEnergy is shared by all
        /// tables and must be restored to the minimum of whichever table is used.
        /// </summary>
        private Dictionary<string, int> _energyToTempTableMinEnergies = new Dictionary<string, int>();
        private Dictionary<string, float[,]> _cachedFrameTemperatures = new Dictionary<string, float[,]>();        // Each item (keys) in the dictionary represents cached values for one frame
        private ImageEnergySource _energyDataSource = null;
        /// <summary>
        /// Null when the energy source is not an ImageEnergySource_Streaming; every header read
        /// goes through this field, so such a source cannot supply headers here.
        /// </summary>
        private ImageEnergySource_Streaming _downcastEnergyDataSource = null;
        private CALIBRATION_DATA_VGPB _calibrationData;
        /// <summary>
        /// Built by New from _calibrationData; here it only supplies the display range used to
        /// clamp GetMinMax results.
        /// </summary>
        private CalibrationInfo _cal;
        /// <summary>
        /// Offset subtracted from a pixel energy to get a table index; it is valid only for the
        /// table most recently returned by EnergyToTempTable.
        /// </summary>
        private int _minEnergy = 0;

        /// <summary>
        /// Leaves the sources and calibration fields unset; New is the path that fills them.
        /// </summary>
        public ImageTemperatureSource_Streaming()
            : base()
        {
        }

        /// <summary>
        /// Fills the sources through an object initializer, then derives _cal from the calibration
        /// data, which must therefore be set first.
        /// </summary>
        public static ImageTemperatureSource_Streaming New(ImageEnergySource energyDataSource, CALIBRATION_DATA_VGPB calibrationData)
        {
            ImageTemperatureSource_Streaming its_streaming = new ImageTemperatureSource_Streaming()
            {
                _energyDataSource = energyDataSource,
                _calibrationData = calibrationData,
                _downcastEnergyDataSource = energyDataSource as ImageEnergySource_Streaming
            };


            its_streaming._cal = IRCalData_Factory.New(its_streaming._calibrationData);
            return its_streaming;
        }
        #region image temperature source members

        /// <summary>
        /// Clears and nulls both dictionaries, so any later call that reaches them throws a
        /// NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            _energyToTempTables.Clear();
            _energyToTempTables = null;

            _cachedFrameTemperatures.Clear();
            _cachedFrameTemperatures = null;
        }
        /// <summary>
        /// For frame 12 with emissivity 0.95, background 20 °C and transmission 1, the key is
        /// "0000012_0.95_20.00_1.00". Values that round to the same two decimals share one cache
        /// entry.
        /// </summary>
        private string GetKeyFor(int frameIndex, EmissivityBGTempTransmission ebtInfo)
        {
            StringBuilder caching_key = new StringBuilder();
            // Zero-padding to seven digits makes string order follow frame order, which LimitCache
            // relies on when it picks entries to drop.
            caching_key.Append(frameIndex.ToString("0000000") + "_");

            caching_key.Append(ebtInfo.GetEmissivity().ToString("F2") + "_");
            caching_key.Append(ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS).ToString("F2") + "_");
            caching_key.Append(ebtInfo.GetTransmissionCorrectionCoefficient().ToString("F2"));

            return caching_key.ToString();
        }

        /// <summary>
        /// Returns null for an empty cache; LimitCache only calls this when the count exceeds the
        /// limit, so it always gets an array.
        /// </summary>
        private string[] GetSortedKeys()
        {
            if (_cachedFrameTemperatures.Count > 0)
            {
                //get listing of existing keys in sorted order
                return _cachedFrameTemperatures.Keys.OrderBy(x => x).ToArray();
            }
            return null;
        }

        /// <summary>
        /// Evicts by key order, so the lowest frame indices go first rather than the oldest
        /// entries. With 11 entries, n = 11 − 10 = 1 and only the first sorted key is removed.
        /// </summary>
        private void LimitCache()
        {
            if (_cachedFrameTemperatures.Count > _MAXIMUM_CACHED_TEMPERATURE_FRAMES)
            {
                lock (_cachedFrameTemperatures)
                {
                    string[] sorted = this.GetSortedKeys();

                    //delete first N-number of entries where N = (total - threshold)
                    for (int n = sorted.Length - _MAXIMUM_CACHED_TEMPERATURE_FRAMES, i = 0; i < n; i++)
                    {
                        _cachedFrameTemperatures.Remove(sorted[i]);
                    }
                }
            }
        }

        /// <summary>
        /// With _minEnergy 500, energy 600 gives index 100 and table[100] = 6.00 − 273.15 = −267.15
        /// °C. Energy 400 gives table[0] − 1, one degree below the range. Energies past the end
        /// give the last entry + 1. If no table is available, the result is NaN.
        /// </summary>
        private float LookupTemperatureValue(int pixelEnergyValue, EmissivityBGTempTransmission ebtInfo)
        {
            float t = float.NaN;
            // This call must come before the index is computed, because it is what sets _minEnergy
            // for this table.
            float[] table = EnergyToTempTable(ebtInfo);
            if (table != null)
            {
                int index = pixelEnergyValue - this._minEnergy;
                if (index < 0)
                {
                    t = table[0] - 1.0f;
                }
                else if (index < table.Length)
                {
                    t = table[index];
                }
                else
                {
                    t = table[table.Length - 1] + 1.0f;
                }
            }

            return t;
        }

        /// <summary>
        /// Matrix form of LookupTemperatureValue with the same out-of-range rule. Dimension 0 is
        /// treated as height and dimension 1 as width, and the output keeps that shape.
        /// </summary>
        private float[,] LookupTemperatureValues(int[,] pixelEnergyValues, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] t = null;

            float[] table = EnergyToTempTable(ebtInfo);
            int tableLength = table.Length;
            if ((pixelEnergyValues != null) && (table != null))
            {
                int width = pixelEnergyValues.GetLength(1);
                int height = pixelEnergyValues.GetLength(0);
                t = new float[height, width];
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        int index = pixelEnergyValues[y, x] - this._minEnergy;
                        if ((index >= 0) && (index < tableLength))
                        {
                            t[y, x] = table[index];
                        }
                        else if (index < 0)
                        {
                            t[y, x] = table[0] - 1.0f;
                        }
                        else
                        {
                            t[y, x] = table[tableLength - 1] + 1.0f;
                        }
                    }
                }
            }

            return t;
        }
        /// <summary>
        /// For emissivity 0.95, background 20 °C and transmission 1 this gives "0.95,0020.00,1.00".
        /// A null ebtInfo maps to "defaultKey". The key has no frame index, so one table serves
        /// every frame.
        /// </summary>
        private string GetKeyForData(EmissivityBGTempTransmission ebtInfo)
        {
            if (ebtInfo != null)
            {
                StringBuilder key = new StringBuilder();
                key.Append(ebtInfo.GetEmissivity().ToString("0.00") + ",");
                key.Append(ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS).ToString("0000.00") + ",");
                key.Append(ebtInfo.GetTransmissionCorrectionCoefficient().ToString("0.00"));

                return key.ToString();
            }
            else
            {
                return "defaultKey";
            }
        }
        private int ConvertEnergyToTemp(ref ushort[] refPixels, out float[] fTemps, StreamingHeaderHandler.StreamingHeader header)
        {
            try
            {
                fTemps = new float[refPixels.Length];

                for (int i = 0; i < refPixels.Length; i++)
                {
                    // Treats each raw value as hundredths of a kelvin: 29300 / 100 = 293.0 K. The
                    // header is not used, and the return code is ignored by the caller.
                    fTemps[i] = (float)refPixels[i] / 100f;
                }

                return 1;
            }
            catch
            {
                // On any exception the caller still gets an output array of the input length,
                // filled with zeros, along with code 0.
                fTemps = new float[refPixels.Length];
                return 0;
            }
        }

        

        /// <summary>
        /// On a miss, builds a table from calibration range 0. Only tables with more than one entry
        /// are stored. The TryGetValue that follows leaves temperatureTable null for a table that
        /// was not stored, and LookupTemperatureValue then returns NaN.
        /// </summary>
        private float[] EnergyToTempTable(EmissivityBGTempTransmission ebtInfo)
        {
            float[] temperatureTable = null;

            string key = this.GetKeyForData(ebtInfo);
            if (!_energyToTempTables.TryGetValue(key, out temperatureTable))
            {
                int calRangeIndex = 0;
                // The out parameters overwrite the shared _minEnergy/_maxEnergy; a cached table
                // restores its own minimum when it is reused.
                temperatureTable = GetEnergyToCelsiusTemperatureTable(calRangeIndex, ebtInfo, out this._minEnergy, out this._maxEnergy);
                if (temperatureTable.Length > 1)
                {
                    _energyToTempTables[key] = temperatureTable;
                    _energyToTempTableMinEnergies[key] = this._minEnergy;
                }
                _energyToTempTables.TryGetValue(key, out temperatureTable);
            }
            else
            {
                // A reused table was built with its own minimum, which may differ from the one the
                // last build left in _minEnergy.
                this._minEnergy = _energyToTempTableMinEnergies[key];
            }

            return temperatureTable;
        }

        /// <summary>
        /// The cache key does not include scaledToPIPDimensions, so a frame cached under one value
        /// of the flag is returned for calls with the other value.
        /// </summary>
        public float[,] GetTemperatureValuesCelsius(int frameIndex, bool scaledToPIPDimensions, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] temperatures = null;
            if (_energyDataSource != null)
            {
                String t_key = this.GetKeyFor(frameIndex, ebtInfo);
                bool cached = _cachedFrameTemperatures.TryGetValue(t_key, out temperatures);
                if (!cached)
                {
                    int zoom = 1;
                    int mode = 0;

                    int[,] Pmatrix = _energyDataSource.GetEnergyValues(frameIndex, scaledToPIPDimensions, out zoom, out mode);

                    // When the source has no header for this frame, the default header is used;
                    // only the fields set below are then meaningful.
                    StreamingHeaderHandler.StreamingHeader header = _downcastEnergyDataSource.GetIRHeader(frameIndex) == null ? default(StreamingHeaderHandler.StreamingHeader) : (StreamingHeaderHandler.StreamingHeader)_downcastEnergyDataSource.GetIRHeader(frameIndex);

                    // The header sizes are taken from the energy matrix itself, dimension 0 and
                    // then dimension 1, and are what Unflatten receives.
                    header.irWidth = (ushort)Pmatrix.GetLength(0);
                    header.irHeight = (ushort)Pmatrix.GetLength(1);

                    //Data from header, energy input data does not change
                    header.emissivity = (float)ebtInfo.GetEmissivity();
                    header.ambTemp = (float)ebtInfo.GetBackgroundTemp(TEMP_UNIT.KELVIN); // HS takes Temp in Kelvin
                    header.tauP = (float)ebtInfo.GetTransmissionCorrectionCoefficient();

                    ushort[] energy = PixelUtilities.Flatten(PixelUtilities.ConvertToUInt16(Pmatrix));
                    float[] temp = null;

                    ConvertEnergyToTemp(ref energy, out temp, header);
                    // A raw value of 29315 becomes 293.15 K and then about 20 °C here.
                    temp = TemperatureMath.ConvertTemperatureUnits(temp, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                    temperatures = PixelUtilities.Unflatten(temp, header.irWidth, header.irHeight);

                    // Trimming before the insert means the new frame itself is never evicted by
                    // this call.
                    LimitCache();
                    _cachedFrameTemperatures[t_key] = temperatures;
                }
            }
            return temperatures;
        }

        public float[,] GetTemperatureValuesCelsius(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo)
        {
          
            float[,] temperatures = null;

            if (_energyDataSource != null)
            {
                // The region is cut from the frame fetched with scaledToPIPDimensions false, so it
                // must be given in unscaled pixel coordinates.
                temperatures = PixelUtilities.SelectRegion(this.GetTemperatureValuesCelsius(frameIndex, false, ebtInfo), region);
            }
            return temperatures;
        }

        public float GetTemperatureValueCelsius(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo)
        {
            float temperature = float.NaN;

            if (_energyDataSource != null)
            {
                int zoom = 1;
                int mode = 0;

                // Unlike the whole-frame path, a single pixel goes through the cached table.
                // Inside the table's range both paths give energy/100 − 273.15. Outside it this
                // path returns the table end ±1 °C.
                int pixelEnergyValue = _energyDataSource.GetEnergyValue(frameIndex, p, ebtInfo, out zoom, out mode);
                temperature = this.LookupTemperatureValue(pixelEnergyValue, ebtInfo);
            }
            return temperature;
        }

        /// <summary>
        /// The mode comes from the range's maximum temperature. Above 501 °C it is mode 2, where
        /// energy is in tenths of a degree above minDisplayableTempC, so 1000 with a minimum of −20
        /// gives 80 °C. Above 121 °C it is mode 1, hundredths of a degree Celsius. Otherwise it is
        /// mode 0, hundredths of a kelvin, so 29315 gives about 20 °C.
        /// </summary>
        private float TemperatureForGraybodyEnergy(int energyValue, CALIBRATION_RANGE_INFO_VGPB calRange)
        {
            float t = float.NaN;
            
            int resolutionMode = 0;
            if (calRange.calRangeMaxTempC > 501.0f)
            {
                resolutionMode = 2;
            }
            else if (calRange.calRangeMaxTempC > 121.0f)
            {
                resolutionMode = 1;
            }

            switch (resolutionMode)
            {
                case 0:
                    t = (float)(((float)energyValue / 100.0f) - 273.15f);
                    break;
                case 1:
                    t = (float)((float)energyValue / 100.0f);
                    break;
                case 2:
                    t = (float)(((float)energyValue / 10.0f) + calRange.minDisplayableTempC);
                    break;
            }

            return t;
        }

        /// <summary>
        /// Inverse of TemperatureForGraybodyEnergy with the same mode thresholds. The int casts
        /// truncate toward zero: in mode 1, 20.004 °C becomes 2000; in mode 2 with minimum −20, 80
        /// °C becomes 1000.
        /// </summary>
        static public int GraybodyEnergyForTemperature(double temperatureValueCelsius, CALIBRATION_RANGE_INFO_VGPB calRange)
        {
            int energy = 0x0;

            int resolutionMode = 0;
            if (calRange.calRangeMaxTempC > 501.0f)
            {
                resolutionMode = 2;
            }
            else if (calRange.calRangeMaxTempC > 121.0f)
            {
                resolutionMode = 1;
            }

            switch (resolutionMode)
            {
                case 0:
                    energy = (int)((temperatureValueCelsius + 273.15f) * 100);
                    break;
                case 1:
                    energy = (int)(temperatureValueCelsius * 100);
                    break;
                case 2:
                    energy = (int)((temperatureValueCelsius - calRange.minDisplayableTempC) * 10);
                    break;
            }

            return energy;
        }

        
        #region Temperature Calculations
        // Calculates the signal value Praw via the equation:
        // Praw = em * tr * (T^4 + (1 - tr)/tr * T1^4 + (1 - em)/em/tr * T^4 - (1 - em)/em * T1^4)
        public int ComputePMeasured(double tempC, double em, double bgTempC, double tr)
        {
            bool emIsOne = false;
            bool tauIsOne = false;

            CALIBRATION_RANGE_INFO_VGPB calRange0 = _calibrationData.calRangesInfo[0];

            float T = GraybodyEnergyForTemperature(tempC, calRange0);

            // tauIsOne is only evaluated when em is 1, so it stays false whenever em differs from
            // 1.
            if ((emIsOne = (em == 1.0)))
            {
                // With both em and tr equal to 1 the background plays no part, and T is returned
                // as its own energy after clamping.
                if ((tauIsOne = (tr == 1.0)))
                {
                    //  Normal round
                    if (T >= 0.0F) T += 0.5f;
                    return ((int)Math.Round(Math.Max(0f, Math.Min(UInt16.MaxValue, T))));
                }
            }

            float T1 = (float)GraybodyEnergyForTemperature(bgTempC, calRange0);

            float T1pm;

            if (emIsOne)
            {
                float A3 = (float)(1.0f / (float)tr);
                float A4 = (float)(1.0f - (float)tr);
                // Expands to tr·T + (1 − tr)·T1. For tr 0.9 that is 0.9·T + 0.1·T1.
                T1pm = (float)(T + A3 * A4 * T1) * (float)tr;
            }
            else if (tauIsOne)
            {
                float B1 = (float)(1.0f / (float)em);
                float B2 = (float)(1.0f - (float)em);
                T1pm = (float)(T + B1 * B2 * T1) * (float)em;
            }
            else
            {
                float A3 = (float)(1.0f / (float)tr);
                float A4 = (float)(1.0f - (float)tr);
                float B1 = (float)(1.0f / (float)em);
                float B2 = (float)(1.0f - (float)em);
                // Expands to em·tr·T + (1 − tr)·T1 + (1 − em)·tr·T1. For em ≠ 1 with tr = 1, A3 is
                // 1 and A4 is 0, so it reduces to the emissivity-only formula.
                T1pm = (float)((T + B1 * A3 * A4 * T1 + B1 * B2 * T1)) * (float)em * (float)tr;
            }

            //  Normal round
            if (T1pm >= 0.0F) T1pm += 0.5f;
            // The clamp keeps the result within the 16-bit energy range even for extreme inputs.
            return (Math.Max(0, Math.Min(UInt16.MaxValue, (int)Math.Round((double)T1pm))));
        }


        // Calculates the temperature value via the equation:
        // TempC = (Pm - a2 * (1 - em) * T1^4)/em/a2 - 1 - (1 - em)/em*T1^4)^0.25
        public double ComputeTempC(int Pmeasured, double em, double bgTempC, double tr)
        {
            CALIBRATION_RANGE_INFO_VGPB calRange = _calibrationData.calRangesInfo[0];

            bool emIsOne = false;
            bool tauIsOne = false;
            float T;

            // The && short-circuits, so tauIsOne is only set when em is 1, just as in
            // ComputePMeasured.
            if ((emIsOne = (em == 1.0)) && (tauIsOne = (tr == 1.0)))
            {
                T = Pmeasured;
            }
            else
            {
                float T1 = (float)GraybodyEnergyForTemperature(bgTempC, calRange);

                if (emIsOne)
                {
                    float A3 = (float)(1.0f / (float)tr);
                    float A4 = (float)(1.0f - (float)tr);
                    T = Pmeasured * A3 - (A3 * A4) * T1;
                }
                else if (tauIsOne)
                {
                    float B1 = (float)(1.0f / (float)em);
                    float B2 = (float)(1.0f - (float)em);
                    T = Pmeasured * B1 - B1 * B2 * T1;
                }
                else
                {
                    float A3 = (float)(1.0f / (float)tr);
                    float A4 = (float)(1.0f - (float)tr);
                    float B1 = (float)(1.0f / (float)em);
                    float B2 = (float)(1.0f - (float)em);
                    T = A3 * B1 * Pmeasured - A3 * B1 * A4 * T1 - B1 * B2 * T1;
                }
            }

            // Positive values get 0.5 added before rounding; negative values are rounded
            // unadjusted.
            int intT = (int)Math.Round((double)((T >= 0.0f) ? T + 0.5f : T));
            return TemperatureForGraybodyEnergy(intT, calRange);
        }
        #endregion


        public bool GetMinMax(int frameIndex, out float minFrameValue, out float maxFrameValue)
        {
            bool valid = false;
            if (_energyDataSource != null)
            {
                int zoom = 0;
                int mode = 0;
                int power = 0;
                
                // The out arguments named zoom and mode carry the frame's minimum and maximum
                // energies into the table lookups below; power is not used afterwards.
                bool scaleSuccess = _energyDataSource.GetMinMax(frameIndex, out zoom, out mode, out power);

                // A null ebtInfo selects the "defaultKey" table, built from the header's own
                // emissivity, and this lookup also changes _minEnergy.
                minFrameValue = this.LookupTemperatureValue(zoom, null);
                maxFrameValue = this.LookupTemperatureValue(mode, null);
                valid = scaleSuccess;
            }
            else
            {
                // −274.15 lies below absolute zero; the clamp at the end raises the minimum to the
                // display-range minimum.
                minFrameValue = -274.15f;
                maxFrameValue = -274.15f;
            }

            // A NaN (no table) falls back to the calibration display range. Both values are then
            // clamped into that range, so the caller never gets anything outside it.
            if (Single.IsNaN(minFrameValue))
            {
                minFrameValue = (float)_cal.GetDisplayRangeMinTemp(TEMP_UNIT.CELSIUS);
            }
            if (Single.IsNaN(maxFrameValue))
            {
                maxFrameValue = (float)_cal.GetDisplayRangeMaxTemp(TEMP_UNIT.CELSIUS);
            }
            minFrameValue = (float)Math.Max((double)minFrameValue, _cal.GetDisplayRangeMinTemp(TEMP_UNIT.CELSIUS));
            maxFrameValue = (float)Math.Min((double)maxFrameValue, _cal.GetDisplayRangeMaxTemp(TEMP_UNIT.CELSIUS));

            return valid;
        }

        public float[] GetEnergyToCelsiusTemperatureTable(int calRangeIndex, out int minEnergyParam, out int maxEnergyParam)
        {
            return GetEnergyToCelsiusTemperatureTable(calRangeIndex, null, out minEnergyParam, out maxEnergyParam);
        }
        /// <summary>
        /// Reads the header from frame index −1 and treats tmin/tmax as kelvin, with energy in
        /// hundredths of a kelvin. Entry i is (minEnergy + i)/100 − 273.15, so a 500..5000 table
        /// has 4501 entries starting at −268.15 °C. Without an energy source it returns null and
        /// both bounds are 0.
        /// </summary>
        public float[] GetEnergyToCelsiusTemperatureTable(int calRangeIndex, EmissivityBGTempTransmission ebtInfo, out int minEnergyParam, out int maxEnergyParam)
        {
            float[] f = null;
            minEnergyParam = maxEnergyParam = 0;

            if (_energyDataSource != null)
            {
                StreamingHeaderHandler.StreamingHeader header = _downcastEnergyDataSource.GetIRHeader(-1) == null ? default(StreamingHeaderHandler.StreamingHeader) : (StreamingHeaderHandler.StreamingHeader)_downcastEnergyDataSource.GetIRHeader(-1);

                // Holds the header's emissivity before ebtInfo overrides it; the loop below lowers
                // the override only while it stays above this value.
                float currentEmis = header.emissivity;

                if (ebtInfo != null)
                {
                    header.emissivity = (float)ebtInfo.GetEmissivity();
                    header.ambTemp = (float)ebtInfo.GetBackgroundTemp(TEMP_UNIT.KELVIN); // HS takes Temp in Kelvin
                    header.tauP = (float)ebtInfo.GetTransmissionCorrectionCoefficient();
                }

                double minTemp = header.tmin;
                double maxTemp = header.tmax;
                


                // Caps the lower bound at about 273.15 K, so every table starts at or below
                // roughly 0 °C.
                if (minTemp > Math.Abs(-273.15f))
                    minTemp = Math.Abs(-273.15f);

                int minEnergy = 0;
                int maxEnergy = 0;

                //Convert K temps to raw energy
                minEnergy = (int)(minTemp * 100);
                maxEnergy = (int)(maxTemp * 100);

                //################################################# Start of Streaming FW Hacks ########################################################
                //HACKS FOR STREAMING FW slope
                if (!(maxEnergy <= 60000  && minEnergy >= 0)){
                    minEnergy = 500;
                    maxEnergy = 5000;
                }

                // Each pass resets the span to 500..5000, which makes minEnergy smaller than
                // maxEnergy, so the loop runs at most once and lowers emissivity by at most 0.01.
                while (minEnergy > maxEnergy && currentEmis < header.emissivity)
                {
                    //Lower emissivity so we get a larger temperature range
                    header.emissivity -= 0.01f;
                    minEnergy = 500;
                    maxEnergy = 5000;
                }
                
                if (minEnergy > maxEnergy)
                {
                    minEnergy = 500;
                    maxEnergy = 5000;
                }

                //################################################# End of HACK for Streaming FW slope ########################################################

                if (ebtInfo != null && (header.emissivity != ebtInfo.GetEmissivity()))
                {
                    //Update emissivity back to ebtInfo object
                    ebtInfo.SetEmissivity((double)header.emissivity);
                }

                int range = maxEnergy - minEnergy + 1;
                f = new float[range];
                int en = minEnergy;
                 
                double tmp = 0.0;
                for (int i = 0; i < range; i++)
                {
                    //Divide by 100 because of scaleMinTemp and scaleMaxTemp gives XXXX.XX 
                    f[i] = (float)(tmp + (en / 100.0) + -273.15f);
                    en++;
                }

                minEnergyParam = minEnergy;
                maxEnergyParam = maxEnergy;
            }

            return f;

        }

        public static bool AdjustForEBT(ref int[,] pmatrix, EmissivityBGTempTransmission ebtInfo, int minEnergy, int maxEnergy, CALIBRATION_RANGE_INFO_VGPB firstCalRange)
        {
            return true;
        }

        #endregion
    }
}
