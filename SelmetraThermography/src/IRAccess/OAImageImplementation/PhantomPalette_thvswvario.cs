namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette stepped vario: the vario colours held in sixteen steps.
    /// </summary>
    public class PhantomPalette_thvswvario : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvswvario()
            : base(false, true, Color.Black, Color.White, 16,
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
