using System.Drawing;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Makes bitmaps of the raw visible-light images that imported files hold.
    /// </summary>
    public class BitmapUtilities
    {
        /// <summary>
        /// Makes an opaque 32bpp ARGB bitmap of RGB24 data: three bytes per pixel (red, green,
        /// blue), rows top down without padding.
        /// </summary>
        public static void RGB_to_ARGB32(byte[] rgbData, int width, int height, out Bitmap bitmap)
        {
            int[] argb = new int[width * height];
            for (int i = 0; i < argb.Length; i++)
            {
                argb[i] = unchecked((int)0xFF000000) | (rgbData[3 * i] << 16) | (rgbData[3 * i + 1] << 8) | rgbData[3 * i + 2];
            }

            bitmap = PixelUtilities.BitmapFromArgb(argb, width, height);
        }
    }
}
