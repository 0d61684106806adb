/*
 * Drives a Phantom thermal camera through text commands sent with PhantomWrapper. Open connects to
 * an SsdpDevice and stores the handle on that device. It then grabs one IR frame to learn the
 * native resolution and asks "?calibs" for the calibration table, which
 * Phantom_CalibrationRangeInfo.Load turns into range objects on first use. Most settings are read
 * or written as a command such as "?emissivity" or ":emissivity 0.95". The second space-separated
 * word of the reply is parsed as the value, and a fixed default is returned when the call or the
 * parse fails. Every command uses CurrentConnectedDevice.CameraHandle, so members need a
 * successful Open first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Utilities;
using System.Threading;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// One object serves all five interfaces: EBT, ImageRendering and RemoteControlInterface each
    /// return this.
    /// </summary>
    public class PhantomCamera_impl : PhantomCamera_Interface, Camera_Interface, EmissivityBGTempTransmission, IRImageRenderingInfo, Camera_RemoteControl_Interface
    {
        /// <summary>
        /// Set from outside through EngineState. Only the CurrentRangeInfo setter reads it, to
        /// decide whether to run its reconnect branch.
        /// </summary>
        private EngineState _engineState;

        private string _ipAddress = string.Empty;

        private SsdpDevice _deviceInfo; // SSDP device from SSDP protocol discovery
        private CameraInfo _camInfo;    // Camera info from GEV protocol discovery

        private uint _cameraNumber = uint.MaxValue;
        private List <Phantom_CalibrationRangeInfo_Interface> _rangeInfo;
        /// <summary>
        /// Stays (-1, -1) until LoadCameraCharacteristics grabs a frame. A width of -1 falls to the
        /// default branches in Resolution and FramesPerSecond.
        /// </summary>
        private Size _cameraNativeResolution = new Size(-1, -1);

        /// <summary>
        /// Raw "?calibs" reply. RangeInfo parses it once into _rangeInfo.
        /// </summary>
        private string _rangeInfoString = string.Empty;
        /// <summary>
        /// Raw "?calib" reply, or the reply of the last accepted ":calib" command. While it is
        /// empty, the CurrentRangeInfo getter asks the camera again.
        /// </summary>
        private string _currentRangeInfoString = string.Empty;

        /// <summary>
        /// Formats and parses numbers with '.' as the decimal mark, so 0.95 goes out as "0.95" and
        /// never "0,95".
        /// </summary>
        private readonly CultureInfo _usCulture = CultureInfo.GetCultureInfo("en-US");

        public PhantomCamera_impl()
        {
        }

        public EngineState EngineState 
        {
            set
            {
                _engineState = value;
            }
            get
            {
                return _engineState;
            }
        }

        /// <summary>
        /// Returns false without connecting when vc_irbonline_find_camera returns zero or less,
        /// because its count bounds the connect attempts. The first non-zero handle wins.
        /// </summary>
        public bool Open(SsdpDevice device)
        {
            // First try re-discovering the camera; might have been IP address or Location changed since we saw it earlier
            int foundCamera = PhantomWrapper.vc_irbonline_find_camera(10000);

            for (int retryNum = 0; retryNum < foundCamera; retryNum++)
            {

                // Every attempt uses the Location stored on the SsdpDevice passed in.
                IntPtr cameraHandle = PhantomWrapper.vc_irbonline_connect(device.Location);

                if (IntPtr.Zero != cameraHandle)
                {
                    _camInfo = new CameraInfo();

                    _camInfo.CameraSerialNumber = device.CameraSerial;
                    device.CameraHandle = cameraHandle;
                    // Must come before LoadCameraCharacteristics, which reaches the handle through
                    // CurrentConnectedDevice.
                    _deviceInfo = device;

                    LoadCameraCharacteristics();

                    // IsConnected is set only after characteristics load. An exception from Load
                    // for a malformed record leaves Open with _deviceInfo already set and
                    // IsConnected false.
                    _camInfo.IsConnected = true;
                    return true; // Connected
                }
            }

            return false;
        }

        private void LoadCameraCharacteristics()
        {
            // Resolution is read first because RangeInfo passes _cameraNativeResolution into every
            // range object it builds.
            _cameraNativeResolution = GetCameraResolution();

            bool rangeInfoLoaded = false;
            int queriesLeft = 3;

            // Repeats the "?calibs" query until the reply is non-empty, three times at most, so a
            // camera that never answers leaves RangeInfo null instead of blocking Open.
            while (!rangeInfoLoaded && queriesLeft-- > 0)
            {
                // Get Camera Range Info (Calibration Ranges) for this device -- returns range strings
                //
                _rangeInfoString = this.GetCameraCalibrationRangeInfo();

                rangeInfoLoaded = !string.IsNullOrEmpty(_rangeInfoString);
            }

            // This RangeInfo read is what first parses _rangeInfoString. It is null when every
            // "?calibs" query failed or the reply lacks the "!calib" prefix.
            if (RangeInfo != null)
            {
                // Reading CurrentRangeInfo sends "?calib" and caches the reply in
                // _currentRangeInfoString.
                Phantom_CalibrationRangeInfo_Interface curRangeInfo = this.CurrentRangeInfo;
                this.Dump(RangeInfo);
            }
        }

        /// <summary>
        /// Debug.WriteLine is compiled only into DEBUG builds, so this writes nothing in release
        /// builds.
        /// </summary>
        void Dump(List<Phantom_CalibrationRangeInfo_Interface> rangeInfo)
        {
            foreach (Phantom_CalibrationRangeInfo_Interface ri in rangeInfo)
            {
                System.Diagnostics.Debug.WriteLine("Calibration range index " + ri.CalibRangeIndex);
            }
        }

        #region Camera

        public StreamingDevice SelfIdentify ()
        {
            return StreamingDevice.Phantom;
        }

        /// <summary>
        /// Returns false without changes when nothing is connected or when disconnect returns
        /// non-zero; the handle and device stay as they were.
        /// </summary>
        public bool Close()
        {
            if (_camInfo.IsConnected && CurrentConnectedDevice != null)
            {
                int returnVal = PhantomWrapper.vc_irbonline_disconnect(CurrentConnectedDevice.CameraHandle);

                // A zero return from vc_irbonline_disconnect is treated as success. Only then are
                // the device reference, its handle and IsConnected cleared.
                if (returnVal == 0)
                {
                    _deviceInfo = null;

                    if (CurrentConnectedDevice != null)
                        CurrentConnectedDevice.CameraHandle = IntPtr.Zero;

                    _camInfo.IsConnected = false;
                    return true;
                }
            }

            return false;
        }

        public SsdpDevice CurrentConnectedDevice
        {
            get
            {
                return _deviceInfo;
            }
        }

        /// <summary>
        /// Both parameters are ignored. The result is the CameraInfo built by Open, and it is null
        /// before the first successful Open.
        /// </summary>
        public CameraInfo_Interface GetCameraInfo(string cameraIpAddress = null, Action<string> writeLine = null)
        {
            return _camInfo;
        }

        #endregion Camera


        #region Calibration Range
        /// <summary>
        /// Built lazily and kept. Once the list exists, later changes to _rangeInfoString do not
        /// rebuild it. While the string is empty, the getter returns null and retries on each read.
        /// </summary>
        public List<Phantom_CalibrationRangeInfo_Interface> RangeInfo
        {
            get 
            {
                if ((_rangeInfo == null) &&
                    (!string.IsNullOrEmpty(_rangeInfoString)))
                {
                    _rangeInfo = Phantom_CalibrationRangeInfo.Load(_cameraNativeResolution, _rangeInfoString);
                }

                return _rangeInfo;
            }
        }

       private string GetCameraCalibrationRangeInfo()
        {
            string returnVal = string.Empty;
            string calibInfoResponse = string.Empty;

            int status = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, "?calibs", out calibInfoResponse, 10000);

            // A non-zero status yields an empty string, which LoadCameraCharacteristics counts as
            // no reply.
            if (status == 0)
            {
                returnVal = calibInfoResponse;
            }

            return returnVal;
        }

        public Phantom_CalibrationRangeInfo_Interface CurrentRangeInfo
        {
            get 
            {
                Phantom_CalibrationRangeInfo_Interface currentRangeInfo = null;

                // The camera is queried only while the cache is empty. After the first answer, the
                // cached string is used until the setter replaces it.
                if (string.IsNullOrEmpty(_currentRangeInfoString))
                {
                    string response = string.Empty;
                    int retries = 5;
                    int status = -1;

                    // With retries starting at 5, the fifth call drops it to 0 and breaks before
                    // sleeping. That gives at most five calls with 25 ms pauses between them.
                    do
                    {
                        status = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, "?calib", out response, 2000);
                        retries--;

                        if (retries <= 0)
                            break;

                        Thread.Sleep(25);
                    }
                    while (status != 0);


                    // The last reply is cached even when every call returned a non-zero status.
                    _currentRangeInfoString = response;
                }

                if (!string.IsNullOrEmpty(_currentRangeInfoString))
                {
                    try
                    {
                        string[] rangeInfoWords = _currentRangeInfoString.Split(' ');

                        if (rangeInfoWords.Length > 1)
                        {
                            // The second word is the active range index; for a reply "!calib 4001"
                            // it is 4001, which is matched against each CalibRangeIndex.
                            int rangeIndex = int.Parse(rangeInfoWords[1]);

                            // Look in available _rangeInfo list for the index value
                            //
                            foreach (Phantom_CalibrationRangeInfo_Interface ri in this.RangeInfo)
                            {
                                if (rangeIndex == ri.CalibRangeIndex)
                                {
                                    currentRangeInfo = ri;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }

                return currentRangeInfo;
            }

            set
            {
                bool succeeded = false;
                string response = string.Empty;
                // For a range with index 4001 the command is ":calib 4001".
                string cmdString = ":calib " + (value.CalibRangeIndex).ToString();
                int status;

                if (_engineState == EngineState.ENGINE_CONNECTED_ETHERNET)
                {
                    // This branch runs only when the engine state is ENGINE_CONNECTED_ETHERNET and
                    // the stored handle is IntPtr.Zero. It ends by storing the handle returned by
                    // a new connect to _deviceInfo.Location.
                    if (CurrentConnectedDevice.CameraHandle == IntPtr.Zero)
                    {
                        // Stop the camera if it's streaming:
                        //
                        status = PhantomWrapper.vc_irbonline_image_grab_stop(CurrentConnectedDevice.CameraHandle);

                        // Close the camera, it will release it from Modality -> STATE=STANDBY
                        //
                        status = PhantomWrapper.vc_irbonline_disconnect(CurrentConnectedDevice.CameraHandle);

                        Thread.Sleep(50);

                        // Re-open to give back control to Camera App -> STATE=LINKED
                        //
                        CurrentConnectedDevice.CameraHandle = PhantomWrapper.vc_irbonline_connect(_deviceInfo.Location);

                        Thread.Sleep(50);
                    }
                }

                // The last argument is 20000 here, larger than the other commands in this class
                // pass.
                status = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response, 20000);

                if (status == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            // The cache below is replaced whenever the reply has a second word,
                            // even when the echoed index differs from the one requested.
                            succeeded = int.Parse(responseWords[1]) == value.CalibRangeIndex;

                            _currentRangeInfoString = response; // Local cache of the camera's response
                        }
                    }
                    catch { }
                }
            }
        }

        #endregion Calibration Range

        #region Bitmaps

        private Size GetCameraResolution()
        {
            // Fallback size when no IR frame arrives.
            Size deviceResolution = new Size(640, 480);

            IRDataFrame_Phantom ir = GetOneFrame(StreamingFrameType.IRFrame);

            if (ir != null)
            {
                deviceResolution = new Size((int)ir.IrbIRHeader.ImgWidth, (int)ir.IrbIRHeader.ImgHeight);
            }

            return deviceResolution;
        }

        /// <summary>
        /// Sets live mode for the requested frame type, starts grabbing, polls for an IR frame, and
        /// always stops grabbing before returning. The rc values are not checked, so a failed step
        /// just shows up as a null frame.
        /// </summary>
        private IRDataFrame_Phantom GetOneFrame(StreamingFrameType requestedImageType)
        {
            IRDataFrame_Phantom returnVal = null;

            uint skipIR = 0;
            uint skipVIS = 2;
            uint skipRGB = 2;

            int rc = 0;

            rc = PhantomWrapper.vc_irbonline_set_livemode(CurrentConnectedDevice.CameraHandle, 
                                                          (uint)requestedImageType, 
                                                          skipIR, 
                                                          skipVIS, 
                                                          skipRGB);
            Thread.Sleep(50);

            rc = PhantomWrapper.vc_irbonline_image_grab(CurrentConnectedDevice.CameraHandle);

            Thread.Sleep(50);

            // Up to 20 polls with 100 ms sleeps after each miss, so about two seconds of polling
            // before giving up with null.
            for (int retry = 20; retry > 0; retry--)
            {
                returnVal = PhantomWrapper.vc_irbonline_grab_ir(CurrentConnectedDevice.CameraHandle, true);

                if (returnVal != null)
                    break;

                Thread.Sleep(100);
            }

            rc = PhantomWrapper.vc_irbonline_image_grab_stop(CurrentConnectedDevice.CameraHandle);

            return returnVal;
        }

        #endregion Bitmaps

        #region EmissivityBGTempTransmission

        public  EmissivityBGTempTransmission EBT
        {
            get 
            {
                return this;
            }
        }

        public double GetEmissivity()
        {
            double returnVal = 1.0;

            string response = string.Empty;
            string cmdString = "?emissivity";
            // Locking on CurrentConnectedDevice serializes the emissivity, background-temperature
            // and transmission commands on one device. A null device throws here, because lock
            // rejects null.
            lock (CurrentConnectedDevice)
            {
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            // Fallback on any failure is 1.0. Otherwise the value is the number in
                            // the camera's reply.
                            returnVal = double.Parse(responseWords[1], _usCulture);
                        }
                    }
                    catch { }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Returns the emissivity the camera echoes back, not the requested one. It returns 1.0
        /// when the command fails or the reply cannot be parsed.
        /// </summary>
        public double SetEmissivity(double newEmissivity)
        {
            double returnVal = 1.0;

            string response = string.Empty;
            string cmdString = ":emissivity " + newEmissivity.ToString(_usCulture);
            lock (CurrentConnectedDevice)
            {
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            returnVal = double.Parse(responseWords[1], _usCulture);
                        }
                    }
                    catch { }
                }
            }

            return returnVal;
        }

        public double GetBackgroundTemp(TEMP_UNIT desiredTempUnits)
        {
            // Fallback is 293.15 K (20 °C). It is converted below like a real reading, so a failed
            // query still yields 20 °C in the requested units, for example 68 in Fahrenheit.
            double returnVal = 273.15 + 20.0;

            string response = string.Empty;
            string cmdString = "?envtemp";
            lock (CurrentConnectedDevice)
            {
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            returnVal = double.Parse(responseWords[1], _usCulture);
                        }
                    }
                    catch { }
                }
            }

            returnVal = TemperatureMath.ConvertTemperatureUnits(returnVal, TEMP_UNIT.KELVIN, desiredTempUnits);

            return returnVal;
        }

        public double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits)
        {
            // On failure 1.0 is returned as is, with no unit conversion.
            double returnVal = 1.0;

            string response = string.Empty;
            
            // For 25 °C this sends ":envtemp 298.15".
            double kelvinBgTemp = TemperatureMath.ConvertTemperatureUnits(newBgTemp, newBgTempUnits, TEMP_UNIT.KELVIN); // Normalize for Phantom since command accepts only this unit
            
            string cmdString = ":envtemp " + (kelvinBgTemp).ToString(_usCulture);
            lock (CurrentConnectedDevice)
            {
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            returnVal = double.Parse(responseWords[1], _usCulture);

                            // Convert from Kelvins, which the camera reports, to the requested units:
                            returnVal = TemperatureMath.ConvertTemperatureUnits(returnVal, TEMP_UNIT.KELVIN, newBgTempUnits);
                        }
                    }
                    catch { }
                }
            }

            return returnVal;
        }

        public float GetTransmissionCorrectionCoefficient()
        {
            // Fallback 1.0 when the "?tau" query or its parse fails.
            float returnVal = 1.0f;

            string response = string.Empty;
            string cmdString = "?tau";
            lock (CurrentConnectedDevice)
            {
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            returnVal = float.Parse(responseWords[1], _usCulture);
                        }
                    }
                    catch { }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Returns the coefficient echoed by the camera, or 1.0 on failure.
        /// </summary>
        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff)
        {
            float returnVal = 1.0f;

            string response = string.Empty;
            string cmdString = ":tau " + transmissionCorrectionCoeff.ToString(_usCulture);
            lock (CurrentConnectedDevice)
            {
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            returnVal = float.Parse(responseWords[1], _usCulture);
                        }
                    }
                    catch { }
                }
            }

            return returnVal;
        }

        public double GetTemperatureValueUnderDifferentAssumptions(double temperatureC, 
                                                                   double origEmiss,
                                                                   double origBGTemp,
                                                                   double origTransmission,
                                                                   double newEmiss,
                                                                   double newBGTemp,
                                                                   double newTransmission)
        {
            return double.NaN;
        }

        public double ConvertSensorValue2TempC(int frameIndex, float sensorValue, float em, float bgTempC, float transmissionCoeff)
        {
            return double.NaN;
        }

        public double ConvertTempC2SensorValue(int frameIndex, float tempC, float em, float bgTempC, float transmissionCoeff)
        {
            return double.NaN;
        }

        #endregion EmissivityBGTempTransmission



        #region IRImageRenderingInfo

        public IRImageRenderingInfo ImageRendering
        {
            get
            {
                return this;
            }
        }

        public MarkersCollection Markers
        {
            get
            {
                return null;
            }
        }

        public CalibrationInfo CalInfo
        {
            get
            {
                return null;
            }
        }

        public IRImageInfo ImageInfo
        {
            get
            {
                return null;
            }
        }

        public IRCameraInfo CameraInfo
        {
            get
            {
                return null;
            }
        }

        public IRPalette Palette
        {
            get
            {
                return null;
            }
        }

        public DateTime Timestamp
        {
            get
            {
                return DateTime.Now;
            }
        }

        public bool HasEmbeddedControlImage
        {
            get
            {
                return false;
            }
        }

        public bool HasEmbeddedControlMovie
        {
            get
            {
                return false;
            }
        }

        public Bitmap ThumbnailSourceControlImage
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public bool PIPMode
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// These alpha commands run without the device lock taken by the emissivity and temperature
        /// members.
        /// </summary>
        public int BlendingLevel
        {
            get
            {
                int returnVal = 0xFF;

                string response = string.Empty;
                string cmdString = "?alpha";
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            // The reply is hexadecimal: "80" parses to 128. The fallback 0xFF is
                            // 255.
                            returnVal = int.Parse(responseWords[1], NumberStyles.HexNumber, _usCulture);
                        }
                    }
                    catch { }
                }

                return returnVal;
            }

            set
            {
                string response = string.Empty;
                // Writes the level in hex, so 128 is sent as ":alpha 80".
                string cmdString = ":alpha " + value.ToString("X", _usCulture);
                int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

                if (rc == 0)
                {
                    try
                    {
                        string[] responseWords = response.Split(' ');

                        if (responseWords.Length > 1)
                        {
                            int returnVal = int.Parse(responseWords[1], NumberStyles.HexNumber, _usCulture);
                        }
                    }
                    catch { }
                }
            }
        }

        public bool IsPIPModeSupported
        {
            get
            {
                return false;
            }
        }

        public bool IsPIPModeRequired
        {
            get
            {
                return false;
            }
        }

        public bool IsFSModeRequired
        {
            get
            {
                return false;
            }
        }

        public Size GetPIPAreaSize()
        {
            return new Size(-1, -1);
        }

        public IMAGE_SHARPENING_MODE ImageSharpeningMode
        {
            get
            {
                return IMAGE_SHARPENING_MODE.NONE;
            }
            set
            {
            }
        }

        public bool IsImageSharpeningModeSupported
        {
            get
            {
                return false;
            }
        }

        public string ImageSharpeningModeSettings
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        #endregion IRImageRenderingInfo



        #region Camera_RemoteControl_Interface

        public Camera_RemoteControl_Interface RemoteControlInterface
        {
            get 
            {
                return this;
            }
        }

        /// <summary>
        /// Appends "1" to force a new reading, "0" otherwise. Returns 1.0 when the command or parse
        /// fails.
        /// </summary>
        public double GetRangeFinderDistanceInMeters(bool forceNewReading)
        {
            double returnVal = 1.0;

            string response = string.Empty;

            string cmdString = "?rfdist ";

            if (forceNewReading)
            {
                cmdString += "1";
            }
            else
            {
                cmdString += "0";
            }

            int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

            if (rc == 0)
            {
                try
                {
                    string[] responseWords = response.Split(' ');

                    if (responseWords.Length > 1)
                    {
                        // Parsed as float and widened to double, so the result carries float
                        // precision.
                        returnVal = float.Parse(responseWords[1], _usCulture);
                    }
                }
                catch { }
            }

            return returnVal;
        }

        /// <summary>
        /// Sends the mode number as given and returns the distance from the reply, or 0 when the
        /// command or parse fails.
        /// </summary>
        public double Autofocus(int focusingMode = 0)
        {
            double returnVal = 0;

            string response = string.Empty;

            string cmdString = ":autofocus " + focusingMode.ToString(_usCulture);

            int rc = PhantomWrapper.vc_irbonline_operate_command(CurrentConnectedDevice.CameraHandle, cmdString, out response);

            if (rc == 0)
            {
                try
                {
                    string[] responseWords = response.Split(' ');

                    if (responseWords.Length > 1)
                    {
                        returnVal = float.Parse(responseWords[1], _usCulture); // Focal distance in meters
                    }
                }
                catch { }
            }

            return returnVal;
        }

        #endregion Camera_RemoteControl_Interface
    }


    #region Calibration range 

    /// <summary>
    /// One parsed calibration range. Fields are set only inside Load, and its getters derive
    /// display values from them.
    /// </summary>
    internal  class Phantom_CalibrationRangeInfo : Phantom_CalibrationRangeInfo_Interface, CalibrationRangeInfo_Interface
    {
        /// <summary>
        /// Returns null unless the reply starts with "!calib". Records are split on "\n\r" and the
        /// first piece is skipped. Each record is "index,Tmin,Tmax,aperture,congruence[,label]"
        /// with invariant-culture double.Parse, and records with fewer than 5 fields are dropped. A
        /// bad number throws out of Load.
        /// </summary>
        public static List<Phantom_CalibrationRangeInfo_Interface> Load(Size cameraNativeResolution, string cameraResponseInfo)
        {
            // Stays null when the reply lacks the "!calib" prefix, which RangeInfo then passes on
            // as null.
            List<Phantom_CalibrationRangeInfo_Interface> allRanges = null;

            //
            // !calibs\n
            // r r r r r .. r\n\r
            // r r r r r .. r\n\r
            //	....
            // r r r r r .. r\n\r
            // r r r r r .. r\n\r
            //
            //
            if (cameraResponseInfo.StartsWith("!calib"))
            {
                allRanges = new List<Phantom_CalibrationRangeInfo_Interface>();

                // RemoveEmptyEntries drops empty pieces such as the one after a trailing "\n\r",
                // so these never count as records.
                string []ranges = cameraResponseInfo.Split(new string[]{"\n\r"}, StringSplitOptions.RemoveEmptyEntries);

                int rangeNo = 0;
                foreach (string range in ranges)
                {
                    // Skip the 1st pork chop -- it is command echo 
                    //
                    if (rangeNo++ == 0)
                    {
                        continue;
                    }

                    string []rangeParams = range.Split(',');

                    Phantom_CalibrationRangeInfo calRangeInfo = null;

                    #region Process parameters
                    // A record needs at least five comma-separated fields. For
                    // "4001,263,373,2,b,Std" this gives index 4001, Tmin 263.15 K, Tmax 373.15 K,
                    // aperture 2, BEST_WITH_CURRENT_OPTIC and description "Std".
                    if (rangeParams != null && rangeParams.Length > 4)
                    {
                        calRangeInfo = new Phantom_CalibrationRangeInfo();
                        calRangeInfo._cameraNativeResolution = cameraNativeResolution;

                        // The object joins the list before its fields are parsed. If a parse
                        // throws, Load exits and no list is returned at all.
                        allRanges.Add(calRangeInfo);

                        // Unlike the temperatures below, this int.Parse uses the current culture.
                        calRangeInfo._calibRangeIndex = int.Parse(rangeParams[0]);

                        double minKelvinTemp = AdjustKelvinTemperature(double.Parse(rangeParams[1], CultureInfo.InvariantCulture)); // if integer, adjust by a small fraction
                        double maxKelvinTemp = AdjustKelvinTemperature(double.Parse(rangeParams[2], CultureInfo.InvariantCulture)); // if integer, adjust by a small fraction

                        calRangeInfo._TminKelvin = minKelvinTemp;
                        calRangeInfo._TmaxKelvin = maxKelvinTemp;

                        calRangeInfo._apertureIndex = double.Parse(rangeParams[3], CultureInfo.InvariantCulture);

                        string congruence = rangeParams[4];

                        // Letters are matched exactly and case-sensitively: "B" falls through to
                        // the else branch.
                        if (congruence.CompareTo("b") == 0)
                        {
                            calRangeInfo._congruence = Phantom_CalibrationRangeCongruence.BEST_WITH_CURRENT_OPTIC;
                        }
                        else
                        if (congruence.CompareTo("a") == 0)
                        {
                            calRangeInfo._congruence = Phantom_CalibrationRangeCongruence.BEST_WITH_ALTERNATE_OPTIC;
                        }
                        else
                        if (congruence.CompareTo("g") == 0)
                        {
                            calRangeInfo._congruence = Phantom_CalibrationRangeCongruence.GOOD_WITH_SAME_OPTIC_TYPE;
                        }
                        else
                        if (congruence.CompareTo("w") == 0)
                        {
                            calRangeInfo._congruence = Phantom_CalibrationRangeCongruence.WRONG_GENERATED_WITH_DIFFERENT_OPTIC_TYPE;
                        }
                        else
                        {
                            calRangeInfo._congruence = Phantom_CalibrationRangeCongruence.WRONG_GENERATED_WITH_DIFFERENT_OPTIC_TYPE; // Should not matter
                        }
                    }

                    #endregion Process parameters

                    if (calRangeInfo != null && 
                        rangeParams.Length > 5)
                    {
                        string label = rangeParams[5];

                        calRangeInfo._description = label;
                    }
                }
            }

            return allRanges;
        }

        public int CalibRangeIndex
        {
            get 
            {
                return _calibRangeIndex;
            }
        }

        public double TminKelvin
        {
            get 
            {
                return _TminKelvin;
            }
        }

        public double TmaxKelvin
        {
            get 
            {
                return _TmaxKelvin;
            }
        }

        public double CalRange_MinC
        {
            get 
            {
                return TemperatureMath.ConvertTemperatureUnits(_TminKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
            }
        }

        public double CalRange_MaxC
        {
            get 
            {
                return TemperatureMath.ConvertTemperatureUnits(_TmaxKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
            }
        }

        /// <summary>
        /// Clamped to at most 0 °C: a Tmin of 373.15 K (100 °C) shows as 0, while 253.15 K (-20 °C)
        /// stays -20.
        /// </summary>
        public double DisplayRange_MinC
        {
            get 
            {
                double displayMinTempC = TemperatureMath.ConvertTemperatureUnits(_TminKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);

                if (displayMinTempC > 0)
                {
                    displayMinTempC = 0;
                }

                return displayMinTempC;
            }
        }

        public double DisplayRange_MaxC
        {
            get 
            {
                double displayMaxTempC = TemperatureMath.ConvertTemperatureUnits(_TmaxKelvin, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);

                return displayMaxTempC;
            }
        }

        public double ApertureIndex
        {
            get 
            {
                return _apertureIndex;
            }
        }

        public Phantom_CalibrationRangeCongruence Congruence
        {
            get 
            {
                return _congruence;
            }
        }

        string _description = string.Empty;
        public string Description
        {
            get
            {
                return _description;
            }
        }

        public Size Resolution
        {
            get
            {
                Size returnVal = new Size(640, 480);

                // Integer division picks the thousands digit, so 4001 gives 4 and 7002 gives 7.
                // Other types, or native widths other than 640 and 1024, keep 640x480.
                int rangeType = _calibRangeIndex / 1000;
    
                switch (rangeType)
                {
                case 4:
                    switch (_cameraNativeResolution.Width)
                    {
                    case 640:
                        {
                            returnVal = new Size(640, 480);
                            break;
                        }
                    case 1024:
                        {
                            returnVal = new Size(1024, 768);
                            break;
                        }
                    default:
                        break;
                    }

                    break;

                case 7:
                    switch (_cameraNativeResolution.Width)
                    {
                    case 640:
                        {
                            returnVal = new Size(640, 120);
                            break;
                        }
                    case 1024:
                        {
                            returnVal = new Size(384, 288);
                            break;
                        }
                    default:
                        break;
                    }
                    break;
                }

                return returnVal;
            }
        }

        public int FramesPerSecond
        {
            get
            {
                int returnVal = 60;

                // Uses the same index and width table as Resolution. For example, type 7 at native
                // width 1024 gives 120, and unmatched cases keep 60.
                int rangeType = _calibRangeIndex / 1000;

                switch (rangeType)
                {
                case 4:
                    switch (_cameraNativeResolution.Width)
                    {
                    case 640:
                        {
                            returnVal = 60;
                            break;
                        }
                    case 1024:
                        {
                            returnVal = 30;
                            break;
                        }
                    default:
                        break;
                    }

                    break;

                case 7:
                    switch (_cameraNativeResolution.Width)
                    {
                    case 640:
                        {
                            returnVal = 240;
                            break;
                        }
                    case 1024:
                        {
                            returnVal = 120;
                            break;
                        }
                    default:
                        break;
                    }
                    break;
                }

                return returnVal;
            }
        }

        public string GetDisplayLabel(TEMP_UNIT units)
        {
            double minTemp = TemperatureMath.ConvertTemperatureUnits(this.TminKelvin, TEMP_UNIT.KELVIN, units);
            double maxTemp = TemperatureMath.ConvertTemperatureUnits(this.TmaxKelvin, TEMP_UNIT.KELVIN, units);

            // For a 640-wide camera, index 4001, 253.15 K and 373.15 K in Celsius, the label is
            // "640x480 @ 60, (-20..100)".
            string label = "(" + minTemp.ToString("F0") + ".." + maxTemp.ToString("F0") + ")";

            return this.Resolution.Width + "x" + this.Resolution.Height + " @ " + this.FramesPerSecond + ", " + label;
        }

        int _calibRangeIndex;

        double _TminKelvin;
        double _TmaxKelvin;

        double _apertureIndex;

        Phantom_CalibrationRangeCongruence _congruence;

        Size _cameraNativeResolution;

        /// <summary>
        /// A whole number gets 0.15 added: 273 becomes 273.15, which is exactly 0 °C, while 273.5
        /// is left unchanged.
        /// </summary>
        private static double AdjustKelvinTemperature(double kelvinTemp)
        {
            if ((kelvinTemp % 1) == 0)
            {
                kelvinTemp += 0.15;
            }

            return kelvinTemp;
        }
    }
    #endregion Calibration range 
}
