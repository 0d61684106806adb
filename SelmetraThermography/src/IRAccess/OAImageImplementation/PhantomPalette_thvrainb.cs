namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette rainbow: navy through blue, cyan, green, yellow and red to magenta.
    /// </summary>
    public class PhantomPalette_thvrainb : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvrainb()
            : base(false, true, Color.Black, Color.White, 0,
                Color.FromArgb(0, 0, 128),
                Color.Blue,
                Color.Cyan,
                Color.Lime,
                Color.Yellow,
                Color.Red,
                Color.Magenta)
        {
        }
    }
}
