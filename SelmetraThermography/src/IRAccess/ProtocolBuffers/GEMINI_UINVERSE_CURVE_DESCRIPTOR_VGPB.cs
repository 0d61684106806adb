/*
 * Holds one quadratic piece of a calibration curve as five 32-bit floats, which protobuf-net reads
 * and writes as message fields 1 to 5, each a fixed four-byte value. For a piece with U2 = 0.01,
 * U1 = 2 and U0 = 5, a temperature of 10 °C gives 0.01·100 + 2·10 + 5 = 26. A field left at 0 is
 * not written, and a missing field reads back as 0, so an unset coefficient simply drops its term.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// One piece of a calibration curve: energy E(T) = U2·T² + U1·T + U0 between two temperatures.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB")]
    public class GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB : IExtensible
    {
        /// <summary>
        /// The two limits are stored as given; nothing in this class compares startTempC with
        /// endTempC.
        /// </summary>
        private float _startTempC;
        /// <summary>Lowest temperature of this piece, °C.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"startTempC", DataFormat = DataFormat.FixedSize)]
        public float startTempC
        {
            get { return _startTempC; }
            set { _startTempC = value; }
        }

        private float _endTempC;
        /// <summary>Highest temperature of this piece, °C.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"endTempC", DataFormat = DataFormat.FixedSize)]
        public float endTempC
        {
            get { return _endTempC; }
            set { _endTempC = value; }
        }

        private float _U0;
        /// <summary>Constant coefficient.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"U0", DataFormat = DataFormat.FixedSize)]
        public float U0
        {
            get { return _U0; }
            set { _U0 = value; }
        }

        private float _U1;
        /// <summary>Linear coefficient.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"U1", DataFormat = DataFormat.FixedSize)]
        public float U1
        {
            get { return _U1; }
            set { _U1 = value; }
        }

        private float _U2;
        /// <summary>Quadratic coefficient.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"U2", DataFormat = DataFormat.FixedSize)]
        public float U2
        {
            get { return _U2; }
            set { _U2 = value; }
        }

        /// <summary>
        /// Fields with numbers this class does not know are kept in extensionObject while reading
        /// and written back out on save; the store is created only when createIfMissing asks for
        /// it.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
