namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette fire: black through ember red, orange and flame yellow to pale
    /// yellow.
    /// </summary>
    public class PhantomPalette_thvfire : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvfire()
            : base(false, true, Color.Blue, Color.White, 0,
                Color.Black,
                Color.FromArgb(90, 0, 0),
                Color.FromArgb(200, 30, 0),
                Color.FromArgb(255, 120, 0),
                Color.FromArgb(255, 200, 40),
                Color.FromArgb(255, 255, 200))
        {
        }
    }
}
