/*
 * Drives a Phantom camera through PhantomCamera_impl, opened by the address in an SsdpDevice. The
 * first test reads the camera's calibration ranges and resolution, then checks that Close really
 * ends the connection. The second sets emissivity, background, transmission, range, blending and
 * autofocus on one connection, then reads them on a new instance opened at the same address.
 */
using System;
using System.Drawing;
using System.Linq;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.Streaming;
using Xunit;

namespace Selmetra.Thermography.Tests.Streaming
{
    /// <summary>
    /// A Phantom camera of the device SDK's stand-in (stubs/phantom-sdk), driven through
    /// PhantomCamera_impl as a host drives it. The stand-in keeps each address's settings across
    /// connections, so a second connection reads back what the first one set.
    /// </summary>
    public class PhantomCamera_implTests
    {
        [Fact]
        public void OpenReadsTheCamerasRangesAndResolutionAndCloseDisconnects()
        {
            PhantomCamera_impl camera = new PhantomCamera_impl();

            Assert.True(camera.Open(new SsdpDevice { Location = "10.6.11.2" }));
            // The handle is kept before Close, so it can be used afterwards to show that the
            // connection is gone.
            IntPtr handle = camera.CurrentConnectedDevice.CameraHandle;

            // Both ranges are listed in camera order by their calibration indices.
            Assert.Equal(new[] { 4001, 4002 }, camera.RangeInfo.Select(r => r.CalibRangeIndex));
            Assert.Equal(-40.0, camera.RangeInfo[0].CalRange_MinC, 6);
            Assert.Equal(500.0, camera.RangeInfo[1].CalRange_MaxC, 6);
            // After Open, the first range is the current one.
            Assert.Equal(4001, camera.CurrentRangeInfo.CalibRangeIndex);
            Assert.Equal(new Size(640, 480), camera.CurrentRangeInfo.Resolution);

            Assert.True(camera.Close());
            Assert.Null(camera.CurrentConnectedDevice);
            string answer;
            // A command on the old handle must fail after Close; any result other than OK passes.
            Assert.NotEqual(PhantomWrapper.VC_RES_OK, PhantomWrapper.vc_irbonline_operate_command(handle, "?calib", out answer, 2000));
        }

        [Fact]
        public void SettingsGoToTheCameraAndReadBackOnTheNextConnection()
        {
            // This address differs from the first test's, so settings left by one test cannot leak
            // into the other.
            const string address = "10.6.11.3";
            PhantomCamera_impl camera = new PhantomCamera_impl();
            Assert.True(camera.Open(new SsdpDevice { Location = address }));
            // Each setter returns the value actually applied, which must equal the value
            // requested.
            Assert.Equal(0.87, camera.EBT.SetEmissivity(0.87), 6);
            Assert.Equal(25.0, camera.EBT.SetBackgroundTemp(25.0, TEMP_UNIT.CELSIUS), 6);
            Assert.Equal(0.9f, camera.EBT.SetTransmissionCorrectionCoefficient(0.9f));
            // Choosing the second range must come back as index 4002 on the next connection.
            camera.CurrentRangeInfo = camera.RangeInfo[1];
            camera.ImageRendering.BlendingLevel = 128;
            // Autofocus returns a distance in metres. The next connection's rangefinder must
            // report that same distance.
            double focusM = camera.RemoteControlInterface.Autofocus();
            Assert.True(camera.Close());

            camera = new PhantomCamera_impl();
            Assert.True(camera.Open(new SsdpDevice { Location = address }));
            Assert.Equal(0.87, camera.EBT.GetEmissivity(), 6);
            Assert.Equal(25.0, camera.EBT.GetBackgroundTemp(TEMP_UNIT.CELSIUS), 6);
            Assert.Equal(0.9f, camera.EBT.GetTransmissionCorrectionCoefficient());
            Assert.Equal(4002, camera.CurrentRangeInfo.CalibRangeIndex);
            Assert.Equal(128, camera.ImageRendering.BlendingLevel);
            Assert.InRange(focusM, 2.0, 4.0);
            Assert.Equal(focusM, camera.RemoteControlInterface.GetRangeFinderDistanceInMeters(false), 6);
            Assert.True(camera.Close());
        }
    }
}
