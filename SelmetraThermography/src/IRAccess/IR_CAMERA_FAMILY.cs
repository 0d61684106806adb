namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Camera families. NEMESIS, ROMULUS, GEMINI and PHANTOM have the values of the same families
    /// in the stored camera info (ProtocolBuffers.TI_FAMILY).
    /// </summary>
    public enum IR_CAMERA_FAMILY
    {
        /// <summary>The family is not known.</summary>
        T_IR_CAMERA_FAMILY_UNKNOWN = -1,
        /// <summary>Nemesis family.</summary>
        NEMESIS = 2,
        /// <summary>Romulus family.</summary>
        ROMULUS = 3,
        /// <summary>Gemini family.</summary>
        GEMINI = 5,
        /// <summary>Phantom family.</summary>
        PHANTOM = 6,
        /// <summary>Vulcan family.</summary>
        VULCAN = 10,
        /// <summary>Vega family.</summary>
        VEGA = 11,
        /// <summary>ThermoViewer third generation.</summary>
        IRCAMERAFAMILY_THERMOVIEWERGEN3 = 12,
        /// <summary>Model 9205.</summary>
        IRCAMERAFAMILY_9205 = 13,
        /// <summary>Athena and Zeus models built on Nemesis.</summary>
        IR_CAMERA_FAMILY_DbNemesis_Athena_Zeus = 14,
        /// <summary>Streaming dongle.</summary>
        Dongle = 15,
        /// <summary>Orion streaming camera.</summary>
        Orion = 16,
        /// <summary>TiX560 streaming camera.</summary>
        T_IR_CAMERA_FAMILY_TIX560 = 17,
        /// <summary>TiX620 streaming camera.</summary>
        T_IR_CAMERA_FAMILY_TIX620 = 18
    }
}
