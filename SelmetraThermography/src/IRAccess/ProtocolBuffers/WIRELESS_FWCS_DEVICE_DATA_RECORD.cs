/*
 * Carries one meter reading as a protobuf-net message under tags 1 to 4: the meter number, the
 * frame number, a millisecond offset and the reading itself as text. All four fields are optional,
 * so an absent number reads as 0 and an absent text reads as null.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// One reading of a wireless meter.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="WIRELESS_FWCS_DEVICE_DATA_RECORD")]
    public class WIRELESS_FWCS_DEVICE_DATA_RECORD : IExtensible
    {
        private int _deviceNumber;
        /// <summary>Number of the meter.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"deviceNumber", DataFormat = DataFormat.TwosComplement)]
        public int deviceNumber
        {
            get { return _deviceNumber; }
            set { _deviceNumber = value; }
        }

        private int _frameIndex;
        /// <summary>Frame the reading belongs to.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"frameIndex", DataFormat = DataFormat.TwosComplement)]
        public int frameIndex
        {
            get { return _frameIndex; }
            set { _frameIndex = value; }
        }

        /// <summary>
        /// Signed 32-bit milliseconds, so the largest value, 2,147,483,647, is about 24.8 days. A
        /// negative offset is allowed by the type and takes ten bytes as a plain varint.
        /// </summary>
        private int _recordOffset_ms;
        /// <summary>Time of the reading from the start, ms.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"recordOffset_ms", DataFormat = DataFormat.TwosComplement)]
        public int recordOffset_ms
        {
            get { return _recordOffset_ms; }
            set { _recordOffset_ms = value; }
        }

        /// <summary>
        /// Stored as a length-prefixed UTF-8 string. The reading stays text, so no unit or number
        /// parsing happens here.
        /// </summary>
        private string _measurement;
        /// <summary>The reading as text.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"measurement", DataFormat = DataFormat.Default)]
        public string measurement
        {
            get { return _measurement; }
            set { _measurement = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
