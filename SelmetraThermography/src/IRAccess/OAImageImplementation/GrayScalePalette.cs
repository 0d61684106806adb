namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Gray scale: black to white (inverted: white to black).
    /// </summary>
    public class GrayScalePalette : Palette
    {
        /// <summary>
        /// inverted runs the ramp from hot to cold; reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours.
        /// </summary>
        public GrayScalePalette(bool inverted, bool reserveSaturationSlots)
            : base(inverted, reserveSaturationSlots, Color.Blue, Color.Red, 0,
                Color.Black,
                Color.White)
        {
        }
    }
}
