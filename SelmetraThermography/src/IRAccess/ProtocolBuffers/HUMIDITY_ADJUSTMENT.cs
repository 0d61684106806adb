/*
 * Wraps one relative-humidity percentage as varint field 1, so it can be stored as a protobuf
 * message of its own.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Relative humidity used to correct readings.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="HUMIDITY_ADJUSTMENT")]
    public class HUMIDITY_ADJUSTMENT : IExtensible
    {
        /// <summary>
        /// A value of 0 is not written and reads back as 0, so an absent humidity and 0 % look the
        /// same; 45 takes a single varint byte.
        /// </summary>
        private int _humidityAdjustment;
        /// <summary>Relative humidity, percent.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"humidityAdjustment", DataFormat = DataFormat.TwosComplement)]
        public int humidityAdjustment
        {
            get { return _humidityAdjustment; }
            set { _humidityAdjustment = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
