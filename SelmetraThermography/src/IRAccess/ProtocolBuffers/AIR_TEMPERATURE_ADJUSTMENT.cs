/*
 * Holds one air temperature in °C as a protobuf-net message with a single optional double at tag
 * 1. Tags the contract does not declare are kept in the extension object, so they are written back
 * on serialization.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Air temperature used to correct readings.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="AIR_TEMPERATURE_ADJUSTMENT")]
    public class AIR_TEMPERATURE_ADJUSTMENT : IExtensible
    {
        /// <summary>
        /// Written as a fixed 8-byte double. A value of exactly 0 is the implicit default and is
        /// left out of the stream, and an absent tag reads back as 0.
        /// </summary>
        private double _airTemperatureAdjustment;
        /// <summary>Air temperature, °C.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"airTemperatureAdjustment", DataFormat = DataFormat.FixedSize)]
        public double airTemperatureAdjustment
        {
            get { return _airTemperatureAdjustment; }
            set { _airTemperatureAdjustment = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
