using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.Streaming;
using Xunit;

namespace Selmetra.Thermography.Tests.Streaming
{
    /// <summary>
    /// The live view's parts that run without WPF, on the device SDK's stand-in camera
    /// (stubs/phantom-sdk): LiveViewListener's grab loop, and the live image
    /// (PhantomStreamingDataSource_Image) that the frames go into.
    /// </summary>
    public class LiveViewTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "live-view-" + Guid.NewGuid().ToString("N"));

        public LiveViewTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GrabLoopDeliversEachNewFrameUntilStopped()
        {
            PhantomCamera_impl camera = new PhantomCamera_impl();
            Assert.True(camera.Open(new SsdpDevice { Location = "10.6.13.1" }));
            IntPtr handle = camera.CurrentConnectedDevice.CameraHandle;

            IRDataFrame_Phantom[] frames = Grab(camera, 4);

            // Each frame once (OnlyNew), and the loop stopped grabbing on its way out.
            Assert.Equal(frames.Length, frames.Select(f => f.IrbIRHeader.FrameId).Distinct().Count());
            Assert.All(frames, f => Assert.Equal(640 * 480 * 2, f.PixelDataInBytes.Length));
            Assert.Null(PhantomWrapper.vc_irbonline_grab_ir(handle, false));

            // Grabbing IR alone, the camera sends no RGB frames: the RGB grab says so instead of waiting.
            PhantomWrapper.vc_irbonline_image_grab(handle);
            Task<int> rgb = Task.Run(() => PhantomWrapper.vc_irbonline_image_grab_latest_rgb(handle, out byte[] pixels, out uint width, out uint height, true));
            Assert.True(rgb.Wait(5000));
            Assert.Equal(PhantomWrapper.VC_RES_NO_IMAGE, rgb.Result);
            PhantomWrapper.vc_irbonline_image_grab_stop(handle);
            Assert.True(camera.Close());
        }

        [Fact]
        public void LiveImageOfTheFramesReadsTemperaturesColoursAndMarkersLikeTheSavedImage()
        {
            PhantomCamera_impl camera = new PhantomCamera_impl();
            Assert.True(camera.Open(new SsdpDevice { Location = "10.6.13.2" }));
            camera.EBT.SetEmissivity(0.9);
            IRDataFrame_Phantom[] frames = Grab(camera, 2);
            Assert.True(camera.Close());
            IRDataFrame_Phantom frame = frames[1];

            // The snapshot of the frame as ImageSourceManager saves it. Its dictionary, which the
            // IRB import builds from the frame's header, stands for the one PhantomImageSource (WPF,
            // not run here) builds from the same header for the live image.
            string irbFile = Path.Combine(folder, "snapshot.IRB");
            string is2File = Path.Combine(folder, "snapshot.IS2");
            Assert.True(frame.WriteToFile(irbFile, null));
            Dictionary<string, object> sourceData = ZipFileLoader.ImportIRBFile_static(irbFile, ref is2File);
            Assert.True(ZipFileLoader.SaveToZip(is2File, sourceData));
            IRImage_Implementation saved = (IRImage_Implementation)new IRFileExObject().Load(is2File);

            PhantomStreamingDataSource_Image live = PhantomStreamingDataSource_Image.Load(ImageTypes.StreamingRealtime, string.Empty, 0, sourceData);
            ImageEnergySource_Phantom_Realtime storage = (ImageEnergySource_Phantom_Realtime)live.ImageEnergySource;
            foreach (IRDataFrame_Phantom f in frames)
            {
                storage.AddFrame(f);
            }
            float[,] temperatures = live.ImageTemperatureSource.GetTemperatureValuesCelsius(frame.FrameIndex, false, live.EBT);
            for (int x = 0; x < 640; x += 71)
            {
                for (int y = 0; y < 480; y += 53)
                {
                    Assert.Equal(saved.GetIRSensorTemp(0, x, y, TEMP_UNIT.CELSIUS), temperatures[x, y], 2);
                }
            }

            Assert.Equal(saved.Palette.Settings.PaletteScheme, live.Palette.Settings.PaletteScheme);
            int[,] liveColours = ColorEngine_Implementation.New(storage, live.ImageTemperatureSource, live.Palette, ref sourceData).GetColorMap(frame.FrameIndex).MapEnergyGrid(frame.PixelData);
            int[,] savedColours = (int[,])saved.GetColorMapOfIRSensor3Ex(0, false, new Rectangle(0, 0, 640, 480), 0.9, 20).Data;
            Assert.Equal(savedColours, liveColours);

            Rectangle box = new Rectangle(300, 200, 40, 30);
            IRMarker2 liveBox = live.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, box, "box", true, true);
            IRMarker2 savedBox = saved.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, box, "box", true, true);
            Assert.Equal(savedBox.GetAvgTemp(0, TEMP_UNIT.CELSIUS), liveBox.GetAvgTemp(frame.FrameIndex, TEMP_UNIT.CELSIUS), 2);
        }

        // LiveViewListener's loop on its own thread, as PhantomImageSource runs it, until count
        // frames have come.
        private static IRDataFrame_Phantom[] Grab(PhantomCamera_impl camera, int count)
        {
            LiveViewListener listener = new LiveViewListener();
            ConcurrentQueue<IRDataFrame_Phantom> frames = new ConcurrentQueue<IRDataFrame_Phantom>();
            listener.IRImageReceived += (sender, index, type, frame) => frames.Enqueue((IRDataFrame_Phantom)frame);
            Thread loop = new Thread(() => listener.StartStreamingListening(camera));
            loop.Start();
            Assert.True(SpinWait.SpinUntil(() => frames.Count >= count, 5000));
            listener.StopThread();
            Assert.True(loop.Join(2000));
            return frames.ToArray();
        }
    }
}
