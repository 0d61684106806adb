/*
 * Describes a polygon marker as the shared marker settings plus an ordered list of corner points,
 * serialized by protobuf-net with the corners as repeated tag 2 entries.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A polygon marker.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="USER_DEFINED_MARKER_POINT_POLYGON")]
    public class USER_DEFINED_MARKER_POINT_POLYGON : IExtensible
    {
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
        /// Readonly and never null; reading appends corners in stored order. The code sets no
        /// minimum count, so a list with fewer than three corners is stored as it is.
        /// </summary>
        private readonly List<PointStructure> _markerPixelXIndices = new List<PointStructure>();
        /// <summary>Corners, in order.</summary>
        [ProtoMember(2, Name=@"markerPixelXIndices", DataFormat = DataFormat.Default)]
        public List<PointStructure> markerPixelXIndices
        {
            get { return _markerPixelXIndices; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
