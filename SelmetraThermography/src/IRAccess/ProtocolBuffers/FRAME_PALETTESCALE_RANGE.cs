/*
 * Records the low and high palette limits in °C that the camera used for one frame, as two
 * optional fixed 4-byte floats at tags 1 and 2.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Palette range the camera showed for a frame.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="FRAME_PALETTESCALE_RANGE")]
    public class FRAME_PALETTESCALE_RANGE : IExtensible
    {
        /// <summary>
        /// The two limits are independent fields: nothing keeps the minimum below the maximum, and
        /// either one left at 0 is omitted from the stream.
        /// </summary>
        private float _paletteRangeMinTempC;
        /// <summary>Palette low limit, °C.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"paletteRangeMinTempC", DataFormat = DataFormat.FixedSize)]
        public float paletteRangeMinTempC
        {
            get { return _paletteRangeMinTempC; }
            set { _paletteRangeMinTempC = value; }
        }

        private float _paletteRangeMaxTempC;
        /// <summary>Palette high limit, °C.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"paletteRangeMaxTempC", DataFormat = DataFormat.FixedSize)]
        public float paletteRangeMaxTempC
        {
            get { return _paletteRangeMaxTempC; }
            set { _paletteRangeMaxTempC = value; }
        }

        /// <summary>
        /// Keeps tags this contract does not declare, so they round-trip through read and write.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
