namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// High contrast: black through blue, cyan, green, yellow, red and magenta to white.
    /// </summary>
    public class HighContrastPalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public HighContrastPalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.FromArgb(64, 64, 64), Color.FromArgb(192, 192, 192), 0,
                Color.Black,
                Color.Blue,
                Color.Cyan,
                Color.Lime,
                Color.Yellow,
                Color.Red,
                Color.Magenta,
                Color.White)
        {
        }
    }
}
