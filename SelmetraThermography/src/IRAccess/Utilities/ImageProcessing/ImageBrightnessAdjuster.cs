using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.Utilities.ImageProcessing
{
    /// <summary>
    /// Brightens or darkens the visible-light image by the image's saved brightness level.
    /// </summary>
    public class ImageBrightnessAdjuster
    {
        /// <summary>
        /// A copy of the image with each colour channel multiplied by the level and limited to
        /// 255 (1.0 leaves the colours as they are, 0.5 halves them); alpha is kept. Null gives
        /// null.
        /// </summary>
        public static Bitmap AdjustBrightness(Bitmap image, double level)
        {
            if (image == null)
            {
                return null;
            }

            int width = image.Width;
            int height = image.Height;
            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(image, new Rectangle(0, 0, width, height), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
            }

            BitmapData bmd = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(bmd.Scan0 + y * bmd.Stride, row, 0, row.Length);
                    for (int i = 0; i < row.Length; i++)
                    {
                        // Bytes are B, G, R, A; every fourth one is alpha.
                        if ((i & 3) != 3)
                        {
                            double value = row[i] * level;
                            row[i] = (byte)(value > 255.0 ? 255 : value < 0.0 ? 0 : (int)(value + 0.5));
                        }
                    }
                    Marshal.Copy(row, 0, bmd.Scan0 + y * bmd.Stride, row.Length);
                }
            }
            finally
            {
                result.UnlockBits(bmd);
            }
            return result;
        }
    }
}
