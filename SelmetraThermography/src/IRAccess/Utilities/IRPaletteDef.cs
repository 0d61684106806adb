using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// The colours of one palette scheme at a given number of entries, for palette bars and icons:
    /// the colour ramp with the scheme's standard saturation colours at its two ends.
    /// </summary>
    public class IRPaletteDef
    {
        private int[] _colors;

        /// <summary>
        /// The scheme's numColors table, coldest first, its first and last entries being the
        /// standard saturation colours. A value that names no scheme is drawn blue-red, as the
        /// colour engine draws it.
        /// </summary>
        public static IRPaletteDef GetIRPaletteDefinition(PaletteSchemes scheme, int numColors)
        {
            Palette palette = CommonPalettes.GetPalette(scheme) ?? CommonPalettes.GetPalette(PaletteSchemes.PALSCHEME_BLUERED);

            var def = new IRPaletteDef();
            def._colors = palette.Generate32bppLookupTable(numColors);
            def.StandardSaturationLowColor = palette.SaturateLowColor;
            def.StandardSaturationHighColor = palette.SaturateHighColor;

            return def;
        }

        /// <summary>
        /// Colour shown below the palette range.
        /// </summary>
        public Color StandardSaturationLowColor { get; private set; }

        /// <summary>
        /// Colour shown above the palette range.
        /// </summary>
        public Color StandardSaturationHighColor { get; private set; }

        /// <summary>
        /// A vertical palette bar, hottest colour in the top row. full adds the saturation colours
        /// at both ends. A height of -1 gives one row per palette entry; another height stretches
        /// or shrinks the entries over it.
        /// </summary>
        public Bitmap GetPaletteImage(bool full, int width, int height = -1)
        {
            int first = (full || this._colors.Length <= 2) ? 0 : 1;
            int entries = this._colors.Length - (2 * first);
            if (-1 == height)
            {
                height = entries;
            }

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[width];
                for (int y = 0; y < height; y++)
                {
                    // Row 0 takes the last (hottest) entry, the bottom row the first.
                    int entry = first + (int)((long)(height - 1 - y) * entries / height);
                    for (int x = 0; x < width; x++)
                    {
                        row[x] = this._colors[entry];
                    }
                    Marshal.Copy(row, 0, bmd.Scan0 + (y * bmd.Stride), width);
                }
            }
            finally
            {
                bitmap.UnlockBits(bmd);
            }

            return bitmap;
        }
    }
}
