/*
 * Describes a straight-line marker by its two end pixels and the shared marker settings, each held
 * as an optional protobuf-net sub-message under tags 1 to 3. The ends are separate fields, so
 * start and finish keep their order across a round trip.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A line marker.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="USER_DEFINED_MARKER_POINT_LINE")]
    public class USER_DEFINED_MARKER_POINT_LINE : IExtensible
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
        /// Null when tag 2 is absent; a line needs both ends before it can be drawn.
        /// </summary>
        private PointStructure _markerPixelIndexStart;
        /// <summary>First end.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"markerPixelIndexStart", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public PointStructure markerPixelIndexStart
        {
            get { return _markerPixelIndexStart; }
            set { _markerPixelIndexStart = value; }
        }

        /// <summary>
        /// Start and finish can be equal, and nothing here rejects a zero-length line.
        /// </summary>
        private PointStructure _markerPixelIndexFinish;
        /// <summary>Second end.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"markerPixelIndexFinish", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public PointStructure markerPixelIndexFinish
        {
            get { return _markerPixelIndexFinish; }
            set { _markerPixelIndexFinish = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
