namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette black-red: black through dark red and red to pale red.
    /// </summary>
    public class PhantomPalette_thvblred : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvblred()
            : base(false, true, Color.Blue, Color.Yellow, 0,
                Color.Black,
                Color.FromArgb(128, 0, 0),
                Color.Red,
                Color.FromArgb(255, 160, 160))
        {
        }
    }
}
