using System;
using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// The emissivity, background temperature and transmission of an image, read from and written
    /// to the image info of its dictionary (capturedEmissivity, capturedBackgroundTempC,
    /// capturedTransmissionFactor), so that every object over the same dictionary sees the same
    /// values. An image without image info reads as needing no correction.
    /// </summary>
    public class EBT_Implementation : EmissivityBGTempTransmission
    {
        private Dictionary<string, object> _sourceData;

        /// <summary>The EBT of the image whose dictionary is given.</summary>
        public static EBT_Implementation New(ref Dictionary<string, object> sourceData)
        {
            return new EBT_Implementation() { _sourceData = sourceData };
        }

        private THERMAL_IMAGE_INFO_DATA_VGPB ImageInfo
        {
            get { return DictionaryBufferHelpers.GetImageInfo(DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, _sourceData); }
        }

        /// <summary>Gets the emissivity (1 without image info).</summary>
        public double GetEmissivity()
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = ImageInfo;
            return imageInfo != null ? imageInfo.capturedEmissivity : 1.0;
        }

        /// <summary>
        /// Stores the emissivity, limited to MIN..MAX_EMISSIVITY_VALUE, and returns the value now
        /// held.
        /// </summary>
        public double SetEmissivity(double newEmissivity)
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = ImageInfo;
            if (imageInfo != null)
            {
                imageInfo.capturedEmissivity = (float)Math.Min(Math.Max(newEmissivity, TempConstFloatC.MIN_EMISSIVITY_VALUE), TempConstFloatC.MAX_EMISSIVITY_VALUE);
            }
            return GetEmissivity();
        }

        /// <summary>Gets the background temperature in the given unit (absolute zero without image info).</summary>
        public double GetBackgroundTemp(TEMP_UNIT desiredTempUnits)
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = ImageInfo;
            double backgroundTempC = imageInfo != null ? imageInfo.capturedBackgroundTempC : TempConstFloatC.ABSOLUTE_ZERO_TEMP_CELSIUS;
            return TemperatureMath.ConvertTemperatureUnits(backgroundTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        /// <summary>Stores the background temperature, given in the given unit, and returns the value now held in that unit.</summary>
        public double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits)
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = ImageInfo;
            if (imageInfo != null)
            {
                imageInfo.capturedBackgroundTempC = (float)TemperatureMath.ConvertTemperatureUnits(newBgTemp, newBgTempUnits, TEMP_UNIT.CELSIUS);
            }
            return GetBackgroundTemp(newBgTempUnits);
        }

        /// <summary>Gets the transmission (1 without image info).</summary>
        public float GetTransmissionCorrectionCoefficient()
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = ImageInfo;
            return imageInfo != null ? imageInfo.capturedTransmissionFactor : 1.0f;
        }

        /// <summary>
        /// Stores the transmission, limited to MIN..MAX_TRANSMISSION_CORRECTION_COEFFICIENT_VALUE,
        /// and returns the value now held.
        /// </summary>
        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff)
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = ImageInfo;
            if (imageInfo != null)
            {
                imageInfo.capturedTransmissionFactor = (float)Math.Min(Math.Max(transmissionCorrectionCoeff, TempConstFloatC.MIN_TRANSMISSION_CORRECTION_COEFFICIENT_VALUE), TempConstFloatC.MAX_TRANSMISSION_CORRECTION_COEFFICIENT_VALUE);
            }
            return GetTransmissionCorrectionCoefficient();
        }
    }
}
