namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette iron: black through violet, crimson, orange and gold to white.
    /// </summary>
    public class PhantomPalette_thviron : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thviron()
            : base(false, true, Color.Blue, Color.Lime, 0,
                Color.Black,
                Color.FromArgb(64, 0, 128),
                Color.FromArgb(192, 0, 96),
                Color.FromArgb(255, 96, 0),
                Color.FromArgb(255, 208, 0),
                Color.White)
        {
        }
    }
}
