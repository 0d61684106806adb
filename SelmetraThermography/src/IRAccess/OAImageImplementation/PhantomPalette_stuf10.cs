namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette of ten steps: black, navy, blue, cyan, green, yellow, orange, red,
    /// magenta, white.
    /// </summary>
    public class PhantomPalette_stuf10 : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_stuf10()
            : base(false, true, Color.FromArgb(64, 64, 64), Color.FromArgb(192, 192, 192), 10,
                Color.Black,
                Color.FromArgb(0, 0, 128),
                Color.Blue,
                Color.Cyan,
                Color.FromArgb(0, 192, 0),
                Color.Yellow,
                Color.FromArgb(255, 128, 0),
                Color.Red,
                Color.Magenta,
                Color.White)
        {
        }
    }
}
