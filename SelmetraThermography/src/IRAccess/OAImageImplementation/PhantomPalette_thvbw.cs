namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette black-white: black to white, darker in its lower half.
    /// </summary>
    public class PhantomPalette_thvbw : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvbw()
            : base(false, true, Color.Blue, Color.Red, 0,
                Color.Black,
                Color.FromArgb(96, 96, 96),
                Color.White)
        {
        }
    }
}
