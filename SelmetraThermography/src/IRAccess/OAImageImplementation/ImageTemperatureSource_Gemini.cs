/*
 * Converts integer energy counts from an energy source into Celsius temperatures. Each calibration
 * range has a list of curves that give energy as a quadratic in temperature, E = U2·T² + U1·T +
 * U0. Per-pixel lookups use a float table built by inverting those curves over the range's
 * displayable temperatures, cached under a key made from the range index and the emissivity,
 * background and transmission values. Static helpers evaluate the curves forward, and paired
 * compute methods apply the emissivity, background and transmission mixing in both directions.
 * Instances come from New, which sets the fields the other methods read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    public class ImageTemperatureSource_Gemini : ImageTemperatureSource, ImageTemperatureSource_GeminiSpecific
    {
        /// <summary>
        /// Cache of energy-to-temperature tables keyed by the string from GetKeyForData; only
        /// GetEnergyToCelsiusTemperatureTable adds records to it.
        /// </summary>
        private Dictionary<String, EnergyToTempTableRecord> _energyToTempTables = new Dictionary<string, EnergyToTempTableRecord>();
        private ImageEnergySource _energyDataSource;
        private CALIBRATION_DATA_VGPB _calibrationData = null;
        /// <summary>
        /// Built from the calibration data in New; GetMinMax reads its display range limits to fill
        /// in and clamp its results.
        /// </summary>
        private CalibrationInfo _cal = null;
        /// <summary>
        /// Sets both inputs and derives _cal from the calibration data; with the energy source
        /// unset, the temperature queries return null or NaN instead of converting.
        /// </summary>
        public static ImageTemperatureSource_Gemini New(ImageEnergySource energyDataSource, CALIBRATION_DATA_VGPB calibrationData)
        {
            ImageTemperatureSource_Gemini ret = new ImageTemperatureSource_Gemini();
            ret._energyDataSource = energyDataSource;
            ret._calibrationData = calibrationData;

            ret._cal = IRCalData_Factory.New(ret._calibrationData);

            return ret;
        }

        /// <summary>
        /// Reads the frame's energy matrix, leaving any scaling to the energy source, and maps each
        /// value through the cached table for the index the source reports; returns null when there
        /// is no energy source.
        /// </summary>
        public float[,] GetTemperatureValuesCelsius(int frameIndex, bool scaledToPIPDimensions, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] temperatureValues = null;

            if (_energyDataSource != null)
            {
                int calRangeIndex = 1;
                int componentIndex = 0;
                // The initial values of the two indices are overwritten, because the callee must
                // assign out arguments.
                int[,] energyValues = _energyDataSource.GetEnergyValues(frameIndex, scaledToPIPDimensions, out calRangeIndex, out componentIndex);
                temperatureValues = LookupTemperatureValues(componentIndex, energyValues, ebtInfo);
            }

            return temperatureValues;
        }

        /// <summary>
        /// Same conversion limited to a rectangle; here the EBT values go to the energy source as
        /// well as into the table key.
        /// </summary>
        public float[,] GetTemperatureValuesCelsius(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] temperatureValues = null;

            if (_energyDataSource != null)
            {
                int calRangeIndex = 1;
                int componentIndex = 0;
                int[,] energyValues = _energyDataSource.GetEnergyValues(frameIndex, region, ebtInfo, out calRangeIndex, out componentIndex);
                temperatureValues = LookupTemperatureValues(componentIndex, energyValues, ebtInfo);
            }

            return temperatureValues;
        }

        /// <summary>
        /// Single-pixel form; returns NaN without an energy source, otherwise a table value or one
        /// degree beyond either end of the table.
        /// </summary>
        public float GetTemperatureValueCelsius(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo)
        {
            float temperatureValue = Single.NaN;

            if (_energyDataSource != null)
            {
                int calRangeIndex = 1;
                int componentIndex = 0;
                int energyValue = _energyDataSource.GetEnergyValue(frameIndex, p, ebtInfo, out calRangeIndex, out componentIndex);
                temperatureValue = LookupTemperatureValue(componentIndex, energyValue, ebtInfo);
            }

            return temperatureValue;
        }

        /// <summary>
        /// Removes emissivity e, transmission t and background energy Eb from measured energies in
        /// place: P' = P/(e·t) − Eb(1−t)/(e·t) − Eb(1−e)/e, rounded and clamped to [minEnergy,
        /// maxEnergy]. Example with e = 0.9, t = 1, Eb = 100, P = 1000: 1111.1 − 0 − 11.1 gives
        /// 1100. Returns false and leaves the matrix unchanged when ebtInfo is null, true
        /// otherwise. It undoes ComputePMeasured's model.
        /// </summary>
        public static bool AdjustForEBT(ref Int32[,] pmatrix, EmissivityBGTempTransmission ebtInfo, Int32 minEnergy, Int32 maxEnergy, CALIBRATION_RANGE_INFO_VGPB currentCalRange)
        {
            bool retVal = true;

            if (ebtInfo == null)
            {
                retVal = false;
            }
            else
            {
                float em = (float)ebtInfo.GetEmissivity();
                float bgtempC = (float)ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS);
                float ix = (float)ebtInfo.GetTransmissionCorrectionCoefficient();

                // Background energy comes from the same curves as scene energy, so a background
                // temperature outside every curve gives 0.
                float energyBG = GraybodyEnergyForTemperature(bgtempC, currentCalRange);
                float tempTransmCompl = 1.0f - ix;
                float eCompl = 1.0f - em;
                float oneOverE = 1.0f / em;
                float oneOverETimesIX = (float)(1.0f / (em * ix));

                // Dimension 0 is walked as columns and dimension 1 as rows, so every element is
                // visited whatever the shape.
                int nMatrixColsInt = pmatrix.GetLength(0);
                int nMatrixRowsInt = pmatrix.GetLength(1);
                for (int nRowIndex = 0; nRowIndex < nMatrixRowsInt; nRowIndex++)
                {
                    for (int nColIndex = 0; nColIndex < nMatrixColsInt; nColIndex++)
                    {
                        int pADJ = (int)Math.Round((double)(pmatrix[nColIndex, nRowIndex] * oneOverETimesIX - energyBG * tempTransmCompl * oneOverETimesIX - energyBG * eCompl * oneOverE));
                        // Clamping keeps each adjusted value inside the caller's bounds, including
                        // when the subtraction goes negative.
                        if (pADJ < minEnergy)
                        {
                            pADJ = minEnergy;
                        }
                        else if (pADJ > maxEnergy)
                        {
                            pADJ = maxEnergy;
                        }
                        pmatrix[nColIndex, nRowIndex] = pADJ;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Maps one energy to Celsius through the cached table, at index energy minus the table's
        /// minimum energy. Energies below the table give the first entry minus one degree, and
        /// those above give the last entry plus one, so out-of-range readings land just outside the
        /// valid values. Example: with minimum 1000, energy 1050 reads entry 50, and energy 990
        /// gives entry 0 minus 1.
        /// </summary>
        private float LookupTemperatureValue(int calRangeIndex, int pixelEnergyValue, EmissivityBGTempTransmission ebtInfo)
        {
            float temperatureValue = Single.NaN;

            EnergyToTempTableRecord energyToTempTableRec = EnergyToTempTable(calRangeIndex, ebtInfo);
            float[] energyToTempTable = energyToTempTableRec.energyToTempTable;
            Int32 integerValue = pixelEnergyValue - energyToTempTableRec.minEnergy;

            if (integerValue < 0)
            {
                temperatureValue = energyToTempTable[0] - 1;
            }
            else if (integerValue < (Int32)energyToTempTable.Length)
            {
                temperatureValue = energyToTempTable[integerValue];
            }
            else
            {
                temperatureValue = energyToTempTable[energyToTempTable.Length - 1] + 1;
            }

            return temperatureValue;
        }

        /// <summary>
        /// Matrix form of LookupTemperatureValue with the same index and out-of-range rules; the
        /// output has the input's shape, and a null input gives null.
        /// </summary>
        private float[,] LookupTemperatureValues(int calRangeIndex, Int32[,] pixelEnergyValues, EmissivityBGTempTransmission ebtInfo)
        {
            float[,] temperatureValues = null;

            EnergyToTempTableRecord energyToTempTableRec = EnergyToTempTable(calRangeIndex, ebtInfo);
            float[] energyToTempTable = energyToTempTableRec.energyToTempTable;
            Int32 energyToTempTableLength = energyToTempTable.Length;

            if (pixelEnergyValues != null && energyToTempTable != null)
            {
                // nRows is dimension 0 and nCols dimension 1; x walks dimension 0 and y dimension
                // 1, so each element keeps its position in the output.
                Int32 nCols = pixelEnergyValues.GetLength(1);
                Int32 nRows = pixelEnergyValues.GetLength(0);

                temperatureValues = new float[nRows, nCols];

                for (int y = 0; y < nCols; y++)
                {
                    for (int x = 0; x < nRows; x++)
                    {
                        Int32 integerValue = pixelEnergyValues[x, y] - energyToTempTableRec.minEnergy;

                        if (integerValue >= 0 && integerValue < energyToTempTableLength)
                        {
                            temperatureValues[x, y] = energyToTempTable[integerValue];
                        }
                        else if (integerValue < 0)
                        {
                            temperatureValues[x, y] = energyToTempTable[0] - 1;
                        }
                        else
                        {
                            temperatureValues[x, y] = energyToTempTable[energyToTempTableLength - 1] + 1;
                        }

                    }
                }
            }

            return temperatureValues;
        }

        /// <summary>
        /// Returns the cached record for the key. On a miss it returns a new record filled by
        /// GetEnergyToCelsiusTemperatureTable, which stores its own record under the same key, so
        /// later calls hit. A cached record comes back with its own array, not a copy, so callers
        /// only read it.
        /// </summary>
        private EnergyToTempTableRecord EnergyToTempTable(int calRangeIndex, EmissivityBGTempTransmission ebtInfo)
        {
            if (_energyToTempTables == null)
            {
                _energyToTempTables = new Dictionary<string, EnergyToTempTableRecord>();
            }

            String key = GetKeyForData(calRangeIndex, ebtInfo);

            EnergyToTempTableRecord energyToTempTableRec = null;
            if (!_energyToTempTables.TryGetValue(key, out energyToTempTableRec))
            {
                energyToTempTableRec = new EnergyToTempTableRecord();
                energyToTempTableRec.energyToTempTable = GetEnergyToCelsiusTemperatureTable(calRangeIndex, ebtInfo, out energyToTempTableRec.minEnergy, out energyToTempTableRec.maxEnergy);
            }

            return energyToTempTableRec;
        }

        /// <summary>
        /// One table plus the energy its first entry stands for; maxEnergy is the last energy the
        /// table covers.
        /// </summary>
        public class EnergyToTempTableRecord
        {
            public Int32 minEnergy = 0;
            /// <summary>
            /// Same 65535 bound that ComputePMeasured clamps to; overwritten whenever a table is
            /// built.
            /// </summary>
            public Int32 maxEnergy = 0xFFFF;
            public float[] energyToTempTable = null;
        }

        /// <summary>
        /// Builds a table, or copies one from the cache, that maps each integer energy from
        /// minEnergy to maxEnergy to Celsius. The span runs from the energy one degree below the
        /// range's lowest displayable temperature to one count above the energy of its highest. The
        /// table depends only on the calibration range, and ebtInfo enters only the key. The caller
        /// always gets an array separate from the cached one.
        /// </summary>
        public float[] GetEnergyToCelsiusTemperatureTable(int calRangeIndex, EmissivityBGTempTransmission ebtInfo, out int minEnergy, out int maxEnergy)
        {
            float[] energyToTempTable = null;

            String key = GetKeyForData(calRangeIndex, ebtInfo);

            EnergyToTempTableRecord energyToTempTableRec = null;
            // A key present with a null record is rebuilt like a missing one.
            if (!_energyToTempTables.TryGetValue(key, out energyToTempTableRec) || energyToTempTableRec == null)
            {
                energyToTempTableRec = new EnergyToTempTableRecord();

                CALIBRATION_RANGE_INFO_VGPB calRange = _calibrationData.calRangesInfo[calRangeIndex];
                float minTemp = calRange.minDisplayableTempC;
                float maxTemp = calRange.maxDisplayableTempC;
                // One degree of margin below the displayable minimum gives lookups a slot for
                // readings just under the range.
                minTemp = minTemp - 1;

                Int32 origMinEnergy = GraybodyEnergyForTemperature(minTemp, calRange);
                Int32 minEnergyValue = origMinEnergy;
                minEnergy = minEnergyValue;
                energyToTempTableRec.minEnergy = minEnergyValue;
                Int32 maxEnergyValue = GraybodyEnergyForTemperature(maxTemp, calRange) + 1;
                maxEnergy = maxEnergyValue;
                energyToTempTableRec.maxEnergy = maxEnergyValue;

                // One entry per integer energy with both ends included: minimum 1000 and maximum
                // 1200 give 201 entries.
                energyToTempTable = new float[maxEnergyValue - minEnergyValue + 1];

                // Entry i holds energy min + i. The offset is the minimum energy, including when it
                // is negative.
                Int32 energyTableOffset = 0;
                if (origMinEnergy != 0)
                {
                    energyTableOffset = origMinEnergy;
                }

                // Curves are taken in list order as energy rises, so they must be ordered by
                // increasing energy; curve 0 is read without a check, so the list must not be
                // empty.
                UInt32 nCurves = (UInt32)calRange.geminiUInverseCurves.Count;
                UInt32 curveIndex = 0;
                float curveStartTempC = calRange.geminiUInverseCurves[(int)curveIndex].startTempC;
                float curveEndTempC = calRange.geminiUInverseCurves[(int)curveIndex].endTempC;
                Int32 curveStartEnergy = GraybodyEnergyForTemperature(curveStartTempC, calRange);
                Int32 curveEndEnergy = GraybodyEnergyForTemperature(curveEndTempC, calRange);

                float U0 = calRange.geminiUInverseCurves[(int)curveIndex].U0;
                float U1 = calRange.geminiUInverseCurves[(int)curveIndex].U1;
                float U2 = calRange.geminiUInverseCurves[(int)curveIndex].U2;
                float U1Squared = U1 * U1;
                float NegU1 = -U1;
                float Two_U2 = U2 * 2;
                float Four_U2 = 4 * U2;

                // U2x4 is U1² − 4·U2·U0, the energy-free part of the discriminant, so each entry
                // adds only 4·U2·E. Example with U0 = 0, U1 = 10, U2 = 0.5: E = 400 gives √(100 +
                // 800) = 30 and T = (−10 + 30) / 1 = 20, matching 0.5·20² + 10·20 = 400.
                float U2x4 = U1Squared - Four_U2 * U0;

                for (Int32 energyIndex = minEnergyValue; energyIndex <= maxEnergyValue; energyIndex++)
                {
                    // An exception for one energy is swallowed and its entry keeps the default 0,
                    // so the rest of the table is still filled.
                    try
                    {
                        // Moves to the next curve while the energy is past the current curve's end
                        // energy, skipping several curves at once if needed.
                        while (energyIndex > curveEndEnergy)
                        {
                            curveIndex = curveIndex + 1;

                            // Past the last curve the loop stops with that curve's coefficients
                            // still loaded, so higher energies are inverted with the last curve.
                            if (curveIndex >= nCurves)
                            {
                                break;
                            }
                            curveStartTempC = calRange.geminiUInverseCurves[(int)curveIndex].startTempC;
                            curveEndTempC = calRange.geminiUInverseCurves[(int)curveIndex].endTempC;
                            curveStartEnergy = GraybodyEnergyForTemperature(curveStartTempC, calRange);
                            curveEndEnergy = GraybodyEnergyForTemperature(curveEndTempC, calRange);

                            U0 = calRange.geminiUInverseCurves[(int)curveIndex].U0;
                            U1 = calRange.geminiUInverseCurves[(int)curveIndex].U1;
                            U2 = calRange.geminiUInverseCurves[(int)curveIndex].U2;
                            U1Squared = U1 * U1;
                            NegU1 = -U1;
                            Two_U2 = U2 * 2;
                            Four_U2 = 4 * U2;

                            U2x4 = U1Squared - Four_U2 * U0;
                        }
                        // A curve with U2 = 0 is the line E = U1*T + U0 (the default calibration),
                        // inverted as such.
                        float temp = Two_U2 != 0 ? (NegU1 + (float)Math.Sqrt((double)(U2x4 + Four_U2 * energyIndex))) / Two_U2 : (energyIndex - U0) / U1;
                        // A negative discriminant makes Math.Sqrt return NaN; such entries take
                        // the current curve's start temperature instead.
                        if (Single.IsNaN(temp))
                        {
                            temp = curveStartTempC;
                        }
                        // Subtracting the minimum energy maps energyIndex onto 0 through Length −
                        // 1.
                        energyToTempTable[energyIndex - energyTableOffset] = (float)temp;
                    }
                    catch (Exception)
                    {
                    }
                }

                // The cache keeps a copy, so edits to the returned array never reach it.
                energyToTempTableRec.energyToTempTable = (float[])energyToTempTable.Clone();
                _energyToTempTables[key] = energyToTempTableRec;
            }
            else
            {
                minEnergy = energyToTempTableRec.minEnergy;
                maxEnergy = energyToTempTableRec.maxEnergy;

                energyToTempTable = (float[])energyToTempTableRec.energyToTempTable.Clone();
            }

            return energyToTempTable;
        }

        /// <summary>
        /// Inverts one energy with the first curve whose energy span, computed from its temperature
        /// ends, holds the value. Returns 0 when no curve covers the energy; a negative
        /// discriminant gives NaN.
        /// </summary>
        private float TemperatureForGraybodyEnergy(Int32 energyValue, CALIBRATION_RANGE_INFO_VGPB calRange)
        {
            float temperatureValue = 0;

            for (int nCurveIndex = 0; nCurveIndex < calRange.geminiUInverseCurves.Count; nCurveIndex++)
            {
                GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB uinverseCurve = calRange.geminiUInverseCurves[nCurveIndex];

                double startTempC = calRange.geminiUInverseCurves[nCurveIndex].startTempC;
                double endTempC = calRange.geminiUInverseCurves[nCurveIndex].endTempC;

                int startEnergy = GraybodyEnergyForTemperature(startTempC, calRange);
                int endEnergy = GraybodyEnergyForTemperature(endTempC, calRange);

                if (startEnergy <= (double)energyValue && endEnergy >= (double)energyValue)
                {
                    float U0 = uinverseCurve.U0;
                    float U1 = uinverseCurve.U1;
                    float U2 = uinverseCurve.U2;
                    float U1Squared = U1 * U1;
                    float NegU1 = -U1;
                    float Two_U2 = U2 * 2;
                    float Four_U2 = 4 * U2;

                    float U2x4 = U1Squared - Four_U2 * U0;
                    temperatureValue = Two_U2 != 0 ? (float)((NegU1 + (float)Math.Sqrt((double)(U2x4 + Four_U2 * energyValue))) / Two_U2) : (energyValue - U0) / U1;

                    break;
                }
            }

            return temperatureValue;
        }

        /// <summary>
        /// Evaluates U2·T² + U1·T + U0 in Horner form for the first curve whose temperature span,
        /// ends included, holds the temperature, then rounds to the nearest integer. Returns 0 when
        /// no curve covers the temperature.
        /// </summary>
        public static Int32 GraybodyEnergyForTemperature(double temperatureValueCelsius, CALIBRATION_RANGE_INFO_VGPB calRange)
        {
            int energyValue = 0;

            for (int nCurveIndex = 0; nCurveIndex < calRange.geminiUInverseCurves.Count; nCurveIndex++)
            {
                GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB uinverseCurve = calRange.geminiUInverseCurves[nCurveIndex];

                if (uinverseCurve.startTempC <= temperatureValueCelsius && uinverseCurve.endTempC >= temperatureValueCelsius)
                {
                    energyValue = (Int32)Math.Round((double)(((float)temperatureValueCelsius * uinverseCurve.U2 + uinverseCurve.U1) * (float)temperatureValueCelsius + uinverseCurve.U0));

                    break;
                }
            }

            return energyValue;
        }

        /// <summary>
        /// Converts the frame's minimum and maximum energies to Celsius without EBT adjustment,
        /// then keeps both inside the display range. Without an energy source both start at
        /// −274.15, and Math.Max raises the minimum to the display minimum, while Math.Min keeps
        /// the maximum at −274.15. Returns what the energy source reports, or false without one.
        /// </summary>
        public bool GetMinMax(int frameIndex, out float minFrameValue, out float maxFrameValue)
        {
            bool retVal = false;
            if (_energyDataSource != null)
            {
                Int32 minEnergyValue = 0;
                Int32 maxEnergyValue = 0;
                Int32 calRangeIndex = 0;
                retVal = _energyDataSource.GetMinMax(frameIndex, out minEnergyValue, out maxEnergyValue, out calRangeIndex);

                // A null ebtInfo makes the key just the range index.
                minFrameValue = LookupTemperatureValue(calRangeIndex, minEnergyValue, null);
                maxFrameValue = LookupTemperatureValue(calRangeIndex, maxEnergyValue, null);
            }
            else
            {
                minFrameValue = -274.15f;
                maxFrameValue = -274.15f;
            }

            // NaN results fall back to the display range limits before clamping.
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


            return retVal;
        }

        /// <summary>
        /// Forward model: predicts the measured energy for a scene at tempC seen with emissivity
        /// em, transmission tr and background bgTempC as P = e·t·Es + (1−t)·Eb + t·(1−e)·Eb,
        /// clamped to 0..65535. The special-cased branches are this formula with the unit factor
        /// dropped. AdjustForEBT and ComputeTempC invert it.
        /// </summary>
        public Int32 ComputePMeasured(int calRangeIndex, double tempC, double em, double bgTempC, double tr)
        {
            bool emIsOne = false;
            bool trIsOne = false;

            CALIBRATION_RANGE_INFO_VGPB calRange = _calibrationData.calRangesInfo[calRangeIndex];

            float energyVscene = GraybodyEnergyForTemperature(tempC, calRange);

            if ((emIsOne = (em == 1.0)))
            {
                // With both factors exactly 1, the measured energy is the scene energy itself.
                if ((trIsOne = (tr == 1.0)))
                {
                    if (energyVscene >= 0)
                    {
                        energyVscene += (float)0.5;
                    }
                    return (Int32)Math.Round(Math.Max(0, Math.Min(65535, energyVscene)));
                }
            }

            // Background energy uses the same curves, so a background outside every curve
            // contributes 0.
            float energyVbgtC = GraybodyEnergyForTemperature(bgTempC, calRange);
            float ePMeasuredFloat;
            if (emIsOne)
            {
                float oneOverIx = (float)(1.0f / (float)tr);
                float tempTransmCompl = (float)(1.0f - (float)tr);
                ePMeasuredFloat = (energyVscene + oneOverIx * tempTransmCompl * energyVbgtC) * (float)tr;
            }
            else if (trIsOne)
            {
                float oneOverE = (float)(1.0f / (float)em);
                float eCompl = (float)(1.0f - (float)em);
                ePMeasuredFloat = (energyVscene + oneOverE * eCompl * energyVbgtC) * (float)em;
            }
            else
            {
                float oneOverIx = (float)(1.0f / (float)tr);
                float tempTransmCompl = (float)(1.0f - (float)tr);
                float oneOverE = (float)(1.0f / (float)em);
                float eCompl = (float)(1.0f - (float)em);
                ePMeasuredFloat = (energyVscene + oneOverE * oneOverIx * tempTransmCompl * energyVbgtC + oneOverE * eCompl * energyVbgtC) * (float)em * (float)tr;
            }

            // Non-negative values get 0.5 added before Math.Round, so 1099.2 becomes 1100.
            if (ePMeasuredFloat >= 0)
            {
                ePMeasuredFloat += (float)0.5;
            }
            return Math.Max(0, Math.Min(65535, (Int32)Math.Round((double)ePMeasuredFloat)));
        }

        /// <summary>
        /// Inverts ComputePMeasured by recovering scene energy Es = P/(e·t) − Eb(1−t)/(e·t) −
        /// Eb(1−e)/e, rounding it and converting through the curves. Example with e = 0.9, t = 1,
        /// Eb = 100, P = 1000: Es is 1100, and the result is what the covering curve gives for
        /// 1100, or 0 when none covers it.
        /// </summary>
        public double ComputeTempC(int calRangeIndex, Int32 Pmeasured, double em, double bgTempC, double tr)
        {
            CALIBRATION_RANGE_INFO_VGPB calRange = _calibrationData.calRangesInfo[calRangeIndex];

            bool emIsOne = false;
            bool trIsOne = false;

            float energyVscene;

            if ((emIsOne = (em == 1.0)))
            {
                if ((trIsOne = (tr == 1.0)))
                {
                    energyVscene = (float)Pmeasured;
                    return (float)(TemperatureForGraybodyEnergy((Int32)(Math.Round((double)((energyVscene >= 0) ? (energyVscene + 0.5f) : energyVscene))), calRange));
                }
            }

            float energyVbgtC = GraybodyEnergyForTemperature(bgTempC, calRange);
            if (emIsOne)
            {
                float oneOverIx = (float)(1.0f / (float)tr);
                float tempTransmCompl = (float)(1.0f - (float)tr);
                energyVscene = (float)((Pmeasured * oneOverIx) - (oneOverIx * tempTransmCompl) * energyVbgtC);
            }
            else if (trIsOne)
            {
                float oneOverE = (float)(1.0f / (float)em);
                float eCompl = (float)(1.0f - (float)em);
                energyVscene = (float)((Pmeasured * oneOverE) - (oneOverE * eCompl) * energyVbgtC);
            }
            else
            {
                float oneOverIx = (float)(1.0f / (float)tr);
                float tempTransmCompl = (float)(1.0f - (float)tr);
                float oneOverE = (float)(1.0f / (float)em);
                float eCompl = (float)(1.0f - (float)em);
                energyVscene = (float)(oneOverE * oneOverIx * Pmeasured - oneOverE * oneOverIx * tempTransmCompl * energyVbgtC - oneOverE * eCompl * energyVbgtC);
            }
            // Same rounding as ComputePMeasured: 0.5 is added to non-negative values before
            // Math.Round.
            int s = (int)Math.Round((double)((energyVscene >= 0) ? (energyVscene + 0.5f) : energyVscene));


            return TemperatureForGraybodyEnergy(s, calRange);
        }

        /// <summary>
        /// Builds the cache key from the range index and, when given, emissivity and transmission
        /// to two decimals and background in 0000.00 form, under the current culture. With a period
        /// separator, index 2, e 0.95, background 20 and t 1 give "2,0.95,0020.00,1.00", and no EBT
        /// gives "2,". Values differing only past two decimals share a key.
        /// </summary>
        private String GetKeyForData(int calRangeIndex, EmissivityBGTempTransmission ebtInfo)
        {
            StringBuilder kb = new StringBuilder();

            kb.Append(calRangeIndex.ToString("0") + ",");

            if (ebtInfo != null)
            {
                kb.Append(ebtInfo.GetEmissivity().ToString("0.00") + ",");
                kb.Append(ebtInfo.GetBackgroundTemp(TEMP_UNIT.CELSIUS).ToString("0000.00") + ",");
                kb.Append(ebtInfo.GetTransmissionCorrectionCoefficient().ToString("0.00"));
            }

            return kb.ToString();
        }
    }
}
