using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Conversions between the pixel grids of the frames, flat pixel lists, bitmaps and the YUV
    /// 4:2:2 data of visible-light frames. A grid is indexed [x, y] (dimension 0 is the width)
    /// and a flat list holds the pixels row by row, so pixel (x, y) is entry y * width + x.
    /// </summary>
    public class PixelUtilities
    {
        #region Grids and flat lists

        /// <summary>
        /// Lays out a grid [x, y] row by row; null gives null.
        /// </summary>
        public static T[] Flatten<T>(T[,] grid)
        {
            if (grid == null)
            {
                return null;
            }

            int width = grid.GetLength(0);
            int height = grid.GetLength(1);
            T[] flat = new T[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    flat[y * width + x] = grid[x, y];
                }
            }
            return flat;
        }

        /// <summary>
        /// Builds a grid [width, height] from pixels stored row by row; null gives null.
        /// </summary>
        public static T[,] Unflatten<T>(T[] flat, int width, int height)
        {
            if (flat == null)
            {
                return null;
            }

            T[,] grid = new T[width, height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    grid[x, y] = flat[y * width + x];
                }
            }
            return grid;
        }

        /// <summary>
        /// Converts a grid of counts to 16-bit values; values outside 0..65535 are clamped.
        /// </summary>
        public static ushort[,] ConvertToUInt16(int[,] grid)
        {
            if (grid == null)
            {
                return null;
            }

            int width = grid.GetLength(0);
            int height = grid.GetLength(1);
            ushort[,] result = new ushort[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    result[x, y] = (ushort)Math.Min(Math.Max(grid[x, y], 0), ushort.MaxValue);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts a grid of 16-bit values to ints.
        /// </summary>
        public static int[,] ConvertToInt32Array(ushort[,] grid)
        {
            int[,] result = null;
            ConvertToInt32Array(grid, ref result);
            return result;
        }

        /// <summary>
        /// Converts a grid of 16-bit values to ints into the given grid, which is replaced by a new
        /// one when it is null or of another size.
        /// </summary>
        public static void ConvertToInt32Array(ushort[,] grid, ref int[,] result)
        {
            if (grid == null)
            {
                result = null;
                return;
            }

            int width = grid.GetLength(0);
            int height = grid.GetLength(1);
            if (result == null || result.GetLength(0) != width || result.GetLength(1) != height)
            {
                result = new int[width, height];
            }
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    result[x, y] = grid[x, y];
                }
            }
        }

        /// <summary>
        /// Copies the part of the grid that the region covers. A region reaching past the grid is
        /// cut to it, so the result starts at the region's corner moved inside the grid.
        /// </summary>
        public static T[,] SelectRegion<T>(T[,] grid, Rectangle region)
        {
            if (grid == null)
            {
                return null;
            }

            Rectangle area = Rectangle.Intersect(region, new Rectangle(0, 0, grid.GetLength(0), grid.GetLength(1)));
            T[,] result = new T[area.Width, area.Height];
            for (int x = 0; x < area.Width; x++)
            {
                for (int y = 0; y < area.Height; y++)
                {
                    result[x, y] = grid[area.X + x, area.Y + y];
                }
            }
            return result;
        }

        /// <summary>
        /// Resizes a grid to newWidth x newHeight, each new pixel taking the value of the source
        /// pixel under its centre.
        /// </summary>
        public static T[,] RescaleUsingNearestNeighbor<T>(T[,] grid, int newWidth, int newHeight)
        {
            if (grid == null)
            {
                return null;
            }

            int width = grid.GetLength(0);
            int height = grid.GetLength(1);
            T[,] result = new T[newWidth, newHeight];
            for (int x = 0; x < newWidth; x++)
            {
                int sourceX = (int)(((2L * x + 1) * width) / (2L * newWidth));
                for (int y = 0; y < newHeight; y++)
                {
                    int sourceY = (int)(((2L * y + 1) * height) / (2L * newHeight));
                    result[x, y] = grid[sourceX, sourceY];
                }
            }
            return result;
        }

        /// <summary>
        /// Mirrors a grid on its main diagonal: element [i, j] moves to [j, i], so a grid [x, y]
        /// becomes one indexed [row, column] as CreateBitmap takes it.
        /// </summary>
        public static int[,] DiagonalTransform(int[,] grid)
        {
            if (grid == null)
            {
                return null;
            }

            int length0 = grid.GetLength(0);
            int length1 = grid.GetLength(1);
            int[,] result = new int[length1, length0];
            for (int i = 0; i < length0; i++)
            {
                for (int j = 0; j < length1; j++)
                {
                    result[j, i] = grid[i, j];
                }
            }
            return result;
        }

        /// <summary>
        /// Makes a 32bpp ARGB bitmap of a grid of ARGB colours indexed [row, column], the form
        /// DiagonalTransform gives.
        /// </summary>
        public static Bitmap CreateBitmap(int[,] colorGrid)
        {
            if (colorGrid == null)
            {
                return null;
            }

            int height = colorGrid.GetLength(0);
            int width = colorGrid.GetLength(1);
            int[] pixels = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = colorGrid[y, x];
                }
            }
            return BitmapFromArgb(pixels, width, height);
        }

        /// <summary>
        /// Reads a grid [width, height] of pixels of bytesPerPixel bytes each, stored row by row;
        /// the bytes of a pixel form a little-endian value, so RGB bytes give 0x00BBGGRR.
        /// </summary>
        public static int[,] Deserialize(byte[] data, int bytesPerPixel, int width, int height)
        {
            if (data == null)
            {
                return null;
            }

            int[,] grid = new int[width, height];
            int offset = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int value = 0;
                    for (int b = 0; b < bytesPerPixel; b++)
                    {
                        value |= data[offset + b] << (8 * b);
                    }
                    grid[x, y] = value;
                    offset += bytesPerPixel;
                }
            }
            return grid;
        }

        #endregion

        #region YUV 4:2:2

        /// <summary>
        /// Converts YUYV 4:2:2 data (Y0 U Y1 V for each pair of pixels, row by row) to a grid
        /// [width, height] of opaque colours as 0xAABBGGRR.
        /// </summary>
        public static int[,] YUVY422_to_ABGR32(byte[] yuvData, int width, int height)
        {
            int[] argb = YUVY422ToArgb(yuvData, width, height);
            if (argb == null)
            {
                return null;
            }

            int[,] grid = new int[width, height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int c = argb[y * width + x];
                    // Swap red and blue: 0xAARRGGBB becomes 0xAABBGGRR.
                    grid[x, y] = (int)((c & 0xFF00FF00) | ((c >> 16) & 0xFF) | ((c & 0xFF) << 16));
                }
            }
            return grid;
        }

        /// <summary>
        /// Converts YUYV 4:2:2 data to a JPEG image of scaledWidth x scaledHeight, the form of the
        /// visible frames of a recorded movie.
        /// </summary>
        public static byte[] YUVY422_to_ABGR32_Scaled_Img(byte[] yuvData, int width, int height, int scaledWidth, int scaledHeight)
        {
            int[] argb = YUVY422ToArgb(yuvData, width, height);
            if (argb == null)
            {
                return null;
            }

            using (Bitmap frame = BitmapFromArgb(argb, width, height))
            using (Bitmap scaled = new Bitmap(scaledWidth, scaledHeight, PixelFormat.Format32bppArgb))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(scaled))
                {
                    g.DrawImage(frame, new Rectangle(0, 0, scaledWidth, scaledHeight), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
                }
                scaled.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Converts YUYV 4:2:2 data into a 32bpp ARGB bitmap, which is replaced by a new one when
        /// it is null or of another size.
        /// </summary>
        public static void YUVY422_to_ARGB32(byte[] yuvData, int width, int height, ref Bitmap destBitmap)
        {
            int[] argb = YUVY422ToArgb(yuvData, width, height);
            if (argb == null)
            {
                return;
            }

            if (destBitmap == null || destBitmap.Width != width || destBitmap.Height != height || destBitmap.PixelFormat != PixelFormat.Format32bppArgb)
            {
                destBitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            }
            CopyArgbInto(argb, destBitmap);
        }

        /// <summary>
        /// Converts YUYV data with the BT.601 video-range equations to 0xAARRGGBB pixels, row by
        /// row. Pixels that the data does not reach stay transparent black.
        /// </summary>
        private static int[] YUVY422ToArgb(byte[] yuvData, int width, int height)
        {
            if (yuvData == null)
            {
                return null;
            }

            int[] argb = new int[width * height];
            int pairs = Math.Min(argb.Length / 2, yuvData.Length / 4);
            for (int pair = 0; pair < pairs; pair++)
            {
                int i = pair * 4;
                int u = yuvData[i + 1] - 128;
                int v = yuvData[i + 3] - 128;
                argb[2 * pair] = YuvToArgb(yuvData[i], u, v);
                argb[2 * pair + 1] = YuvToArgb(yuvData[i + 2], u, v);
            }
            return argb;
        }

        private static int YuvToArgb(int luma, int u, int v)
        {
            int c = 298 * (luma - 16) + 128;
            int red = ClampToByte((c + 409 * v) >> 8);
            int green = ClampToByte((c - 100 * u - 208 * v) >> 8);
            int blue = ClampToByte((c + 516 * u) >> 8);
            return unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue;
        }

        private static int ClampToByte(int value)
        {
            return Math.Min(Math.Max(value, 0), 255);
        }

        #endregion

        #region Bitmaps

        /// <summary>
        /// A 32bpp ARGB bitmap of 0xAARRGGBB pixels stored row by row.
        /// </summary>
        internal static Bitmap BitmapFromArgb(int[] argb, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            CopyArgbInto(argb, bitmap);
            return bitmap;
        }

        private static void CopyArgbInto(int[] argb, Bitmap bitmap)
        {
            BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Row by row, since GDI+ may pad each row beyond width * 4 bytes.
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(argb, y * bitmap.Width, bmd.Scan0 + y * bmd.Stride, bitmap.Width);
                }
            }
            finally
            {
                bitmap.UnlockBits(bmd);
            }
        }

        /// <summary>
        /// Reads the area of an image as 0xAARRGGBB pixels, row by row.
        /// </summary>
        private static int[] ReadArgb(Image image, Rectangle area)
        {
            int[] argb = new int[area.Width * area.Height];
            using (Bitmap copy = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(copy))
                {
                    g.DrawImage(image, new Rectangle(0, 0, area.Width, area.Height), area, GraphicsUnit.Pixel);
                }
                BitmapData bmd = copy.LockBits(new Rectangle(0, 0, area.Width, area.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < area.Height; y++)
                    {
                        Marshal.Copy(bmd.Scan0 + y * bmd.Stride, argb, y * area.Width, area.Width);
                    }
                }
                finally
                {
                    copy.UnlockBits(bmd);
                }
            }
            return argb;
        }

        #endregion

        #region Edge sharpening

        /// <summary>
        /// Finds the edges of a visible-light image so that they can be added to the IR image of
        /// the same scene. The settings string's first comma-separated field is the intensity
        /// (the image's edgeSharpIntensity; 4 when it does not parse).
        /// </summary>
        public class EdgeSharpEdgeDetector
        {
            private const int DEFAULT_INTENSITY = 4;

            private readonly int _intensity = DEFAULT_INTENSITY;
            private int[,] _edges;

            /// <summary>
            /// Creates a detector with the intensity that the settings string names.
            /// </summary>
            public EdgeSharpEdgeDetector(string settings)
            {
                if (!string.IsNullOrEmpty(settings))
                {
                    int intensity;
                    if (int.TryParse(settings.Split(',')[0].Trim(), out intensity))
                    {
                        _intensity = intensity;
                    }
                }
            }

            /// <summary>The visible-light image whose edges are found.</summary>
            public Bitmap SourceImage { get; set; }

            /// <summary>The area of SourceImage that matches the IR image.</summary>
            public Rectangle SourceImageWindow { get; set; }

            /// <summary>
            /// The edge values found by Process, indexed [x, y] over SourceImageWindow: what each
            /// colour channel of the IR pixel is raised (or, when negative, lowered) by.
            /// </summary>
            public int[,] Edges
            {
                get { return _edges; }
            }

            /// <summary>
            /// Finds the edges: for each pixel, the luminance minus the mean luminance of its
            /// eight neighbours (image borders repeat), times intensity / 4, limited to ±255. Flat
            /// areas give 0.
            /// </summary>
            public void Process()
            {
                Rectangle window = SourceImageWindow;
                int width = window.Width;
                int height = window.Height;
                int[] argb = ReadArgb(SourceImage, window);

                int[] luma = new int[argb.Length];
                for (int i = 0; i < argb.Length; i++)
                {
                    int c = argb[i];
                    // Rec. 601 weights in 1/1000.
                    luma[i] = (299 * ((c >> 16) & 0xFF) + 587 * ((c >> 8) & 0xFF) + 114 * (c & 0xFF)) / 1000;
                }

                double gain = _intensity / 4.0;
                _edges = new int[width, height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int neighbourSum = 0;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            int ny = Math.Min(Math.Max(y + dy, 0), height - 1);
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                if (dx != 0 || dy != 0)
                                {
                                    int nx = Math.Min(Math.Max(x + dx, 0), width - 1);
                                    neighbourSum += luma[ny * width + nx];
                                }
                            }
                        }
                        double edge = gain * (luma[y * width + x] - neighbourSum / 8.0);
                        _edges[x, y] = (int)Math.Round(Math.Min(Math.Max(edge, -255.0), 255.0));
                    }
                }
            }
        }

        #endregion
    }
}
