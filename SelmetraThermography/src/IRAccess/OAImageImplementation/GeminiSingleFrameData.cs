/*
 * Turns one raw capture, plus an optional higher-resolution copy, into an IRDataFrame. New stores
 * the base bytes, picks 320 × 240 or 640 × 480 from their length, and parses the protobuf header
 * held in the first row; the enhanced bytes are only stored. Pixels are decoded in
 * GetIRDataFrameForSingleFrame, which prefers the enhanced copy, falls back to the base frame, and
 * copies the calibration range, distance reading and palette scaling from the parsed header. The
 * built frame is not kept, so each call decodes the bytes again and returns a new object.
 */
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using ProtoBuf;
using System;
using System.IO;
using System.Linq;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// FrameData_Gemini
    /// loaded from Gemini_320source - 153600/154240       Gemini_640source - 614400/615680
    /// </summary>
    public class GeminiSingleFrameData : SingleFrameDataProvider
    {
        private IRDataFrame_Gemini _dataFrame = null;
        private int _frameWidth = 0;
        private int _frameHeight = 0;
        private byte[] _rawData_baseFrame = null;       // Gemini_320source - 153600/154240       Gemini_640source - 614400/615680
        private byte[] _rawData_EnhancedFrame = null;
        private byte[] _frameHeader = null;
        private ATTACHMENT_DATA_VGPB _headerAsAttachment = null;

        #region Class const

        // Gemini 320: 153600 - width =  320, height =  240
        // Gemini 640: 614400 - width =  640, height =  480
        private const int _FrameSize_320Source = 320 * 240 * sizeof(UInt16);
        /// <summary>
        /// The complete size adds one header row of 320 × 2 = 640 bytes, giving 153600 + 640 =
        /// 154240; the 640 source likewise adds 640 × 2 = 1280 bytes to 614400.
        /// </summary>
        private const int _FrameSize_Complete_320Source = _FrameSize_320Source + 640;
        private const int _FrameSize_640Source = 640 * 480 * sizeof(UInt16);
        private const int _FrameSize_Complete_640Source = _FrameSize_640Source + 1280;

        #endregion

        /// <summary>
        /// A null base array leaves the size at 0 and parses no header; a null enhanced array only
        /// means the base frame is used later.
        /// </summary>
        public static GeminiSingleFrameData New(byte[] rawData_baseFrame, byte[] rawData_EnhancedFrame)
        {
            GeminiSingleFrameData newobj = new GeminiSingleFrameData();
            newobj.Load(rawData_baseFrame);
            if (rawData_EnhancedFrame != null)
            {
                newobj.LoadEnhancedFrame(rawData_EnhancedFrame);
            }

            return newobj;
        }

        private GeminiSingleFrameData() { }

        private bool Load(byte[] rawData)
        {
            bool loaded = false;
            if (rawData != null)
            {
                _rawData_baseFrame = rawData;
                // Any other length leaves width and height at 0 and parses no header, yet the load
                // is still reported as done.
                switch (_rawData_baseFrame.Length)
                {
                    case _FrameSize_320Source:
                    case _FrameSize_Complete_320Source:
                        _frameWidth = 320;
                        _frameHeight = 240;
                        // The header is parsed even for the exact pixel-only sizes; then the first
                        // row of pixels is read as the header, and if it does not deserialize the
                        // fallback header is used.
                        Load_Frame_header(_rawData_baseFrame, _frameWidth, _frameHeight);
                        break;
                    case _FrameSize_640Source:
                    case _FrameSize_Complete_640Source:
                        _frameWidth = 640;
                        _frameHeight = 480;
                        Load_Frame_header(_rawData_baseFrame, _frameWidth, _frameHeight);
                        break;
                }
                loaded = true;
            }
            return loaded;
        }

        private bool Load_Frame_header(byte[] rawData, int width, int height)
        {
            bool loaded = false;
            if (rawData != null)
            {
                // The header block is width × 2 bytes: 640 for the 320 source and 1280 for the 640
                // source.
                EndianBinaryReader embr = new EndianBinaryReader(rawData);
                embr.LittleEndian = true;

                // skip 2-bytes for each row, we assume that the data is the same size as the base width,
                // header is put at the beginning, and the raw data size is equal or greater than that. 
                this._frameHeader = embr.ReadBytes(width * sizeof(UInt16));

                // protobuf-net library can't stand to a block of zeroes, so let's try to find out
                // the real end of the meaningful header bytes
                int endOfRealHeader = this._frameHeader.Length - 1;
                // Walks back over trailing zero bytes and stops at index 0, so at least one byte
                // is kept; for example a 640-byte header whose last non-zero byte is at index 57
                // gives a 58-byte realHeader.
                for (; 0 < endOfRealHeader && this._frameHeader[endOfRealHeader] == 0; endOfRealHeader--) ;

                byte[] realHeader = new byte[endOfRealHeader + 1];
                int realHeaderIdx;
                for (realHeaderIdx = 0; realHeaderIdx < realHeader.Length; realHeaderIdx++)
                    realHeader[realHeaderIdx] = this._frameHeader[realHeaderIdx];

                System.IO.MemoryStream s = new System.IO.MemoryStream(realHeader);
                try
                {
                    // protobuf-net reads the trimmed bytes as an ATTACHMENT_DATA_VGPB message.
                    object obj = Serializer.NonGeneric.Deserialize(typeof(ATTACHMENT_DATA_VGPB), s);
                    _headerAsAttachment = (ATTACHMENT_DATA_VGPB)obj;
                    // The byte cast keeps only the low eight bits of calRangeIndex, so 257 becomes
                    // 1. A message without imageInfo throws on this line and ends up in the catch.
                    _headerAsAttachment.imageInfo.calRangeIndex = (byte)_headerAsAttachment.imageInfo.calRangeIndex;

                }
                catch (System.Exception)
                {
                    // On any deserialization failure a blank header with calibration range 0 is
                    // built, so later reads of imageInfo find an object; its distance reading and
                    // palette scaling are whatever a new THERMAL_IMAGE_INFO_DATA_VGPB holds.
                    _headerAsAttachment = new ATTACHMENT_DATA_VGPB();
                    _headerAsAttachment.imageInfo = new THERMAL_IMAGE_INFO_DATA_VGPB();
                    _headerAsAttachment.imageInfo.calRangeIndex = 0;
                }
                s.Close();
                loaded = true;
            }
            return loaded;
        }

        /// <summary>
        /// Returns width × height little-endian 16-bit values, or null for a null array.
        /// </summary>
        private UInt16[,] Load_Frame_Pixels(byte[] rawData, int width, int height)
        {
            UInt16[,] rawDataFrameArray = null;
            if (rawData != null)
            {
                // Only a buffer longer than the pixel block has a header to skip: 154240 bytes
                // skip 640 and then read 153600, while exactly 153600 bytes are read from offset
                // 0. The skip also stores the same first row into _frameHeader again.
                EndianBinaryReader embr = new EndianBinaryReader(rawData);
                embr.LittleEndian = true;

                // skip 2-bytes for each row, we assume that the data is the same size as the base width,
                // header is put at the beginning, and the raw data size is equal or greater than that. 
                if (rawData.Length > width * height * sizeof(UInt16))
                    this._frameHeader = embr.ReadBytes(width * sizeof(UInt16));
                // the rest is a pure IR pixel data array
                rawDataFrameArray = embr.ReadUInt16Array(width, height);
            }
            return rawDataFrameArray;
        }

        /// <summary>
        /// Only keeps the reference; the enhanced bytes are decoded in
        /// GetIRDataFrameForSingleFrame.
        /// </summary>
        private bool LoadEnhancedFrame(byte[] rawData)
        {
            bool loaded = false;
            if (rawData != null)
            {
                this._rawData_EnhancedFrame = rawData;
                loaded = true;
            }
            return loaded;
        }

        private UInt16[,] LoadEnhancedFrame_pixels(byte[] rawData, int sensorWidth, int sensorHeight)
        {
            UInt16[,] rawDataFrameArray = null;
            if (rawData != null)
            {
                // Tries twice the sensor size first: for 320 × 240 that is 640 × 480 and needs 640
                // × 480 × 2 = 614400 bytes. A shorter buffer is read at 320 × 240 instead, and no
                // header is skipped either way.
                int width = sensorWidth * 2;
                int height = sensorHeight * 2;
                if (rawData.Length < width * height * 2)
                {
                    width = sensorWidth;
                    height = sensorHeight;
                }
                EndianBinaryReader embr = new EndianBinaryReader(rawData);
                embr.LittleEndian = true;
                rawDataFrameArray = embr.ReadUInt16Array(width, height);
            }
            return rawDataFrameArray;
        }

        #region GetIRDataFrameForSingleFrame

        /// <summary>
        /// frameIndex is not read, and the returned frame always has index 0. The result is null
        /// when neither buffer yields pixels.
        /// </summary>
        public IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            if (this._dataFrame == null)
            {
                // Use the enhanced pixel data if present
                UInt16[,] rawDataFrameArray = LoadEnhancedFrame_pixels(_rawData_EnhancedFrame, _frameWidth, _frameHeight);

                if (rawDataFrameArray != null) // If we got the pixeldata go on...
                {
                    _dataFrame = new IRDataFrame_Gemini();
                    _dataFrame._pixelData = PixelUtilities.ConvertToInt32Array(rawDataFrameArray);
                    _dataFrame.frameIndex = 0;
                    // The size comes from the decoded array, so a doubled enhanced frame reports
                    // 640 × 480 for a 320 × 240 sensor.
                    _dataFrame.irDataWidth = _dataFrame._pixelData.GetLength(0);
                    _dataFrame.irDataHeight = _dataFrame._pixelData.GetLength(1);
                    // These reads need the header parsed in Load, which happens only for the four
                    // known lengths.
                    _dataFrame.CalRangeIndex = _headerAsAttachment.imageInfo.calRangeIndex;
                    _dataFrame._distanceReading = _headerAsAttachment.imageInfo.distanceReading;
                    _dataFrame._cameraPaletteScaling = _headerAsAttachment.imageInfo.cameraPaletteScaling;
                }
                else
                {
                    // If no EnhancedpixelData has been loaded, read the raw one
                    UInt16[,] rawData = Load_Frame_Pixels(_rawData_baseFrame, _frameWidth, _frameHeight);
                    if (rawData != null) // If we got the pixeldata go on...
                    {
                        _dataFrame = new IRDataFrame_Gemini();
                        // Convert to int-Matrix
                        _dataFrame._pixelData = PixelUtilities.ConvertToInt32Array(rawData);
                        _dataFrame.frameIndex = 0;
                        // The base frame is read at sensor size, so the stored width and height
                        // match the array.
                        _dataFrame.irDataWidth = _frameWidth;
                        _dataFrame.irDataHeight = _frameHeight;
                        _dataFrame.CalRangeIndex = _headerAsAttachment.imageInfo.calRangeIndex;
                        _dataFrame._distanceReading = _headerAsAttachment.imageInfo.distanceReading;
                        _dataFrame._cameraPaletteScaling = _headerAsAttachment.imageInfo.cameraPaletteScaling;
                    }
                }
            }

            IRDataFrame_Gemini result = _dataFrame;
            // Clearing the field means the null check above always passes, so every call rebuilds
            // the frame and each caller gets its own object.
            _dataFrame = null;

            return result;
        }
        #endregion
    }

    /// <summary>
    /// IRDataFrame_Gemini
    /// </summary>
    public class IRDataFrame_Gemini : IRDataFrame
    {
        #region Implement IRDataFrame

        public IRDataFrame_Gemini() { }
        public int FrameIndex
        { get { return this.frameIndex; } }
        public int IRDataWidth
        { get { return this.irDataWidth; } }
        public int IRDataHeight
        { get { return this.irDataHeight; } }

        public IR_DATA_FORMAT IRDataFormat
        { get { return IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_PDATA_U16; } }

        public int IRScaleFactor
        { get { return 1; } }
        public float CapturedEmissivity
        { get { return 1.0f; } }
        public float CapturedBackgroundTempC
        { get { return -274.15f; } }
        public float CapturedTransmissionFactor
        { get { return 1.0f; } }
        public int[,] PixelData
        { get { return this._pixelData; } }

        // Gemini Image can contain several, different calibration 
        // data sets. This field points out to the index
        private int _calRangeIndex = 0;
        /// <summary>
        /// Set by the provider from the header's calRangeIndex.
        /// </summary>
        public int CalRangeIndex
        {
            get { return this._calRangeIndex; }
            set { this._calRangeIndex = value; }
        }
        public DISTANCE_READING DistanceReading
        { get { return this._distanceReading; } }

        public FRAME_PALETTESCALE_RANGE CameraPaletteScaling
        { get { return this._cameraPaletteScaling; } }

        #endregion

        /// <summary>
        /// Public fields written directly by GeminiSingleFrameData; the interface properties read
        /// frameIndex, the sizes, pixels, distance and palette from them.
        /// </summary>
        public int frameIndex = 0;
        public int irDataWidth = 0;
        public int irDataHeight = 0;
        public IR_DATA_FORMAT irDataFormat;
        public int irScaleFactor;
        public float capturedEmissivity = 0.0f;
        public float capturedBackgroundTempC = 0.0f;
        public float capturedTransmissionFactor;
        public int[,] _pixelData = null;
        public DISTANCE_READING _distanceReading = null;
        public FRAME_PALETTESCALE_RANGE _cameraPaletteScaling = null;
    }
}
