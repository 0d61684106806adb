using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Header of a Romulus frame ("IRData.Romulus") of old IS2 files, version 2.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_DATA_HEADER_V2
    {
    }
}
