namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Amber: black through dark amber and amber to pale amber (inverted: the other way).
    /// </summary>
    public class AmberPalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public AmberPalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.Blue, Color.Red, 0,
                Color.Black,
                Color.FromArgb(100, 50, 0),
                Color.FromArgb(255, 176, 0),
                Color.FromArgb(255, 235, 180))
        {
        }
    }
}
