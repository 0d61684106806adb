/*
 * Declares protobuf-net message contracts for the attachments stored with a measured thermal
 * image: audio, wireless device readings, frame maps, calibration, markers, thumbnails and XML
 * annotation blocks. Each class maps its properties to fixed field tags through ProtoMember. The
 * tag numbers, not member names or declaration order, decide the wire layout, so they must not be
 * reused or renumbered. Every class implements IExtensible, which lets protobuf-net keep fields it
 * does not recognise and write them back out. SELMETRA_ATTACHMENTS_GPB is the full container, and
 * ATTACHMENT_DATA_VGPB declares only its first eight tags over the same bytes.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    ///     Holds the audio data.
    ///     -audioDescriptor: audio metadata
    ///     -audiodata: audio information
    /// </summary>
    [Serializable]
    [ProtoContract(Name="AUDIO_DATA")]
    public class AUDIO_DATA : IExtensible
    {
        /// <summary>
        /// Both AUDIO_DATA members are IsRequired, so protobuf-net writes them even when they hold
        /// default values.
        /// </summary>
        private AUDIO_CAPABILITY_DATA_VGPB _audioDescriptor;
        [ProtoMember(1, IsRequired = true, Name=@"audioDescriptor", DataFormat = DataFormat.Default)]
        public AUDIO_CAPABILITY_DATA_VGPB audioDescriptor
        {
            get { return _audioDescriptor; }
            set { _audioDescriptor = value; }
        }
        /// <summary>
        /// Serialized as a length-prefixed bytes field; this contract does not interpret the
        /// content.
        /// </summary>
        private byte[] _audiodata;
        [ProtoMember(2, IsRequired = true, Name=@"audiodata", DataFormat = DataFormat.Default)]
        public byte[] audiodata
        {
            get { return _audiodata; }
            set { _audiodata = value; }
        }

        /// <summary>
        /// Extension storage for unrecognised tags: fields with tags this class does not declare
        /// land in extensionObject and are emitted again on serialization, so a read-then-write
        /// round trip keeps them.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        /// <summary>
        /// Null until protobuf-net asks for it with createIfMissing true;
        /// Extensible.GetExtensionObject then allocates it through the ref argument.
        /// </summary>
        private IExtension extensionObject;

    }


    	
    /// <summary>
    /// Container record to allow multiple readings records from a CNX device in a single measurement
    /// </summary>
    [Serializable]
    [ProtoContract(Name="CNX_READINGS_GPB")]
    public class CNX_READINGS_GPB : IExtensible
    {
        /// <summary>
        /// Get-only list: protobuf-net appends each repeated tag-1 entry to this pre-created
        /// instance, so the list is never null and an absent field leaves it empty.
        /// </summary>
        private readonly List<WIRELESS_FWCS_DEVICE_DATA_RECORD> _readings = new List<WIRELESS_FWCS_DEVICE_DATA_RECORD>();
        [ProtoMember(1, Name=@"readings", DataFormat = DataFormat.Default)]
        public List<WIRELESS_FWCS_DEVICE_DATA_RECORD> readings
        {
            get { return _readings; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;

    }
    
	
    /// <summary>
    ///     Container table to allow for access to the attachments within a measured image
    ///     All non-irRender data are optional
    /// </summary>
    [Serializable]
    [ProtoContract(Name="SELMETRA_ATTACHMENTS_GPB")]
    public class SELMETRA_ATTACHMENTS_GPB : IExtensible
    {
        private THERMAL_IMAGE_INFO_DATA_VGPB _imageInfo;
        /// <summary>
        /// Optional members carry DefaultValue(null), so a null reference is omitted from the
        /// output and an absent tag leaves the property null after reading.
        /// </summary>
        [ProtoMember(1, IsRequired = false, Name=@"imageInfo", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THERMAL_IMAGE_INFO_DATA_VGPB imageInfo
        {
            get { return _imageInfo; }
            set { _imageInfo = value; }
        }
        
        private USER_DEFINED_MARKER_COLLECTION _markers;
        [ProtoMember(2, IsRequired = false, Name=@"markers", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_COLLECTION markers
        {
            get { return _markers; }
            set { _markers = value; }
        }
        
        /// <summary>
        /// Tag 3 nests the CNX_READINGS_GPB container, so all readings of one measurement travel as
        /// a single embedded message.
        /// </summary>
        private CNX_READINGS_GPB _cnxReadings;
        [ProtoMember(3, IsRequired = false, Name=@"cnxReadings", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public CNX_READINGS_GPB cnxReadings
        {
            get { return _cnxReadings; }
            set { _cnxReadings = value; }
        }
        
        private THERMAL_IMAGER_INFO_DATA_GPB _cameraInfo;
        [ProtoMember(4, IsRequired = false, Name=@"cameraInfo", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THERMAL_IMAGER_INFO_DATA_GPB cameraInfo
        {
            get { return _cameraInfo; }
            set { _cameraInfo = value; }
        }
        
        /// <summary>
        /// A CALIBRATION_DATA_VGPB, the type that IRCalData_Factory routes to IRCalData_Gemini.
        /// </summary>
        private CALIBRATION_DATA_VGPB _calibrationData;
        [ProtoMember(5, IsRequired = false, Name=@"calibrationData", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public CALIBRATION_DATA_VGPB calibrationData
        {
            get { return _calibrationData; }
            set { _calibrationData = value; }
        }
        
        private byte[] _firstVideoFrameJPEG;
        [ProtoMember(6, IsRequired = false, Name=@"firstVideoFrameJPEG", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public byte[] firstVideoFrameJPEG
        {
            get { return _firstVideoFrameJPEG; }
            set { _firstVideoFrameJPEG = value; }
        }
        
        private VL_IMAGE_METADATA_VGPB _vlImageMetadata;
        [ProtoMember(7, IsRequired = false, Name=@"vlImageMetadata", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public VL_IMAGE_METADATA_VGPB vlImageMetadata
        {
            get { return _vlImageMetadata; }
            set { _vlImageMetadata = value; }
        }
        
        private WIRELESS_FWCS_HEADER_VGPB _fwcsHeader;
        [ProtoMember(8, IsRequired = false, Name=@"fwcsHeader", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public WIRELESS_FWCS_HEADER_VGPB fwcsHeader
        {
            get { return _fwcsHeader; }
            set { _fwcsHeader = value; }
        }

        /// <summary>
        /// Tag 9 is where this container goes beyond ATTACHMENT_DATA_VGPB: tags 9 to 14 are unknown
        /// to that class and end up in its extension object.
        /// </summary>
        private AUDIO_DATA _audioDataHeader;
        [ProtoMember(9, IsRequired = false, Name = @"audioDataHeader", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public AUDIO_DATA audioDataHeader
        {
            get { return _audioDataHeader; }
            set { _audioDataHeader = value; }
        }
        
        /// <summary>
        /// The empty-string initializer matches DefaultValue(""), so an empty string is not
        /// written, and a message without tag 10 still reads back as "" rather than null.
        /// </summary>
        private string _annotationsXML = "";
        [ProtoMember(10, IsRequired = false, Name=@"annotationsXML", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue("")]
        public string annotationsXML
        {
            get { return _annotationsXML; }
            set { _annotationsXML = value; }
        }
        
        /// <summary>
        /// Same rule as annotationsXML, applied to tag 11: "" is the omitted default.
        /// </summary>
        private string _privatePropertiesXML = "";
        [ProtoMember(11, IsRequired = false, Name=@"privatePropertiesXML", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue("")]
        public string privatePropertiesXML
        {
            get { return _privatePropertiesXML; }
            set { _privatePropertiesXML = value; }
        }
        
        private IRPHOTONOTES _irPhotoNotes;
        [ProtoMember(12, IsRequired = false, Name=@"irPhotoNotes", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public IRPHOTONOTES irPhotoNotes
        {
            get { return _irPhotoNotes; }
            set { _irPhotoNotes = value; }
        }
        
        /// <summary>
        /// Declared ahead of thumbnails yet tagged 14 against its 13. Only tag numbers identify
        /// fields on the wire, so swapping declaration order changes nothing, while swapping the
        /// tags would misread existing data. Like readings, it is get-only and filled by appending.
        /// </summary>
        private readonly List<FRAME_MAP_ENTRY_RECORD> _frameMapEntries = new List<FRAME_MAP_ENTRY_RECORD>();
        [ProtoMember(14, Name=@"frameMapEntries", DataFormat = DataFormat.Default)]
        public List<FRAME_MAP_ENTRY_RECORD> frameMapEntries
        {
            get { return _frameMapEntries; }
        }

        private THUMBNAILS _thumbnails;
        [ProtoMember(13, IsRequired = false, Name=@"thumbnails", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THUMBNAILS thumbnails
        {
            get { return _thumbnails; }
            set { _thumbnails = value; }
        }
        
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        
        /// <summary>
        /// Receives any tag this class does not declare, such as 15 or higher.
        /// </summary>
        private IExtension extensionObject;
    }

    
    /// <summary>
    /// One frame-map entry. All four members are required, so every entry encodes all four tags,
    /// including a frameIndex of 0.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="FRAME_MAP_ENTRY_RECORD")]
    public class FRAME_MAP_ENTRY_RECORD : IExtensible
    {
        private int _msReading;
        /// <summary>
        /// TwosComplement encodes as a plain varint: small non-negative values take one byte, while
        /// any negative int takes ten.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name=@"msReading", DataFormat = DataFormat.TwosComplement)]
        public int msReading
        {
            get { return _msReading; }
            set { _msReading = value; }
        }
        private int _frameIndex;
        [ProtoMember(2, IsRequired = true, Name=@"frameIndex", DataFormat = DataFormat.TwosComplement)]
        public int frameIndex
        {
            get { return _frameIndex; }
            set { _frameIndex = value; }
        }
        /// <summary>
        /// A 64-bit long, so block positions past int.MaxValue (about 2.1 GB) still fit.
        /// </summary>
        private long _blockPositionInMKVFile;
        [ProtoMember(3, IsRequired = true, Name=@"blockPositionInMKVFile", DataFormat = DataFormat.TwosComplement)]
        public long blockPositionInMKVFile
        {
            get { return _blockPositionInMKVFile; }
            set { _blockPositionInMKVFile = value; }
        }
        /// <summary>
        /// Stored as a bare int; this contract defines no meaning for its values.
        /// </summary>
        private int _frameType;
        [ProtoMember(4, IsRequired = true, Name=@"frameType", DataFormat = DataFormat.TwosComplement)]
        public int frameType
        {
            get { return _frameType; }
            set { _frameType = value; }
        }
        
        /// <summary>
        /// The same extension hook as the other contracts, keeping unrecognised tags across a read
        /// and a write.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }

	
    /// <summary>
    /// prefer to use SELMETRA_ATTACHMENTS_GPB, this remains for Wii/FND compatability
    /// </summary>
    [Serializable]
    [ProtoContract(Name="ATTACHMENT_DATA_VGPB")]
    public class ATTACHMENT_DATA_VGPB : IExtensible
    {
        /// <summary>
        /// Tags 1 to 8 must stay identical to SELMETRA_ATTACHMENTS_GPB, because both types read the
        /// same bytes.
        /// </summary>
        private THERMAL_IMAGE_INFO_DATA_VGPB _imageInfo;
        /// <summary>
        /// Example: the bytes of a SELMETRA_ATTACHMENTS_GPB carrying audio and thumbnails, read as
        /// this type, fill tags 1 to 8 normally. Tags 9 and 13 go to extensionObject and survive
        /// re-serialization.
        /// </summary>
        [ProtoMember(1, IsRequired = false, Name=@"imageInfo", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THERMAL_IMAGE_INFO_DATA_VGPB imageInfo
        {
            get { return _imageInfo; }
            set { _imageInfo = value; }
        }
        
        private USER_DEFINED_MARKER_COLLECTION _markers;
        [ProtoMember(2, IsRequired = false, Name=@"markers", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_COLLECTION markers
        {
            get { return _markers; }
            set { _markers = value; }
        }
        
        private CNX_READINGS_GPB _cnxReadings;
        [ProtoMember(3, IsRequired = false, Name=@"cnxReadings", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public CNX_READINGS_GPB cnxReadings
        {
            get { return _cnxReadings; }
            set { _cnxReadings = value; }
        }
        
        private THERMAL_IMAGER_INFO_DATA_GPB _cameraInfo;
        [ProtoMember(4, IsRequired = false, Name=@"cameraInfo", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public THERMAL_IMAGER_INFO_DATA_GPB cameraInfo
        {
            get { return _cameraInfo; }
            set { _cameraInfo = value; }
        }
        
        /// <summary>
        /// Tag 5 holds the same CALIBRATION_DATA_VGPB type that the calibration factory routes to
        /// IRCalData_Gemini.
        /// </summary>
        private CALIBRATION_DATA_VGPB _calibrationData;
        [ProtoMember(5, IsRequired = false, Name=@"calibrationData", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public CALIBRATION_DATA_VGPB calibrationData
        {
            get { return _calibrationData; }
            set { _calibrationData = value; }
        }

        private byte[] _firstVideoFrameJPEG;
        [ProtoMember(6, IsRequired = false, Name=@"firstVideoFrameJPEG", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public byte[] firstVideoFrameJPEG
        {
            get { return _firstVideoFrameJPEG; }
            set { _firstVideoFrameJPEG = value; }
        }
        
        private VL_IMAGE_METADATA_VGPB _vlImageMetadata;
        [ProtoMember(7, IsRequired = false, Name=@"vlImageMetadata", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public VL_IMAGE_METADATA_VGPB vlImageMetadata
        {
            get { return _vlImageMetadata; }
            set { _vlImageMetadata = value; }
        }

        /// <summary>
        /// Tag 8 is the last field this class declares; anything with a higher tag is kept only in
        /// the extension object.
        /// </summary>
        private WIRELESS_FWCS_HEADER_VGPB _fwcsHeader;
        [ProtoMember(8, IsRequired = false, Name=@"fwcsHeader", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public WIRELESS_FWCS_HEADER_VGPB fwcsHeader
        {
            get { return _fwcsHeader; }
            set { _fwcsHeader = value; }
        }
             
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}

        /// <summary>
        /// Tags this class lacks are kept here, so reading a full SELMETRA_ATTACHMENTS_GPB payload
        /// and writing it back preserves those fields.
        /// </summary>
        private IExtension extensionObject;            
    }

	
}
