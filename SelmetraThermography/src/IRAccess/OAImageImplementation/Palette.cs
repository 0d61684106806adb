namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Base of the palette generators: a colour ramp from cold to hot, given by anchor colours
    /// spaced evenly along it and joined linearly (or held in steps), with the standard saturation
    /// colours that show temperatures below and above the ramp.
    /// </summary>
    public abstract class Palette
    {
        #region data members

        private bool _inverted;
        private bool _reserveSaturationSlots;
        private int _steps;
        private Color[] _rampColors;

        #endregion

        #region Constructor

        /// <summary>
        /// inverted runs the ramp from hot to cold. reserveSaturationSlots keeps the first and last
        /// table entries for the saturation colours. steps above 1 holds the ramp in that many
        /// equal bands; 0 blends it smoothly.
        /// </summary>
        protected Palette(bool inverted, bool reserveSaturationSlots, Color saturateLowColor, Color saturateHighColor, int steps, params Color[] rampColors)
        {
            this._inverted = inverted;
            this._reserveSaturationSlots = reserveSaturationSlots;
            this._steps = steps;
            this._rampColors = rampColors;
            this.SaturateLowColor = saturateLowColor;
            this.SaturateHighColor = saturateHighColor;
        }

        #endregion

        #region Palette Members

        /// <summary>
        /// Standard colour of temperatures below the palette range.
        /// </summary>
        public Color SaturateLowColor { get; private set; }

        /// <summary>
        /// Standard colour of temperatures above the palette range.
        /// </summary>
        public Color SaturateHighColor { get; private set; }

        /// <summary>
        /// The palette as numEntries ARGB values, coldest first. With reserved saturation slots,
        /// entry 0 is the low and the last entry the high saturation colour, and the ramp fills the
        /// entries between.
        /// </summary>
        public int[] Generate32bppLookupTable(int numEntries)
        {
            int[] table = new int[numEntries];
            int first = (this._reserveSaturationSlots && numEntries > 2) ? 1 : 0;
            int rampLength = numEntries - (2 * first);

            for (int i = 0; i < rampLength; i++)
            {
                double position = (rampLength > 1) ? (double)i / (rampLength - 1) : 0.0;
                if (this._inverted)
                {
                    position = 1.0 - position;
                }
                table[first + i] = this.GetRampColor(position).ToArgb();
            }

            if (first == 1)
            {
                table[0] = this.SaturateLowColor.ToArgb();
                table[numEntries - 1] = this.SaturateHighColor.ToArgb();
            }

            return table;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Colour at a position from 0 (cold end) to 1 (hot end).
        /// </summary>
        private Color GetRampColor(double position)
        {
            if (this._steps > 1)
            {
                position = Math.Min(Math.Floor(position * this._steps), this._steps - 1) / (this._steps - 1);
            }

            double scaled = position * (this._rampColors.Length - 1);
            int k = Math.Max(0, Math.Min((int)scaled, this._rampColors.Length - 2));
            double t = scaled - k;
            Color a = this._rampColors[k];
            Color b = this._rampColors[k + 1];

            return Color.FromArgb(
                (int)Math.Round(a.R + ((b.R - a.R) * t)),
                (int)Math.Round(a.G + ((b.G - a.G) * t)),
                (int)Math.Round(a.B + ((b.B - a.B) * t)));
        }

        #endregion
    }
}
