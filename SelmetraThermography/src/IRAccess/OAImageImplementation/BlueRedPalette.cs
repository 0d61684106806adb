namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Blue-red: dark blue through a light gray middle to dark red.
    /// </summary>
    public class BlueRedPalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public BlueRedPalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.Black, Color.White, 0,
                Color.FromArgb(0, 0, 128),
                Color.FromArgb(0, 96, 255),
                Color.FromArgb(224, 224, 224),
                Color.FromArgb(255, 64, 0),
                Color.FromArgb(128, 0, 0))
        {
        }
    }
}
