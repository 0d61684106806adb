/*
 * Maps each of nineteen stored palette schemes to one palette generator, built once when the class
 * is first used and shared by every caller. Amber and gray scale each serve two schemes, the
 * second built with inverted true. Every non-Phantom generator is built with
 * reserveSaturationSlots true, and the Phantom generators take no arguments.
 */
namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Collections.Generic;

    using Selmetra.Thermography.IRAccess.ProtocolBuffers;

    /// <summary>
    /// One shared palette generator per stored palette scheme, the same generators that the colour
    /// engine renders the scheme with.
    /// </summary>
    public static class CommonPalettes
    {
        /// <summary>
        /// Each key has exactly one instance, so every call for a given scheme returns the same
        /// object.
        /// </summary>
        private static readonly Dictionary<PaletteSchemes, Palette> _palettes = new Dictionary<PaletteSchemes, Palette>
        {
            { PaletteSchemes.PALSCHEME_BLUERED, new BlueRedPalette(false, true) },
            { PaletteSchemes.PALSCHEME_GRAYSCALE, new GrayScalePalette(false, true) },
            { PaletteSchemes.PALSCHEME_GRAYSCALE_INVERTED, new GrayScalePalette(true, true) },
            { PaletteSchemes.PALSCHEME_IRONBOW, new IronBowPalette(false, true) },
            { PaletteSchemes.PALSCHEME_AMBER, new AmberPalette(false, true) },
            { PaletteSchemes.PALSCHEME_AMBER_INVERTED, new AmberPalette(true, true) },
            { PaletteSchemes.PALSCHEME_HIGHCONTRAST, new HighContrastPalette(false, true) },
            { PaletteSchemes.PALSCHEME_HOTMETAL, new HotMetalPalette(false, true) },
            { PaletteSchemes.PALSCHEME_PHANTOM_VVARIO, new PhantomPalette_thvvario() },
            { PaletteSchemes.PALSCHEME_PHANTOM_VBW, new PhantomPalette_thvbw() },
            { PaletteSchemes.PALSCHEME_PHANTOM_VIRON, new PhantomPalette_thviron() },
            { PaletteSchemes.PALSCHEME_PHANTOM_BLRED, new PhantomPalette_thvblred() },
            { PaletteSchemes.PALSCHEME_PHANTOM_RAINBOW, new PhantomPalette_thvrainb() },
            { PaletteSchemes.PALSCHEME_PHANTOM_STUF10, new PhantomPalette_stuf10() },
            { PaletteSchemes.PALSCHEME_PHANTOM_BKRED, new PhantomPalette_thvbkred() },
            { PaletteSchemes.PALSCHEME_PHANTOM_FIRE, new PhantomPalette_thvfire() },
            { PaletteSchemes.PALSCHEME_PHANTOM_MENTHOL, new PhantomPalette_thvmenthol() },
            { PaletteSchemes.PALSCHEME_PHANTOM_SEPIA, new PhantomPalette_thvsepia() },
            { PaletteSchemes.PALSCHEME_PHANTOM_SWVARIO, new PhantomPalette_thvswvario() },
        };

        /// <summary>
        /// The generator of the scheme, or null for a value that names no scheme.
        /// </summary>
        public static Palette GetPalette(PaletteSchemes scheme)
        {
            // On a miss, TryGetValue already sets the out value to null, so this start value does
            // not change the result.
            Palette palette = null;
            // A scheme with no key here, such as an integer cast to PaletteSchemes that is not
            // among the nineteen, leaves palette null.
            _palettes.TryGetValue(scheme, out palette);

            // Callers must handle null, since an unmapped scheme is returned as null and not as a
            // default palette.
            return palette;
        }
    }
}
