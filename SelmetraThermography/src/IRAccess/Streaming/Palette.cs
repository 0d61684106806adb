/*
 * Pairs a display name with a palette scheme and precomputes everything a WPF view needs in the
 * constructor: a small icon, the hot and cold end colors, and the standard saturation colors. All
 * of these are converted from System.Drawing to WPF types, and the properties cannot change after
 * construction.
 */
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using System.IO;
using System.Windows.Media.Imaging;

namespace Selmetra.Thermography.IRAccess.Streaming
{   
    public class Palette
    {

        public Palette(string name, PaletteSchemes paletteScheme)
        {
            Name = name;
            PaletteScheme = paletteScheme;

            var irPaletteDef = IRPaletteDef.GetIRPaletteDefinition(paletteScheme,255);
            // A 16-pixel-wide palette image; its top and bottom pixels are sampled below for
            // HotColor and ColdColor.
            var bmp = irPaletteDef.GetPaletteImage(full: false, width: 16);

            using (var stream = new System.IO.MemoryStream())
            {
                // The System.Drawing bitmap is round-tripped through PNG in memory to get a WPF
                // BitmapImage.
                bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                // Rewind the stream
                stream.Position = 0;

                PaletteIcon = new BitmapImage();
                PaletteIcon.BeginInit();
                PaletteIcon.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed when the using block ends; deferred decoding would read a closed
                // stream.
                PaletteIcon.CacheOption = BitmapCacheOption.OnLoad;
                PaletteIcon.EndInit();
            }

            // Row 0 holds the hottest colour and the last row the coldest (the palette image has
            // hot on top).
            var hottestColor = bmp.GetPixel(0, 0);
            var coldestColor = bmp.GetPixel(0, bmp.Height - 1);
            // Copies the channels one by one, alpha included, from System.Drawing.Color into
            // System.Windows.Media.Color.
            this.HotColor = System.Windows.Media.Color.FromArgb(hottestColor.A, hottestColor.R, hottestColor.G, hottestColor.B);
            this.ColdColor = System.Windows.Media.Color.FromArgb(coldestColor.A, coldestColor.R, coldestColor.G, coldestColor.B);

            // The saturation colors come from the palette definition, not from pixels of the
            // image.
            var saturationHighColor = irPaletteDef.StandardSaturationHighColor;
            this.StandardSaturationHighColor = System.Windows.Media.Color.FromArgb(saturationHighColor.A,
                saturationHighColor.R, saturationHighColor.G, saturationHighColor.B);

            var saturationLowColor = irPaletteDef.StandardSaturationLowColor;
            this.StandardSaturationLowColor = System.Windows.Media.Color.FromArgb(saturationLowColor.A,
                saturationLowColor.R, saturationLowColor.G, saturationLowColor.B);
        }

        public string Name { get; private set; }

        public PaletteSchemes PaletteScheme { get; private set; }

        public BitmapImage PaletteIcon { get; private set; }

        public System.Windows.Media.Color ColdColor { get; private set; }

        public System.Windows.Media.Color HotColor { get; private set; }

        public System.Windows.Media.Color StandardSaturationLowColor { get; private set; }

        public System.Windows.Media.Color StandardSaturationHighColor { get; private set; }
    }
}
