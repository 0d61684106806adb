using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// The enum names and values are part of the protobuf contract, so renumbering or renaming a
    /// member breaks data exchanged with existing peers.
    /// </summary>
    [ProtoContract(Name = "TI_FAMILY")]
    public enum TI_FAMILY
    {
        [ProtoEnum(Name = "TI_FAMILY_FLEXCAM", Value = 0)]
        TI_FAMILY_FLEXCAM = 0,
        [ProtoEnum(Name = "TI_FAMILY_GLADIATOR", Value = 1)]
        TI_FAMILY_GLADIATOR = 1,
        [ProtoEnum(Name = "TI_FAMILY_NEMESIS", Value = 2)]
        TI_FAMILY_NEMESIS = 2,
        [ProtoEnum(Name = "TI_FAMILY_ROMULUS", Value = 3)]
        TI_FAMILY_ROMULUS = 3,
        [ProtoEnum(Name = "TI_FAMILY_IRISYS", Value = 4)]
        TI_FAMILY_IRISYS = 4,
        [ProtoEnum(Name = "TI_FAMILY_GEMINI", Value = 5)]
        TI_FAMILY_GEMINI = 5,
        [ProtoEnum(Name = "TI_FAMILY_PHANTOM", Value = 6)]
        TI_FAMILY_PHANTOM = 6,
        [ProtoEnum(Name = "TI_FAMILY_AURORA", Value = 7)]
        TI_FAMILY_AURORA = 7,
        [ProtoEnum(Name = "TI_FAMILY_COMBOTOOL", Value = 8)]
        TI_FAMILY_COMBOTOOL = 8,
        [ProtoEnum(Name = "TI_FAMILY_STREAMING", Value = 9)]
        TI_FAMILY_STREAMING = 9,
    }

    /// <summary>
    /// Value 0 is INVALID so that a field left unset on the wire reads as no data rather than as a
    /// real format.
    /// </summary>
    [ProtoContract(Name = "T_DATA_FORMAT")]
    public enum T_DATA_FORMAT
    {
        [ProtoEnum(Name = "T_DATA_FORMAT_INVALID", Value = 0)]
        T_DATA_FORMAT_INVALID = 0,
        /// <summary>
        /// The _HUF member differs from plain S16 only by the Huffman suffix; both keep the same
        /// fixed-point signed 16-bit base.
        /// </summary>
        [ProtoEnum(Name = "T_DATA_FORMAT_C_FIXP_S16", Value = 1)]
        T_DATA_FORMAT_C_FIXP_S16 = 1,
        [ProtoEnum(Name = "T_DATA_FORMAT_C_FIXP_S16_HUF", Value = 2)]
        T_DATA_FORMAT_C_FIXP_S16_HUF = 2,
    }

    /// <summary>
    /// As with the thermal format, 0 marks an unset or unusable visible-light format.
    /// </summary>
    [ProtoContract(Name = "VL_DATA_FORMAT")]
    public enum VL_DATA_FORMAT
    {
        [ProtoEnum(Name = "VL_DATA_FORMAT_INVALID", Value = 0)]
        VL_DATA_FORMAT_INVALID = 0,
        [ProtoEnum(Name = "VL_DATA_FORMAT_TOP_DOWN_RGB565", Value = 1)]
        VL_DATA_FORMAT_TOP_DOWN_RGB565 = 1,
        [ProtoEnum(Name = "VL_DATA_FORMAT_JPEG", Value = 2)]
        VL_DATA_FORMAT_JPEG = 2,
        [ProtoEnum(Name = "VL_DATA_FORMAT_TOP_DOWN_ARGB32", Value = 3)]
        VL_DATA_FORMAT_TOP_DOWN_ARGB32 = 3,
    }
}
