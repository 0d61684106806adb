/*
 * Adapts a legacy P_DATA_V2 record into an IRDataFrame. New stores the record as given. The first
 * call to GetIRDataFrameForSingleFrame reshapes the record's flat pixel list into a width × height
 * int grid, builds an IRDataFrame_Nemesis and keeps it, so later calls return that same object.
 * Calibration range is always 0, and no distance reading or palette scaling is attached.
 */
using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Support NEMESIS, ATHENA, ZEUS, - is3, is2
    /// </summary>
    public class NemesisSingleFrameData : SingleFrameDataProvider
    {
        private IRDataFrame_Nemesis _dataFrame = null;
        private Selmetra.Thermography.IRAccess.LegacyIS2.P_DATA_V2 _pdata = null;

        /// <summary>
        /// Nothing is checked here; a null record fails only later, when the frame is first built.
        /// </summary>
        public static NemesisSingleFrameData New(Selmetra.Thermography.IRAccess.LegacyIS2.P_DATA_V2 pdata)
        {
            NemesisSingleFrameData newobj = new NemesisSingleFrameData();
            newobj.Load(pdata);
            return newobj;
        }

        private NemesisSingleFrameData() { }

        private bool Load(Selmetra.Thermography.IRAccess.LegacyIS2.P_DATA_V2 pdata)
        {
            this._pdata = pdata;
            return true;
        }

        #region GetIRDataFrameForSingleFrame

        /// <summary>
        /// frameIndex is not read; the single frame is reported with index 0.
        /// </summary>
        public IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            if (this._dataFrame == null)
            {
                this._dataFrame = new IRDataFrame_Nemesis();
                // Unflatten uses the record's own width and height, cast to int, and the same
                // values become the frame's size.
                this._dataFrame._pixelData = PixelUtilities.Unflatten(this._pdata.pixels, (int)this._pdata.irDataWidth, (int)this._pdata.irDataHeight);
                this._dataFrame.frameIndex = 0;
                this._dataFrame.irDataWidth = (int)this._pdata.irDataWidth;
                this._dataFrame.irDataHeight = (int)this._pdata.irDataHeight;
                this._dataFrame.CalRangeIndex = 0;
                this._dataFrame._distanceReading = null;
                this._dataFrame._cameraPaletteScaling = null;
            }

            // Callers share this cached instance, so a change to its CalRangeIndex is seen by
            // every later caller.
            return this._dataFrame;
        }

        #endregion
    }

    /// <summary>
    /// IRDataFrame_Nemesis
    /// </summary>
    public class IRDataFrame_Nemesis : IRDataFrame
    {
        #region Implement IRDataFrame

        public IRDataFrame_Nemesis() { }
        public int FrameIndex
        { get { return this.frameIndex; } }
        public int IRDataWidth
        { get { return this.irDataWidth; } }
        public int IRDataHeight
        { get { return this.irDataHeight; } }

        public Selmetra.Thermography.IRAccess.ProtocolBuffers.IR_DATA_FORMAT IRDataFormat
        { get { return Selmetra.Thermography.IRAccess.ProtocolBuffers.IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_PDATA_U16; } }
        public int IRScaleFactor
        { get { return 1; } }
        /// <summary>
        /// Capture settings are constants and do not depend on the record.
        /// </summary>
        public float CapturedEmissivity
        { get { return 1.0f; } }
        public float CapturedBackgroundTempC
        { get { return -274.15f; } }
        public float CapturedTransmissionFactor
        { get { return 1.0f; } }

        // Note, unpacked data
        public int[,] PixelData
        { get { return this._pixelData; } }

        // Nemesis Image can contain several, different calibration 
        // data sets. This field points out to the index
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
        /// Written directly by the provider; the properties above read frameIndex, the sizes,
        /// pixels, distance and palette from these fields.
        /// </summary>
        public int frameIndex = 0;
        public int irDataWidth = 0;
        public int irDataHeight = 0;
        public Selmetra.Thermography.IRAccess.ProtocolBuffers.IR_DATA_FORMAT irDataFormat;
        public int irScaleFactor;
        public float capturedEmissivity = 0.0f;
        public float capturedBackgroundTempC = 0.0f;
        public float capturedTransmissionFactor;
        // unpacked data
        public int[,] _pixelData = null;
        public DISTANCE_READING _distanceReading = null;
        public FRAME_PALETTESCALE_RANGE _cameraPaletteScaling = null;
    }
}
