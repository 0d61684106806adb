/*
 * Describes the camera behind an image in one protobuf message of 28 fields. It holds the maker,
 * model and serial numbers as text; the family, software version, calibration date and audio
 * support; the capability bits and byte order; and then the pixel sizes of the IR and
 * visible-light sensors, of the picture shown to the user, of the centre point and box, and of the
 * thumbnails. Three members default to null and two sizes start at -1. Every other member starts
 * at 0 or null and is written only when it differs from that starting value.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Identity, sensor sizes and capabilities of the camera that took an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="THERMAL_IMAGER_INFO_DATA_GPB")]
    public class THERMAL_IMAGER_INFO_DATA_GPB : IExtensible
    {
        /// <summary>
        /// Text fields are written as length-prefixed UTF-8; nothing in this class trims a value or
        /// checks its length against the 32 in the name.
        /// </summary>
        private string _companyName32Chars;
        /// <summary>Maker name, at most 32 characters.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"companyName32Chars", DataFormat = DataFormat.Default)]
        public string companyName32Chars
        {
            get { return _companyName32Chars; }
            set { _companyName32Chars = value; }
        }

        private string _modelName32Chars;
        /// <summary>Model name, at most 32 characters.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"modelName32Chars", DataFormat = DataFormat.Default)]
        public string modelName32Chars
        {
            get { return _modelName32Chars; }
            set { _modelName32Chars = value; }
        }

        /// <summary>
        /// A reading of 0 comes back both when the camera stored 0 and when field 3 was absent.
        /// </summary>
        private int _cameraModelNumber;
        /// <summary>Model number.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"cameraModelNumber", DataFormat = DataFormat.TwosComplement)]
        public int cameraModelNumber
        {
            get { return _cameraModelNumber; }
            set { _cameraModelNumber = value; }
        }

        private string _cameraSerialNumber32Chars;
        /// <summary>Camera serial number, at most 32 characters.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"cameraSerialNumber32Chars", DataFormat = DataFormat.Default)]
        public string cameraSerialNumber32Chars
        {
            get { return _cameraSerialNumber32Chars; }
            set { _cameraSerialNumber32Chars = value; }
        }

        private string _irEngineSerialNumber32Chars;
        /// <summary>IR engine serial number, at most 32 characters.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"irEngineSerialNumber32Chars", DataFormat = DataFormat.Default)]
        public string irEngineSerialNumber32Chars
        {
            get { return _irEngineSerialNumber32Chars; }
            set { _irEngineSerialNumber32Chars = value; }
        }

        /// <summary>
        /// An enum written as its number; when field 6 is absent it reads back as the member whose
        /// value is 0.
        /// </summary>
        private TI_FAMILY _cameraFamily;
        /// <summary>Camera family.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"cameraFamily", DataFormat = DataFormat.TwosComplement)]
        public TI_FAMILY cameraFamily
        {
            get { return _cameraFamily; }
            set { _cameraFamily = value; }
        }

        /// <summary>
        /// Null until it is set or read; with DefaultValue(null) the writer skips a null, so
        /// readers must check this member before using it.
        /// </summary>
        private VERSION_DATA_VGPB _softwareVersion;
        /// <summary>Camera software version.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"softwareVersion", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public VERSION_DATA_VGPB softwareVersion
        {
            get { return _softwareVersion; }
            set { _softwareVersion = value; }
        }

        /// <summary>
        /// As with softwareVersion, this is null when field 8 is absent, so check it before reading
        /// the date.
        /// </summary>
        private CALIBRATION_DATE _cameraCalibrationDate;
        /// <summary>Date of the camera calibration.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"cameraCalibrationDate", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public CALIBRATION_DATE cameraCalibrationDate
        {
            get { return _cameraCalibrationDate; }
            set { _cameraCalibrationDate = value; }
        }

        /// <summary>
        /// A set of bits held in one int, whose meaning is not given in this class; a value with
        /// bit 31 set is negative and takes ten varint bytes.
        /// </summary>
        private int _cameraCapabilityFlags;
        /// <summary>Capability bits of the camera.</summary>
        [ProtoMember(9, IsRequired = false, Name=@"cameraCapabilityFlags", DataFormat = DataFormat.TwosComplement)]
        public int cameraCapabilityFlags
        {
            get { return _cameraCapabilityFlags; }
            set { _cameraCapabilityFlags = value; }
        }

        /// <summary>
        /// Null when field 10 is absent; callers must check it before reading audio details.
        /// </summary>
        private AUDIO_CAPABILITY_DATA_VGPB _cameraAudioCapability;
        /// <summary>Audio the camera records.</summary>
        [ProtoMember(10, IsRequired = false, Name=@"cameraAudioCapability", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public AUDIO_CAPABILITY_DATA_VGPB cameraAudioCapability
        {
            get { return _cameraAudioCapability; }
            set { _cameraAudioCapability = value; }
        }

        /// <summary>
        /// Records the camera's byte order only as data; this class does no byte swapping itself.
        /// </summary>
        private ENCODING_ENDIANNESS _thermalImagerEndianness;
        /// <summary>Byte order of the camera's data.</summary>
        [ProtoMember(11, IsRequired = false, Name=@"thermalImagerEndianness", DataFormat = DataFormat.TwosComplement)]
        public ENCODING_ENDIANNESS thermalImagerEndianness
        {
            get { return _thermalImagerEndianness; }
            set { _thermalImagerEndianness = value; }
        }

        /// <summary>
        /// Sensor widths and heights are written as varints, so 320 needs two bytes and any value
        /// of 127 or less needs one.
        /// </summary>
        private int _irSensorWidth;
        /// <summary>IR sensor width in pixels.</summary>
        [ProtoMember(12, IsRequired = false, Name=@"irSensorWidth", DataFormat = DataFormat.TwosComplement)]
        public int irSensorWidth
        {
            get { return _irSensorWidth; }
            set { _irSensorWidth = value; }
        }

        private int _irSensorHeight;
        /// <summary>IR sensor height in pixels.</summary>
        [ProtoMember(13, IsRequired = false, Name=@"irSensorHeight", DataFormat = DataFormat.TwosComplement)]
        public int irSensorHeight
        {
            get { return _irSensorHeight; }
            set { _irSensorHeight = value; }
        }

        /// <summary>
        /// The initializer and DefaultValue(-1) must agree: the writer skips a value equal to the
        /// declared default, and a reader that finds field 14 absent keeps whatever the initializer
        /// set. With both at -1, an unset width round-trips as -1, and the ten-byte varint for -1
        /// is never written. If only one of them is changed, a stored -1 or 0 comes back as the
        /// other.
        /// </summary>
        private int _effectiveIRResolutionWidth = -1;
        /// <summary>Effective IR resolution, width; -1 when unset (the model's size applies).</summary>
        [global::System.ComponentModel.DefaultValue(-1)]
        [ProtoMember(14, IsRequired = false, Name=@"effectiveIRResolutionWidth", DataFormat = DataFormat.TwosComplement)]
        public int effectiveIRResolutionWidth
        {
            get { return _effectiveIRResolutionWidth; }
            set { _effectiveIRResolutionWidth = value; }
        }

        /// <summary>
        /// Uses the same pairing as the width, for field 15; keep the initializer and the attribute
        /// in step so an unset height stays unset in both directions.
        /// </summary>
        private int _effectiveIRResolutionHeight = -1;
        /// <summary>Effective IR resolution, height; -1 when unset (the model's size applies).</summary>
        [global::System.ComponentModel.DefaultValue(-1)]
        [ProtoMember(15, IsRequired = false, Name=@"effectiveIRResolutionHeight", DataFormat = DataFormat.TwosComplement)]
        public int effectiveIRResolutionHeight
        {
            get { return _effectiveIRResolutionHeight; }
            set { _effectiveIRResolutionHeight = value; }
        }

        /// <summary>
        /// Field numbers from 16 up need a two-byte tag, so each of fields 16 to 28 costs one byte
        /// more than a field from 1 to 15 holding the same value.
        /// </summary>
        private int _vlSensorWidth;
        /// <summary>Visible-light sensor width in pixels.</summary>
        [ProtoMember(16, IsRequired = false, Name=@"vlSensorWidth", DataFormat = DataFormat.TwosComplement)]
        public int vlSensorWidth
        {
            get { return _vlSensorWidth; }
            set { _vlSensorWidth = value; }
        }

        private int _vlSensorHeight;
        /// <summary>Visible-light sensor height in pixels.</summary>
        [ProtoMember(17, IsRequired = false, Name=@"vlSensorHeight", DataFormat = DataFormat.TwosComplement)]
        public int vlSensorHeight
        {
            get { return _vlSensorHeight; }
            set { _vlSensorHeight = value; }
        }

        /// <summary>
        /// The size the user sees is kept apart from both sensor sizes; nothing here derives one
        /// from another.
        /// </summary>
        private int _endUserPresentationWidth;
        /// <summary>Width of the picture shown to the user.</summary>
        [ProtoMember(18, IsRequired = false, Name=@"endUserPresentationWidth", DataFormat = DataFormat.TwosComplement)]
        public int endUserPresentationWidth
        {
            get { return _endUserPresentationWidth; }
            set { _endUserPresentationWidth = value; }
        }

        private int _endUserPresentationHeight;
        /// <summary>Height of the picture shown to the user.</summary>
        [ProtoMember(19, IsRequired = false, Name=@"endUserPresentationHeight", DataFormat = DataFormat.TwosComplement)]
        public int endUserPresentationHeight
        {
            get { return _endUserPresentationHeight; }
            set { _endUserPresentationHeight = value; }
        }

        /// <summary>
        /// Stored as given; this class does not check it against the sensor sizes.
        /// </summary>
        private int _centerPointPixelIndex;
        /// <summary>Pixel index of the centre point.</summary>
        [ProtoMember(20, IsRequired = false, Name=@"centerPointPixelIndex", DataFormat = DataFormat.TwosComplement)]
        public int centerPointPixelIndex
        {
            get { return _centerPointPixelIndex; }
            set { _centerPointPixelIndex = value; }
        }

        private int _numCenterPointPixels;
        /// <summary>Number of pixels the centre point spans.</summary>
        [ProtoMember(21, IsRequired = false, Name=@"numCenterPointPixels", DataFormat = DataFormat.TwosComplement)]
        public int numCenterPointPixels
        {
            get { return _numCenterPointPixels; }
            set { _numCenterPointPixels = value; }
        }

        /// <summary>
        /// The minimum and maximum box sizes are four independent ints; nothing here checks that a
        /// minimum is no larger than its maximum.
        /// </summary>
        private int _minimumCenterBoxWidth;
        /// <summary>Smallest centre box width.</summary>
        [ProtoMember(22, IsRequired = false, Name=@"minimumCenterBoxWidth", DataFormat = DataFormat.TwosComplement)]
        public int minimumCenterBoxWidth
        {
            get { return _minimumCenterBoxWidth; }
            set { _minimumCenterBoxWidth = value; }
        }

        private int _minimumCenterBoxHeight;
        /// <summary>Smallest centre box height.</summary>
        [ProtoMember(23, IsRequired = false, Name=@"minimumCenterBoxHeight", DataFormat = DataFormat.TwosComplement)]
        public int minimumCenterBoxHeight
        {
            get { return _minimumCenterBoxHeight; }
            set { _minimumCenterBoxHeight = value; }
        }

        private int _maximumCenterBoxWidth;
        /// <summary>Largest centre box width.</summary>
        [ProtoMember(24, IsRequired = false, Name=@"maximumCenterBoxWidth", DataFormat = DataFormat.TwosComplement)]
        public int maximumCenterBoxWidth
        {
            get { return _maximumCenterBoxWidth; }
            set { _maximumCenterBoxWidth = value; }
        }

        private int _maximumCenterBoxHeight;
        /// <summary>Largest centre box height.</summary>
        [ProtoMember(25, IsRequired = false, Name=@"maximumCenterBoxHeight", DataFormat = DataFormat.TwosComplement)]
        public int maximumCenterBoxHeight
        {
            get { return _maximumCenterBoxHeight; }
            set { _maximumCenterBoxHeight = value; }
        }

        /// <summary>
        /// The thumbnail width and height in fields 27 and 28 are stored beside this format, not
        /// derived from it.
        /// </summary>
        private THUMBNAIL_DATA_FORMAT _thermalImagerThumbnailFormat;
        /// <summary>Format of the camera's thumbnails.</summary>
        [ProtoMember(26, IsRequired = false, Name=@"thermalImagerThumbnailFormat", DataFormat = DataFormat.TwosComplement)]
        public THUMBNAIL_DATA_FORMAT thermalImagerThumbnailFormat
        {
            get { return _thermalImagerThumbnailFormat; }
            set { _thermalImagerThumbnailFormat = value; }
        }

        private int _thermalImagerThumbnailWidth;
        /// <summary>Thumbnail width.</summary>
        [ProtoMember(27, IsRequired = false, Name=@"thermalImagerThumbnailWidth", DataFormat = DataFormat.TwosComplement)]
        public int thermalImagerThumbnailWidth
        {
            get { return _thermalImagerThumbnailWidth; }
            set { _thermalImagerThumbnailWidth = value; }
        }

        private int _thermalImagerThumbnailHeight;
        /// <summary>Thumbnail height.</summary>
        [ProtoMember(28, IsRequired = false, Name=@"thermalImagerThumbnailHeight", DataFormat = DataFormat.TwosComplement)]
        public int thermalImagerThumbnailHeight
        {
            get { return _thermalImagerThumbnailHeight; }
            set { _thermalImagerThumbnailHeight = value; }
        }

        /// <summary>
        /// An explicit IExtensible member: camera fields with unknown numbers met while reading are
        /// kept in extensionObject and written back on save; the store is made only when
        /// createIfMissing is true.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
