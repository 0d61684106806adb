/*
 * Groups the wireless-meter data of one image as a protobuf-net message under tags 1 to 5. It
 * holds a version text, then a count and a repeated list of meter descriptions, then a count and a
 * repeated list of readings. The counts and the lists are separate fields, and nothing here keeps
 * a count equal to its list's length.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Wireless meters recorded with an image and their readings.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="WIRELESS_FWCS_HEADER_VGPB")]
    public class WIRELESS_FWCS_HEADER_VGPB : IExtensible
    {
        private string _fwcsVersion;
        /// <summary>Version of the meter data.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"fwcsVersion", DataFormat = DataFormat.Default)]
        public string fwcsVersion
        {
            get { return _fwcsVersion; }
            set { _fwcsVersion = value; }
        }

        private int _numDevices;
        /// <summary>Number of meters.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"numDevices", DataFormat = DataFormat.TwosComplement)]
        public int numDevices
        {
            get { return _numDevices; }
            set { _numDevices = value; }
        }

        /// <summary>
        /// Readonly and created here, with a getter only. protobuf-net fills a repeated field by
        /// adding to the list the getter returns, so deserializing appends each element in stored
        /// order and the list is never null.
        /// </summary>
        private readonly List<WIRELESS_FWCS_DEVICE_INFO_VGPB> _deviceInfoArray = new List<WIRELESS_FWCS_DEVICE_INFO_VGPB>();
        /// <summary>The meters.</summary>
        [ProtoMember(3, Name=@"deviceInfoArray", DataFormat = DataFormat.Default)]
        public List<WIRELESS_FWCS_DEVICE_INFO_VGPB> deviceInfoArray
        {
            get { return _deviceInfoArray; }
        }

        private int _numRecords;
        /// <summary>Number of readings.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"numRecords", DataFormat = DataFormat.TwosComplement)]
        public int numRecords
        {
            get { return _numRecords; }
            set { _numRecords = value; }
        }

        /// <summary>
        /// Same pattern as deviceInfoArray. An empty list writes nothing under tag 5.
        /// </summary>
        private readonly List<WIRELESS_FWCS_DEVICE_DATA_RECORD> _dataRecordArray = new List<WIRELESS_FWCS_DEVICE_DATA_RECORD>();
        /// <summary>The readings.</summary>
        [ProtoMember(5, Name=@"dataRecordArray", DataFormat = DataFormat.Default)]
        public List<WIRELESS_FWCS_DEVICE_DATA_RECORD> dataRecordArray
        {
            get { return _dataRecordArray; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
