/*
 * Carries the audio sample format a camera records as a protobuf-net message with one enum field
 * at tag 1. Undeclared incoming tags are kept in the extension object.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Audio format that a camera records.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="AUDIO_CAPABILITY_DATA_VGPB")]
    public class AUDIO_CAPABILITY_DATA_VGPB : IExtensible
    {
        /// <summary>
        /// Sent as a varint of the enum's integer value. When tag 1 is missing, the field keeps the
        /// enum's zero value.
        /// </summary>
        private AUDIO_DATA_FORMAT _audioDataFormat;
        /// <summary>Sample format of the recorded audio.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"audioDataFormat", DataFormat = DataFormat.TwosComplement)]
        public AUDIO_DATA_FORMAT audioDataFormat
        {
            get { return _audioDataFormat; }
            set { _audioDataFormat = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
