using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.OAImageImplementation
{
    public class TemperatureChainTests
    {
        [Fact]
        public void PixelOfAGeminiStillImageReadsTheTemperatureItsCountAndCurveGive()
        {
            // A 40 °C object seen with emissivity 0.9 before a 20 °C background: 0.9·1880 + 0.1·1420.
            var pixels = new ushort[320, 240];
            pixels[100, 50] = 1834;
            var irData = new MemoryStream();
            var writer = new EndianBinaryWriter(irData) { BigEndian = false };
            writer.Write(new ushort[320, 1]);   // header row
            writer.Write(pixels);
            // Counts E(T) = 0.05·T² + 20·T + 1000: E(20 °C) = 1420, E(40 °C) = 1880.
            var range = new CALIBRATION_RANGE_INFO_VGPB { minDisplayableTempC = 0, maxDisplayableTempC = 100 };
            range.geminiUInverseCurves.Add(new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB { startTempC = -10, endTempC = 150, U0 = 1000, U1 = 20, U2 = 0.05f });
            var calibration = new CALIBRATION_DATA_VGPB();
            calibration.calRangesInfo.Add(range);
            var dict = new Dictionary<string, object>
            {
                ["CameraInfo.gpbenc"] = new THERMAL_IMAGER_INFO_DATA_GPB { cameraFamily = TI_FAMILY.TI_FAMILY_GEMINI, irSensorWidth = 320, irSensorHeight = 240 },
                ["CalibrationData.gpbenc"] = calibration,
                ["Images"] = new Dictionary<string, object>
                {
                    ["Main"] = new Dictionary<string, object>
                    {
                        ["IR.data"] = irData.ToArray(),
                        ["IRImageInfo.gpbenc"] = new THERMAL_IMAGE_INFO_DATA_VGPB { capturedEmissivity = 0.9f, capturedBackgroundTempC = 20, capturedTransmissionFactor = 1 },
                    },
                },
            };

            EmissivityBGTempTransmission ebt = EBT_Implementation.New(ref dict);
            ImageEnergySource energySource = ImageEnergySource_Factory.New("image.is2", ImageTypes.Image2, ref dict, null, ebt);
            ImageTemperatureSource temperatureSource = ImageTemperatureSource_Factory.New(ImageTypes.Image2, energySource, ref dict);

            Assert.IsType<ImageEnergySource_Gemini_IS2>(energySource);
            Assert.IsType<ImageTemperatureSource_Gemini>(temperatureSource);
            Assert.Equal(40.0, temperatureSource.GetTemperatureValueCelsius(0, new Point(100, 50), ebt), 2);
            Assert.Equal(40.0, temperatureSource.GetTemperatureValuesCelsius(0, false, ebt)[100, 50], 2);
        }
    }
}
