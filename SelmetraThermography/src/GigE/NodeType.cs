/*
 * Lists the kinds of GigE node as ushort codes from 0 to 16. The value 0 stands for Unknown, and
 * EnumEntry, the entry kind, comes last.
 */
namespace Selmetra.Thermography.GigE
{
    public enum NodeType : ushort
    {
        Unknown = 0,    // not inside schema
        Boolean = 1,
        Category = 2,
        Command = 3,
        Converter = 4,
        Enumeration = 5,
        FloatReg = 6,
        Formula = 7,
        Integer = 8,
        IntReg = 9,
        IntSwissKnife = 10,
        MaskedIntReg = 11,
        Register = 12,
        StringReg = 13,
        SwissKnife = 14,
        StructReg = 15,
        EnumEntry = 16
    }
}
