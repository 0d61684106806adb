/*
 * Holds a three-part version as a protobuf-net contract. Each number is a separate optional varint
 * field, tagged 1, 2 and 3, so an absent field reads back as 0. The tag numbers, not the property
 * names, tie the stored bytes to each property, so they must stay fixed.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A three-part version number.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="VERSION_DATA_VGPB")]
    public class VERSION_DATA_VGPB : IExtensible
    {
        private int _versionMajor;
        /// <summary>Major version.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"versionMajor", DataFormat = DataFormat.TwosComplement)]
        public int versionMajor
        {
            get { return _versionMajor; }
            set { _versionMajor = value; }
        }

        private int _versionMid;
        /// <summary>Middle version.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"versionMid", DataFormat = DataFormat.TwosComplement)]
        public int versionMid
        {
            get { return _versionMid; }
            set { _versionMid = value; }
        }

        private int _versionMin;
        /// <summary>Minor version.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"versionMin", DataFormat = DataFormat.TwosComplement)]
        public int versionMin
        {
            get { return _versionMin; }
            set { _versionMin = value; }
        }

        /// <summary>
        /// Lets protobuf-net keep fields with unknown tags in extensionObject, which is created on
        /// first need, so they are written back out when the object is serialized again.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
