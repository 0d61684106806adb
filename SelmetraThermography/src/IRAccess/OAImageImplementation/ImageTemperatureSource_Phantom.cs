using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.Utilities;
using System.Linq;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Converts Phantom energy frames to temperatures through the PhantomWrapper temperature
    /// algorithm, caching whole frames per frame and EBT settings and lookup tables per EBT
    /// settings.
    /// </summary>
    public class ImageTemperatureSource_Phantom : ImageTemperatureSource
    {
        private ImageEnergySource _energyDataSource = null;
        private ImageEnergySource_Phantom _downcastEnergyDataSource = null;
        private CALIBRATION_DATA_VGPB _calibrationData = null;
        private CalibrationInfo _cal = null;
        /// <summary>
        /// _minEnergy and _maxEnergy start at 0 and 65535 and are overwritten by each lookup table
        /// build; a cached table restores its own minimum when it is reused.
        /// </summary>
        private int _minEnergy = 0;
        private int _maxEnergy = 65535;

        // Dictionary mapping combinations of e, bgTemp, and Tr to power-to-temperature conversion tables.
        private Dictionary<string, float[]> _energyToTempTables = new Dictionary<string, float[]>();
        private Dictionary<string, int> _energyToTempTableMinEnergies = new Dictionary<string, int>();

        // Dictionary mapping combinations of frame index, e, bgTemp, and tr to image temperature data.
        private Dictionary<string, float[,]> _cachedFrameTemperatures = new Dictionary<string, float[,]>();
        /// <summary>
        /// Upper bound on cached frames; LimitCache trims the cache back to this count.
        /// </summary>
        private const int _MAXIMUM_CACHED_TEMPERATURE_FRAMES = 10;

        /// <summary>
        /// _downcastEnergyDataSource is null when the source is not ImageEnergySource_Phantom, and
        /// the frame and table paths call it without a check.
        /// </summary>
        public static ImageTemperatureSource_Phantom New(ImageEnergySource energyDataSource, CALIBRATION_DATA_VGPB calibrationData)
        {
            ImageTemperatureSource_Phantom tempDataSource = new ImageTemperatureSource_Phantom
            {
                _energyDataSource = energyDataSource,
                _calibrationData = calibrationData,
                _downcastEnergyDataSource = energyDataSource as ImageEnergySource_Phantom,
            };

            tempDataSource._cal = IRCalData_Factory.New(tempDataSource._calibrationData);
            
            return tempDataSource;
        }

        /// <summary>
        /// After Dispose both dictionaries are null, so any later lookup or conversion throws.
        /// </summary>
        public void Dispose()
        {
            _energyToTempTables.Clear();
            _energyToTempTables = null;
            _cachedFrameTemperatures.Clear();
            _cachedFrameTemperatures = null;
        }

        /// <summary>
        /// Frame key such as "0000012_0.95_293.15_1.00". The zero-padded index makes ordinal string
        /// order follow frame order within one EBT setting. Values that agree to two decimals share
        /// a cache entry.
        /// </summary>
        private string GetKeyFor(int frameIndex, EmissivityBGTempTransmission ebtInfo)
        {
            StringBuilder aStringBuilder = new StringBuilder();
            aStringBuilder.Append(frameIndex.ToString("0000000") + "_");
            aStringBuilder.Append(ebtInfo.GetEmissivity().ToString("F2") + "_");
            aStringBuilder.Append(ebtInfo.GetBackgroundTemp(TEMP_UNIT.KELVIN).ToString("F2") + "_");
            aStringBuilder.Append(ebtInfo.GetTransmissionCorrectionCoefficient().ToString("F2"));

            return aStringBuilder.ToString();
        }

        /// <summary>
        /// Only runs when the cache holds more than the limit. Since it is called before each
        /// insert, the cache can reach one entry over the limit.
        /// </summary>
        private void LimitCache()
        {
            if (_cachedFrameTemperatures.Count > _MAXIMUM_CACHED_TEMPERATURE_FRAMES)
            {
                lock (_cachedFrameTemperatures)
                {
                    // Keys sort by padded frame index first, so the lowest frame indices are
                    // evicted rather than the oldest entries.
                    string[] sortedKeys = GetSortedKeys();
                    // With 11 entries and a limit of 10, this removes 1 key.
                    int iItemToRemove = sortedKeys.Length - _MAXIMUM_CACHED_TEMPERATURE_FRAMES;
                    for (int i = 0; i < iItemToRemove; ++i)
                    {
                        _cachedFrameTemperatures.Remove(sortedKeys[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the cache is empty; LimitCache only calls it when the count exceeds
        /// the limit.
        /// </summary>
        private string[] GetSortedKeys()
        {
            if (_cachedFrameTemperatures.Count > 0)
            {
                var sortedKeys = _cachedFrameTemperatures.Keys.OrderBy(x => x).ToArray();
                
                // Fortify API recommends returning a copy of the internal array
                string[] sortedKeysArray = new string[sortedKeys.Length];
                Array.Copy(sortedKeys, sortedKeysArray, sortedKeys.Length);

                return sortedKeysArray;
            }
            return null;
        }

        /// <summary>
        /// Results are cached and returned by reference, so a caller that modifies the array
        /// changes the cached frame for later callers.
        /// </summary>
        public float[,] GetTemperatureValuesCelsius(int frameIndex, bool scaledToPIPDimensions, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] aReturn = null;

            if (_energyDataSource != null)
            {
                string cachedFrameKey = GetKeyFor(frameIndex, ebtInfo);

                // Get the cached frame temperature data to avoid having to do all this work again if possible.
                if (!_cachedFrameTemperatures.TryGetValue(cachedFrameKey, out aReturn))
                {
                    // Retrieve the 14-bit linear energy data for the frame, from which temperatures can be derived.

                    int linearization = 1; // no linearization needed with Phantom.
                    // The energy source fills these out parameters; the initial values are never
                    // read.
                    int irScaleFactor = 0;
                    int[,] aEnergyValues = _energyDataSource.GetEnergyValues(frameIndex, scaledToPIPDimensions, out linearization, out irScaleFactor);

                    // Get the IR header for the frame.
                    PhantomWrapper.VC_IRB_IRDATA_HEADER vcIrHeader = _downcastEnergyDataSource.GetIrbIRHeader(frameIndex);

                    // A null header means the frame index had no header. A default v2 header is
                    // used so the algorithm still gets initialized.
                    if (vcIrHeader == null)
                    {
                        // If frame index was not valid, just use the last i.e. newest energy to temp table. 
                        // That is what calibrate will be using anyway - so in a way that is what we want.
                        vcIrHeader = new PhantomWrapper.VC_IRB_IRDATA_HEADER_v2();
                    }

                    // This might be different for each image so we have to adjust for that.
                    vcIrHeader.ImgHeight = (ushort)aEnergyValues.GetLength(1);
                    // Width comes from dimension 0 and height from dimension 1 of the energy
                    // array, and Unflatten below takes them in the same order.
                    vcIrHeader.ImgWidth = (ushort)aEnergyValues.GetLength(0);

                    // Ideally we would cache these various temp algs (and their handles) based on the values being input.
                    vcIrHeader.Emissivity = (float)ebtInfo.GetEmissivity();
                    // The native header takes ambient temperature in Kelvin, as the cache key above.
                    vcIrHeader.AmbTemp = (float)ebtInfo.GetBackgroundTemp(TEMP_UNIT.KELVIN);
                    vcIrHeader.TauP = ebtInfo.GetTransmissionCorrectionCoefficient();

                    // Each call opens a native algorithm handle that must be released with
                    // close_handle. An exception between init and close leaves the handle open.
                    IntPtr ptrTempAlg = PhantomWrapper.IRBW_vc_tempalg_init(ref vcIrHeader);

                    // Compute all of the temperature values for the image.
                    // Pixel is converted to temp in Celsius.
                    // Convert pixel values to ushorts (16-bit unsigned) and flatten.
                    ushort[] pixelFrame = PixelUtilities.Flatten(PixelUtilities.ConvertToUInt16(aEnergyValues));

                    // Get a flat array of temperatures (in Celsius) for all of the points in this supplied power image.
                    float[] flatTemperatureFrame;
                    PhantomWrapper.IRBW_vc_tempalg_gettemps_fromimage(ptrTempAlg, ref pixelFrame, out flatTemperatureFrame);

                    // Unflatten (2D) the array of temperatures using the height and width of the image it was derived from.
                    aReturn = PixelUtilities.Unflatten(flatTemperatureFrame, (int)vcIrHeader.ImgWidth, (int)vcIrHeader.ImgHeight);

                    // Close the temperature algorithm handle to cleanup memory.
                    PhantomWrapper.IRBW_vc_tempalg_close_handle(ptrTempAlg);

                    // Cache the resulting temperature array.
                    LimitCache();
                    // Trimming happens before the insert, so the new frame is never evicted in the
                    // same call.
                    _cachedFrameTemperatures[cachedFrameKey] = aReturn;
                }
            }

            return aReturn;
        }

        /// <summary>
        /// Takes the region from the unscaled, cached full frame, so the first call for a frame
        /// converts the whole image.
        /// </summary>
        public float[,] GetTemperatureValuesCelsius(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] aReturn = null;

            if (_energyDataSource != null)
            {
                aReturn = PixelUtilities.SelectRegion(GetTemperatureValuesCelsius(frameIndex, false, ebtInfo), region);
            }

            return aReturn;
        }

        /// <summary>
        /// This path uses the lookup table, not the per-frame native conversion, so its result can
        /// differ from the full-frame path for the same pixel.
        /// </summary>
        public float GetTemperatureValueCelsius(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo)
        {
            float aReturn = float.NaN;

            if (_energyDataSource != null)
            {
                int linearization = 1; // no linearization needed with Phantom
                int irScaleFactor = 0;
                int energyValue = _energyDataSource.GetEnergyValue(frameIndex, p, ebtInfo, out linearization, out irScaleFactor);
                aReturn = LookupTemperatureValue(energyValue, ebtInfo);
            }

            return aReturn;
        }

        public static bool AdjustForEBT(ref int[,] pmatrix, EmissivityBGTempTransmission ebtInfo, int minEnergy, int maxEnergy, CALIBRATION_RANGE_INFO_VGPB firstCalRange)
        {
            return true;
        }

        /// <summary>
        /// Out-of-table energies map to 1 degree below the first entry or 1 degree above the last,
        /// so callers can tell they are out of range. Returns NaN when no table exists.
        /// </summary>
        private float LookupTemperatureValue(int pixelEnergyValue, EmissivityBGTempTransmission ebtInfo)
        {
            float aReturn = float.NaN;

            float[] aTempTable = EnergyToTempTable(ebtInfo);

            if (aTempTable != null)
            {
                // _minEnergy is set when EnergyToTempTable builds a table, so the table must be
                // fetched before the index is computed, as it is above.
                int iTableIndex = pixelEnergyValue - _minEnergy;
                if (iTableIndex < 0)
                {
                    aReturn = aTempTable[0] - 1f; // Caller will eventually tell us its sign.
                }
                else
                {
                    if (iTableIndex < aTempTable.Length)
                    {
                        aReturn = aTempTable[iTableIndex];
                    }
                    else
                    {
                        aReturn = aTempTable[aTempTable.Length - 1] + 1f; // Caller will eventually tell us its sign.
                    }
                }
            }

            return aReturn;
        }

        /// <summary>
        /// Reads the table length before checking the table for null, so a null table throws here
        /// and never reaches the guard below.
        /// </summary>
        private float[,] LookupTemperatureValues(int[,] pixelEnergyValues, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] aReturn = null;

            float[] aTempTable = EnergyToTempTable(ebtInfo);
            int tempTableLength = aTempTable.Length;

            if ((pixelEnergyValues != null) && (aTempTable != null))
            {
                // Loop names are swapped: y runs over dimension 1 and x over dimension 0, so the
                // result keeps the input's shape.
                int width = pixelEnergyValues.GetLength(1);
                int height = pixelEnergyValues.GetLength(0);

                aReturn = new float[height, width];

                for (int y = 0; y < width; ++y)
                {
                    for (int x = 0; x < height; ++x)
                    {
                        int iTableIndex = pixelEnergyValues[x, y] - _minEnergy;

                        if ((iTableIndex >= 0) && (iTableIndex < tempTableLength))
                        {
                            aReturn[x, y] = aTempTable[iTableIndex];
                        }
                        else if (iTableIndex < 0)
                        {
                            aReturn[x, y] = aTempTable[0] - 1f; // Caller can eventually fix the sign.
                        }
                        else
                        {
                            aReturn[x, y] = aTempTable[tempTableLength - 1] + 1f; // Caller can eventually fix the sign.
                        }
                    }
                }
            }

            return aReturn;
        }

        /// <summary>
        /// A null ebtInfo maps to "defaultKey", which is the key GetMinMax uses.
        /// </summary>
        private string GetKeyForData(EmissivityBGTempTransmission ebtInfo)
        {
            string dataKey = "defaultKey";
            if (ebtInfo != null)
            {
                StringBuilder aStringBuilder = new StringBuilder();
                aStringBuilder.Append(ebtInfo.GetEmissivity().ToString("0.00") + ",");
                aStringBuilder.Append(ebtInfo.GetBackgroundTemp(TEMP_UNIT.KELVIN).ToString("0000.00") + ",");
                aStringBuilder.Append(ebtInfo.GetTransmissionCorrectionCoefficient().ToString("0.00"));
                dataKey = aStringBuilder.ToString();
            }
            return dataKey;
        }

        // Lets the caller specify an energy to temperature table computed using different
        // values for the emissivity, background temperature, and reflected transmission.
        // Return values are in degC.
        private float[] EnergyToTempTable(EmissivityBGTempTransmission ebtInfo)
        {
            float[] aReturn = null;

            string table_key = GetKeyForData(ebtInfo);

            if (!_energyToTempTables.TryGetValue(table_key, out aReturn))
            {
                int calRangeIndex = 0; // Only calRange currently chosen by Phantom IR.

                // The out parameters overwrite the instance min and max energy on every build,
                // including when the cache misses for a different EBT key.
                float[] vmaxtempsum = GetEnergyToCelsiusTemperatureTable(calRangeIndex, ebtInfo, out _minEnergy, out _maxEnergy);

                if (vmaxtempsum.Length > 1)
                {
                    // Cache the results so we don't have to continually recompute.
                    _energyToTempTables[table_key] = vmaxtempsum;
                    _energyToTempTableMinEnergies[table_key] = _minEnergy;
                }
                _energyToTempTables.TryGetValue(table_key, out aReturn);
            }
            else
            {
                _minEnergy = _energyToTempTableMinEnergies[table_key];
            }

            return aReturn;
        }

        /// <summary>
        /// Picks a scaling by the range's maximum temperature: up to 121 C, up to 501 C, or above.
        /// For example, energy 29315 in the low case gives 293.15 - 273.15 = 20 C.
        /// </summary>
        private float TemperatureForGraybodyEnergy(int energyValue, CALIBRATION_RANGE_INFO_VGPB calRange)
        {
            //
            // Temps ~ -20 to 120 degC: divide measured 2^k energy values by 100, and subtract 273.15.
            // Temps ~ -20 to 500 degC: divide measured 2^k energy values by 10, and subtract 273.15.
            // Temps ~ 100 to 1200 degC: divide measured 2^k energy values by 10, and subtract 273.15.
            //
            float aReturn = float.NaN;
            int useCase = 0; // Literally had to go and ask for this info.
            if (calRange.calRangeMaxTempC > 501)
            {
                useCase = 2;
            }
            else if (calRange.calRangeMaxTempC > 121)
            {
                useCase = 1;
            }

            switch (useCase)
            {
                case 0:
                    aReturn = (float)(((float)energyValue / 100f) - 273.15f);
                    break;
                case 1:
                    aReturn = (float)((float)energyValue / 100f);
                    break;
                case 2:
                    aReturn = (float)((float)energyValue / 10f) + calRange.minDisplayableTempC;
                    break;
                default:
                    break;
            }

            return aReturn;
        }

        /// <summary>
        /// Inverse of TemperatureForGraybodyEnergy using the same range thresholds. For example, 20
        /// C in the low case gives (20 + 273.15) * 100 = 29315. The int cast truncates toward zero.
        /// </summary>
        public static int GraybodyEnergyForTemperature(double temperatureValueCelsius, CALIBRATION_RANGE_INFO_VGPB calRange)
        {
            int aReturn = 0;
            int useCase = 0; // Literally had to go and ask for this info.
            if (calRange.calRangeMaxTempC > 501)
            {
                useCase = 2;
            }
            else if (calRange.calRangeMaxTempC > 121)
            {
                useCase = 1;
            }

            switch (useCase)
            {
                case 0:
                    aReturn = (int)((temperatureValueCelsius + 273.15f) * 100.0);
                    break;
                case 1:
                    aReturn = (int)(temperatureValueCelsius * 100.0);
                    break;
                case 2:
                    aReturn = (int)((temperatureValueCelsius - calRange.minDisplayableTempC) * 10.0);
                    break;
                default:
                    break;
            }

            return aReturn;
        }

        /// <summary>
        /// Uses the null-EBT default table. The results are in the table's units (Celsius) and are
        /// then clamped to the calibration display range in Celsius.
        /// </summary>
        public bool GetMinMax(int frameIndex, out float minFrameValue, out float maxFrameValue)
        {
            bool aReturn = false;

            // Get back the signed linear energy values.
            if (_energyDataSource != null)
            {
                int minFrameValueI;
                int maxFrameValueI;
                int linearization;
                bool computed = _energyDataSource.GetMinMax(frameIndex, out minFrameValueI, out maxFrameValueI, out linearization);

                // Convert to signed temperature values.
                minFrameValue = LookupTemperatureValue(minFrameValueI, null);
                maxFrameValue = LookupTemperatureValue(maxFrameValueI, null);
                aReturn = computed;
            }
            else
            {
                // Phantom default firmware values.
                minFrameValue = -274.15f;
                maxFrameValue = -274.15f;
            }

            // NaN comes from a missing table. Falling back to the display range keeps the bounds
            // usable.
            if (float.IsNaN(minFrameValue))
            {
                minFrameValue = (float)_cal.GetDisplayRangeMinTemp(TEMP_UNIT.CELSIUS);
            }
            if (float.IsNaN(maxFrameValue))
            {
                maxFrameValue = (float)_cal.GetDisplayRangeMaxTemp(TEMP_UNIT.CELSIUS);
            }

            minFrameValue = (float)Math.Max(minFrameValue, _cal.GetDisplayRangeMinTemp(TEMP_UNIT.CELSIUS));
            maxFrameValue = (float)Math.Min(maxFrameValue, _cal.GetDisplayRangeMaxTemp(TEMP_UNIT.CELSIUS));

            return aReturn;
        }

        // We need to be able to map a signed au in one unit to a signed au in another unit
        // but an fu _PeakRadianceBB value (num) and raw count (den) path in the algorithm
        // allows us to do this mapping. The value returned is the raw calibration QA/PC count.
        public int ComputePMeasured(double tempC, double em, double bgTempC, double tr)
        {
            bool useCaseE1 = false;
            bool useCaseTr1 = false;

            CALIBRATION_RANGE_INFO_VGPB calRange = _calibrationData.calRangesInfo[0];
            float a1 = GraybodyEnergyForTemperature(tempC, calRange);

            // These are assignments inside the conditions. useCaseTr1 is set only when em is 1, so
            // with em other than 1 the transmission-only branch below is never taken.
            if (useCaseE1 = em == 1.0)
            {
                if (useCaseTr1 = tr == 1.0)
                {
                    // Adds 0.5 before Math.Round, so positive values are pushed up by half a count
                    // in addition to the rounding.
                    if (a1 >= 0f)
                        a1 += 0.5f;
                    return (int)Math.Round(Math.Max(0, Math.Min(65535, a1)));
                }
            }

            float a2 = GraybodyEnergyForTemperature(bgTempC, calRange);
            float a3;

            if (useCaseE1)
            {
                float x = 1 / (float)tr;
                float y = (float)(1 - (float)tr);
                a3 = (float)(a1 + x * y * a2) * (float)tr;
            }
            else if (useCaseTr1)
            {
                float x = 1 / (float)em;
                float y = 1 - (float)em;
                a3 = (a1 + x * y * a2) * (float)em;
            }
            else
            {
                float a = 1 / (float)tr;
                float b = 1 - (float)tr;
                float c = 1 / (float)em;
                float d = 1 - (float)em;
                // General case: graybody energy plus reflected background and transmission terms,
                // scaled by em times tr. For example, em 0.5, tr 1, a1 1000 and a2 800 gives (1000
                // + 2*0*800 + 2*0.5*800)*0.5 = 900.
                a3 = (a1 + c * a * b * a2 + c * d * a2) * (float)em * (float)tr;
            }
            if (a3 >= 0)
                a3 += 0.5f;
            return Math.Max(0, Math.Min(65535, (int)Math.Round(a3)));
        }

        // We need to be able to map a signed au in one unit to a signed au in another unit
        // but an fu _PeakRadianceBB value (num) and raw count (den) path in the algorithm
        // allows us to do this mapping. The value returned is the signed au in another unit.
        public double ComputeTempC(int Pmeasured, double em, double bgTempC, double tr)
        {
            CALIBRATION_RANGE_INFO_VGPB calRange = _calibrationData.calRangesInfo[0];

            bool useCaseE1 = false;
            bool useCaseTr1 = false;

            if (useCaseE1 = em == 1.0)
            {
                if (useCaseTr1 = tr == 1.0)
                {
                    float rrFromMeasured = Pmeasured;
                    int energyCountFromRadianceRatio = (int)Math.Round(rrFromMeasured >= 0 ? (rrFromMeasured + 0.5f) : rrFromMeasured);
                    double TempFromEnergyCount = TemperatureForGraybodyEnergy(energyCountFromRadianceRatio, calRange);
                    return (float)TempFromEnergyCount;
                }
            }

            float rrBgTemp = GraybodyEnergyForTemperature(bgTempC, calRange);

            float rr;

            if (useCaseE1)
            {
                float x = 1 / (float)tr;
                float y = 1 - (float)tr;
                rr = Pmeasured * x - x * y * rrBgTemp;
            }
            else if (useCaseTr1)
            {
                float x = 1 / (float)em;
                float y = 1 - (float)em;
                rr = Pmeasured * x - x * y * rrBgTemp;
            }
            else
            {
                float a = 1 / (float)tr;
                float b = 1 - (float)tr;
                float c = 1 / (float)em;
                float d = 1 - (float)em;
                // Inverts the general ComputePMeasured case: Pmeasured/(em*tr) minus the
                // background terms.
                rr = a * c * Pmeasured - a * c * b * rrBgTemp - c * d * rrBgTemp;
            }
            int rrInt = (int)Math.Round(rr >= 0 ? (rr + 0.5f) : rr);
            return TemperatureForGraybodyEnergy(rrInt, calRange);
        }

        // Overload used when extracting the structured 3d data for en/decryption.
        public float[] GetEnergyToCelsiusTemperatureTable(int calRangeIndex, out int minEnergyParam, out int maxEnergyParam)
        {
            return GetEnergyToCelsiusTemperatureTable(calRangeIndex, null, out minEnergyParam, out maxEnergyParam);
        }

        // Now we return a default conversion table if for some reason the emissivity
        // and refelcted temperature setting aren't proper for the given calrange.
        public float[] GetEnergyToCelsiusTemperatureTable(int calRangeIndex, EmissivityBGTempTransmission ebtInfo, out int minEnergyParam, out int maxEnergyParam)
        {
            float[] aReturn = null;
            minEnergyParam = maxEnergyParam = 0;

            if (_energyDataSource != null)
            {
                // Frame -1 requests the newest header.
                PhantomWrapper.VC_IRB_IRDATA_HEADER vcIrHeader = _downcastEnergyDataSource.GetIrbIRHeader(-1);
                if (vcIrHeader == null)
                {
                    // If frame index was not valid, just use the newest energy to temp table.
                    // That is what calibrate will be using anyway - so in a way that is what we want.
                    vcIrHeader = new PhantomWrapper.VC_IRB_IRDATA_HEADER_v2();
                }

                // Establish a baseline emissivity.
                float currentEmissivity = vcIrHeader.Emissivity;

                // The emissivity values we select are what we want - for now.
                if (ebtInfo != null)
                {
                    vcIrHeader.Emissivity = (float)ebtInfo.GetEmissivity();
                    vcIrHeader.AmbTemp = (float)ebtInfo.GetBackgroundTemp(TEMP_UNIT.KELVIN); ;
                    vcIrHeader.TauP = ebtInfo.GetTransmissionCorrectionCoefficient(); ;
                }

                // We have to retrieve the header from the actual frame.
                IntPtr ptrTempAlg = PhantomWrapper.IRBW_vc_tempalg_init(ref vcIrHeader);

                // Min temp for entire calrange.
                double calRangeMinTempC = vcIrHeader.Tmin;
                // Max temp for entire calrange.
                double calRangeMaxTempC = vcIrHeader.Tmax;

                // Caps the range minimum at 273.15.
                if (calRangeMinTempC > Math.Abs(-273.15f))
                {
                    calRangeMinTempC = Math.Abs(-273.15f);
                }

                // Determine range in pixels of energy to temp table:

                int minCalRangePixel = 0;
                int maxCalRangePixel = 0;

                PhantomWrapper.IRBW_vc_tempalg_getpixel_fromtemp(ptrTempAlg, calRangeMinTempC, ref minCalRangePixel);
                PhantomWrapper.IRBW_vc_tempalg_getpixel_fromtemp(ptrTempAlg, calRangeMaxTempC, ref maxCalRangePixel);

                //
                // Deal with the emissivity based delay.
                // Yes, this is a real world consideration with this firmware version.
                //
                while ((minCalRangePixel > maxCalRangePixel) && currentEmissivity < vcIrHeader.Emissivity)
                {
                    vcIrHeader.Emissivity -= 0.01F;

                    PhantomWrapper.IRBW_vc_tempalg_close_handle(ptrTempAlg);
                    ptrTempAlg = PhantomWrapper.IRBW_vc_tempalg_init(ref vcIrHeader);

                    // Probes 0.01 inside the range ends on these retries, unlike the first probe.
                    PhantomWrapper.IRBW_vc_tempalg_getpixel_fromtemp(ptrTempAlg, calRangeMinTempC + 0.01, ref minCalRangePixel);
                    PhantomWrapper.IRBW_vc_tempalg_getpixel_fromtemp(ptrTempAlg, calRangeMaxTempC - 0.01, ref maxCalRangePixel);
                }

                if (ebtInfo != null)
                {
                    // The adjusted emissivity is written back to the caller's ebtInfo object, so
                    // the caller sees the value that was actually used.
                    if (vcIrHeader.Emissivity != ebtInfo.GetEmissivity())
                    {
                        ebtInfo.SetEmissivity((double)vcIrHeader.Emissivity);
                    }
                }

                // If the range is still inverted, there is no table: its size is zero.
                int numPixels = Math.Max(0, maxCalRangePixel - minCalRangePixel + 1);

                aReturn = new float[numPixels];

                int iPixel = minCalRangePixel;
                double celsiusTemp = 0;
                bool outOfBounds = false;

                for (int index = 0; index < numPixels; ++index)
                {
                    PhantomWrapper.IRBW_vc_tempalg_gettemp_frompixel(ptrTempAlg, iPixel, ref outOfBounds, ref celsiusTemp);
                    // The native temperature is shifted by -273.15 to convert Kelvin to Celsius.
                    aReturn[index] = (float)(celsiusTemp + -273.15f);
                    iPixel++;
                }

                minEnergyParam = minCalRangePixel;
                maxEnergyParam = maxCalRangePixel;

                PhantomWrapper.IRBW_vc_tempalg_close_handle(ptrTempAlg);
            }

            return aReturn;
        }
    }
}
