/*
 * Grabs one IR frame from the camera and checks how it converts to Celsius. GrabFrame runs the
 * wrapper's connect, IR live mode, grab, stop and disconnect calls in that order.
 * TemperatureSourceOver puts the frame into a realtime energy source and builds the temperature
 * source from it, with a calibration range taken from the frame header. The first test compares
 * sampled pixels against the counts-to-temperature formula at emissivities 1 and 0.9. The second
 * test compares the source's minimum and maximum with the extremes of the raw counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.OAImageImplementation
{
    /// <summary>
    /// Frames grabbed through PhantomWrapper from the device SDK's stand-in (stubs/phantom-sdk),
    /// converted to temperatures by ImageTemperatureSource_Phantom. The stand-in's default range
    /// (-40..120 C) gives counts = 100 * Kelvin; with emissivity e, transmission 1 and background
    /// Tbg a pixel reads 100 * (e * T + (1 - e) * Tbg).
    /// </summary>
    public class ImageTemperatureSource_PhantomTests
    {
        private const string CameraAddress = "10.6.11.1";

        [Fact]
        public void GrabbedFrameConvertsToTheSceneTemperaturesAtEachEmissivity()
        {
            IRDataFrame_Phantom frame = GrabFrame();
            ImageTemperatureSource_Phantom temperatures = TemperatureSourceOver(frame);
            int[,] counts = frame.PixelData;

            // The same frame is converted twice. The 0.9 emissivity gives the grey-body case, and
            // the 20 °C background supplies the (1 - e) * Tbg term of the class formula.
            float[,] blackBody = temperatures.GetTemperatureValuesCelsius(frame.FrameIndex, false, EBTShim.New(1.0, 20.0, 1.0));
            float[,] greyBody = temperatures.GetTemperatureValuesCelsius(frame.FrameIndex, false, EBTShim.New(0.9, 20.0, 1.0));

            Assert.Equal(640, counts.GetLength(0));
            Assert.Equal(480, counts.GetLength(1));
            // The test samples every 7th column and every 5th row, which is 92 x 96 points.
            for (int x = 0; x < 640; x += 7)
            {
                for (int y = 0; y < 480; y += 5)
                {
                    Assert.Equal(counts[x, y] / 100.0 - 273.15, blackBody[x, y], 3);
                    // As a worked example, counts 30315 read as 303.15 K, which is 30 °C as a
                    // black body. As a grey body the value is (303.15 - 29.315) / 0.9 = 304.261 K,
                    // about 31.11 °C. Dividing by 0.9 enlarges rounding error, so this check uses
                    // two decimals instead of three.
                    Assert.Equal((counts[x, y] / 100.0 - 0.1 * 293.15) / 0.9 - 273.15, greyBody[x, y], 2);
                }
            }
            // The point path converts through the table built for the same settings, also when
            // a table for other settings was built after it.
            Assert.Equal(blackBody[320, 240], temperatures.GetTemperatureValueCelsius(frame.FrameIndex, new System.Drawing.Point(320, 240), EBTShim.New(1.0, 20.0, 1.0)), 2);
            Assert.Equal(greyBody[320, 240], temperatures.GetTemperatureValueCelsius(frame.FrameIndex, new System.Drawing.Point(320, 240), EBTShim.New(0.9, 20.0, 1.0)), 2);
            Assert.Equal(blackBody[320, 240], temperatures.GetTemperatureValueCelsius(frame.FrameIndex, new System.Drawing.Point(320, 240), EBTShim.New(1.0, 20.0, 1.0)), 2);
        }

        [Fact]
        public void MinMaxAreTheFramesExtremesInCelsius()
        {
            IRDataFrame_Phantom frame = GrabFrame();
            // The 16-bit buffer is widened to int so Min and Max work on the raw counts.
            int[] counts = frame.PixelData16.Select(c => (int)c).ToArray();

            float min, max;
            // GetMinMax must report success before min and max can be trusted.
            Assert.True(TemperatureSourceOver(frame).GetMinMax(frame.FrameIndex, out min, out max));

            // Dividing by 100 turns counts into Kelvin, and subtracting 273.15 gives Celsius.
            Assert.Equal(counts.Min() / 100.0 - 273.15, min, 2);
            Assert.Equal(counts.Max() / 100.0 - 273.15, max, 2);
        }

        private static IRDataFrame_Phantom GrabFrame()
        {
            IntPtr camera = PhantomWrapper.vc_irbonline_connect(CameraAddress);
            // A zero handle means the connection failed, so the test stops here.
            Assert.NotEqual(IntPtr.Zero, camera);
            try
            {
                PhantomWrapper.vc_irbonline_set_livemode(camera, PhantomWrapper.VC_LIVEMODE_IR, 0, 0, 0);
                PhantomWrapper.vc_irbonline_image_grab(camera);
                // The grab may yield null, so the frame is asserted non-null only after grabbing
                // has been stopped.
                IRDataFrame_Phantom frame = PhantomWrapper.vc_irbonline_grab_ir(camera, true);
                PhantomWrapper.vc_irbonline_image_grab_stop(camera);
                Assert.NotNull(frame);
                return frame;
            }
            finally
            {
                // The finally block disconnects even when an assertion above throws.
                PhantomWrapper.vc_irbonline_disconnect(camera);
            }
        }

        // The live view's chain: the frame goes into a realtime energy source, and the calibration
        // range comes from the frame's header (Kelvin).
        private static ImageTemperatureSource_Phantom TemperatureSourceOver(IRDataFrame_Phantom frame)
        {
            Dictionary<string, object> sourceData = new Dictionary<string, object>();
            // The dictionary is empty. It is passed by ref because the factory's signature
            // requires it.
            ImageEnergySource_Phantom_Realtime energy = ImageEnergySource_Phantom_Realtime.New(ImageTypes.StreamingRealtime, null, ref sourceData);
            energy.AddFrame(frame);

            // The header gives Tmin and Tmax in Kelvin, so both are shifted to Celsius. The same
            // bounds serve as both the calibrated and the displayable range.
            CALIBRATION_DATA_VGPB calibration = new CALIBRATION_DATA_VGPB();
            calibration.calRangesInfo.Add(new CALIBRATION_RANGE_INFO_VGPB
            {
                calRangeMinTempC = frame.IrbIRHeader.Tmin - 273.15f,
                calRangeMaxTempC = frame.IrbIRHeader.Tmax - 273.15f,
                minDisplayableTempC = frame.IrbIRHeader.Tmin - 273.15f,
                maxDisplayableTempC = frame.IrbIRHeader.Tmax - 273.15f,
            });
            return ImageTemperatureSource_Phantom.New(energy, calibration);
        }
    }
}
