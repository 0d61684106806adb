/*
 * Connects to a GigE thermal camera over its GenICam control and stream channels, runs
 * acquisition, and turns each raw frame into a 16-bit IR pixel array and, in fusion mode, a
 * visible-light byte buffer, both raised as events. Open calls Connect, which takes control,
 * configures the camera, sets the stream mode, reads calibration data, opens the stream channel
 * and subscribes FramePusher. Open then calls LoadCameraCharacteristics, which reads resolution,
 * range and frame rate from the first cached frame. Frame parsing and the calibration loader share
 * the fields for resolution, range index, frame rate and calibration data, and every header is
 * stamped with the stored emissivity, background temperature and transmission. Many of the
 * imaging-interface members only return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Selmetra.Thermography.GigE;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.SmartView.Base.Language;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class StreamingCamera_impl : StreamingCamera_Interface, Camera_Interface, EmissivityBGTempTransmission, IRImageRenderingInfo
    {
        private string _ipAddress = string.Empty;
        /// <summary>
        /// Stays (-1,-1) until ParseEngineHeader reads a recognised header or
        /// LoadCameraCharacteristics falls back to 320x240; FramePusher sizes its pixel array from
        /// this value.
        /// </summary>
        private Size _cameraNativeResolution = new Size(-1, -1);
        private string _currentRangeInfoString = string.Empty;

        public StreamingCamera_impl()
        { }
        public bool EngineIsConnected
        {
            get => _engineIsConnected;
            set => _engineIsConnected = value;
        }

        /// <summary>
        /// Connect reports its own failures by message box, so EngineIsConnected is the success
        /// signal. Characteristics are loaded after streaming has started so that FramePusher can
        /// cache a first frame for them to read.
        /// </summary>
        public bool Open(GEVCamera device)
        {
            try
            {
                Connect(device.Device);
                if (!EngineIsConnected)
                {
                    return false;
                }

                _camInfo = new CameraInfo();
                _camInfo.CameraSerialNumber = device.CameraSerial;
                _camInfo.IsConnected = true;
                _deviceInfo = device;
                _cameraNumber = 1;

                LoadCameraCharacteristics();

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
        public bool Open(SsdpDevice d) => false;
        public SsdpDevice CurrentConnectedDevice
        {
            get => null;
        }
        /// <summary>
        /// Always reports an Ethernet connection, whatever the real state, and ignores writes.
        /// </summary>
        public EngineState EngineState
        {
            get => EngineState.ENGINE_CONNECTED_ETHERNET;

            set{}
        }
        public Camera_RemoteControl_Interface RemoteControlInterface { get => null; }

        private void Connect(Selmetra.Thermography.GigE.GenICam_DiscoveredDevice device)
        {
            // Releases any earlier channels first, which also resets the stored stream mode to
            // IrOnly and clears the cached frame and range info.
            Disconnect();
            if (device == null)
            {
                MessageBox.Show(LanguageLookup.GetString("STREAMING_COULD_NOT_CONNECT"));
                return;
            }

            try
            {
                IPAddress controlChannelIP = new IPAddress(device.DiscoveryInfo.currentIP);
                string VID = GenICam_ControlChannelAgent.CreateCameraConnection(device.HostAddress, controlChannelIP.ToString());
                // The listener is looked up by the connection ID returned from
                // CreateCameraConnection; a null result means no control channel was set up.
                _controlListener = GenICam_ControlChannelAgent.GetListener(VID);

                if (_controlListener == null)
                {
                    MessageBox.Show(LanguageLookup.GetString("STREAMING_COULD_NOT_CONNECT"));
                    return;
                }

                // Control must be held before the camera can be configured; if another host holds
                // it, the connection stops here.
                bool gotControl = GetControl();
                if (!gotControl)
                {
                    MessageBox.Show(LanguageLookup.GetString("STREAMING_COULD_NOT_CONNECT") + ":\n" +
                                    LanguageLookup.GetString("STREAMING_ANOTHER_HOST_HAS_CONTROL") +
                                    "\n\n" +
                                    LanguageLookup.GetString("STREAMING_RECONNECT"));
                    return;
                }

                bool configured = Configure();
                if (!configured)
                {
                    MessageBox.Show(LanguageLookup.GetString("STREAMING_COULD_NOT_CONNECT"));
                    return;
                }

                EngineIsConnected = true;
                // Reassigning the property sends the stored mode to the camera now that a control
                // listener exists. Because Disconnect has just reset it, this always sends IrOnly
                // (mode 1).
                CurrentStreamMode = _currentStreamMode;
                // GetCalData is evaluated before the counter check, so it is tried up to three
                // times: x goes 2, 1, 0, and the third failure ends the loop.
                for (int x = 2; !GetCalData() && x > 0; x--) { }//note that the function will use the existing data if its better... (don't overwrite with blank data)
                _streamListener = _controlListener.OpenStreamChannel(device, 0);
                StartStreaming();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "!!!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Disconnect();
            }
        }

        private bool GetControl()
        {
            return _controlListener.GetControl();
        }

        private bool Configure()
        {
            // Passes 5000 as the number of frame transfer buffers.
            uint NUMBER_OF_FRAME_TRANSFER_BUFFERS = 5000;
            return _controlListener.Configure(NUMBER_OF_FRAME_TRANSFER_BUFFERS, 0);
        }

        private bool AcquisitionStart()
        {
            try
            {
                if (_controlListener.AcquisitionStart())
                {
                    // The flag is changed only when the camera accepts the command; exceptions
                    // give false.
                    streaming = true;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private bool AcquisitionStop()
        {
            try
            {
                if (_controlListener.AcquisitionStop())
                {
                    streaming = false;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private bool CalDataFromDevice(out byte[] calData)
        {
            calData = null;
            // Success is judged only by whether the listener returned a buffer.
            _controlListener.CalDataFromDevice(out calData);
            {
                if (calData == null)
                {
                    return false;
                }
            }

            return true;
        }

        private uint NegotiatePacketSize()
        {
            return 0x400005A4;
        }

        public StreamMode CurrentStreamMode
        {
            get
            {
                return (_currentStreamMode);
            }
            set
            {
                if (_controlListener != null)
                {
                    try
                    {
                        bool worked;

                        // StreamMode.IrOnly maps to camera mode 1; Fusion and any other value map
                        // to 3. The stored mode changes only if the camera accepts, and a failing
                        // call is swallowed.
                        switch (value)
                        {
                            case StreamMode.IrOnly:
                                worked = _controlListener.SetStreamMode(1);
                                break;

                            case StreamMode.Fusion:
                            default:
                                worked = _controlListener.SetStreamMode(3);
                                break;
                        }
                        if (worked)
                        {
                            _currentStreamMode = value;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // With no control listener the mode is only stored.
                    _currentStreamMode = value;
                }
            }
        }

        private void Disconnect()
        {
            // Acquisition is stopped and FramePusher unsubscribed before the stream channel
            // closes. The stream connection is closed before the control connection.
            if (streaming)
            {
                StopStreaming();
            }

            if (_streamListener != null)
            {
                GenICam_StreamChannelAgent.CloseCameraConnection(_streamListener.GenICam_Host_IPAddress);
                _streamListener = null;
            }

            if (_controlListener != null)
            {
                GenICam_ControlChannelAgent.CloseCameraConnection(_controlListener.GenICam_Host_IPAddress);
                _controlListener = null;
            }

            // Calibration data is kept, but range info is cleared so RangeInfo is rebuilt from the
            // next resolution and frame rate.
            _currentStreamMode = StreamMode.IrOnly;
            _localFrame = null;
            _rangeInfo = null;
            EngineIsConnected = false;
        }

        private void OnDisconnected()
        {
            MessageBox.Show("Connection to device lost.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            StopStreaming();
            Disconnect();
        }

        private void StartStreaming()
        {
            AcquisitionStart();
            _streamListener.ImageReceived += FramePusher;
            // The flag is set even if AcquisitionStart failed, so a later Disconnect still calls
            // StopStreaming.
            streaming = true;
        }

        private void StopStreaming()
        {
            AcquisitionStop();
            _streamListener.ImageReceived -= FramePusher;
            streaming = false;
        }

        /// <summary>
        /// The hardware value is nanoseconds since 2000-01-01 UTC. Integer division by 100 gives
        /// ticks, e.g. 1,550 ns becomes 15 ticks and the remaining 50 ns are dropped.
        /// </summary>
        private static DateTime GetDTCTime(ulong nanoseconds)
        {
            DateTime ORIGIN = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);       // value in hardware is relative to this origin

            // DateTime built using ticks, which have a resolution of 100 ns
            long ticks = (long)(nanoseconds / 100);
            return ORIGIN.AddTicks(ticks);
        }

        /// <summary>
        /// Frames shorter than 2000 bytes or with an unparsable header are dropped. Any exception
        /// is swallowed, so a bad frame is skipped without stopping the stream.
        /// </summary>
        public void FramePusher(object sender, uint frameNumber, GenICam_Utils.CompleteFrame frame)
        {
            try
            {
                StreamingHeaderHandler.StreamingHeader streamingHeader = new StreamingHeaderHandler.StreamingHeader();
                if (frame.Frame == null || frame.Frame.Length < 2000) { return; }
                if (!ParseHeader(ref streamingHeader, frame.Frame, frame.TimeStamp)) { return; }
                // Allocated after ParseHeader, which may just have updated the resolution from
                // this frame's header.
                ushort[,] pixelArray = new ushort[_cameraNativeResolution.Width, _cameraNativeResolution.Height];

                // Only the first frame is cached; GetCurrentResolutionRangeFPS reads its header
                // during LoadCameraCharacteristics.
                if (_localFrame == null) { _localFrame = frame.Frame; }

                // Pixels are decoded only when there is an IR subscriber. The visible frame is
                // raised only after the IR frame, and only in Fusion mode.
                if (IRImageReceived != null && GetIRPixelArray(frame.Frame, ref pixelArray))
                {
                    IRDataFrame_Streaming irdf = IRDataFrame_Streaming.New((int)frameNumber,
                                                                                    frame.TimeStamp,
                                                                                    streamingHeader,
                                                                                    pixelArray);
                    IRImageReceived?.Invoke(this, (int)frameNumber, StreamingFrameType.IRFrame, irdf);
                    if (VisibleImageReceived != null && CurrentStreamMode == StreamMode.Fusion)
                    {
                        byte[] vl = null;
                        if (ConvertBuffToVL(frame.Frame, ref vl))
                        {
                            VisibleDataFrame_Streaming dvlf = VisibleDataFrame_Streaming.New((int)frameNumber,
                                                                                            frame.TimeStamp,
                                                                                            streamingHeader,
                                                                                            vl);

                            VisibleImageReceived?.Invoke(this, (int)frameNumber, StreamingFrameType.VisibleFrame, dvlf);
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        private bool ConvertBuffToVL(byte[] frame, ref byte[] result)
        {
            try
            {
                // The IR part is width × (height + 1) 16-bit values. For 320x240 that is 320 × 241
                // × 2 = 154,240 bytes, and all bytes after it are returned as the visible image.
                int irFrameSize = _cameraNativeResolution.Width * (_cameraNativeResolution.Height + 1) * 2; //the +1 row is the spotmeter values
                if (frame.Length < irFrameSize) { return false; }
                result = new byte[frame.Length - irFrameSize];
                Buffer.BlockCopy(frame, irFrameSize, result, 0, result.Length); //'result' is the visible light only part of the frame...
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reading starts columns × 2 bytes in, so the first row's worth of bytes is skipped. Each
        /// pixel is a little-endian 16-bit value, e.g. bytes 0x34, 0x12 give 0x1234. A frame too
        /// short for the array throws, and the method returns false.
        /// </summary>
        private bool GetIRPixelArray(byte[] frame, ref ushort[,] result)
        {
            try
            {
                int rows = result.GetLength(1);
                int columns = result.GetLength(0);
                int index = columns * 2;
                for (int yindex = 0; yindex < rows; yindex++)
                {
                    for (int xindex = 0; xindex < columns; xindex++)
                    {
                        result[xindex, yindex] = (ushort)(frame[index] + (frame[index + 1] << 8));
                        index += 2;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ParseHeader(ref StreamingHeaderHandler.StreamingHeader header, byte[] frame, DateTime timestamp)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(frame))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        // BinaryReader reads little-endian, so the first four bytes form the magic
                        // number compared in ParseEngineHeader.
                        Int32 magicNumber = reader.ReadInt32();
                        {
                            // ParseEngineHeader returns true for any magic number and leaves the
                            // header untouched when it does not match. The cached resolution,
                            // frame rate and range are therefore copied in only when its reads
                            // throw.
                            if (!ParseEngineHeader(magicNumber, ref header, reader))
                            {
                                header.irWidth = (UInt16)_cameraNativeResolution.Width;
                                header.irHeight = (UInt16)_cameraNativeResolution.Height;
                                header.frameRate = (UInt16)_currentFPS;
                                header.currentRange = (UInt16)_currentRange;
                            }
                            header.visHeight = 480;
                            header.visWidth = 640;
                            // If no range info exists yet, CurrentRangeInfo is null and the
                            // resulting exception makes ParseHeader return false, so FramePusher
                            // drops frames until calibration data has loaded.
                            header.tmin = (float)CurrentRangeInfo.TminKelvin;
                            header.tmax = (float)CurrentRangeInfo.TmaxKelvin;
                            header.palette = 0;
                            header.objDistance = 0;
                            header.pathTemp = 50;
                            // The current emissivity, background temperature (kelvin) and
                            // transmission set through the EBT methods are stamped into every
                            // frame header.
                            header.emissivity = (float)_emissivity;
                            header.ambTemp = (float)_backgroundTempK;
                            header.tauP = _transmission;
                            header.span = 1;
                            header.level = 1;
                            header.cameraFamily = 9;
                            header.modelNumber = ModelNumber;
                            header.camera_name = new Char[] { 'i', 'r', 'c', 'a', 'm', ' ', 't', 'i', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ' };
                            header.lens_name = new Char[] { 'i', 'r', 'c', 'a', 'm', ' ', 't', 'i', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ' };
                            header.lens_spec = new Char[] { 'i', 'r', 'c', 'a', 'm', ' ', 't', 'i', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ' };
                            header.lens_sn = new Char[] { 'i', 'r', 'c', 'a', 'm', ' ', 't', 'i', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ' };
                            // Indexes the calibration ranges by the current range; an index past
                            // the list throws and the frame is rejected.
                            header.calibrationRangeInfo = _calData.calRangesInfo[(int)_currentRange];
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private bool ParseEngineHeader(Int32 magicNumber, ref StreamingHeaderHandler.StreamingHeader header, BinaryReader reader)
        {
            try
            {
                if (magicNumber == 0x4D495201)
                {
                    // The engine block starts at byte 416. Version and length fields and the
                    // picture-in-picture offsets are read only to advance the reader.
                    reader.BaseStream.Seek(416, SeekOrigin.Begin);
                    reader.ReadInt32();//minVersion;
                    reader.ReadInt32();//majVersion;
                    reader.ReadInt32();//headerLength;
                    header.fusion_x_Start = reader.ReadUInt16();
                    header.fusion_y_Start = reader.ReadUInt16();
                    header.fusion_x_Stop = reader.ReadUInt16();
                    header.fusion_y_Stop = reader.ReadUInt16();
                    header.border_x = reader.ReadUInt16();
                    header.border_y = reader.ReadUInt16();
                    reader.ReadInt32();//pipX;
                    reader.ReadInt32();//pipY;
                    UInt32 irregion_size = reader.ReadUInt32();
                    UInt32 status = reader.ReadUInt32();
                    // Bits 24–31 hold the frame rate, bits 12–23 the width and bits 0–11 the
                    // height. For example, 0x091400F0 gives 9 fps at 320x240.
                    header.irWidth = (ushort)((irregion_size & 0x00fff000) >> 12);
                    header.irHeight = (ushort)(irregion_size & 0xfff);
                    header.frameRate = (ushort)((irregion_size & 0xff000000) >> 24);
                    // Bits 4–7 of the status word hold the range number counted from 1;
                    // subtracting 1 makes it a zero-based index, e.g. 0x10 gives range 0.
                    header.currentRange = (ushort)(((status & 0xf0) >> 4) - 1);

                    // Writes the parsed values into shared state, so later frames, pixel arrays
                    // and range info use them.
                    _cameraNativeResolution.Width = header.irWidth;
                    _cameraNativeResolution.Height = header.irHeight;
                    _currentFPS = header.frameRate;
                    _currentRange = header.currentRange;
                }
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Parses the first run of digits in the device's model name, e.g. a name containing 320
        /// gives 320; a name with no digits makes int.Parse throw.
        /// </summary>
        public UInt16 ModelNumber { get => (UInt16)int.Parse(Regex.Match(_deviceInfo.Device.DiscoveryInfo.ModelName, @"\d+").Value, NumberFormatInfo.InvariantInfo); }

        private bool GetCurrentResolutionRangeFPS()
        {
            // Needs an active stream and the first cached frame. While none has arrived, it sleeps
            // 100 ms and returns false so the caller's retry loop waits.
            if (_streamListener == null || !streaming)
            {
                return false;
            }

            try
            {
                if (_localFrame == null)
                {
                    Thread.Sleep(100);
                    return false;
                }
                using (MemoryStream ms = new MemoryStream(_localFrame))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        Int32 magicNumber = reader.ReadInt32();

                        StreamingHeaderHandler.StreamingHeader s = new StreamingHeaderHandler.StreamingHeader();
                        // Parsed only for its side effect on the shared resolution, frame rate and
                        // range fields; the local header is discarded.
                        ParseEngineHeader(magicNumber, ref s, reader);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void LoadCameraCharacteristics()
        {
            // The check runs before the counter, giving up to 11 attempts of about 100 ms each
            // while waiting for a frame. Each failed attempt sets a fallback of 320x240, range 0
            // and 9 fps, which a later successful parse overwrites.
            for (int x = 10; !GetCurrentResolutionRangeFPS() && x > 0; x--)
            {
                //This is a little ridiculous, but it worked
                _cameraNativeResolution = new Size(320, 240);
                _currentRange = 0;
                _currentFPS = 9; //max_range, fps
            }
            // Fetched here only if Connect's attempts left no calibration data.
            if (_calData == null) { for (int x = 2; !GetCalData() && x > 0; x--) { } }//note that the function will use the existing data if its better... (don't overwrite with blank data)
            if (RangeInfo != null)
            {
                var currentRange = this.CurrentRangeInfo;
                Dump(RangeInfo);
            }
        }

        private void Dump(List<CalibrationRangeInfo_Interface> rangeInfo)
        {
            foreach (var info in rangeInfo)
            {
            }
        }

        public StreamingDevice SelfIdentify() => StreamingDevice.GigE;

        /// <summary>
        /// Returns true unless Disconnect throws.
        /// </summary>
        public bool Close()
        {
            try
            {
                Disconnect();
                return true;
            }
            catch
            {
            }

            return false;
        }

        public GEVCamera CurrentConnectedGEVCamera
        {
            get => _deviceInfo;
        }

        public CameraInfo_Interface GetCameraInfo(string cameraIpAddress = null, Action<string> writeLine = null)
        {
            return _camInfo;
        }

        /// <summary>
        /// Built lazily from the current resolution, frame rate and calibration data, and cached
        /// until Disconnect clears it; it stays null while no calibration data exists.
        /// </summary>
        public List<CalibrationRangeInfo_Interface> RangeInfo
        {
            get
            {
                if (_rangeInfo == null && _calData != null)
                {
                    _rangeInfo = Streaming_CalibrationRangeInfo.Load(_cameraNativeResolution, _currentFPS, _calData);
                }

                return _rangeInfo;
            }
        }

        public StreamMode[] SupportedStreamModes
        {
            get
            {
                List<StreamMode> lsRet = new List<StreamMode>();
                // The CameraInfo property in this class always returns null, so the switch takes
                // the default branch and the result here is an empty array.
                switch (this.CameraInfo?.IRCameraFamily)
                {
                    case IR_CAMERA_FAMILY.Dongle:
                        lsRet.Add(StreamMode.IrOnly);
                        break;
                    case IR_CAMERA_FAMILY.GEMINI:
                    case IR_CAMERA_FAMILY.Orion:
                        lsRet.Add(StreamMode.IrOnly);
                        lsRet.Add(StreamMode.Fusion);
                        break;
                    default:
                        break;
                }
                return lsRet.ToArray();
            }
        }

        bool GetCalData()
        {
            // The earlier calibration data is held so that a failed read keeps it; _calData is
            // replaced only after every range has been parsed.
            CALIBRATION_DATA_VGPB calData_placeholder = null;//don't overwrite existing data with bad data
            if (_calData != null)
            {
                calData_placeholder = _calData;
            }
            try
            {
                byte[] buffer = null;
                if (!CalDataFromDevice(out buffer))
                {
                    return false;
                }

                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        CALIBRATION_DATA_VGPB calData = new CALIBRATION_DATA_VGPB();
                        calData.cameraCalibrationDate = new CALIBRATION_DATE();
                        // The calibration date is set to today's local date, not read from the
                        // device.
                        calData.cameraCalibrationDate.calibrationYear4Digits = DateTime.Now.Year;
                        calData.cameraCalibrationDate.calibrationMonth = DateTime.Now.Month;
                        calData.cameraCalibrationDate.calibrationDay = DateTime.Now.Day;
                        calData.cameraCalibrationDate.calibrationRun = 1;
                        reader.ReadInt32();//firmwareRevision;
                        reader.ReadInt32();//hardwareRevision;
                        Int32 calRangeCount = reader.ReadInt32();
                        Int32 fpaTemperaturePolynomialCorrectionOrder = reader.ReadInt32();
                        // Rejects implausible data without touching _calData: more than 100
                        // ranges, or a polynomial order outside 10–2000.
                        if (100 < calRangeCount || fpaTemperaturePolynomialCorrectionOrder < 10 || fpaTemperaturePolynomialCorrectionOrder > 2000)//calRangeCount and fpaTemperaturePolynomialCorrectionOrder
                        {
                            return false;
                        }

                        for (int i = 0; i < calRangeCount; i++)
                        {
                            CALIBRATION_RANGE_INFO_VGPB calRangeInfo = new CALIBRATION_RANGE_INFO_VGPB();
                            calRangeInfo.calRangeIndex = i;
                            calRangeInfo.maxCalRangeIndex = calRangeCount - 1;
                            //getting data here mattters...
                            calRangeInfo.calRangeMinTempC = reader.ReadSingle();
                            calRangeInfo.calRangeMaxTempC = reader.ReadSingle();
                            calRangeInfo.minDisplayableTempC = reader.ReadSingle();
                            // When a range's minimum calibration temperature is above 0 °C, the
                            // displayable minimum is forced to 0 instead of the value read.
                            if (calRangeInfo.calRangeMinTempC > 0)
                            {
                                calRangeInfo.minDisplayableTempC = 0;
                            }
                            calRangeInfo.maxDisplayableTempC = reader.ReadSingle();
                            calRangeInfo.minManualPaletteSpanDegreesC = reader.ReadSingle();//used to bound things!!!
                            calRangeInfo.minAutoPaletteSpanDegreesC = reader.ReadSingle();
                            UInt32 uInverseCurveCount = reader.ReadUInt32();
                            for (UInt32 uiInverse = 0; uiInverse < uInverseCurveCount; uiInverse++)
                            {
                                GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB uinverseCurve = new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB();
                                uinverseCurve.U0 = (float)reader.ReadSingle();
                                uinverseCurve.U1 = (float)reader.ReadSingle();
                                uinverseCurve.U2 = (float)reader.ReadSingle();
                                uinverseCurve.startTempC = (float)reader.ReadSingle();
                                uinverseCurve.endTempC = (float)reader.ReadSingle();
                                calRangeInfo.geminiUInverseCurves.Add(uinverseCurve);
                            }
                            // Each range reserves room for 11 curves of 5 floats each. The unused
                            // slots are read and discarded, e.g. 3 curves leave 8 × 5 = 40 floats
                            // (160 bytes) to skip before the next range.
                            Int32 maxuInverseCount = 11;
                            UInt32 bytesPerUInverse = 5;
                            UInt32 bytesToSkip = ((UInt32)maxuInverseCount - uInverseCurveCount) * bytesPerUInverse;
                            while (bytesToSkip > 0)
                            {
                                bytesToSkip--;
                                var unused = reader.ReadSingle();
                            }
                            calData.calRangesInfo.Add(calRangeInfo);
                        }
                        _calData = calData;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                if (calData_placeholder != null)
                {
                    _calData = calData_placeholder;
                }
                return false;
            }
        }

        public CalibrationRangeInfo_Interface CurrentRangeInfo
        {
            get
            {
                // Returns the range at the current index, or the first one if that entry is null.
                // An index out of range throws and is caught, giving null.
                CalibrationRangeInfo_Interface ret = null;
                try
                {
                    if (RangeInfo != null)
                    {
                        ret = RangeInfo[(int)_currentRange];
                        if (ret == null)
                        {
                            ret = RangeInfo.FirstOrDefault();
                        }
                    }
                }
                catch (Exception e)
                {
                    //this is a rare condition...
                }
                return ret;
            }
            // Writes are ignored; the range follows the camera header.
            set
            {
                //nothing should go in here...
            }
        }

        public EmissivityBGTempTransmission EBT
        {
            get { return this; }
        }

        public double GetEmissivity()
        {
            return _emissivity;
        }

        /// <summary>
        /// Stored without validation and copied into each later frame header.
        /// </summary>
        public double SetEmissivity(double newEmissivity)
        {
            _emissivity = newEmissivity;
            return _emissivity;
        }

        public double GetBackgroundTemp(TEMP_UNIT desiredTempUnits)
        {
            switch (desiredTempUnits)
            {
                case TEMP_UNIT.CELSIUS:
                    return TemperatureMath.ConvertTemperatureUnits(_backgroundTempK, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                case TEMP_UNIT.FAHRENHEIT:
                    return TemperatureMath.ConvertTemperatureUnits(_backgroundTempK, TEMP_UNIT.KELVIN, TEMP_UNIT.FAHRENHEIT);
                default://assume Kelvin
                    return _backgroundTempK;
            }
        }

        /// <summary>
        /// The value is stored in kelvin but returned in the caller's units. The default 293.15 K
        /// is 20 °C.
        /// </summary>
        public double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits)
        {
            switch (newBgTempUnits)
            {
                case TEMP_UNIT.CELSIUS:
                    _backgroundTempK = TemperatureMath.ConvertTemperatureUnits(newBgTemp, TEMP_UNIT.CELSIUS, TEMP_UNIT.KELVIN);
                    return newBgTemp;
                case TEMP_UNIT.FAHRENHEIT:
                    _backgroundTempK = TemperatureMath.ConvertTemperatureUnits(newBgTemp, TEMP_UNIT.FAHRENHEIT, TEMP_UNIT.KELVIN);
                    return newBgTemp;
                default://assume Kelvin
                    _backgroundTempK = newBgTemp;
                    return _backgroundTempK;
            }
        }

        public float GetTransmissionCorrectionCoefficient()
        {
            return _transmission;
        }

        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff)
        {
            _transmission = transmissionCorrectionCoeff;
            return _transmission;
        }

        /// <summary>
        /// These conversions are not provided here and always return NaN.
        /// </summary>
        public double GetTemperatureValueUnderDifferentAssumptions(double temperatureC, double origEmiss, double origBGTemp, double origTransmission, double newEmiss, double newBGTemp, double newTransmission)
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

        public IRImageRenderingInfo ImageRendering
        {
            get { return this; }
        }

        public MarkersCollection Markers
        {
            get { return null; }
        }

        public CalibrationInfo CalInfo
        {
            get { return null; }
        }

        public IRImageInfo ImageInfo
        {
            get { return null; }
        }

        public IRCameraInfo CameraInfo
        {
            get { return null; }
        }

        public IRPalette Palette
        {
            get { return null; }
        }

        public DateTime Timestamp
        {
            get { return DateTime.Now; }
        }

        public bool HasEmbeddedControlImage
        {
            get { return false; }
        }

        public bool HasEmbeddedControlMovie
        {
            get { return false; }
        }

        public Bitmap ThumbnailSourceControlImage
        {
            get { return null; }
            set { }
        }

        public bool PIPMode
        {
            get { return false; }
            set { }
        }

        public int BlendingLevel
        {
            get
            {
                return _blendingLevel;
            }
            set
            {
                // Values outside 0–255 are ignored and the previous level is kept; the default is
                // 255.
                if (value <= 255 && value >= 0) _blendingLevel = value;
            }
        }

        public bool IsPIPModeSupported
        {
            get { return false; }
        }

        public bool IsPIPModeRequired
        {
            get { return false; }
        }

        public bool IsFSModeRequired
        {
            get { return false; }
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
            get { return false; }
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

        public double GetRangeFinderDistanceInMeters(bool forceNewReading)
        {
            return 0.0;
        }

        public double Autofocus(int focusingMode = 0)
        {
            return 0.0;
        }

        bool _engineIsConnected = false;
        GEVCamera _deviceInfo;
        CameraInfo _camInfo;

        UInt32 _droppedFrames = 0;
        CALIBRATION_DATA_VGPB _calData = null;
        /// <summary>
        /// A zero-based index into the calibration ranges, taken from the frame header.
        /// </summary>
        UInt32 _currentRange = 0;
        UInt32 _currentFPS = 0;
        List<CalibrationRangeInfo_Interface> _rangeInfo = null;
        CALIBRATION_DATA_VGPB _calibrationData;
        StreamMode _currentStreamMode = StreamMode.IrOnly;
        /// <summary>
        /// The first frame received after connecting, read by GetCurrentResolutionRangeFPS;
        /// Disconnect clears it.
        /// </summary>
        byte[] _localFrame;
        GenICam_ControlChannelListener _controlListener;
        GenICam_StreamChannelListener _streamListener;
        /// <summary>
        /// True while FramePusher is subscribed; Disconnect checks it to decide whether streaming
        /// must be stopped first.
        /// </summary>
        bool streaming;

        private int _blendingLevel = 255;
        private UInt32 _cameraNumber = 0xFFFFFFFF;
        private double _emissivity = 1.0;
        private double _backgroundTempK = 293.15;
        private float _transmission = 1.0F;
        private readonly CultureInfo _usCulture = CultureInfo.GetCultureInfo("en-US");

        public event ImageReceivedEventHandler ImageReceived;
        /// <summary>
        /// Raised once per accepted frame from FramePusher, before VisibleImageReceived.
        /// </summary>
        public event IRFrameReceivedEventHandler IRImageReceived;
        public event VisibleFrameReceivedEventHandler VisibleImageReceived;
    }
}
