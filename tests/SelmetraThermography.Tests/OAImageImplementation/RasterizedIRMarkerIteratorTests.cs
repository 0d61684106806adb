/*
 * Checks that the rasterized marker iterator turns either a rectangle or a white-on-black bitmap
 * into rows of covered X indices, and reports the covered bounds in IRSensorAreaOverlap. Drawn
 * renders a shape on a black 16×12 bitmap and initializes an iterator from its white pixels. Walk
 * reads the rows in the order marker statistics use: GetFirstRasterLine, then MoveNext before each
 * GetNextRasterLine. It also checks the row count against RasterLineCount.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Selmetra.Thermography.IRAccess.Interfaces;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Xunit;

namespace Selmetra.Thermography.Tests.OAImageImplementation
{
    public class RasterizedIRMarkerIteratorTests
    {
        [Fact]
        public void RasterYieldsThePixelsTheMarkerCovers()
        {
            // Boxes are given by grid intersections: both end rows and columns are covered.
            var box = new RasterizedIRMarkerIterator_Implementation();
            box.Init(new Rectangle(2, 3, 3, 4));
            // Rectangle(2, 3, 3, 4) covers columns 2..5 and rows 3..7, so width 3 gives 4 columns
            // and height 4 gives 5 rows: 20 points.
            Assert.Equal(4 * 5, Walk(box).Count);
            Assert.Equal(new Rectangle(2, 3, 3, 4), box.IRSensorAreaOverlap);
            // A zero-size box still covers its one corner pixel.
            box.Init(new Rectangle(7, 9, 0, 0));
            Assert.Equal(new[] { new Point(7, 9) }, Walk(box));

            // Ellipses and polygons are drawn and filled white on black at sensor size, lines drawn.
            var ellipse = Drawn(g =>
            {
                var path = new GraphicsPath();
                path.AddEllipse(new Rectangle(2, 2, 10, 6));
                g.DrawPath(Pens.White, path);
                g.FillPath(Brushes.White, path);
            });
            List<Point> ellipsePoints = Walk(ellipse);
            // (7, 5) is the ellipse's centre; (2, 2) and (12, 8) are corners of its bounding
            // rectangle, which the curve passes inside of.
            Assert.Contains(new Point(7, 5), ellipsePoints);
            Assert.DoesNotContain(new Point(2, 2), ellipsePoints);
            Assert.DoesNotContain(new Point(12, 8), ellipsePoints);
            Assert.True(new Rectangle(2, 2, 10, 6).Contains(ellipse.IRSensorAreaOverlap));

            var line = Drawn(g => g.DrawLine(Pens.White, new Point(1, 1), new Point(9, 4)));
            List<Point> linePoints = Walk(line);
            Assert.Contains(new Point(1, 1), linePoints);
            Assert.Contains(new Point(9, 4), linePoints);
            // Every column from 1 to 9 is hit, so the drawn line has no gaps along X.
            Assert.Equal(Enumerable.Range(1, 9), linePoints.Select(p => p.X).Distinct().OrderBy(x => x));
            // Bounds 1..9 by 1..4 give width 9 − 1 = 8 and height 4 − 1 = 3, the same
            // end-minus-start form as the box above.
            Assert.Equal(new Rectangle(1, 1, 8, 3), line.IRSensorAreaOverlap);

            // A V-shaped polygon: rows through both arms hold two runs, and the notch stays out.
            var polygon = Drawn(g =>
            {
                var path = new GraphicsPath();
                // The tip is at (5, 9) and the notch vertex at (5, 5), so column 5 is outside
                // above row 5 and inside below it.
                path.AddPolygon(new[] { new Point(1, 1), new Point(5, 9), new Point(9, 1), new Point(5, 5) });
                g.DrawPath(Pens.White, path);
                g.FillPath(Brushes.White, path);
            });
            List<Point> polygonPoints = Walk(polygon);
            Assert.Contains(new Point(5, 8), polygonPoints);
            Assert.DoesNotContain(new Point(5, 2), polygonPoints);
            // (2, 2) and (8, 2) lie on the left and right arms of row 2, which gives that row its
            // two runs.
            Assert.Contains(new Point(2, 2), polygonPoints);
            Assert.Contains(new Point(8, 2), polygonPoints);
        }

        private static RasterizedIRMarkerIterator_Implementation Drawn(Action<Graphics> draw)
        {
            var bmp = new Bitmap(16, 12, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Only drawn pixels may match the white value given to Init, so the background
                // must be another colour.
                g.FillRectangle(Brushes.Black, new Rectangle(0, 0, 16, 12));
                draw(g);
            }
            var iter = new RasterizedIRMarkerIterator_Implementation();
            iter.Init(bmp, Color.White.ToArgb());
            return iter;
        }

        // As the marker statistics walk it: first line, then MoveNext and the line stepped to.
        private static List<Point> Walk(IRasterizedIRMarkerIterator iter)
        {
            var points = new List<Point>();
            int row;
            int[] line = iter.GetFirstRasterLine(out row);
            while (line != null)
            {
                points.AddRange(line.Select(x => new Point(x, row)));
                // GetNextRasterLine is only called after MoveNext returns true; false ends the
                // walk.
                line = iter.MoveNext() ? iter.GetNextRasterLine(out row) : null;
            }
            // The rows seen must number exactly RasterLineCount, so a skipped or extra row fails
            // here.
            Assert.Equal(iter.RasterLineCount, points.Select(p => p.Y).Distinct().Count());
            return points;
        }
    }
}
