/*
 * Grabs frames from a Phantom camera through PhantomWrapper, writes them to IRB files and imports
 * them with IRFileExObject. The tests then check the imported temperatures, palette bounds, air
 * temperature and frame times against the grabbed frames' pixel data and headers. A third test
 * runs the example program on an imported sequence and checks with ffprobe the AVI it writes. Each
 * test works in its own temporary folder, which the constructor creates and Dispose deletes with
 * its contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Phantom;
using Xunit;

namespace Selmetra.Thermography.Tests.IRAccess
{
    /// <summary>
    /// IRB files written by the device SDK's stand-in (stubs/phantom-sdk) from frames grabbed off
    /// its camera, imported with IRFileExObject.ImportIRBFile. The camera's range (-40..120 C)
    /// gives counts = 100 * Kelvin; with emissivity 0.9 before the default 20 C background a
    /// pixel reads (counts / 100 - 0.1 * 293.15) / 0.9 Kelvin.
    /// </summary>
    public class IRBImportTests : IDisposable
    {
        private const string CameraAddress = "10.6.11.4";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder named by a
        /// new GUID.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "irb-import-" + Guid.NewGuid().ToString("N"));

        public IRBImportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OneFrameIRBImportsAsAnIS2WithTheFramesTemperatures()
        {
            string irbFile = Path.Combine(folder, "still.irb");
            IRDataFrame_Phantom frame = GrabFrames(1)[0];
            Assert.True(frame.WriteToFile(irbFile, null));

            string is2File = Path.Combine(folder, "still.is2");
            // The target path is passed by reference because the import can change it (see the
            // sequence test); the path as it comes back is what gets loaded.
            Assert.True(new IRFileExObject().ImportIRBFile(irbFile, ref is2File));
            // The cast to the implementation is needed to reach its palette and air temperature
            // settings.
            IRImage_Implementation image = (IRImage_Implementation)new IRFileExObject().Load(is2File);

            AssertTemperaturesOf(frame, image, 0);
            // The header's Kelvin values arrive in Celsius: palette span and air temperature.
            image.Palette.Settings.TempRange.TempUnits = TEMP_UNIT.CELSIUS;
            PhantomWrapper.VC_IRB_IRDATA_HEADER header = frame.IrbIRHeader;
            // Level and Span are in Kelvin, so the bounds are Level ± Span/2 less 273.15: for
            // example Level 300 and Span 20 give 16.85 and 36.85 °C.
            Assert.Equal(header.Level - header.Span / 2 - 273.15, image.Palette.Settings.TempRange.GetLowBoundaryTemp(), 2);
            Assert.Equal(header.Level + header.Span / 2 - 273.15, image.Palette.Settings.TempRange.GetHighBoundaryTemp(), 2);
            Assert.Equal(20.0, image.AirTemperatureAdjustmentInfo.GetAirTemperatureAdjustment(0), 2);
        }

        [Fact]
        public void SequenceIRBImportsAsAnIS3WithItsFrames()
        {
            IRDataFrame_Phantom[] frames = GrabFrames(3);
            // All three frames are written to one path, which the import then reads as a sequence.
            string irbFile = WriteSequence("sequence.irb", frames);

            string movieFile = Path.Combine(folder, "sequence.is2");
            Assert.True(new IRFileExObject().ImportIRBFile(irbFile, ref movieFile));
            // More than one frame makes the import rename the target to an IS3 with an upper-case
            // extension, handed back through the ref parameter.
            Assert.Equal(Path.Combine(folder, "sequence.IS3"), movieFile);
            IRImg movie = (IRImg)new IRFileExObject().Load(movieFile);

            PhantomWrapper.VC_IRB_IRDATA_HEADER first = frames[0].IrbIRHeader;
            for (int i = 0; i < frames.Length; i++)
            {
                AssertTemperaturesOf(frames[i], movie, i);
                // Its time: the header's whole seconds and the milliseconds beyond them.
                PhantomWrapper.VC_IRB_IRDATA_HEADER header = frames[i].IrbIRHeader;
                // The factor 86400000 turns ImgTime differences from days into milliseconds: a
                // frame two seconds later with ImgMilliTime 100 after 900 gives 2000 + 100 - 900 =
                // 1200 ms.
                Assert.Equal((header.ImgTime - first.ImgTime) * 86400000 + header.ImgMilliTime - first.ImgMilliTime, ((IRMovie)movie).GetFrameMap()[i].GetMSReading(), 0);
            }
        }

        [Fact]
        public void ExampleExportsTheMovieToAnAVIHoldingItsVideo()
        {
            // The example imports the sequence and exports the movie with ffmpeg.exe (stubs/ffmpeg)
            // beside itself; the import gives each frame the placeholder visible frame (H.264).
            string irbFile = WriteSequence("export.irb", GrabFrames(3)), avi = Path.Combine(folder, "export.avi");
            Assert.Equal(0, Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelmetraThermographyExample.exe") + "\" \"" + irbFile + "\" \"" + avi + "\"").ExitCode);

            // ffmpeg decodes each of the movie's visible frames from the AVI.
            Process probe = Run("ffprobe", "-v error -count_frames -show_entries stream=codec_name,width,height,nb_read_frames -of csv=p=0 \"" + avi + "\"");
            // -count_frames makes ffprobe decode the whole stream and csv=p=0 drops the section
            // name, leaving one line: codec, size and the three frames decoded.
            Assert.Equal("h264,640,480,3", probe.StandardOutput.ReadToEnd().Trim());
        }

        private string WriteSequence(string name, IRDataFrame_Phantom[] frames)
        {
            string irbFile = Path.Combine(folder, name);
            foreach (IRDataFrame_Phantom frame in frames)
            {
                Assert.True(frame.WriteToFile(irbFile, null));
            }
            return irbFile;
        }

        private static Process Run(string program, string arguments)
        {
            // UseShellExecute has to be false for RedirectStandardOutput to work.
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            process.WaitForExit();
            return process;
        }

        private static void AssertTemperaturesOf(IRDataFrame_Phantom frame, IRImg image, int frameIndex)
        {
            Assert.NotNull(image);
            // A grid of 10 × 10 pixels: x = 0, 71, ..., 639 and y = 0, 53, ..., 477.
            for (int x = 0; x < 640; x += 71)
            {
                for (int y = 0; y < 480; y += 53)
                {
                    // For example 29000 counts give (290 - 29.315) / 0.9 = 289.65 K, that is 16.5
                    // °C.
                    double sceneCelsius = (frame.PixelData[x, y] / 100.0 - 0.1 * 293.15) / 0.9 - 273.15;
                    Assert.Equal(sceneCelsius, image.GetIRSensorTemp(frameIndex, x, y, TEMP_UNIT.CELSIUS), 2);
                }
            }
        }

        private static IRDataFrame_Phantom[] GrabFrames(int count)
        {
            IntPtr camera = PhantomWrapper.vc_irbonline_connect(CameraAddress);
            Assert.NotEqual(IntPtr.Zero, camera);
            try
            {
                string answer;
                // The emissivity of 0.9 set here is what the expected temperatures assume; the
                // camera's reply is not checked.
                PhantomWrapper.vc_irbonline_operate_command(camera, ":emissivity 0.9", out answer, 2000);
                PhantomWrapper.vc_irbonline_set_livemode(camera, PhantomWrapper.VC_LIVEMODE_IR, 0, 0, 0);
                PhantomWrapper.vc_irbonline_image_grab(camera);
                IRDataFrame_Phantom[] frames = new IRDataFrame_Phantom[count];
                for (int i = 0; i < count; i++)
                {
                    // A null means no frame is ready yet, so this spins until the camera delivers
                    // one.
                    while ((frames[i] = PhantomWrapper.vc_irbonline_grab_ir(camera, true)) == null)
                    {
                    }
                }
                PhantomWrapper.vc_irbonline_image_grab_stop(camera);
                return frames;
            }
            finally
            {
                // The disconnect sits in finally so it runs even when an assertion above throws.
                PhantomWrapper.vc_irbonline_disconnect(camera);
            }
        }
    }
}
