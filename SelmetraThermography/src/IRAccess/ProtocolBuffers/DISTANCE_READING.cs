/*
 * Holds the distance to the target in millimetres as a single optional fixed-size float at tag 1
 * of a protobuf-net message.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Distance to the target.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="DISTANCE_READING")]
    public class DISTANCE_READING : IExtensible
    {
        /// <summary>
        /// Four bytes on the wire. A distance of 0 is not written, and an absent tag reads as 0, so
        /// zero and missing look alike.
        /// </summary>
        private float _distanceInMillimeters;
        /// <summary>Distance in millimetres.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"distanceInMillimeters", DataFormat = DataFormat.FixedSize)]
        public float distanceInMillimeters
        {
            get { return _distanceInMillimeters; }
            set { _distanceInMillimeters = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
