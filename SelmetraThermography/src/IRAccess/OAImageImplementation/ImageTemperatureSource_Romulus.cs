using System;
using System.Drawing;

using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Romulus conversion where temperature equals energy divided by the IR scale factor. One table
    /// is built lazily and kept for the life of the instance.
    /// </summary>
    internal class ImageTemperatureSource_Romulus : ImageTemperatureSource
    {
        private ImageEnergySource _energyDataSource = null;
        private ROMULUS_CALIBRATION_DATA_V3 _calibrationData;

        // Define the set of energy values we will compute tempearatures for.
        private int _minEnergy = 0;
        private int _maxEnergy = 65535;
        private float[] _energyToTempTable = null;

        public static ImageTemperatureSource New(ImageEnergySource energyDataSource, ROMULUS_CALIBRATION_DATA_V3 calibrationData)
        {
            ImageTemperatureSource_Romulus tempDataSource = new ImageTemperatureSource_Romulus();
            tempDataSource._energyDataSource = energyDataSource;
            tempDataSource._calibrationData = calibrationData;

            return tempDataSource;
        }

        public float[,] GetTemperatureValuesCelsius(int frameIndex, bool scaledToPIPDimensions, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] aReturn = null;

            if (_energyDataSource != null)
            {
                int linearization = 0;
                int scaleFactor = 0;

                // Out arguments are passed here as (scaleFactor, linearization), while the Phantom
                // class passes (linearization, irScaleFactor).
                int[,] aEnergyValues = _energyDataSource.GetEnergyValues(frameIndex, scaledToPIPDimensions, out scaleFactor, out linearization);

                aReturn = LookupTemperatureValues(linearization, aEnergyValues, scaleFactor);
            }

            return aReturn;
        }

        public float[,] GetTemperatureValuesCelsius(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] aReturn = null;

            if (_energyDataSource != null)
            {
                int linearization = 0;
                int scaleFactor = 0;
                int[,] aEnergyValues = _energyDataSource.GetEnergyValues(frameIndex, region, ebtInfo, out scaleFactor, out linearization);

                aReturn = LookupTemperatureValues(linearization, aEnergyValues, scaleFactor);
            }

            return aReturn;
        }

        public float GetTemperatureValueCelsius(int frameIndex, System.Drawing.Point p, EmissivityBGTempTransmission ebtInfo)
        {
            float aReturn = float.NaN;

            if (_energyDataSource != null)
            {
                int linearization = 0;
                int scaleFactor = 0;

                int energyValue = _energyDataSource.GetEnergyValue(frameIndex, p, ebtInfo, out scaleFactor, out linearization);
                aReturn = LookupTemperatureValue(linearization, energyValue, scaleFactor);
            }

            return aReturn;
        }

        /// <summary>
        /// calRangeIndex is unused. Out-of-range energies clamp to the end entries, unlike the
        /// batch path, which pads by 1 degree.
        /// </summary>
        private float LookupTemperatureValue(int calRangeIndex, int pixelEnergyValue, int irScaleFactor)
        {
            float aReturn = float.NaN;

            // Retrieve the energy to temp table for the correct calibration range.
            float[] aTempTable = EnergyToTempTable(irScaleFactor);

            int shift = -_minEnergy;
            int idx = pixelEnergyValue + shift;
            // Index 0 also takes this branch, which returns the same first entry.
            if (idx <= 0)
            {
                aReturn = aTempTable[0];    // Caller will eventually fix the sign
            }
            else if (idx >= aTempTable.Length)
            {
                aReturn = aTempTable[aTempTable.Length - 1];    // Caller will eventually fix the sign
            }
            else
            {
                aReturn = aTempTable[idx];
            }

            return aReturn;
        }

        private float[,] LookupTemperatureValues(int calRangeIndex, int[,] pixelEnergyValues, int irScaleFactor)
        {
            float[,] aReturn = null;

            // The table is built on first use with the first scale factor seen. Later scale
            // factors are ignored because the table is never rebuilt.
            float[] aTempTable = EnergyToTempTable(irScaleFactor);
            int lowestEnergy = -_minEnergy;
            // Reads the length before the null check below, so a null table throws here.
            int tableLength = aTempTable.Length;

            if ((pixelEnergyValues != null) && (aTempTable != null))
            {
                int width = pixelEnergyValues.GetLength(1);
                int height = pixelEnergyValues.GetLength(0);

                aReturn = new float[height, width];

                for (int y = 0; y < width; ++y)
                {
                    for (int x = 0; x < height; ++x)
                    {
                        int iTableIndex = pixelEnergyValues[x, y] + lowestEnergy;

                        if ((iTableIndex >= 0) && (iTableIndex < tableLength))
                        {
                            aReturn[x, y] = aTempTable[iTableIndex];
                        }
                        else if (iTableIndex < 0)
                        {
                            // Out-of-table values use the calibration limits padded by 1 degree,
                            // not table entries.
                            aReturn[x, y] = _calibrationData.overallCalData.lowestCalTempC - 1f; ;
                        }
                        else if (iTableIndex >= tableLength)
                        {
                            aReturn[x, y] = _calibrationData.overallCalData.highestCalTempC + 1f; ;
                        }
                    }
                }
            }

            return aReturn;
        }

        /// <summary>
        /// Lets the caller specify an energy to temperature table computed using different
        /// values for the emissivity, background temperature, and reflected transmission.
        /// </summary>
        /// <returns></returns>
        private float[] EnergyToTempTable(int irScaleFactor)
        {
            if (_energyToTempTable == null)
            {
                GetEnergyToCelsiusTemperatureTable(0, irScaleFactor, null, out _minEnergy, out _maxEnergy);
            }
            return _energyToTempTable;
        }

        /// <summary>
        /// Reads pixel (0,0) of frame 0 only to obtain the scale factor for the table.
        /// </summary>
        public float[] GetEnergyToCelsiusTemperatureTable(out int minEnergy, out int maxEnergy)
        {
            int irScaleFactor = 0;
            int linearization = 0;
            _energyDataSource.GetEnergyValue(0, new Point(0, 0), null, out irScaleFactor, out linearization);
            return GetEnergyToCelsiusTemperatureTable(0, irScaleFactor, null, out minEnergy, out maxEnergy);
        }

        // Returns values in degC.
        public float[] GetEnergyToCelsiusTemperatureTable(
            int calRangeIndex,
            EmissivityBGTempTransmission ebtInfo,
            out int minEnergy, out int maxEnergy)
        {
            // With no scale factor supplied, 64 is used. This only matters if no table has been
            // built yet.
            return GetEnergyToCelsiusTemperatureTable(calRangeIndex, 64, ebtInfo, out minEnergy, out maxEnergy);
        }

        // Returns values in degC.
        private float[] GetEnergyToCelsiusTemperatureTable(
            int calRangeIndex,
            int irScaleFactor,
            EmissivityBGTempTransmission ebtInfo,
            out int minEnergy, out int maxEnergy)
        {
            float[] aReturn = null;

            // Time to compute the lot.
            if (_energyToTempTable == null)
            {
                // Establish the range of possible temperatures for the camera/lens combo.
                // Scale our range to the divisor in the mystery multiplication factor.
                float cameraMinTemp = _calibrationData.overallCalData.minDisplayableTempC;
                float cameraMaxTemp = _calibrationData.overallCalData.maxDisplayableTempC;

                float divisor = (float)irScaleFactor;

                // One degree of padding on each end widens the table. For example, at divisor 64
                // and a range of -20..120 C, the energies run -1344..7744, which is 9089 entries.
                cameraMinTemp -= 1; // pad the temperature by one degree
                cameraMaxTemp += 1; // pad the temperature by one degree

                _minEnergy = minEnergy = (int)(cameraMinTemp * divisor);
                _maxEnergy = maxEnergy = (int)(cameraMaxTemp * divisor);

                // The index is energy minus minEnergy, so the first entry maps to the lowest
                // energy.
                aReturn = new float[maxEnergy - minEnergy + 1];

                int shift = -_minEnergy;
                for (int i = minEnergy; i <= maxEnergy; i++)
                {
                    aReturn[i + shift] = (float)i / divisor;
                }
                // The instance keeps its own copy, and every caller gets a clone, so callers
                // cannot alter the cached table.
                _energyToTempTable = (float[])aReturn.Clone();
            }
            else
            {
                minEnergy = _minEnergy;
                maxEnergy = _maxEnergy;
                aReturn = (float[])_energyToTempTable.Clone();
            }

            return aReturn;
        }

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

                // Get curve index to confirm LUT has already been generated to avoid error in LookupTemperatureValue().
                int irScaleFactor = 1;
                int curIndex;
                // Reading one pixel returns the scale factor, which is needed before the table is
                // built. curIndex is passed along but not used by the lookup.
                _energyDataSource.GetEnergyValue(frameIndex, new System.Drawing.Point(0, 0), null, out irScaleFactor, out curIndex);

                // Convert to signed temperature values.
                minFrameValue = LookupTemperatureValue(curIndex, minFrameValueI, irScaleFactor);
                maxFrameValue = LookupTemperatureValue(curIndex, maxFrameValueI, irScaleFactor);
                aReturn = computed;
            }
            else
            {
                // Legacy firmware default values.
                minFrameValue = -274.15f;
                maxFrameValue = -274.15f;
            }

            return aReturn;
        }
    }


    #region UltraContrast_

    /// <summary>
    /// A histogram bin tracking its declared bin range, the actual min and max values placed in it,
    /// and a count.
    /// </summary>
    public class UltraContrast_HistogramBucket_Romulus
    {
        public int count;
        public int cumulativeProcessedCount;
        public double lowestValue_Actual = double.MaxValue;
        public double highestValue_Actual = double.MinValue;
        public double lowestValue_Bin = double.MaxValue;
        public double highestValue_Bin = double.MinValue;
        public int lowestColorIndex;
        public int highestColorIndex;
        public bool hasTransparentColors;

        public void Init()
        {
            count = 0;
            cumulativeProcessedCount = 0;
            // Init sets the sentinels to ±10000 instead of the field initializers' MaxValue and
            // MinValue, so values beyond ±10000 would not register as an extreme.
            lowestValue_Actual = 10000.0;
            highestValue_Actual = -10000.0;
            lowestValue_Bin = 10000.0;
            highestValue_Bin = -10000.0;
            lowestColorIndex = 0;
            highestColorIndex = 0;
            hasTransparentColors = false;
        }

        public bool GetHasSpecialColorFlag()
        {
            return hasTransparentColors;
        }

        public bool SetHasSpecialColorFlag(bool value)
        {
            hasTransparentColors = value;
            return hasTransparentColors;
        }

        public void Update(double value)
        {
            ++count;
            lowestValue_Actual = Math.Min(lowestValue_Actual, value);
            highestValue_Actual = Math.Max(highestValue_Actual, value);
        }

        public bool Contains(double powerValue, double rangeLow, double rangeHigh)
        {
            if ((powerValue >= rangeLow) && (powerValue <= rangeHigh))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when either bin end falls inside the range. A bin that fully surrounds the range is
        /// not reported.
        /// </summary>
        public bool BinRangeContainedIn(double minValue, double maxValue)
        {
            if (Contains(lowestValue_Bin, minValue, maxValue))
            {
                return true;
            }
            if (Contains(highestValue_Bin, minValue, maxValue))
            {
                return true;
            }
            return false;
        }
    }

    public class UltraContrast_Histogram_Romulus
    {
        public UltraContrast_HistogramBucket_Romulus[] buckets;
        public int bucketsLength;
        public double _minValue;
        public double _maxValue;

        // Generates a histogram how do we generate a histogram, conveniently?
        public void Process(float[] originalData, int bucketCount, double minValue, double maxValue)
        {
            int count = originalData.Length;

            bucketsLength = bucketCount;
            buckets = new UltraContrast_HistogramBucket_Romulus[bucketsLength];
            _minValue = minValue;
            _maxValue = maxValue;

            double valueCounter = _minValue;
            double stepSize = (_maxValue - _minValue) / (float)bucketsLength;
            // A step below 0.001 is replaced by 0.01 so the division below never uses a zero or
            // near-zero step.
            if (stepSize < 0.001)  // this shouldn't happen, but let's protect ourselves from divide by zero.
            {
                stepSize = 0.01;
            }


            // Init the buckets.
            buckets[0] = new UltraContrast_HistogramBucket_Romulus();
            buckets[0].Init();
            buckets[0].lowestValue_Bin = valueCounter;
            // Upper bounds sit just below the next bin's start, so adjacent bins do not overlap.
            buckets[0].highestValue_Bin = valueCounter + stepSize - 0.000009999999747378752;
            valueCounter += stepSize;
            for (int i = 1; i < bucketsLength; ++i)
            {
                buckets[i] = new UltraContrast_HistogramBucket_Romulus();
                buckets[i].Init();
                // Lower bounds after the first are truncated to 0.01. This can leave small gaps or
                // overlaps, which the correction walk below handles.
                buckets[i].lowestValue_Bin = (int)(valueCounter * 100) / 100.0;
                buckets[i].highestValue_Bin = buckets[i].lowestValue_Bin + stepSize - 0.000009999999747378752;
                valueCounter += stepSize;
            }
            // Our maximum bucket value will be the range's maximum value:
            buckets[bucketsLength - 1].highestValue_Bin = (double)_maxValue;

            for (int index = 0; index < count; ++index)
            {
                double value = originalData[index];

                int bucketNumber = (int)((value - minValue) / stepSize);

                if (bucketNumber < 0)
                {
                    bucketNumber = 0;
                }
                else if (bucketNumber >= bucketCount)
                {
                    bucketNumber = bucketCount - 1;
                }

                // The computed bin can disagree with the truncated bounds, so the index walks down
                // or up until the value fits.
                if (buckets[bucketNumber].lowestValue_Bin > value)
                {
                    while ((bucketNumber > 0) && (buckets[bucketNumber].lowestValue_Bin > value))
                    {
                        --bucketNumber;
                    }
                }
                else if (buckets[bucketNumber].highestValue_Bin < value)
                {
                    // This walk can step one past the last bin; the clamp below brings it back in
                    // range.
                    while ((bucketNumber < bucketCount) && (buckets[bucketNumber].highestValue_Bin < value))
                    {
                        ++bucketNumber;
                    }
                }

                if (bucketNumber < 0)
                {
                    bucketNumber = 0;
                }
                if (bucketNumber >= bucketCount)
                {
                    bucketNumber = bucketCount - 1;
                }
                buckets[bucketNumber].Update(value);
            }
        }

        public UInt32 GetFirstNonemptyBucket()
        {
            if (buckets != null)
            {
                for (UInt32 bucketIndex = 0; bucketIndex < this.bucketsLength; ++bucketIndex)
                {
                    if (buckets[bucketIndex].count > 0)
                    {
                        return bucketIndex;
                    }
                }
            }
            return 0;
        }

        public UInt32 GetLastNonemptyBucket()
        {
            if (buckets != null)
            {
                // The loop stops before bin 0, so 0 is returned both for bin 0 and when nothing is
                // found.
                for (UInt32 bucketIndex = (UInt32)(this.bucketsLength - 1); bucketIndex > 0; --bucketIndex)
                {
                    if (buckets[bucketIndex].count > 0)
                    {
                        return bucketIndex;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Clamped to valid bins. If _minValue equals _maxValue, the division yields infinity or
        /// NaN before the clamp.
        /// </summary>
        public int FindBucketEntry(double temperatureC)
        {
            int bucketNumber = (int)(bucketsLength - 1);
            double tempValue = temperatureC;
            if (buckets != null)
            {
                // Scale temperature to 0.0 - 1.0 range:
                tempValue -= _minValue;
                tempValue /= (_maxValue - _minValue);
                tempValue *= (int)bucketsLength;
                bucketNumber = (int)tempValue;
            }
            if (bucketNumber < 0)
            {
                bucketNumber = 0;
            }
            if (bucketNumber >= (int)(bucketsLength))
            {
                bucketNumber = (int)(bucketsLength - 1);
            }
            return bucketNumber;
        }

        /// <summary>
        /// Not clamped: returns -1 when no buckets exist and can return out-of-range indices.
        /// </summary>
        public int FindBucketEntry(float Value)
        {
            int bucket = -1;
            if (buckets != null)
            {
                // Scale temperature to 0.0 - 1.0 range:
                bucket = (int)(((Value - _minValue) / (_maxValue - _minValue)) * (int)bucketsLength);
            }
            return bucket;
        }

        /// <summary>
        /// Stores a running sum of floor(log2(count)) so that dense bins weigh less. For example,
        /// counts 1, 8 and 100 contribute 0, 3 and 6.
        /// </summary>
        public void UpdateBinLogCounts()
        {
            if (buckets != null)
            {
                int logValue = 0;
                for (int bucketIndex = 0; bucketIndex < bucketsLength; ++bucketIndex)
                {
                    logValue += FloorLog2OfCount(buckets[bucketIndex].count);
                    buckets[bucketIndex].cumulativeProcessedCount = logValue;
                }
            }
        }

        /// <summary>
        /// Caps the result at 15 and returns 0 for counts of 0 or 1.
        /// </summary>
        public int FloorLog2OfCount(Int32 count)
        {
            UInt32 tempCount = (UInt32)count >> 1;
            int log2 = 0;

            while ((log2 < 15) && (tempCount != 0))
            {
                tempCount >>= 1;
                ++log2;
            }

            return log2;
        }
    }


    // This is just prep until firmware provides(if it ever provides) the actual histogram.
    public class UltraContrast_Histogram_Gemini
    {
        public const int BIN_COUNT_PRODUCING_MIN_SHIFT = 3;
        public const int BIN_COUNT_PRODUCING_MAX_SHIFT = 8;
        public const int MAX_BIN_COUNT = 8192; // 2^13

        /// <summary>
        /// The divisor shift used to get the count of bins in this histogram.
        /// </summary>
        private int _binCountProducingShift;

        /// <summary>
        /// Minimum values encountered in significant bins.
        /// </summary>
        private int _minEncounteredValue;

        /// <summary>
        /// Maximum values encountered in significant bins.
        /// </summary>
        private int _maxEncounteredValue;

        /// <summary>
        /// The counts of encountered (14-bit) values falling in each bin 
        /// spread across the entire range of stored 16-bit values.
        /// Indices ranging from 0 to (MAX_BIN_COUNT-1).
        /// </summary>
        private int[] _counts;

        // Total integratable data ranges.

        /// <summary>
        /// The first bin (shift 3) or block of eight bins (shift 6) with data in it.
        /// </summary>
        private int _firstBinWithData = -1;

        /// <summary>
        /// The last bin (shift 3) or block of eight bins (shift 6) with data in it.
        /// </summary>
        private int _lastBinWithData = -1;

        /// <summary>
        /// Bins values by right-shifting them. Values landing in the final bin or beyond are
        /// skipped and do not update the min or max either.
        /// </summary>
        public UltraContrast_Histogram_Gemini(int[] irData, int binCountProducingShift)
        {
            _binCountProducingShift = binCountProducingShift;
            _firstBinWithData = -1;
            _lastBinWithData = -1;
            _minEncounteredValue = Int32.MaxValue;
            _maxEncounteredValue = Int32.MinValue;

            _counts = new int[ComputeBinCount(_binCountProducingShift)];

            // We populate our histogram taking the top 13 bits of each 16-bit energy measurement.
            // That means fewer bins but continuing to use 2^3 or 8 bins per element.
            for (int i = 0; i < irData.Length; i++)
            {
                Int32 energyValue = irData[i]; // cannot assume masking still needs to be done

                int binNumber = energyValue >> binCountProducingShift;

                if (binNumber < _counts.Length - 1) // protection against range issues
                {
                    // Increment the count in this bin, tracking the maximum and minimum values
                    // encountered in the significant
                    _counts[binNumber]++;
                    _minEncounteredValue = System.Math.Min(_minEncounteredValue, energyValue);
                    _maxEncounteredValue = System.Math.Max(_maxEncounteredValue, energyValue);
                }
            }
        }

        private static int ComputeBinCount(int binProducingShift)
        {
            // Uses 65535 rather than 65536. For example, shift 3 gives 8191 bins, so a value of
            // 65528 or more lands in the last bin or beyond and is dropped.
            return 65535 >> binProducingShift;
        }

        // Expected Histogram properties:

        /// <summary>
        /// Gets the divisor shift used to compute units this histogram currently represents.
        /// </summary>
        public int BinCountProducingShift
        {
            get
            {
                return _binCountProducingShift;
            }
        }

        /// <summary>
        /// Gets the number of units this histogram currently represents.
        /// </summary>
        public int BinCount
        {
            get
            {
                if (_counts != null)
                {
                    return _counts.Length;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the minimum value encountered while populating the histogram.
        /// </summary>
        public int MinEncounteredValue
        {
            get
            {
                return _minEncounteredValue;
            }
        }

        /// <summary>
        /// Gets the maximum value encountered while populating the histogram.
        /// </summary>
        public int MaxEncounteredValue
        {
            get
            {
                return _maxEncounteredValue;
            }
        }

        /// <summary>
        /// Gets the bin counts resulting from grouping the 14-bit energy values stored in 
        /// spread across the entire range available in 16-bits at factors defined by our 
        /// binning shift constants.
        /// </summary>
        public int[] Counts
        {
            get
            {
                return _counts;
            }
        }
    }

    #endregion
}
