namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System.Drawing;

    /// <summary>
    /// Phantom camera palette black, hot red: black through gray to white, the hottest quarter
    /// running into red.
    /// </summary>
    public class PhantomPalette_thvbkred : Palette
    {
        /// <summary>
        /// Cold to hot, with the first and last table entries kept for the saturation colours.
        /// </summary>
        public PhantomPalette_thvbkred()
            : base(false, true, Color.Blue, Color.Yellow, 0,
                Color.Black,
                Color.FromArgb(85, 85, 85),
                Color.FromArgb(170, 170, 170),
                Color.White,
                Color.Red)
        {
        }
    }
}
