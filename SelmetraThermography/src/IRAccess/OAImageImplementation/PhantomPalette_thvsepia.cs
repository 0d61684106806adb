namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette sepia: dark brown through brown and tan to cream.
    /// </summary>
    public class PhantomPalette_thvsepia : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvsepia()
            : base(false, true, Color.Blue, Color.White, 0,
                Color.FromArgb(20, 10, 0),
                Color.FromArgb(112, 66, 20),
                Color.FromArgb(196, 150, 90),
                Color.FromArgb(255, 240, 210))
        {
        }
    }
}
