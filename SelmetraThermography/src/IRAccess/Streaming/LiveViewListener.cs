/*
 * Drives live capture from a camera engine and turns each grabbed frame into an event.
 * StartStreamingListening asks the engine for its device type. On the Phantom path it connects if
 * needed, sends the frame-type selection command with reconnecting retries, starts live grabbing,
 * and then polls in a loop, raising IRImageReceived, VisibleImageReceived or ImageReceived for
 * each frame kind set in RequestedImageType. That loop blocks the calling thread until another
 * thread calls StopThread, and the finally block then stops grabbing. The GigE path only stores
 * the engine. RenderImage converts packed RGB bytes into a 32-bit bitmap for the screenshot
 * frames.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Media;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.Utilities;
using System.Drawing.Imaging;
using System.Windows;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class LiveViewListener : ILiveViewListener
    {
        /// <summary>
        /// This is the .NET thermal analysis implementation of output from the camera
        /// </summary>
        private Camera_Interface _engine = null;

        /// <summary>
        /// Flag if the user has pressed a key to refresh the analysis window with
        /// live immediately
        /// </summary>
        private bool _keypressed = false;

        /// <summary>
        /// Volatile so that a StopThread call from another thread is seen by the retry and grab
        /// loops, which read it on every pass.
        /// </summary>
        private volatile bool _stopThread = false;

        private int frameCounter = 0;

        public string RemoteCamera_CameraNumber { get; set; }

        public LiveViewListener()
        {
        }

        ~LiveViewListener()
        {
        }

        public Camera_Interface Engine
        {
            get { return _engine; }
            set { _engine = value; }
        }

        /// <summary>
        /// Treated as bit flags: the grab loop tests the IR, Visible and ScreenShot bits
        /// separately, and the whole value is sent numerically in the ":cam" command and to
        /// set_livemode. It has to be set before listening starts.
        /// </summary>
        public StreamingFrameType RequestedImageType
        {
            get { return _requestedImageType; }
            set { _requestedImageType = value; }
        }

        #region Locals
        private StreamingFrameType _requestedImageType = StreamingFrameType.IRFrame;
        private int frameCounterOverlayModValue = 2;
        #endregion

        public event ImageReceivedEventHandler ImageReceived;
        public event IRFrameReceivedEventHandler IRImageReceived;
        public event VisibleFrameReceivedEventHandler VisibleImageReceived;

        /// <summary>
        /// The flag is read and cleared by TimerTick.
        /// </summary>
        public void Keypressed()
        {
            _keypressed = true;
        }

        /// <summary>
        /// Takes effect at the next check of the retry or grab loop, not at once.
        /// </summary>
        public void StopThread()
        {
            _stopThread = true;
        }

        /// <summary>
        /// Device types other than Phantom and GigE fall through, and nothing happens. On Phantom
        /// the call returns only after StopThread or an exception.
        /// </summary>
        public void StartStreamingListening(Camera_Interface engine)
        {
            //start the listening thread for image data
            StreamingDevice streamingDevice = engine.SelfIdentify();
            switch (streamingDevice)
            {
                case StreamingDevice.Phantom:
                    StartPhantomListening(engine as PhantomCamera_Interface);
                    break;
                case StreamingDevice.GigE:
                    StartGEVListening(engine as StreamingCamera_Interface);
                    break;
            }
        }


        private void StartPhantomListening(PhantomCamera_Interface engine)
        {
            try
            {
                _engine = engine;

                //Phantom-specific initialization of image grab/display
                //  Connect to the camera
                if (!_engine.GetCameraInfo().IsConnected)
                {
                    // An existing handle is reused and only marked connected, without a new
                    // connect call.
                    if (_engine.CurrentConnectedDevice.CameraHandle != IntPtr.Zero)
                        _engine.GetCameraInfo().IsConnected = true;
                    else
                    {
                        _engine.CurrentConnectedDevice.CameraHandle = PhantomWrapper.vc_irbonline_connect(_engine.CurrentConnectedDevice.Location);
                        // When the connect call returns a zero handle, IsConnected stays false,
                        // and the command loop below goes on to disconnect and reconnect.
                        if (IntPtr.Zero != _engine.CurrentConnectedDevice.CameraHandle)
                        {
                            _engine.GetCameraInfo().IsConnected = true;
                        }
                    }
                }
                else
                {
                    // Stop if previously running
                    int rtn = PhantomWrapper.vc_irbonline_image_grab_stop(_engine.CurrentConnectedDevice.CameraHandle);                   
                }

                // Set the IRFrame or VisibleFrame
                // Camera selection doesn't work while image grabbing is running.
                string response = String.Empty;
                // The command is ":cam " followed by the decimal value of the requested flags.
                string commandBuf = ":cam " + ((UInt32)RequestedImageType).ToString();
                UInt32 left = 0, top = 10, linewidth = 10;
                bool streamModeSet = false;
                // Retries until the stop flag is set: each failure disconnects and reconnects.
                while (!streamModeSet && !_stopThread)
                {
                    // Any nonzero return counts as failure and triggers a disconnect and reconnect
                    // before the next attempt.
                    int ret = PhantomWrapper.vc_irbonline_operate_command(_engine.CurrentConnectedDevice.CameraHandle, commandBuf, out response, 2000);
                    if (ret != 0)
                    {
                        ret = PhantomWrapper.vc_irbonline_disconnect(_engine.CurrentConnectedDevice.CameraHandle);
                        _engine.CurrentConnectedDevice.CameraHandle = PhantomWrapper.vc_irbonline_connect(_engine.CurrentConnectedDevice.Location);
                    }
                    else
                        streamModeSet = true;
                }
                // Reached only when StopThread was called before the command succeeded; the
                // finally block still issues a grab stop.
                if (!streamModeSet)
                    return;
                // Start image grabbing
                int state = PhantomWrapper.vc_irbonline_set_livemode(_engine.CurrentConnectedDevice.CameraHandle, (UInt32)RequestedImageType, left, top, linewidth);
                state = PhantomWrapper.vc_irbonline_image_grab(_engine.CurrentConnectedDevice.CameraHandle);
                int cnt = 0;
                // No wait between passes: each pass polls every requested frame kind once, so
                // combined flags deliver several events per pass.
                while (!_stopThread)
                {
                    // Updating IR Image
                    if (((UInt32)RequestedImageType & (UInt32)StreamingFrameType.IRFrame) == (UInt32)StreamingFrameType.IRFrame)
                    {
                        IRDataFrame_Phantom image = PhantomWrapper.vc_irbonline_grab_ir(_engine.CurrentConnectedDevice.CameraHandle, true);
                        if (image != null)
                        {
                            // IR handlers get the frame's own index together with the full
                            // requested flags.
                            if (IRImageReceived != null)
                                IRImageReceived(this, image.FrameIndex, RequestedImageType, image);
                        }
                    }

                    //Updating Live Image
                    if (((UInt32)RequestedImageType & (UInt32)StreamingFrameType.VisibleFrame) == (UInt32)StreamingFrameType.VisibleFrame)
                    {
                        VisibleDataFrame_Phantom image = PhantomWrapper.vc_irbonline_grab_visible_frame(_engine.CurrentConnectedDevice.CameraHandle, true);
                        if (image != null)
                        {
                            // Visible handlers get the VisibleFrame type alone rather than the
                            // full requested flags.
                            if (this.VisibleImageReceived != null)
                                this.VisibleImageReceived(this, image.FrameIndex, StreamingFrameType.VisibleFrame, image);
                        }
                    }

                    //Updating missing Overlay Text/Numbers and MMC Marker
                    if (((UInt32)this._requestedImageType & (UInt32)StreamingFrameType.ScreenShotFrame) == (UInt32)StreamingFrameType.ScreenShotFrame)
                    {
                        byte[] overlayImagedata = null;
                        UInt32 width = 0;
                        UInt32 height = 0;
                        int retval = PhantomWrapper.vc_irbonline_image_grab_latest_rgb(_engine.CurrentConnectedDevice.CameraHandle, out overlayImagedata, out width, out height, true);
                        // A zero return means the RGB buffer and its size were filled.
                        if (retval == 0)
                        {
                            if (ImageReceived != null)
                            {
                                // The bitmap is rendered only when someone subscribes. cnt counts
                                // delivered screenshots from 0 on each call, and it serves as
                                // their frame index.
                                Bitmap image = RenderImage(overlayImagedata, (int)width, (int)height);                                
                                ImageReceived(this, cnt++, this.RequestedImageType, image);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends listening, and its text goes to the console.
                Console.WriteLine(e.ToString());
            }
            finally
            {
                // Runs after a normal stop, an early return or an exception. Errors from the stop
                // call itself are swallowed so that cleanup does not throw.
                if (IntPtr.Zero != _engine.CurrentConnectedDevice.CameraHandle)
                {
                    try
                    {
                        int state = PhantomWrapper.vc_irbonline_image_grab_stop(_engine.CurrentConnectedDevice.CameraHandle);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Only records the engine and returns at once; no frames are grabbed on this path.
        /// </summary>
        private void StartGEVListening(StreamingCamera_Interface engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Return a bitmap rendering of the rgb data handed in
        /// </summary>
        unsafe public static Bitmap RenderImage(byte[] dataParam_RGBEntries, int width, int height)
        {
            // Null input yields null instead of an empty bitmap. A non-null array shorter than
            // width*height*3 bytes throws IndexOutOfRangeException partway through.
            if (dataParam_RGBEntries == null)
                return null;

            // Format32bppRgb ignores the fourth byte of each pixel, so the 255 written below has
            // no effect on how it is displayed. The returned Bitmap belongs to the caller.
            Bitmap bitmapRESULT = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            BitmapData bitmapDataLocked = bitmapRESULT.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            int byteCount = 0;
            for (int row = 0; row < height; row++)
            {
                // Each row's start is computed from Scan0 plus row*Stride rather than by carrying
                // the pointer over from the previous row, so any row padding in the bitmap is
                // respected.
                byte* rgbEntry = (byte*)bitmapDataLocked.Scan0.ToPointer();
                rgbEntry += row * bitmapDataLocked.Stride;
                for (int col = 0; col < width; col++)
                {
                    byte red = dataParam_RGBEntries[byteCount];
                    byte green = dataParam_RGBEntries[byteCount + 1];
                    byte blue = dataParam_RGBEntries[byteCount + 2];

                    *rgbEntry++ = blue;
                    *rgbEntry++ = green;
                    *rgbEntry++ = red;
                    *rgbEntry++ = 255;

                    // The source has no row padding, so byteCount runs on across rows. For width
                    // 2, the bytes R0 G0 B0 R1 G1 B1 become B0 G0 R0 255 B1 G1 R1 255 in memory,
                    // the byte order GDI+ uses for 32-bit pixels.
                    byteCount += 3;
                }
            }
            // The pixel writes are committed to the bitmap only on unlock.
            bitmapRESULT.UnlockBits(bitmapDataLocked);
            return bitmapRESULT;
        }

        private void TimerTick(object sender, System.EventArgs e)
        {
            // The flag is copied and cleared before the update, so a key press that arrives during
            // the update is kept for the next tick.
            bool immediateGUIrefresh = _keypressed;
            _keypressed = false;
            this.UpdateImage(immediateGUIrefresh);
        }

        private void UpdateImage(bool immediateGUIRefresh)
        {
        }
    }
}
