/*
 * Holds four whole-number tuning values for a contrast mapping, serialized by protobuf-net under
 * tags 1 to 4 with no range checks. Absent tags read as 0, so an empty message sets every
 * parameter to zero.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Tuning of the UltraContrast mapping on Romulus cameras.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="ULTRACONTRAST_ROMULUS_VGPB")]
    public class ULTRACONTRAST_ROMULUS_VGPB : IExtensible
    {
        /// <summary>
        /// A whole-number span, so fractional degrees cannot be expressed.
        /// </summary>
        private int _ultraContrastLogLinMixTempMaxMin;
        /// <summary>Temperature span above which the log/linear mix applies.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"ultraContrastLogLinMixTempMaxMin", DataFormat = DataFormat.TwosComplement)]
        public int ultraContrastLogLinMixTempMaxMin
        {
            get { return _ultraContrastLogLinMixTempMaxMin; }
            set { _ultraContrastLogLinMixTempMaxMin = value; }
        }

        /// <summary>
        /// By the percent meaning, 70 means 70% linear and the remaining 30% logarithmic; the
        /// setter does not keep the value within 0 to 100.
        /// </summary>
        private int _ultraContrastLogLinMix;
        /// <summary>Linear share of the mix, in percent.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"ultraContrastLogLinMix", DataFormat = DataFormat.TwosComplement)]
        public int ultraContrastLogLinMix
        {
            get { return _ultraContrastLogLinMix; }
            set { _ultraContrastLogLinMix = value; }
        }

        /// <summary>
        /// This message only carries A and B; what they mean depends on the curve that uses them.
        /// </summary>
        private int _ultraContrastParamA;
        /// <summary>First curve parameter.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"ultraContrastParamA", DataFormat = DataFormat.TwosComplement)]
        public int ultraContrastParamA
        {
            get { return _ultraContrastParamA; }
            set { _ultraContrastParamA = value; }
        }

        private int _ultraContrastParamB;
        /// <summary>Second curve parameter.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"ultraContrastParamB", DataFormat = DataFormat.TwosComplement)]
        public int ultraContrastParamB
        {
            get { return _ultraContrastParamB; }
            set { _ultraContrastParamB = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
