using System;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Rectangle and point helpers for marker and bitmap coordinates.
    /// </summary>
    public class GeometryHelpers
    {
        /// <summary>
        /// A rectangle from its upper-left corner, width and height.
        /// </summary>
        public static Rectangle RECT_INIT_WIDTH_HEIGHT(int x, int y, int width, int height)
        {
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// The same area with a non-negative width and height, so Left/Top is the upper-left
        /// corner: (10, 10, -4, 6) becomes (6, 10, 4, 6).
        /// </summary>
        public static Rectangle MakeCanonical(Rectangle rect)
        {
            return Rectangle.FromLTRB(Math.Min(rect.Left, rect.Right), Math.Min(rect.Top, rect.Bottom),
                                      Math.Max(rect.Left, rect.Right), Math.Max(rect.Top, rect.Bottom));
        }

        /// <summary>
        /// Moves the point to the nearest pixel inside the rectangle (Right and Bottom are
        /// outside it).
        /// </summary>
        public static Point MakeSurePointIsWithinRect(Point point, Rectangle rect)
        {
            return new Point(Math.Max(rect.Left, Math.Min(point.X, rect.Right - 1)),
                             Math.Max(rect.Top, Math.Min(point.Y, rect.Bottom - 1)));
        }
    }
}
