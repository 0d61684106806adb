/*
 * Describes an axis-aligned rectangle marker by two opposite corner pixels plus the shared marker
 * settings, each an optional protobuf-net sub-message under tags 1 to 3. It has the same layout as
 * the ellipse marker but is a separate message type.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A rectangle marker.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="USER_DEFINED_MARKER_RECTANGLE")]
    public class USER_DEFINED_MARKER_RECTANGLE : IExtensible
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
        /// Null when tag 2 is absent; nothing checks that this corner lies above and left of
        /// markerPixelIndexLR.
        /// </summary>
        private PointStructure _markerPixelIndexUL;
        /// <summary>Upper left corner.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"markerPixelIndexUL", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public PointStructure markerPixelIndexUL
        {
            get { return _markerPixelIndexUL; }
            set { _markerPixelIndexUL = value; }
        }

        /// <summary>
        /// Both corners must be present for the rectangle to have an extent.
        /// </summary>
        private PointStructure _markerPixelIndexLR;
        /// <summary>Lower right corner.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"markerPixelIndexLR", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public PointStructure markerPixelIndexLR
        {
            get { return _markerPixelIndexLR; }
            set { _markerPixelIndexLR = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
