/*
 * Builds an IR data frame from a fixed 102 × 77 block of one-byte samples. New creates the
 * provider and unpacks the bytes into a ushort grid straight away. GetIRDataFrameForSingleFrame
 * later widens that grid to ints, wraps it in an IRDataFrame_ComboTool and keeps it, so every
 * later call returns the same object. The frame type reports fixed capture parameters and carries
 * no distance reading or palette scaling.
 */
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// FrameData_ComboTool
    /// </summary>
    public class FrameData_ComboTool : SingleFrameDataProvider
    {
        private IRDataFrame_ComboTool _dataFrame = null;
        private ushort[,] _pixels = null;
        private ushort[,] _pixels_Enhanced = null;

        private byte[] _frameHeader = null;
        private ATTACHMENT_DATA_VGPB _headerAsAttachment = null;

        /// <summary>
        /// A null array leaves the pixel grid null, and the provider then yields a null frame
        /// instead of throwing.
        /// </summary>
        public static FrameData_ComboTool New(byte[] rawData_baseFrame)
        {
            FrameData_ComboTool newobj = new FrameData_ComboTool();
            newobj.Load(rawData_baseFrame);
            return newobj;
        }

        private FrameData_ComboTool() { }

        private bool Load(byte[] rawData)
        {
            bool loaded = false;
            if (rawData != null)
            {
                // The size is fixed, so the input needs at least 102 × 77 = 7854 bytes; a shorter
                // array makes the copy loop throw IndexOutOfRangeException, and bytes past 7854
                // are ignored.
                loaded = Load(102, 77, rawData);
            }
            return loaded;
        }

        private bool Load(int width, int height, byte[] rawData)
        {
            bool loaded = false;
            if (rawData != null)
            {
                int rawIndex = 0;
                // The grid is indexed [x, y], so GetLength(0) later gives the width and
                // GetLength(1) the height.
                this._pixels = new ushort[width, height];
                for (int yIndex = 0; yIndex < height; yIndex++)
                {
                    for (int xIndex = 0; xIndex < width; xIndex++)
                    {
                        // Bytes are taken row by row, so pixel (x, y) comes from rawData[y * width
                        // + x]; for example (3, 2) reads byte 2 * 102 + 3 = 207. Each byte becomes
                        // one value from 0 to 255 and is never combined with its neighbour.
                        this._pixels[xIndex, yIndex] = rawData[rawIndex];
                        ++rawIndex;
                    }
                }
                loaded = true;
            }
            return loaded;
        }


        #region GetIRDataFrameForSingleFrame

        /// <summary>
        /// frameIndex is not read: there is one frame, built on the first call that finds pixels,
        /// and it is reported with index 0 and calibration range 0.
        /// </summary>
        public IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            // Without loaded pixels nothing is built and the call returns null; the check runs
            // again on the next call.
            if (this._dataFrame == null && this._pixels != null)
            {
                this._dataFrame = new IRDataFrame_ComboTool();
                this._dataFrame._pixelData = PixelUtilities.ConvertToInt32Array(this._pixels);
                this._dataFrame.frameIndex = 0;
                this._dataFrame.irDataWidth = this._pixels.GetLength(0);
                this._dataFrame.irDataHeight = this._pixels.GetLength(1);
                this._dataFrame.CalRangeIndex = 0;
                this._dataFrame._distanceReading = null;
                this._dataFrame._cameraPaletteScaling = null;
            }

            return this._dataFrame;
        }
        #endregion
    }

    /// <summary>
    /// IRDataFrame_ComboTool
    /// </summary>
    public class IRDataFrame_ComboTool : IRDataFrame
    {
        #region Implement IRDataFrame

        public IRDataFrame_ComboTool() { }
        public int FrameIndex
        { get { return this.frameIndex; } }
        public int IRDataWidth
        { get { return this.irDataWidth; } }
        public int IRDataHeight
        { get { return this.irDataHeight; } }
        /// <summary>
        /// The format, scale, emissivity, background temperature and transmission reported here are
        /// constants, whatever the public fields below hold.
        /// </summary>
        public IR_DATA_FORMAT IRDataFormat
        { get { return IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_SCALAR_INTENSITY; } }
        public int IRScaleFactor 
        { get { return 1; } }
        public float CapturedEmissivity
        { get { return 0.95f; } }
        public float CapturedBackgroundTempC
        { get { return 20f; } }
        public float CapturedTransmissionFactor
        { get { return 1f; } }

        public int[,] PixelData
        { get { return this._pixelData; } }

        private int _calRangeIndex = 0;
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
        /// Filled directly by the provider; the interface properties above expose frameIndex, the
        /// two sizes and the pixel, distance and palette fields.
        /// </summary>
        public int frameIndex = 0;
        public int irDataWidth = 0;
        public int irDataHeight = 0;
        public IR_DATA_FORMAT irDataFormat;
        public int irScaleFactor;
        public float capturedEmissivity;
        public float capturedBackgroundTempC = 0.0f;
        public float capturedTransmissionFactor;
        public int[,] _pixelData = null;

        public DISTANCE_READING _distanceReading = null;
        public FRAME_PALETTESCALE_RANGE _cameraPaletteScaling = null;
    }
}
