/*
 * Enums used in protocol buffer messages through protobuf-net. Each ProtoContract and ProtoEnum
 * attribute gives the schema name and the number written on the wire, and here that number always
 * equals the C# value. Stored messages carry only those numbers, so renumbering or reusing a
 * member's Value breaks data already written. Several enums have a single member at 0, so any
 * field of those types that holds a named value holds that one. No enum has a Flags attribute, so
 * each value is one choice, not a set of bits.
 */
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Camera family, numbered 0 to 9 with no gaps. A number outside that range still casts to the
    /// enum but matches no named member.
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
    /// Format of temperature data. 0 is INVALID, which is also default(T_DATA_FORMAT), so a field
    /// never set in C# reads as invalid rather than as one of the two real formats.
    /// </summary>
    [ProtoContract(Name = "T_DATA_FORMAT")]
    public enum T_DATA_FORMAT
    {
        [ProtoEnum(Name = "T_DATA_FORMAT_INVALID", Value = 0)]
        T_DATA_FORMAT_INVALID = 0,
        [ProtoEnum(Name = "T_DATA_FORMAT_C_FIXP_S16", Value = 1)]
        T_DATA_FORMAT_C_FIXP_S16 = 1,
        [ProtoEnum(Name = "T_DATA_FORMAT_C_FIXP_S16_HUF", Value = 2)]
        T_DATA_FORMAT_C_FIXP_S16_HUF = 2,
    }

    /// <summary>
    /// Visible-light picture format, where 0 is again INVALID and the default. RGB565 uses 2 bytes
    /// per pixel and ARGB32 uses 4, so a 640 x 480 top-down frame takes 614,400 or 1,228,800 bytes.
    /// JPEG size depends on the content.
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
        /// <summary>
        /// ARGB32 is 3 and JPEG is 2, so numeric order says nothing about bytes per pixel.
        /// </summary>
        [ProtoEnum(Name = "VL_DATA_FORMAT_TOP_DOWN_ARGB32", Value = 3)]
        VL_DATA_FORMAT_TOP_DOWN_ARGB32 = 3,
    }

    /// <summary>
    /// Byte order of stored data.
    /// </summary>
    [ProtoContract(Name = "ENCODING_ENDIANNESS")]
    public enum ENCODING_ENDIANNESS
    {
        /// <summary>
        /// The only member is little-endian order, so the 16-bit value 0x1234 is stored as byte
        /// 0x34 followed by byte 0x12.
        /// </summary>
        [ProtoEnum(Name = "T_ENCODING_LITTLE_ENDIAN", Value = 0)]
        T_ENCODING_LITTLE_ENDIAN = 0,
    }

    /// <summary>
    /// Format of a camera's thumbnails.
    /// </summary>
    [ProtoContract(Name = "THUMBNAIL_DATA_FORMAT")]
    public enum THUMBNAIL_DATA_FORMAT
    {
        [ProtoEnum(Name = "THUMBNAIL_DATA_FORMAT_JPEG", Value = 0)]
        THUMBNAIL_DATA_FORMAT_JPEG = 0,
    }

    /// <summary>
    /// Format of the IR pixels of a frame. 0, raw unsigned 16-bit counts, is what the cameras and files of this library hold.
    /// </summary>
    [ProtoContract(Name = "IR_DATA_FORMAT")]
    public enum IR_DATA_FORMAT
    {
        [ProtoEnum(Name = "IR_DATA_FORMAT_TOP_DOWN_PDATA_U16", Value = 0)]
        IR_DATA_FORMAT_TOP_DOWN_PDATA_U16 = 0,
        /// <summary>
        /// Values 1 and 2 name other pixel kinds, so a reader that handles only 0 has to check this
        /// field before treating the pixels as unsigned 16-bit counts.
        /// </summary>
        [ProtoEnum(Name = "IR_DATA_FORMAT_TOP_DOWN_FIXEDPOINTTEMPERATURE", Value = 1)]
        IR_DATA_FORMAT_TOP_DOWN_FIXEDPOINTTEMPERATURE = 1,
        [ProtoEnum(Name = "IR_DATA_FORMAT_TOP_DOWN_SCALAR_INTENSITY", Value = 2)]
        IR_DATA_FORMAT_TOP_DOWN_SCALAR_INTENSITY = 2,
    }

    /// <summary>
    /// Orientation of a picture as stored.
    /// </summary>
    [ProtoContract(Name = "DATA_ORIENT")]
    public enum DATA_ORIENT
    {
        [ProtoEnum(Name = "DATA_ORIENT_NO_CHANGE", Value = 0)]
        DATA_ORIENT_NO_CHANGE = 0,
    }

    /// <summary>
    /// Palettes an image can be shown with. 0 is blue-red, the palette the library writes when an image has no palette settings.
    /// </summary>
    [ProtoContract(Name = "PaletteSchemes")]
    public enum PaletteSchemes
    {
        /// <summary>
        /// Values 0 to 7 are general palettes and 8 to 18 carry the PHANTOM prefix; all 19 values
        /// are contiguous.
        /// </summary>
        [ProtoEnum(Name = "PALSCHEME_BLUERED", Value = 0)]
        PALSCHEME_BLUERED = 0,
        [ProtoEnum(Name = "PALSCHEME_GRAYSCALE", Value = 1)]
        PALSCHEME_GRAYSCALE = 1,
        [ProtoEnum(Name = "PALSCHEME_GRAYSCALE_INVERTED", Value = 2)]
        PALSCHEME_GRAYSCALE_INVERTED = 2,
        [ProtoEnum(Name = "PALSCHEME_IRONBOW", Value = 3)]
        PALSCHEME_IRONBOW = 3,
        [ProtoEnum(Name = "PALSCHEME_AMBER", Value = 4)]
        PALSCHEME_AMBER = 4,
        [ProtoEnum(Name = "PALSCHEME_AMBER_INVERTED", Value = 5)]
        PALSCHEME_AMBER_INVERTED = 5,
        [ProtoEnum(Name = "PALSCHEME_HIGHCONTRAST", Value = 6)]
        PALSCHEME_HIGHCONTRAST = 6,
        [ProtoEnum(Name = "PALSCHEME_HOTMETAL", Value = 7)]
        PALSCHEME_HOTMETAL = 7,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_VVARIO", Value = 8)]
        PALSCHEME_PHANTOM_VVARIO = 8,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_VBW", Value = 9)]
        PALSCHEME_PHANTOM_VBW = 9,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_VIRON", Value = 10)]
        PALSCHEME_PHANTOM_VIRON = 10,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_BLRED", Value = 11)]
        PALSCHEME_PHANTOM_BLRED = 11,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_RAINBOW", Value = 12)]
        PALSCHEME_PHANTOM_RAINBOW = 12,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_STUF10", Value = 13)]
        PALSCHEME_PHANTOM_STUF10 = 13,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_BKRED", Value = 14)]
        PALSCHEME_PHANTOM_BKRED = 14,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_FIRE", Value = 15)]
        PALSCHEME_PHANTOM_FIRE = 15,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_MENTHOL", Value = 16)]
        PALSCHEME_PHANTOM_MENTHOL = 16,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_SEPIA", Value = 17)]
        PALSCHEME_PHANTOM_SEPIA = 17,
        [ProtoEnum(Name = "PALSCHEME_PHANTOM_SWVARIO", Value = 18)]
        PALSCHEME_PHANTOM_SWVARIO = 18,
    }

    /// <summary>
    /// Which palette limits stay fixed; 0 lets autoscale set both.
    /// </summary>
    [ProtoContract(Name = "PaletteScaleMode")]
    public enum PaletteScaleMode
    {
        [ProtoEnum(Name = "PSM_AUTO", Value = 0)]
        PSM_AUTO = 0,
        [ProtoEnum(Name = "PSM_FIX_MIN", Value = 1)]
        PSM_FIX_MIN = 1,
        [ProtoEnum(Name = "PSM_FIX_MAX", Value = 2)]
        PSM_FIX_MAX = 2,
        /// <summary>
        /// 3 equals 1 | 2 numerically, but without a Flags attribute the members are separate
        /// modes, so a bit test for FIX_MIN would also match FIX_BOTH.
        /// </summary>
        [ProtoEnum(Name = "PSM_FIX_BOTH", Value = 3)]
        PSM_FIX_BOTH = 3,
    }

    /// <summary>
    /// Colours for values outside the palette range; 0 uses none.
    /// </summary>
    [ProtoContract(Name = "PaletteSaturationColorChoice")]
    public enum PaletteSaturationColorChoice
    {
        /// <summary>
        /// The numbering differs from PaletteSaturationType in the streaming code, whose values are
        /// powers of two starting at None = 1. Casting 2 (PSCC_REDBLUE) across gives Standard, so a
        /// conversion has to map member by member.
        /// </summary>
        [ProtoEnum(Name = "PSCC_OFF", Value = 0)]
        PSCC_OFF = 0,
        [ProtoEnum(Name = "PSCC_STANDARD", Value = 1)]
        PSCC_STANDARD = 1,
        [ProtoEnum(Name = "PSCC_REDBLUE", Value = 2)]
        PSCC_REDBLUE = 2,
        [ProtoEnum(Name = "PSCC_WHITEBLACK", Value = 3)]
        PSCC_WHITEBLACK = 3,
        [ProtoEnum(Name = "PSCC_CUSTOM", Value = 4)]
        PSCC_CUSTOM = 4,
    }

    /// <summary>
    /// How temperatures are mapped onto the palette; 0 is linear.
    /// </summary>
    [ProtoContract(Name = "PaletteModeType")]
    public enum PaletteModeType
    {
        [ProtoEnum(Name = "LINEAR", Value = 0)]
        LINEAR = 0,
        [ProtoEnum(Name = "ULTRA_CONTRAST", Value = 1)]
        ULTRA_CONTRAST = 1,
    }

    /// <summary>
    /// Colour alarm or isotherm mode; 0 is off.
    /// </summary>
    [ProtoContract(Name = "TEMP_ALARM_MODE")]
    public enum TEMP_ALARM_MODE
    {
        [ProtoEnum(Name = "TEMP_ALARM_DISABLED", Value = 0)]
        TEMP_ALARM_DISABLED = 0,
        /// <summary>
        /// Values 1 to 4 pair the alarm with one or both thresholds and 5 selects an isotherm, so a
        /// test of value &gt; 0 for "alarm on" would also catch the isotherm mode.
        /// </summary>
        [ProtoEnum(Name = "TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD", Value = 1)]
        TEMP_ALARM_ENABLED_ABOVE_MAX_THRESHOLD = 1,
        [ProtoEnum(Name = "TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD", Value = 2)]
        TEMP_ALARM_ENABLED_BELOW_MIN_THRESHOLD = 2,
        [ProtoEnum(Name = "TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS", Value = 3)]
        TEMP_ALARM_ENABLED_BETWEEN_MIN_MAX_THRESHOLDS = 3,
        [ProtoEnum(Name = "TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS", Value = 4)]
        TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS = 4,
        [ProtoEnum(Name = "TEMP_ALARM_ISOTHERM", Value = 5)]
        TEMP_ALARM_ISOTHERM = 5,
    }

    /// <summary>
    /// Colour of an isotherm; 0 is red.
    /// </summary>
    [ProtoContract(Name = "IsothermColorChoice")]
    public enum IsothermColorChoice
    {
        [ProtoEnum(Name = "ICC_RED", Value = 0)]
        ICC_RED = 0,
        [ProtoEnum(Name = "ICC_BLACK", Value = 1)]
        ICC_BLACK = 1,
        [ProtoEnum(Name = "ICC_WHITE", Value = 2)]
        ICC_WHITE = 2,
        /// <summary>
        /// ICC_CUSTOM, like PSCC_CUSTOM, is the last value; the colour it stands for is not held in
        /// this enum.
        /// </summary>
        [ProtoEnum(Name = "ICC_CUSTOM", Value = 3)]
        ICC_CUSTOM = 3,
    }

    /// <summary>
    /// Method a camera was calibrated with.
    /// </summary>
    [ProtoContract(Name = "TI_CALIBRATION_METHOD")]
    public enum TI_CALIBRATION_METHOD
    {
        /// <summary>
        /// This is the only member, so every calibration-method field names this one method.
        /// </summary>
        [ProtoEnum(Name = "TI_CAL_METHOD_RC_THIEDE_20021114", Value = 0)]
        TI_CAL_METHOD_RC_THIEDE_20021114 = 0,
    }

    /// <summary>
    /// Sample format of recorded audio; 0 means none.
    /// </summary>
    [ProtoContract(Name = "AUDIO_DATA_FORMAT")]
    public enum AUDIO_DATA_FORMAT
    {
        [ProtoEnum(Name = "AUDIO_DATA_FORMAT_INVALID", Value = 0)]
        AUDIO_DATA_FORMAT_INVALID = 0,
    }

    /// <summary>
    /// Whether a wireless meter's readings are shown and saved.
    /// </summary>
    [ProtoContract(Name = "FWCS_WDeviceItemMode")]
    public enum FWCS_WDeviceItemMode
    {
        /// <summary>
        /// This is the sole member at 0, so a field holding a named value always means display and
        /// save.
        /// </summary>
        [ProtoEnum(Name = "W_DISPLAY_AND_SAVE", Value = 0)]
        W_DISPLAY_AND_SAVE = 0,
    }
}
