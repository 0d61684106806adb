namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Hot metal: black through dark red, red, orange and yellow to white.
    /// </summary>
    public class HotMetalPalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public HotMetalPalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.Blue, Color.Cyan, 0,
                Color.Black,
                Color.FromArgb(128, 0, 0),
                Color.Red,
                Color.FromArgb(255, 128, 0),
                Color.Yellow,
                Color.White)
        {
        }
    }
}
