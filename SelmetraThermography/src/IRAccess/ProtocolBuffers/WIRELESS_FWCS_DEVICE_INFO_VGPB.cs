/*
 * Describes one wireless meter as a protobuf-net message with four optional fields. Tag 1 holds
 * its number, tags 2 and 3 hold two texts, and tag 4 holds a display-and-save mode enum. The
 * number and the enum default to 0 when absent, and the texts default to null.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// One wireless meter that recorded with an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="WIRELESS_FWCS_DEVICE_INFO_VGPB")]
    public class WIRELESS_FWCS_DEVICE_INFO_VGPB : IExtensible
    {
        private int _deviceNumber;
        /// <summary>Number of the meter in the recording.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"deviceNumber", DataFormat = DataFormat.TwosComplement)]
        public int deviceNumber
        {
            get { return _deviceNumber; }
            set { _deviceNumber = value; }
        }

        /// <summary>
        /// Strings use DataFormat.Default, a length-prefixed UTF-8 field. A null value is not
        /// written and reads back as null, while an empty string reads back as empty.
        /// </summary>
        private string _deviceInfo;
        /// <summary>Description of the meter.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"deviceInfo", DataFormat = DataFormat.Default)]
        public string deviceInfo
        {
            get { return _deviceInfo; }
            set { _deviceInfo = value; }
        }

        private string _deviceUserString;
        /// <summary>Name the user gave the meter.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"deviceUserString", DataFormat = DataFormat.Default)]
        public string deviceUserString
        {
            get { return _deviceUserString; }
            set { _deviceUserString = value; }
        }

        /// <summary>
        /// The mode is stored as the enum's integer value, so the numbers behind the
        /// FWCS_WDeviceItemMode members must stay fixed for stored files to read back the same.
        /// </summary>
        private FWCS_WDeviceItemMode _deviceDisplaySaveMode;
        /// <summary>Whether the meter's readings are shown and saved.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"deviceDisplaySaveMode", DataFormat = DataFormat.TwosComplement)]
        public FWCS_WDeviceItemMode deviceDisplaySaveMode
        {
            get { return _deviceDisplaySaveMode; }
            set { _deviceDisplaySaveMode = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
