/*
 * Describes a single-pixel marker as two optional sub-messages: the settings shared by all marker
 * shapes, and the pixel position. protobuf-net writes each one only when it is non-null.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A point marker.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="USER_DEFINED_MARKER_POINT")]
    public class USER_DEFINED_MARKER_POINT : IExtensible
    {
        /// <summary>
        /// The same shared-characteristics message that every marker shape uses.
        /// </summary>
        private MARKER_COMMON_CHARACTERISTICS _characteristics;
        /// <summary>Common marker data.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"characteristics", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public MARKER_COMMON_CHARACTERISTICS characteristics
        {
            get { return _characteristics; }
            set { _characteristics = value; }
        }

        /// <summary>
        /// Null when tag 2 is missing, in which case the marker has no position, so check it before
        /// use.
        /// </summary>
        private PointStructure _markerPixelIndex;
        /// <summary>The marked pixel.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"markerPixelIndex", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public PointStructure markerPixelIndex
        {
            get { return _markerPixelIndex; }
            set { _markerPixelIndex = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
