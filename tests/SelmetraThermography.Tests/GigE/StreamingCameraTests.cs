using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Selmetra.Thermography.GigE;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;
using Selmetra.Thermography.Stubs;
using Xunit;

namespace Selmetra.Thermography.Tests.GigE
{
    /// <summary>
    /// The streaming engine as a host drives it, against one stand-in camera on 127.0.0.12: discover,
    /// connect, receive frames, close. The engine and its discovery are process-wide state, so the
    /// camera and the engine are started once for these tests.
    /// </summary>
    public class StreamingCameraTests : IClassFixture<StreamingCameraTests.StandInEngine>
    {
        /// <summary>
        /// Built once for the whole class through IClassFixture and handed to every test instance,
        /// so the camera, its serial and the discovery address are shared.
        /// </summary>
        public sealed class StandInEngine : IDisposable
        {
            public readonly GigeCameraStandIn Camera = new GigeCameraStandIn(IPAddress.Parse("127.0.0.12"));

            public StandInEngine()
            {
                GenICam_DiscoveryAgent.DiscoveryAddress = Camera.Address;
                // The engine is a process-wide singleton that another test class may already have
                // started, so Start runs only when there is no instance.
                if (StreamingCameraEngine.Instance == null)
                {
                    StreamingCameraEngine.Start();
                }
            }

            /// <summary>
            /// The engine keeps scanning for the tests of other classes.
            /// </summary>
            public void Dispose()
            {
                StreamingCameraEngine.Instance.CloseCameraConnection();
                Camera.Dispose();
            }
        }

        private readonly GigeCameraStandIn _camera;
        /// <summary>
        /// Read from the singleton when each test instance is built, which is after the fixture has
        /// made sure an engine exists.
        /// </summary>
        private readonly EngineManager _engine = StreamingCameraEngine.Instance;

        public StreamingCameraTests(StandInEngine fixture)
        {
            _camera = fixture.Camera;
        }

        /// <summary>
        /// Runs a call that may wait on the camera without a timeout, giving up after 20 s.
        /// </summary>
        private static T Within20s<T>(Func<T> call)
        {
            // Running the call on the pool lets the test give up on it; a timed-out call keeps
            // running in the background.
            Task<T> task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "timed out");
            return task.Result;
        }

        private GEVCamera Discovered()
        {
            return Within20s(() =>
            {
                GEVCamera found = null;
                while (found == null)
                {
                    Thread.Sleep(100);
                    found = _engine.GetCurrentGevCameras().FirstOrDefault(c => c.CameraSerial == _camera.Serial);
                }
                return found;
            });
        }

        private StreamingCamera_Interface Connect()
        {
            // Connects by the discovered serial; the engine object is then read within the time
            // limit and cast to the interface the tests use.
            Assert.True(_engine.ConnectToDevice(Discovered().CameraSerial));
            return Within20s(() => (StreamingCamera_Interface)_engine.Engine);
        }

        [Fact]
        public void EngineListsTheStandInWithModelAndSerial()
        {
            GEVCamera camera = Discovered();

            Assert.Equal("TiX580", camera.Device.DiscoveryInfo.ModelName);
            Assert.Equal("TiX580-0012", camera.CameraSerial);
            Assert.Equal("127.0.0.12", camera.Device.DiscoveryInfo.DeviceIp);
            // Pointed at loopback, discovery listens there: the channels open from 127.0.0.1.
            Assert.Equal("127.0.0.1", camera.Device.HostAddress);
        }

        [Fact]
        public void DiscoveryResumesWhenTheEngineIsStartedAgain()
        {
            Discovered();
            // The time is taken between Stop and Start, so a device entry kept from before the
            // restart has an older TimeStamp and does not end the wait.
            StreamingCameraEngine.Stop();
            DateTime restarted = DateTime.Now;
            StreamingCameraEngine.Start();

            Within20s(() =>
            {
                GenICam_DiscoveredDevice device;
                while (!GenICam_DiscoveryAgent.AvailableGenICamDevices.TryGetValue(_camera.Serial, out device) || device.TimeStamp <= restarted)
                {
                    Thread.Sleep(100);
                }
                return device;
            });
        }

        [Fact]
        public void ConnectTakesControlReadsCalibrationAndStartsAcquisition()
        {
            StreamingCamera_Interface engine = Connect();
            try
            {
                Assert.True(engine.EngineIsConnected);
                Assert.Equal(2u, _camera.ReadRegister(GigeCameraStandIn.ControlRegister));
                Assert.Equal(5000u, _camera.ReadRegister(GigeCameraStandIn.HeartbeatTimeoutRegister));
                Assert.Equal(1u, _camera.ReadRegister(GigeCameraStandIn.StreamModeRegister));
                Assert.Equal(0x7F000001u, _camera.ReadRegister(GigeCameraStandIn.StreamDestinationRegister));
                Assert.NotEqual(0u, _camera.ReadRegister(GigeCameraStandIn.StreamPortRegister));
                Assert.Equal(1u, _camera.ReadRegister(GigeCameraStandIn.AcquisitionStartRegister));
                Assert.Equal(new[] { -20.0, 100.0 }, engine.RangeInfo.Select(r => Math.Round(r.CalRange_MinC, 3)));
                Assert.Equal(new Size(320, 240), engine.CurrentRangeInfo.Resolution);
                CameraInfo_Interface info = engine.GetCameraInfo();
                Assert.Equal("TiX580-0012", info.CameraSerialNumber);
                Assert.True(info.IsConnected);
            }
            finally
            {
                // In finally, so that a failed assertion still leaves the shared camera free.
                _engine.CloseCameraConnection();
            }
        }

        /// <summary>The first frame the connected camera sends; the connection is closed after it.</summary>
        private async Task<IRDataFrame_Streaming> ReceiveFrame(StreamingCamera_Interface engine)
        {
            // TrySetResult, because the handler fires for every frame until the connection closes
            // and only the first frame counts.
            var received = new TaskCompletionSource<IRDataFrame_Streaming>();
            engine.IRImageReceived += (sender, index, type, data) => received.TrySetResult((IRDataFrame_Streaming)data);
            // The connection is closed before the assertion, so a timeout still leaves it closed.
            Task first = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(10)));
            _engine.CloseCameraConnection();
            Assert.Same(received.Task, first);
            return await received.Task;
        }

        [Fact]
        public async Task FramesCarryTheStandInsCountsAndItsCalibrationsTemperatures()
        {
            StreamingCamera_Interface engine = Connect();
            IRDataFrame_Streaming frame = await ReceiveFrame(engine);

            // As the live view converts: the frame's energies through the Gemini curves of the
            // calibration range its header carries.
            var calibration = new CALIBRATION_DATA_VGPB();
            // The calibration holds only the range that the frame's header carries.
            calibration.calRangesInfo.Add(frame.IrHeader.calibrationRangeInfo);
            var sourceData = new Dictionary<string, object> { { "CalibrationData.gpbenc", calibration } };
            var energies = ImageEnergySource_Streaming_Realtime.New(ImageTypes.StreamingRealtime, engine.EBT, ref sourceData);
            energies.AddFrame(frame);
            var temperatures = ImageTemperatureSource_Gemini.New(energies, calibration);

            // The scene: 22 °C at the top rising to 26 °C at the bottom, and a spot 63 °C warmer circling.
            Assert.Equal(320, frame.IRDataWidth);
            // At (0,0) the spot is at least 80 pixels away, so its share is negligible and the
            // scene is 22 °C: (22·0.15 + 40)·22 + 8000 = 8952.6, which rounds to 8953 counts.
            Assert.Equal(ThermalScene.Counts(22, 0), frame.PixelData[0, 0]);
            // A precision of 1 compares both values rounded to one decimal place.
            Assert.Equal(22f, temperatures.GetTemperatureValueCelsius(frame.FrameIndex, new Point(0, 0), engine.EBT), 1);
            // The bottom row y = 239 is 22 + 4·239/240 ≈ 25.98 °C.
            Assert.Equal(22f + 4f * 239 / 240, temperatures.GetTemperatureValueCelsius(frame.FrameIndex, new Point(0, 239), engine.EBT), 1);
            // The spot peaks at 22 + 63 = 85 °C plus the gradient at its row (its centre's y runs
            // 48 to 192, so 0.8 to 3.2 °C), giving about 85.8 to 88.2 °C, hence the range 85 to
            // 89.
            Assert.InRange(temperatures.GetTemperatureValuesCelsius(frame.FrameIndex, false, engine.EBT).Cast<float>().Max(), 85f, 89f);
        }

        [Fact]
        public async Task LiveImageOfTheFramesReadsTemperaturesColoursAndMarkersLikeTheSnapshot()
        {
            StreamingCamera_Interface engine = Connect();
            IRDataFrame_Streaming frame = await ReceiveFrame(engine);
            StreamingHeaderHandler.StreamingHeader header = frame.IrHeader;

            // The dictionary StreamingImageSource (WPF, not run here) builds from the frame's header.
            var calibration = new CALIBRATION_DATA_VGPB();
            calibration.calRangesInfo.Add(header.calibrationRangeInfo);
            var sourceData = new Dictionary<string, object>
            {
                { "CameraInfo.gpbenc", new THERMAL_IMAGER_INFO_DATA_GPB { companyName32Chars = "Selmetra", cameraFamily = header.CameraFamily, irSensorWidth = header.irWidth, irSensorHeight = header.irHeight, vlSensorWidth = 640, vlSensorHeight = 480 } },
                { "CalibrationData.gpbenc", calibration },
                { "Images", new Dictionary<string, object> { { "Main", new Dictionary<string, object> { { "IRImageInfo.gpbenc", new THERMAL_IMAGE_INFO_DATA_VGPB
                {
                    irDataWidth = header.irWidth, irDataHeight = header.irHeight, irScaleFactor = 100, capturedEmissivity = header.emissivity, capturedBackgroundTempC = header.ambTemp - 273.15f, capturedTransmissionFactor = header.tauP,
                    basicPresentationFlags = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB { presentationTempUnits = TEMP_UNIT.CELSIUS, showRadiometricAnnotations = true, irAlphaLevel = 255 },
                    irPaletteSetup = new IR_PALETTE_DATA_VGPB { paletteSize = 256, paletteScaleMode = PaletteScaleMode.PSM_AUTO, paletteScheme = PaletteSchemes.PALSCHEME_IRONBOW },
                } } } } } },
                { "Markers", new Dictionary<string, object> { { "Standard", new Dictionary<string, object>() }, { "UserDefined", new Dictionary<string, object>() } } },
            };
            StreamingDataSource_Image live = StreamingDataSource_Image.Load(ImageTypes.Image2, string.Empty, 0, sourceData);
            // The live image's energy source is the realtime storage, and frames are added to it
            // directly.
            ImageEnergySource_Streaming_Realtime storage = (ImageEnergySource_Streaming_Realtime)live.ImageEnergySource;
            storage.AddFrame(frame);
            float[,] temperatures = live.ImageTemperatureSource.GetTemperatureValuesCelsius(frame.FrameIndex, false, live.EBT);
            // The colours are taken straight from the frame's raw counts through the colour map
            // for its frame index.
            int[,] colours = ColorEngine_Implementation.New(storage, live.ImageTemperatureSource, live.Palette, ref sourceData).GetColorMap(frame.FrameIndex).MapEnergyGrid(frame.PixelData);
            Rectangle box = new Rectangle(100, 80, 40, 30);
            double boxAverage = live.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, box, "box", true, true).GetAvgTemp(frame.FrameIndex, TEMP_UNIT.CELSIUS);

            // The snapshot, as ImageSourceManager.SaveStreamingIs2 adds the frame and saves it.
            var main = (Dictionary<string, object>)((Dictionary<string, object>)sourceData["Images"])["Main"];
            // sourceData is the same dictionary the live image was loaded from, so the snapshot
            // shares its camera info, calibration, palette and markers.
            main.Add("IR.data", frame.PixelDataInBytes);
            main.Add("Streaming.Header", header);
            // A GUID makes the name unique; the file is deleted once Load has returned, and the
            // checks below use only the loaded image.
            string is2File = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "snapshot-" + Guid.NewGuid().ToString("N") + ".IS2");
            Assert.True(ZipFileLoader.SaveToZip(is2File, sourceData));
            IRImage_Implementation saved = (IRImage_Implementation)new IRFileExObject().Load(is2File);
            System.IO.File.Delete(is2File);

            // This samples columns 0, 37, …, 296 and rows 0, 23, …, 230, which gives 9 × 11 = 99
            // points, each compared to two decimal places.
            for (int x = 0; x < 320; x += 37)
            {
                for (int y = 0; y < 240; y += 23)
                {
                    Assert.Equal(saved.GetIRSensorTemp(0, x, y, TEMP_UNIT.CELSIUS), temperatures[x, y], 2);
                }
            }
            // The header's ambient temperature is in kelvin; subtracting 273.15 gives °C, as in
            // the image info built above.
            Assert.Equal((int[,])saved.GetColorMapOfIRSensor3Ex(0, false, new Rectangle(0, 0, 320, 240), header.emissivity, header.ambTemp - 273.15).Data, colours);
            // The saved image holds only one frame, index 0, while the live image is read at the
            // frame's own index.
            Assert.Equal(saved.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, box, "box", true, true).GetAvgTemp(0, TEMP_UNIT.CELSIUS), boxAverage, 2);
        }

        [Fact]
        public void RequestToACameraThatDoesNotAnswerFailsAndTheChannelGoesOn()
        {
            var listener = new GenICam_ControlChannelListener("127.0.0.1", "127.0.0.14");
            try
            {
                // Nothing answers on 127.0.0.14 yet: the request gives up and reports an error.
                Assert.NotEqual(0, Within20s(() => listener.WriteRegister(GenICam_Utils.CCP_REG, 2, true)).status);
                // The camera is started on the same listener after the failed request, so the read
                // below shows the channel still works; the control register reads 0 because no one
                // has taken control.
                using (var camera = new GigeCameraStandIn(IPAddress.Parse("127.0.0.14")))
                {
                    GenICam_Utils.CMD_HEADER_READREGISTER_ACK ack = Within20s(() => listener.ReadRegister(GenICam_Utils.CCP_REG, true));
                    Assert.Equal(0, ack.status);
                    Assert.Equal(new uint[] { 0 }, ack.data);
                }
            }
            finally
            {
                listener.CloseConnection();
            }
        }

        [Fact]
        public void CloseReleasesControlAndStopsTheStream()
        {
            Connect();

            // Closing is the step under test here, so there is no try/finally.
            _engine.CloseCameraConnection();

            // Control is released, the stream port is cleared, and neither agent keeps a listener
            // for the host address.
            Assert.Equal(0u, _camera.ReadRegister(GigeCameraStandIn.ControlRegister));
            Assert.Equal(0u, _camera.ReadRegister(GigeCameraStandIn.StreamPortRegister));
            Assert.Null(GenICam_ControlChannelAgent.GetListener("127.0.0.1"));
            Assert.Null(GenICam_StreamChannelAgent.GetListener("127.0.0.1"));
        }
    }
}
