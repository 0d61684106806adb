/*
 * Carries the display settings stored with a thermal image as a protocol buffer message that
 * protobuf-net reads and writes. Each property wraps a private field and maps to a fixed tag
 * number from 1 to 8. Those numbers, not the property names, identify the values in stored data,
 * so renumbering a member breaks existing files. Unknown tags met while reading are kept in the
 * extension object and written back out unchanged.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// How an image is shown.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB")]
    public class THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB : IExtensible
    {
        /// <summary>
        /// Enum member written as a number under tag 1; when the tag is absent on read, the field
        /// keeps the enum's zero value.
        /// </summary>
        private TEMP_UNIT _presentationTempUnits;
        /// <summary>Unit temperatures are shown in.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"presentationTempUnits", DataFormat = DataFormat.TwosComplement)]
        public TEMP_UNIT presentationTempUnits
        {
            get { return _presentationTempUnits; }
            set { _presentationTempUnits = value; }
        }

        private bool _showRadiometricAnnotations;
        /// <summary>Whether temperature annotations are shown.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"showRadiometricAnnotations", DataFormat = DataFormat.Default)]
        public bool showRadiometricAnnotations
        {
            get { return _showRadiometricAnnotations; }
            set { _showRadiometricAnnotations = value; }
        }

        /// <summary>
        /// Plain int with no range check here; TwosComplement makes it a standard varint, so a
        /// negative value costs ten bytes on the wire.
        /// </summary>
        private int _irAlphaLevel;
        /// <summary>Opacity of the IR picture over the visible one.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"irAlphaLevel", DataFormat = DataFormat.TwosComplement)]
        public int irAlphaLevel
        {
            get { return _irAlphaLevel; }
            set { _irAlphaLevel = value; }
        }

        private int _pipMode;
        /// <summary>Picture-in-picture mode.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"pipMode", DataFormat = DataFormat.TwosComplement)]
        public int pipMode
        {
            get { return _pipMode; }
            set { _pipMode = value; }
        }

        /// <summary>
        /// Zero is both the documented value for no sharpening and what an absent tag reads as, so
        /// the two cannot be told apart.
        /// </summary>
        private int _edgeSharpIntensity;
        /// <summary>Edge sharpening strength, 0 for none.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"edgeSharpIntensity", DataFormat = DataFormat.TwosComplement)]
        public int edgeSharpIntensity
        {
            get { return _edgeSharpIntensity; }
            set { _edgeSharpIntensity = value; }
        }

        private int _languageCode;
        /// <summary>Language of the annotations.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"languageCode", DataFormat = DataFormat.TwosComplement)]
        public int languageCode
        {
            get { return _languageCode; }
            set { _languageCode = value; }
        }

        /// <summary>
        /// Like the other booleans here, this reads as false when its tag is missing.
        /// </summary>
        private bool _showCompass;
        /// <summary>Whether the compass is shown.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"showCompass", DataFormat = DataFormat.Default)]
        public bool showCompass
        {
            get { return _showCompass; }
            set { _showCompass = value; }
        }

        private bool _showLogo;
        /// <summary>Whether the logo is shown.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"showLogo", DataFormat = DataFormat.Default)]
        public bool showLogo
        {
            get { return _showLogo; }
            set { _showLogo = value; }
        }

        /// <summary>
        /// Explicit interface member that protobuf-net calls; the backing extension store is
        /// created only when createIfMissing is true, and otherwise the result can be null.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
