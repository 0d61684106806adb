using System.Drawing;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Temperatures, in degrees Celsius, of an image's frames.
    /// </summary>
    public interface ImageTemperatureSource
    {
        /// <summary>Temperatures of a whole frame, optionally rescaled to the picture-in-picture area.</summary>
        float[,] GetTemperatureValuesCelsius(int frameIndex, bool scaledToPIPDimensions, EmissivityBGTempTransmission ebtInfo);

        /// <summary>Temperatures of a region of a frame.</summary>
        float[,] GetTemperatureValuesCelsius(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo);

        /// <summary>Temperature of one pixel of a frame.</summary>
        float GetTemperatureValueCelsius(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo);

        /// <summary>
        /// Table of temperatures indexed by energy minus minEnergy, for a calibration range.
        /// </summary>
        float[] GetEnergyToCelsiusTemperatureTable(int calRangeIndex, EmissivityBGTempTransmission ebtInfo, out int minEnergy, out int maxEnergy);

        /// <summary>Lowest and highest temperature of a frame.</summary>
        bool GetMinMax(int frameIndex, out float minFrameValue, out float maxFrameValue);
    }
}
