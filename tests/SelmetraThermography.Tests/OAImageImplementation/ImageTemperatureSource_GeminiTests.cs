/*
 * Checks the energy-to-Celsius lookup table that ImageTemperatureSource_Gemini builds from one
 * calibration range's U-inverse curve, energy = U0 + U1·T + U2·T². Both tests build from range 0
 * and index the table at energy - minEnergy.
 */
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Xunit;

namespace Selmetra.Thermography.Tests.OAImageImplementation
{
    public class ImageTemperatureSource_GeminiTests
    {
        [Fact]
        public void LinearCurveOfTheDefaultCalibrationMapsCountsToEqualDegrees()
        {
            // The calibration an image without one gets: E = T over 0..255 °C.
            var range = new CALIBRATION_RANGE_INFO_VGPB { minDisplayableTempC = 0, maxDisplayableTempC = 200 };
            // With U0 = 0, U1 = 1 and U2 = 0 the curve is energy = T, so energy 150 must read 150
            // °C.
            range.geminiUInverseCurves.Add(new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB { startTempC = 0, endTempC = 255, U0 = 0, U1 = 1, U2 = 0 });
            var calibration = new CALIBRATION_DATA_VGPB();
            calibration.calRangesInfo.Add(range);
            int minEnergy, maxEnergy;
            float[] table = ImageTemperatureSource_Gemini.New(null, calibration)
                .GetEnergyToCelsiusTemperatureTable(0, null, out minEnergy, out maxEnergy);

            // The table starts at minEnergy, so entry 150 - minEnergy holds energy 150; the check
            // is to 3 decimal places.
            Assert.Equal(150f, table[150 - minEnergy], 3);
        }

        [Fact]
        public void RangeReachingBelowEnergyZeroMapsCountsToTheirDegrees()
        {
            // E = 40 T + 500: the table starts one degree under -20 °C, at energy -340.
            var range = new CALIBRATION_RANGE_INFO_VGPB { minDisplayableTempC = -20, maxDisplayableTempC = 100 };
            // Energy 500 is 0 °C on this curve, and -21 °C gives 500 - 840 = -340.
            range.geminiUInverseCurves.Add(new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB { startTempC = -40, endTempC = 200, U0 = 500, U1 = 40, U2 = 0 });
            var calibration = new CALIBRATION_DATA_VGPB();
            calibration.calRangesInfo.Add(range);
            int minEnergy, maxEnergy;
            float[] table = ImageTemperatureSource_Gemini.New(null, calibration)
                .GetEnergyToCelsiusTemperatureTable(0, null, out minEnergy, out maxEnergy);

            // The table extends below energy zero, so negative energies have entries of their own.
            Assert.Equal(-340, minEnergy);
            Assert.Equal(0f, table[500 - minEnergy], 3);
        }
    }
}
