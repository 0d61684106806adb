using System.Drawing;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.Utilities
{
    public class PixelUtilitiesTests
    {
        // Grids are [x, y]; flat lists and bitmaps run row by row.
        [Fact]
        public void GridsKeepTheirOrientationThroughFlattenCropRescaleAndBitmap()
        {
            int[] rows = { 1, 2, 3,
                           4, 5, 6 };
            int[,] grid = PixelUtilities.Unflatten(rows, 3, 2);
            Assert.Equal(3, grid.GetLength(0));
            Assert.Equal(6, grid[2, 1]);
            Assert.Equal(rows, PixelUtilities.Flatten(grid));

            // A region reaching past the grid is cut to it.
            Assert.Equal(new[] { 5, 6 }, PixelUtilities.Flatten(PixelUtilities.SelectRegion(grid, new Rectangle(1, 1, 5, 5))));

            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3,
                                 1, 1, 2, 2, 3, 3,
                                 4, 4, 5, 5, 6, 6,
                                 4, 4, 5, 5, 6, 6 },
                         PixelUtilities.Flatten(PixelUtilities.RescaleUsingNearestNeighbor<int>(grid, 6, 4)));
            Assert.Equal(new[] { 2, 5 }, PixelUtilities.Flatten(PixelUtilities.RescaleUsingNearestNeighbor<int>(grid, 1, 2)));

            // The live views transpose the colour grid before making the bitmap, which comes out upright.
            int[,] colors = PixelUtilities.Unflatten(new[] { Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Blue.ToArgb(),
                                                             Color.White.ToArgb(), Color.Black.ToArgb(), Color.Yellow.ToArgb() }, 3, 2);
            using (Bitmap bitmap = PixelUtilities.CreateBitmap(PixelUtilities.DiagonalTransform(colors)))
            {
                Assert.Equal(new Size(3, 2), bitmap.Size);
                Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(2, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
            }
        }

        [Fact]
        public void YuyvConvertsToTheSameColoursAsGridAndBitmap()
        {
            // Two pixel pairs (Y0 U Y1 V): pure red and white beside black.
            byte[] yuyv = { 81, 90, 81, 240, 235, 128, 16, 128 };

            int[,] abgr = PixelUtilities.YUVY422_to_ABGR32(yuyv, 2, 2);
            Assert.Equal(unchecked((int)0xFF0000FF), abgr[0, 0]);
            Assert.Equal(unchecked((int)0xFFFFFFFF), abgr[0, 1]);
            Assert.Equal(unchecked((int)0xFF000000), abgr[1, 1]);

            Bitmap bitmap = null;
            PixelUtilities.YUVY422_to_ARGB32(yuyv, 2, 2, ref bitmap);
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
        }
    }
}
