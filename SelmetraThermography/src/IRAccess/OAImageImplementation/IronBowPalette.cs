namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Iron bow: black through indigo, purple, red-orange, orange and yellow to white.
    /// </summary>
    public class IronBowPalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public IronBowPalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.Teal, Color.Lime, 0,
                Color.Black,
                Color.FromArgb(32, 0, 96),
                Color.FromArgb(128, 0, 140),
                Color.FromArgb(220, 60, 20),
                Color.FromArgb(250, 150, 0),
                Color.FromArgb(255, 230, 60),
                Color.White)
        {
        }
    }
}
