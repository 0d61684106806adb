/*
 * Turns on user painting so the bar draws its own fill. It draws the themed empty bar when visual
 * styles are available, then a solid rectangle sized by Value/Maximum.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Progress bar painted with a custom fill color.
    /// </summary>
    public class SelmetraProgressBar : ProgressBar
    {
        public SelmetraProgressBar()
        {
            this.SetStyle(ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rec = e.ClipRectangle;

            // The fill width scales the clip width and leaves a margin, starting 2 pixels in. For
            // example, width 400 at Value 50 of 100 gives 200 − 4 = 196.
            rec.Width = (int)(rec.Width * ((double)Value / (double)Maximum)) - 4;
            if (ProgressBarRenderer.IsSupported)
            {
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, e.ClipRectangle);
            }
            rec.Height = rec.Height - 4;
            e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(255, 191, 0)), 2, 2, rec.Width, rec.Height);
        }
    } // EOC
}
