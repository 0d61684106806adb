using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Third generation of the palette interface.
    /// </summary>
    public interface IRPalette3 : IRPalette
    {
        /// <summary>Temperatures of numEntries entries spread over the palette range, coldest first.</summary>
        float[] GetPaletteTemperatureEntries(int numEntries, TEMP_UNIT desiredTempUnits);

        /// <summary>ARGB colours of those entries, with or without the isotherm or colour alarm.</summary>
        [System.CLSCompliant(false)]
        uint[] GetPaletteARGBEntries(int numEntries, bool useIsothermSettings, bool useColorAlarmsSettings);

        /// <summary>Palette bar with saturation areas, dividers and border.</summary>
        Bitmap BuildIRPaletteBarBitmap(bool horizontalBmp, int borderWidthPixels, int saturationAreaLengthPixels, int saturationAreaDividerWidthPixels,
            int paletteAreaWidthPixels, int paletteAreaHeightPixels, Color borderColor, bool invertedDirection, bool useIsothermSettings, bool useColorAlarmsSettings);
    }
}
