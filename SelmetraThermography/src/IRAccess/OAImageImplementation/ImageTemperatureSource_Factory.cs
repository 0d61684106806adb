using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Picks the temperature source for an image from the calibration and camera family its
    /// dictionary holds.
    /// </summary>
    public class ImageTemperatureSource_Factory
    {
        /// <summary>
        /// Romulus calibration: the Romulus source; Nemesis calibration: the same, within the
        /// Nemesis range. Gemini calibration: the Phantom source for a Phantom camera, the
        /// streaming source for streaming frames whose calibration range has no curves, else the
        /// Gemini source. Null without an energy source.
        /// </summary>
        public static ImageTemperatureSource New(ImageTypes imageType, ImageEnergySource energyDataSource, ref Dictionary<string, object> sourceData)
        {
            if (energyDataSource == null)
            {
                return null;
            }

            // Turns stored raw calibration blocks into their structs, or adds the default
            // calibration when the image holds none.
            DictionaryBufferHelpers.GetCalibrationData(sourceData);

            object calibrationBlock;
            if (sourceData.TryGetValue("CalibrationData.Romulus", out calibrationBlock) && calibrationBlock is ROMULUS_CALIBRATION_DATA_V3)
            {
                return ImageTemperatureSource_Romulus.New(energyDataSource, (ROMULUS_CALIBRATION_DATA_V3)calibrationBlock);
            }
            if (sourceData.TryGetValue("CalibrationData.Nemesis", out calibrationBlock) && calibrationBlock is NEMESIS_CALIBRATION_DATA_V1)
            {
                NEMESIS_CAL_RANGE_DATA nemesisRange = ((NEMESIS_CALIBRATION_DATA_V1)calibrationBlock).calRangeData;
                ROMULUS_CALIBRATION_DATA_V3 calibration = new ROMULUS_CALIBRATION_DATA_V3();
                calibration.overallCalData.minModelTempC = calibration.overallCalData.minDisplayableTempC
                    = calibration.overallCalData.lowestCalTempC = nemesisRange.calRangeMinTempC;
                calibration.overallCalData.maxModelTempC = calibration.overallCalData.maxDisplayableTempC
                    = calibration.overallCalData.highestCalTempC = nemesisRange.calRangeMaxTempC;
                return ImageTemperatureSource_Romulus.New(energyDataSource, calibration);
            }

            CALIBRATION_DATA_VGPB calibrationData = DictionaryBufferHelpers.GetCalibrationData_Gemini(sourceData);
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(sourceData);
            if (cameraInfo != null && cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_PHANTOM)
            {
                return ImageTemperatureSource_Phantom.New(energyDataSource, calibrationData);
            }
            if (energyDataSource is ImageEnergySource_Streaming && calibrationData.calRangesInfo[0].geminiUInverseCurves.Count == 0)
            {
                return ImageTemperatureSource_Streaming.New(energyDataSource, calibrationData);
            }
            return ImageTemperatureSource_Gemini.New(energyDataSource, calibrationData);
        }
    }
}
