using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Selmetra.Thermography.GigE;
using Selmetra.Thermography.Stubs;
using Xunit;

namespace Selmetra.Thermography.Tests.GigE
{
    /// <summary>
    /// Discovery and the control channel against the stand-in camera (stubs/gige-camera) on
    /// loopback; nothing is sent to the network.
    /// </summary>
    [Collection("GigE discovery")]
    public class StandInCameraTests
    {
        [Fact]
        public void DiscoveryPointedAtStandInListsItWithModelAndSerial()
        {
            using (GigeCameraStandIn camera = new GigeCameraStandIn(IPAddress.Parse("127.0.0.2")))
            {
                GenICam_DiscoveryAgent.DiscoveryAddress = camera.Address;
                GenICam_DiscoveryAgent agent = new GenICam_DiscoveryAgent();
                // Discovery state is static and shared by every agent in the process; this
                // agent's finalizer would stop it for all of them, so it is left running.
                GC.SuppressFinalize(agent);

                GenICam_DiscoveredDevice device = null;
                Stopwatch clock = Stopwatch.StartNew();
                while (device == null && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Thread.Sleep(100);
                    GenICam_DiscoveryAgent.AvailableGenICamDevices.TryGetValue(camera.Serial, out device);
                }

                Assert.NotNull(device);
                Assert.Equal("TiX580", device.DiscoveryInfo.ModelName);
                Assert.Equal("TiX580-0002", device.CameraSerial);
                Assert.Equal("127.0.0.2", device.DiscoveryInfo.DeviceIp);
                Assert.Equal("127.0.0.1", device.HostAddress);
            }
        }

        [Fact]
        public async Task ControlChannelTakesControlAndReadsCalibrationBlock()
        {
            using (GigeCameraStandIn camera = new GigeCameraStandIn(IPAddress.Parse("127.0.0.3")))
            {
                GenICam_ControlChannelListener listener = new GenICam_ControlChannelListener("127.0.0.1", "127.0.0.3");
                try
                {
                    // The listener waits for acks without a timeout, so the calls run on a task
                    // that the test gives up on after 10 s.
                    bool control = false;
                    byte[] calibration = null;
                    Task work = Task.Run(() =>
                    {
                        control = listener.GetControl();
                        listener.CalDataFromDevice(out calibration);
                    });
                    Assert.Same(work, await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(10))));

                    Assert.True(control);
                    Assert.Equal(2u, camera.ReadRegister(GigeCameraStandIn.ControlRegister));
                    Assert.Equal(ThermalScene.CalibrationBlock(), calibration);
                }
                finally
                {
                    listener.CloseConnection();
                }
            }
        }
    }
}
