namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Rainbow: violet through blue, cyan, green, yellow and orange to red.
    /// </summary>
    public class RainbowPalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public RainbowPalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.Black, Color.White, 0,
                Color.FromArgb(128, 0, 255),
                Color.Blue,
                Color.Cyan,
                Color.Lime,
                Color.Yellow,
                Color.FromArgb(255, 128, 0),
                Color.Red)
        {
        }
    }
}
