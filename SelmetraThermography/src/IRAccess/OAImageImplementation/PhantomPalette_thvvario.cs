namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette vario: dark blue through blue, green, yellow and orange to pink.
    /// </summary>
    public class PhantomPalette_thvvario : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvvario()
            : base(false, true, Color.Black, Color.White, 0,
                Color.FromArgb(0, 0, 96),
                Color.FromArgb(0, 96, 255),
                Color.FromArgb(0, 224, 128),
                Color.FromArgb(224, 224, 0),
                Color.FromArgb(255, 96, 0),
                Color.FromArgb(255, 0, 128))
        {
        }
    }
}
