namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Palette schemes. The colour engine renders the IR_PALETTE_* schemes; any other value is
    /// rendered blue-red. The first nineteen have the values of the same schemes in the stored
    /// palette data (ProtocolBuffers.PaletteSchemes).
    /// </summary>
    public enum IR_PALETTE
    {
        /// <summary>Blue to red.</summary>
        IR_PALETTE_BLUE_RED = 0,
        /// <summary>Black to white.</summary>
        IR_PALETTE_GRAY_SCALE = 1,
        /// <summary>White to black.</summary>
        IR_PALETTE_REVERSE_GRAY_SCALE = 2,
        /// <summary>Iron bow.</summary>
        IR_PALETTE_IRON_BOW = 3,
        /// <summary>Amber.</summary>
        IR_PALETTE_AMBER = 4,
        /// <summary>Amber, reversed.</summary>
        IR_PALETTE_AMBER_REVERSE = 5,
        /// <summary>High contrast.</summary>
        IR_PALETTE_HIGH_CONTRAST = 6,
        /// <summary>Hot metal.</summary>
        IR_PALETTE_HOT_METAL = 7,
        /// <summary>Phantom camera palette: vario.</summary>
        IR_PALETTE_THERMOVISION_VARIO = 8,
        /// <summary>Phantom camera palette: black-white.</summary>
        IR_PALETTE_THERMOVISION_BLACK_WHITE = 9,
        /// <summary>Phantom camera palette: iron.</summary>
        IR_PALETTE_THERMOVISION_IRON = 10,
        /// <summary>Phantom camera palette: black-red.</summary>
        IR_PALETTE_THERMOVISION_BLACK_RED = 11,
        /// <summary>Phantom camera palette: rainbow.</summary>
        IR_PALETTE_THERMOVISION_RAINBOW = 12,
        /// <summary>Phantom camera palette: ten steps.</summary>
        IR_PALETTE_STUFE10 = 13,
        /// <summary>Phantom camera palette: black, hot red.</summary>
        IR_PALETTE_THERMOVISION_BLACK_HOT_RED = 14,
        /// <summary>Phantom camera palette: fire.</summary>
        IR_PALETTE_THERMOVISION_FIRE = 15,
        /// <summary>Phantom camera palette: menthol.</summary>
        IR_PALETTE_THERMOVISION_MENTHOL = 16,
        /// <summary>Phantom camera palette: sepia.</summary>
        IR_PALETTE_THERMOVISION_SEPHIA = 17,
        /// <summary>Phantom camera palette: stepped vario.</summary>
        IR_PALETTE_THERMOVISION_STUFE_VARIO = 18,
        /// <summary>Hot metal, tinted.</summary>
        IR_PALETTE_HOT_METAL_TINT = 19,
        /// <summary>Qualitative.</summary>
        IR_PALETTE_QUALITATIVE_A = 20,
        /// <summary>Rainbow.</summary>
        IR_PALETTE_RAINBOW = 21,
        /// <summary>User-defined.</summary>
        IR_PALETTE_USER = 22,
        /// <summary>Arctic.</summary>
        IRP_ARTIC_OR = 23,
        /// <summary>Fusion.</summary>
        IRP_FUSION_XR = 24,
        /// <summary>Inverted rainbow.</summary>
        IRP_INVERTED_RAINBOW_OR = 25,
        /// <summary>NTSC.</summary>
        IR_SELMETRA_NTSC = 26,
        /// <summary>NTSC, custom.</summary>
        IR_SELMETRA_NTSC_CUSTOM = 27,
        /// <summary>NTSC snow, custom.</summary>
        IR_SELMETRA_NTSC_SNOW_CUSTOM = 28,
        /// <summary>Black to white, custom.</summary>
        IR_GRAYSCALE_BW_CUSTOM = 29,
        /// <summary>Arctic, custom.</summary>
        IR_ARCTIC_CUSTOM = 30,
        /// <summary>Iron bow, custom.</summary>
        IR_IRONBOW_CUSTOM = 31,
        /// <summary>Rainbow, custom.</summary>
        IR_RAINBOW_CUSTOM = 32
    }
}
