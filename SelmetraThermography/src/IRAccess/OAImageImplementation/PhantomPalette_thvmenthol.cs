namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette menthol: black through dark teal and green-blue mint to white.
    /// </summary>
    public class PhantomPalette_thvmenthol : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvmenthol()
            : base(false, true, Color.Purple, Color.Red, 0,
                Color.Black,
                Color.FromArgb(0, 64, 64),
                Color.FromArgb(0, 160, 128),
                Color.FromArgb(128, 255, 200),
                Color.White)
        {
        }
    }
}
