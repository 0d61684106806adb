/*
 * Describes one infrared frame apart from its pixel values: frame index, capture time, raw data
 * layout and byte order, calibration and capture settings, display settings and optional sensor
 * readings. protobuf-net maps each property to a tag from 1 through 21. Nested messages such as
 * the date, presentation flags, palette setup and readings are held by reference and written as
 * sub-messages only when non-null. The width, height, header and footer row counts, data format
 * and encoding together describe how the raw buffer is laid out. Unknown tags survive a read and
 * write through the extension object.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Everything about one IR frame except its pixels: size, format, capture settings, palette and readings.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="THERMAL_IMAGE_INFO_DATA_VGPB")]
    public class THERMAL_IMAGE_INFO_DATA_VGPB : IExtensible
    {
        /// <summary>
        /// Zero when tag 1 is absent, so frame 0 and a missing index look the same.
        /// </summary>
        private int _frameIndex;
        /// <summary>Index of the frame.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"frameIndex", DataFormat = DataFormat.TwosComplement)]
        public int frameIndex
        {
            get { return _frameIndex; }
            set { _frameIndex = value; }
        }

        /// <summary>
        /// Reference to a nested message that stays null when tag 2 is absent, so check it for null
        /// before reading its fields.
        /// </summary>
        private THERMAL_IMAGE_DATE_TIME _imageDateTime;
        /// <summary>When the frame was taken.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"imageDateTime", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THERMAL_IMAGE_DATE_TIME imageDateTime
        {
            get { return _imageDateTime; }
            set { _imageDateTime = value; }
        }

        /// <summary>
        /// Nothing here ties width and height to the size of any pixel buffer; zero is what a
        /// missing tag reads as.
        /// </summary>
        private int _irDataWidth;
        /// <summary>Width of the IR data.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"irDataWidth", DataFormat = DataFormat.TwosComplement)]
        public int irDataWidth
        {
            get { return _irDataWidth; }
            set { _irDataWidth = value; }
        }

        private int _irDataHeight;
        /// <summary>Height of the IR data.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"irDataHeight", DataFormat = DataFormat.TwosComplement)]
        public int irDataHeight
        {
            get { return _irDataHeight; }
            set { _irDataHeight = value; }
        }

        /// <summary>
        /// Kept separate from irDataHeight, and nothing here adds the two together, so code that
        /// walks the raw buffer has to account for these rows itself.
        /// </summary>
        private int _numHeaderRows;
        /// <summary>Rows of header before the pixels.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"numHeaderRows", DataFormat = DataFormat.TwosComplement)]
        public int numHeaderRows
        {
            get { return _numHeaderRows; }
            set { _numHeaderRows = value; }
        }

        private int _numFooterRows;
        /// <summary>Rows of footer after the pixels.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"numFooterRows", DataFormat = DataFormat.TwosComplement)]
        public int numFooterRows
        {
            get { return _numFooterRows; }
            set { _numFooterRows = value; }
        }

        private IR_DATA_FORMAT _irDataFormat;
        /// <summary>Format of the IR data.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"irDataFormat", DataFormat = DataFormat.TwosComplement)]
        public IR_DATA_FORMAT irDataFormat
        {
            get { return _irDataFormat; }
            set { _irDataFormat = value; }
        }

        /// <summary>
        /// This byte order applies to the pixel data, not to this message, whose own encoding
        /// protobuf fixes.
        /// </summary>
        private ENCODING_ENDIANNESS _irDataEncoding;
        /// <summary>Byte order of the IR data.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"irDataEncoding", DataFormat = DataFormat.TwosComplement)]
        public ENCODING_ENDIANNESS irDataEncoding
        {
            get { return _irDataEncoding; }
            set { _irDataEncoding = value; }
        }

        /// <summary>
        /// A whole-number scale; an absent tag reads as 0, so code that divides by it needs a
        /// guard.
        /// </summary>
        private int _irScaleFactor;
        /// <summary>Counts per degree of the IR data.</summary>
        [ProtoMember(9, IsRequired = false, Name=@"irScaleFactor", DataFormat = DataFormat.TwosComplement)]
        public int irScaleFactor
        {
            get { return _irScaleFactor; }
            set { _irScaleFactor = value; }
        }

        private int _calRangeIndex;
        /// <summary>Calibration range the frame was taken in.</summary>
        [ProtoMember(10, IsRequired = false, Name=@"calRangeIndex", DataFormat = DataFormat.TwosComplement)]
        public int calRangeIndex
        {
            get { return _calRangeIndex; }
            set { _calRangeIndex = value; }
        }

        /// <summary>
        /// FixedSize gives a four-byte float on the wire, the normal protobuf encoding for float;
        /// an absent tag reads as 0.0.
        /// </summary>
        private float _capturedEmissivity;
        /// <summary>Emissivity at capture.</summary>
        [ProtoMember(11, IsRequired = false, Name=@"capturedEmissivity", DataFormat = DataFormat.FixedSize)]
        public float capturedEmissivity
        {
            get { return _capturedEmissivity; }
            set { _capturedEmissivity = value; }
        }

        /// <summary>
        /// Held in Celsius whatever unit presentationTempUnits selects for display.
        /// </summary>
        private float _capturedBackgroundTempC;
        /// <summary>Background temperature at capture, °C.</summary>
        [ProtoMember(12, IsRequired = false, Name=@"capturedBackgroundTempC", DataFormat = DataFormat.FixedSize)]
        public float capturedBackgroundTempC
        {
            get { return _capturedBackgroundTempC; }
            set { _capturedBackgroundTempC = value; }
        }

        private float _capturedTransmissionFactor;
        /// <summary>Transmission at capture.</summary>
        [ProtoMember(13, IsRequired = false, Name=@"capturedTransmissionFactor", DataFormat = DataFormat.FixedSize)]
        public float capturedTransmissionFactor
        {
            get { return _capturedTransmissionFactor; }
            set { _capturedTransmissionFactor = value; }
        }

        /// <summary>
        /// Null unless tag 14 was present on read.
        /// </summary>
        private THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB _basicPresentationFlags;
        /// <summary>How the frame is shown.</summary>
        [ProtoMember(14, IsRequired = false, Name=@"basicPresentationFlags", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB basicPresentationFlags
        {
            get { return _basicPresentationFlags; }
            set { _basicPresentationFlags = value; }
        }

        /// <summary>
        /// Palette settings and cameraPaletteScaling are separate members: one holds the palette
        /// setup, the other the range the camera showed. Both are null when absent.
        /// </summary>
        private IR_PALETTE_DATA_VGPB _irPaletteSetup;
        /// <summary>Palette settings.</summary>
        [ProtoMember(15, IsRequired = false, Name=@"irPaletteSetup", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public IR_PALETTE_DATA_VGPB irPaletteSetup
        {
            get { return _irPaletteSetup; }
            set { _irPaletteSetup = value; }
        }

        private FRAME_PALETTESCALE_RANGE _cameraPaletteScaling;
        /// <summary>Palette range the camera showed.</summary>
        [ProtoMember(16, IsRequired = false, Name=@"cameraPaletteScaling", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public FRAME_PALETTESCALE_RANGE cameraPaletteScaling
        {
            get { return _cameraPaletteScaling; }
            set { _cameraPaletteScaling = value; }
        }

        /// <summary>
        /// Each of the optional readings at tags 17 to 21 is an independent nullable sub-message;
        /// any combination may be present, and none is needed for the rest of the frame to load.
        /// </summary>
        private DISTANCE_READING _distanceReading;
        /// <summary>Distance to the target, or null.</summary>
        [ProtoMember(17, IsRequired = false, Name=@"distanceReading", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public DISTANCE_READING distanceReading
        {
            get { return _distanceReading; }
            set { _distanceReading = value; }
        }

        private GPS_READING _gpsReading;
        /// <summary>Position, or null.</summary>
        [ProtoMember(18, IsRequired = false, Name=@"gpsReading", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public GPS_READING gpsReading
        {
            get { return _gpsReading; }
            set { _gpsReading = value; }
        }

        private COMPASS_READING _compassReading;
        /// <summary>Compass heading, or null.</summary>
        [ProtoMember(19, IsRequired = false, Name=@"compassReading", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public COMPASS_READING compassReading
        {
            get { return _compassReading; }
            set { _compassReading = value; }
        }

        private HUMIDITY_ADJUSTMENT _humidityAdjustment;
        /// <summary>Humidity correction, or null.</summary>
        [ProtoMember(20, IsRequired = false, Name=@"humidityAdjustment", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public HUMIDITY_ADJUSTMENT humidityAdjustment
        {
            get { return _humidityAdjustment; }
            set { _humidityAdjustment = value; }
        }

        private AIR_TEMPERATURE_ADJUSTMENT _airTemperatureAdjustment;
        /// <summary>Air temperature correction, or null.</summary>
        [ProtoMember(21, IsRequired = false, Name=@"airTemperatureAdjustment", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public AIR_TEMPERATURE_ADJUSTMENT airTemperatureAdjustment
        {
            get { return _airTemperatureAdjustment; }
            set { _airTemperatureAdjustment = value; }
        }

        /// <summary>
        /// Same extension pattern as the other messages: unknown fields in the input are kept and
        /// written back instead of being dropped.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
