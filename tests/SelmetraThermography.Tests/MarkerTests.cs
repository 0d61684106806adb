/*
 * Creates, moves, deletes, measures and saves markers on a generated Gemini sample and on IS2 and
 * IS3 files imported from frames of a Phantom camera. Each marker's pixel count, extremes, their
 * places, average and deviation are checked against values computed here from the image's
 * temperature map. TemperatureMap gives that map, Box and the marker geometry give the pixels it
 * should cover, and AssertMeasures compares the two. Describe turns a collection into sorted
 * strings so it can be compared before saving and after reopening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.LibSupport;
using Xunit;

namespace Selmetra.Thermography.Tests
{
    /// <summary>
    /// Markers on images opened with IRFileExObject.Load: the sample of ZipFileLoader.CreateSampleIS2
    /// (a Gemini 320x240 image, 120 C at (79,59), -10 C at (239,59)) and the IS2 and IS3 that
    /// IRFileExObject.ImportIRBFile makes of IRB files written by the device SDK's stand-in (a
    /// Phantom 640x480 camera, which has all five standard markers; Gemini images have no centre
    /// box, hot or cold point). Expected statistics are computed from the image's temperature map.
    /// </summary>
    public class MarkerTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance; Dispose deletes it with everything the tests wrote.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "markers-" + Guid.NewGuid().ToString("N"));

        public MarkerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StandardMarkersSitWhereTheyBelongAndMeasureTheirPixels()
        {
            IRImg image = (IRImg)new IRFileExObject().Load(ImportIRB("still", 1));
            float[,] map = TemperatureMap(image, 0, 640, 480);
            MarkersCollection markers = image.Markers;

            IRMarker2 centre = (IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED);
            // (319, 239) is 640/2 - 1 and 480/2 - 1.
            Assert.Equal(new Rectangle(319, 239, 1, 1), centre.GetSensorLocation(0));
            AssertMeasures(centre, map, Box(319, 239, 319, 239));

            IRMarker2 box = (IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN);
            Assert.Equal(new Rectangle(160, 120, 320, 240), box.GetSensorLocation(0));
            // The box covers both its right and bottom edges: a 320 × 240 rectangle measures
            // columns 160 to 480 and rows 120 to 360, 321 × 241 = 77361 pixels.
            AssertMeasures(box, map, Box(160, 120, 480, 360));

            List<Point> sensor = Box(0, 0, 639, 479);
            // The whole-sensor box, 640 × 480 = 307200 pixels.
            AssertMeasures((IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX), map, sensor);
            // LINQ's ordering is stable, so among equal temperatures the first pixel in row order
            // is the one the hot and cold points must report.
            Point hottest = sensor.OrderByDescending(p => map[p.X, p.Y]).First();
            Point coldest = sensor.OrderBy(p => map[p.X, p.Y]).First();
            IRMarker2 hot = (IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX);
            IRMarker2 cold = (IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN);
            Assert.Equal(map[hottest.X, hottest.Y], hot.GetAvgTemp(TEMP_UNIT.CELSIUS), 4);
            Assert.Equal(new Rectangle(hottest, new Size(1, 1)), hot.GetSensorLocation(0));
            Assert.Equal(map[coldest.X, coldest.Y], cold.GetAvgTemp(TEMP_UNIT.CELSIUS), 4);
            Assert.Equal(new Rectangle(coldest, new Size(1, 1)), cold.GetSensorLocation(0));
        }

        [Fact]
        public void UserMarkersAreMadeMovedAndDeleted()
        {
            IRImg image = (IRImg)new IRFileExObject().Load(NewSample());
            ISimpleMarkerCollection markers = (ISimpleMarkerCollection)image.Markers;

            // A point sits at its box's centre: on the hot spot.
            IRMarker2 point = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_USER, new Rectangle(76, 56, 6, 6), "P", true, true);
            // Every marker is made with its name and two true flags; only type and geometry vary.
            IRMarker2 rect = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(10, 10, 20, 20), "R", true, true);
            IRMarker2 ellipse = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER, new Rectangle(10, 10, 20, 20), "E", true, true);
            IRMarker2 line = markers.CreateLineMarker(new Point(10, 10), new Point(30, 10), "L", true, true);
            IRMarker2 polygon = markers.CreatePolygonMarker(new[] { new Point(10, 10), new Point(30, 10), new Point(10, 30) }, "G", true, true);
            // The count holds user markers only; none of the sample's standard markers is counted.
            Assert.Equal(5, markers.GetUserDefinedMarkerCount());
            Assert.Equal(new[] { point, rect, ellipse, line, polygon }, Enumerable.Range(0, 5).Select(markers.GetUserDefinedMarkerByIndex));
            Assert.Equal(new[] { IR_MARKER_TYPE.MARKER_TYPE_POINT_USER, IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER, IR_MARKER_TYPE.MARKER_TYPE_LINE_USER, IR_MARKER_TYPE.MARKER_TYPE_POLYGON_USER },
                Enumerable.Range(0, 5).Select(i => markers.GetMarkerByIndex(IR_MARKER_TYPE.DUMMY, i).Type).ToArray());
            // Rectangle(76, 56, 6, 6) has its centre at 76 + 3 = 79 and 56 + 3 = 59, the hot spot,
            // and the point shrinks to that one pixel.
            Assert.Equal(new Rectangle(79, 59, 1, 1), point.GetSensorLocation(0));
            Assert.Equal(120.0, point.GetAvgTemp(TEMP_UNIT.CELSIUS), 3);

            // Moved, each measures where it went: the point and line onto the cold spot, the
            // rectangle (given corner to corner backwards), ellipse and polygon around the hot spot.
            Assert.True(point.SetPointRectEllipseCoordinates(true, new Rectangle(239, 59, 0, 0)));
            // A negative size is taken as corners given backwards: (90, 70) less 20 each way
            // becomes (70, 50, 20, 20), as the check below shows.
            Assert.True(rect.SetPointRectEllipseCoordinates(true, new Rectangle(90, 70, -20, -20)));
            Assert.True(ellipse.SetPointRectEllipseCoordinates(true, new Rectangle(69, 49, 20, 20)));
            Assert.True(line.SetLineCoordinates(true, new Point(239, 40), new Point(239, 80)));
            // The triangle holds the points with x + y ≤ 140 inside its corners, so it holds the
            // hot spot, 79 + 59 = 138.
            Point[] triangle = { new Point(70, 50), new Point(90, 50), new Point(70, 70) };
            Assert.True(polygon.SetPolygonCoordinates(true, triangle));
            Assert.Equal(-10.0, point.GetAvgTemp(TEMP_UNIT.CELSIUS), 3);
            Assert.Equal(new Rectangle(70, 50, 20, 20), rect.GetPointRectEllipseCoordinates(0, true));
            Assert.Equal(new Rectangle(69, 49, 20, 20), ellipse.GetSensorLocation(0));
            Point start, end;
            line.GetLineCoordinates(true, out start, out end);
            Assert.Equal(new[] { new Point(239, 40), new Point(239, 80) }, new[] { start, end });
            Assert.Equal(triangle, polygon.GetPolygonCoordinates(true));
            // The vertical line from y 40 to 80 crosses the cold spot at (239, 59).
            Assert.Equal(new Point(239, 59), line.GetMinTempLocation());
            Assert.All(new[] { rect, ellipse, polygon }, m => Assert.Equal(new Point(79, 59), m.GetMaxTempLocation()));

            // Deleting takes a user marker out of the counts and indices; a standard one stays.
            markers.DeleteMarker(rect);
            markers.DeleteMarker(markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED));
            // The count with RECT_USER is 4 after deleting the rectangle: it counts every user
            // marker left, point, ellipse, line and polygon, not only rectangles.
            Assert.Equal(4, markers.GetMarkerCount(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER));
            // Later markers move down one index: the ellipse goes from 2 to 1, and index 4 is now
            // past the end.
            Assert.Same(ellipse, markers.GetUserDefinedMarkerByIndex(1));
            Assert.Null(markers.GetUserDefinedMarkerByIndex(4));
            Assert.NotNull(markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED));
        }

        [Fact]
        public void MarkerStatisticsComeFromThePixelsTheyCover()
        {
            IRImg image = (IRImg)new IRFileExObject().Load(NewSample());
            ISimpleMarkerCollection markers = (ISimpleMarkerCollection)image.Markers;
            // The sample is 320 × 240.
            float[,] map = TemperatureMap(image, 0, 320, 240);

            IRMarker2 rect = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(70, 50, 20, 20), "R", true, true);
            // A point made with a zero-size box at (100, 30) measures that one pixel, so its
            // expected deviation is 0.
            AssertMeasures(markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_USER, new Rectangle(100, 30, 0, 0), "P", true, true), map, Box(100, 30, 100, 30));
            // Rectangle(70, 50, 20, 20) includes both edges: 21 × 21 = 441 pixels.
            AssertMeasures(rect, map, Box(70, 50, 90, 70));
            // The line measures x 200 to 260 on row 59, 61 pixels, which includes the cold spot at
            // 239.
            AssertMeasures(markers.CreateLineMarker(new Point(200, 59), new Point(260, 59), "L", true, true), map, Box(200, 59, 260, 59));
            // The slanted side from (240, 30) to (200, 70) is x + y = 270, points on it included:
            // rows hold 41, 40, ..., 1 pixels, 861 in all.
            List<Point> triangle = Box(200, 30, 240, 70).Where(p => p.X + p.Y <= 270).ToList();
            AssertMeasures(markers.CreatePolygonMarker(new[] { new Point(200, 30), new Point(240, 30), new Point(200, 70) }, "G", true, true), map, triangle);
            // The box 60..90 by 40..60 gives an ellipse centred on (75, 50) with half-axes 15 and
            // 10, the terms used in the check below.
            IRMarker2 ellipse = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER, new Rectangle(60, 40, 30, 20), "E", true, true);
            List<Point> covered = ((IRMarker_Implementation)ellipse).GetAllSensorPoints().ToList();
            // The ellipse covers the grid points inside it and not its box's corners.
            Assert.Superset(new HashSet<Point>(Box(60, 40, 90, 60).Where(p => Math.Pow((p.X - 75) / 15.0, 2) + Math.Pow((p.Y - 50) / 10.0, 2) <= 1)), new HashSet<Point>(covered));
            // The corner (60, 40) gives (15/15)² + (10/10)² = 2 > 1, so it lies outside.
            Assert.DoesNotContain(new Point(60, 40), covered);
            AssertMeasures(ellipse, map, covered);
            // A box reaching past the sensor measures the pixels on it; one wholly off has none.
            AssertMeasures(markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(0, 0, 320, 240), "S", true, true), map, Box(0, 0, 319, 239));
            Assert.True(ellipse.SetPointRectEllipseCoordinates(true, new Rectangle(400, 300, 20, 20)));
            // With no pixels the count is 0 and the average reads -274.15 °C, one kelvin below
            // absolute zero.
            Assert.Equal(0, ellipse.GetTemperaturePixelCount(0));
            Assert.Equal(-274.15, ellipse.GetAvgTemp(TEMP_UNIT.CELSIUS), 3);

            // A marker's own emissivity, then background, measure its pixels as the image would
            // with those values; the image and a marker following it keep theirs.
            IRMarker2 own = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(70, 50, 20, 20), "O", true, true);
            // Emissivity only: the background stays at 20 °C, the value the expected map is
            // computed with.
            own.SetEmissivity(0.8);
            AssertMeasures(own, TemperatureMap(image, 0, 320, 240, 0.8, 20.0), Box(70, 50, 90, 70));
            own.SetBackgroundTemp(50.0, TEMP_UNIT.CELSIUS);
            AssertMeasures(own, TemperatureMap(image, 0, 320, 240, 0.8, 50.0), Box(70, 50, 90, 70));
            // Another marker over the same pixels still reads the image's own map.
            AssertMeasures(rect, map, Box(70, 50, 90, 70));
            Assert.Equal(120.0, image.GetIRSensorTemp(0, 79, 59, TEMP_UNIT.CELSIUS), 3);
            // The sample's emissivity stays 1.0; the marker's settings do not reach the image.
            Assert.Equal(1.0, image.GetEmissivity());
            // The image's own values reach the markers that follow it; a marker given only a
            // background keeps the emissivity it read.
            image.SetEmissivity(0.9);
            // The rectangle has no values of its own, so it now measures with 0.9 and 20 °C.
            AssertMeasures(rect, TemperatureMap(image, 0, 320, 240, 0.9, 20.0), Box(70, 50, 90, 70));
            IRMarker2 background = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(70, 50, 20, 20), "B", true, true);
            background.SetBackgroundTemp(50.0, TEMP_UNIT.CELSIUS);
            // Made after the change, this marker took the emissivity 0.9 and keeps it when given
            // only a background.
            AssertMeasures(background, TemperatureMap(image, 0, 320, 240, 0.9, 50.0), Box(70, 50, 90, 70));
        }

        [Fact]
        public void MarkersSurviveSaveAndReopeningInIS2AndIS3()
        {
            // A one-frame sample IS2 and a three-frame import, whose path comes back ending in
            // .IS3.
            foreach (string path in new[] { NewSample(), ImportIRB("movie", 3) })
            {
                IRFileExObject file = new IRFileExObject();
                IRImg image = (IRImg)file.Load(path);
                // Only the import's renamed path ends in upper-case .IS3; the sample has one
                // frame.
                int frames = path.EndsWith(".IS3") ? 3 : 1;
                ISimpleMarkerCollection markers = (ISimpleMarkerCollection)image.Markers;
                markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_USER, new Rectangle(79, 59, 0, 0), "P", true, true);
                IRMarker2 rect = markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(70, 50, 20, 20), "R", true, true);
                // Own emissivity and background have to survive the save too.
                rect.SetEmissivity(0.8);
                rect.SetBackgroundTemp(50.0, TEMP_UNIT.CELSIUS);
                markers.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER, new Rectangle(60, 40, 30, 20), "E", true, true);
                markers.CreateLineMarker(new Point(200, 59), new Point(260, 70), "L", true, true);
                markers.CreatePolygonMarker(new[] { new Point(200, 30), new Point(240, 30), new Point(200, 70) }, "G", true, true);
                // A marker made and deleted before saving must not come back.
                markers.DeleteMarker(markers.CreateLineMarker(new Point(0, 0), new Point(9, 9), "Deleted", true, true));
                markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED).SetPointRectEllipseCoordinates(true, new Rectangle(100, 30, 0, 0));
                // Null on the Gemini sample, so the move runs only on the Phantom import.
                markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN)?.SetPointRectEllipseCoordinates(true, new Rectangle(300, 200, 40, 30));
                List<string> before = Describe(markers, frames);

                // Save writes back to the path the file was loaded from, which the fresh load
                // below reads.
                file.Save();
                IRImg reopened = (IRImg)new IRFileExObject().Load(path);
                Assert.Equal(before, Describe((ISimpleMarkerCollection)reopened.Markers, frames));
            }
        }

        // Each user marker (name, kind, geometry, own EBT, average per frame), the centre point and
        // the centre box (Gemini images have none).
        private static List<string> Describe(ISimpleMarkerCollection markers, int frames)
        {
            // User markers fetched with DUMMY over all user indices, then the two standard ones.
            List<IRMarker2> all = Enumerable.Range(0, markers.GetUserDefinedMarkerCount()).Select(i => markers.GetMarkerByIndex(IR_MARKER_TYPE.DUMMY, i)).ToList();
            all.Add((IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED));
            all.Add((IRMarker2)markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN));
            // Nulls drop out (the missing centre box), and the strings are sorted, so the order of
            // markers after reopening does not matter.
            return all.Where(m => m != null).Select(m =>
            {
                Point start = Point.Empty, end = Point.Empty;
                if (m.Type == IR_MARKER_TYPE.MARKER_TYPE_LINE_USER)
                {
                    m.GetLineCoordinates(true, out start, out end);
                }
                Point[] corners = m.Type == IR_MARKER_TYPE.MARKER_TYPE_POLYGON_USER ? m.GetPolygonCoordinates(true) : new Point[0];
                // Averages are written with three decimals, so reopened values only have to agree
                // after rounding to 0.001.
                return string.Join(" ", m.Name, m.Type, m.GetSensorLocation(0), start, end, string.Join(",", corners),
                    m.GetEmissivity(), m.GetBackgroundTemp(TEMP_UNIT.CELSIUS), string.Join(",", Enumerable.Range(0, frames).Select(f => m.GetAvgTemp(f, TEMP_UNIT.CELSIUS).ToString("F3"))));
            }).OrderBy(s => s).ToList();
        }

        // Count, extremes and their places, average and sample deviation of the map at the pixels.
        private static void AssertMeasures(IRMarker2 marker, float[,] map, List<Point> pixels)
        {
            double[] values = pixels.Select(p => (double)map[p.X, p.Y]).ToArray();
            double average = values.Average();
            Assert.Equal(pixels.Count, marker.GetTemperaturePixelCount(0));
            Assert.Equal(values.Min(), marker.GetMinTemp(TEMP_UNIT.CELSIUS), 4);
            Assert.Equal(values.Max(), marker.GetMaxTemp(TEMP_UNIT.CELSIUS), 4);
            Assert.Equal(average, marker.GetAvgTemp(TEMP_UNIT.CELSIUS), 4);
            // Sample deviation divides by n - 1: values 1 and 3 give sqrt(2 / 1) ≈ 1.414; fewer
            // than two pixels expect 0.
            Assert.Equal(values.Length < 2 ? 0.0 : Math.Sqrt(values.Sum(v => (v - average) * (v - average)) / (values.Length - 1)), marker.GetStdDev(TEMP_UNIT.CELSIUS), 4);
            // Places are checked through the map's value there, so any pixel holding the extreme
            // passes.
            Assert.Equal(values.Min(), map[marker.GetMinTempLocation().X, marker.GetMinTempLocation().Y], 4);
            Assert.Equal(values.Max(), map[marker.GetMaxTempLocation().X, marker.GetMaxTempLocation().Y], 4);
        }

        // The pixels from (left, top) to (right, bottom), both included, row by row.
        private static List<Point> Box(int left, int top, int right, int bottom)
        {
            // Row by row: Box(70, 50, 90, 70) gives (70, 50) to (90, 50), then row 51, and so on,
            // 441 points.
            return Enumerable.Range(top, bottom - top + 1).SelectMany(y => Enumerable.Range(left, right - left + 1).Select(x => new Point(x, y))).ToList();
        }

        /// <summary>
        /// NaN, the default emissivity, asks for the map with the image's own settings; any other
        /// value uses the Ex call with the given emissivity and background.
        /// </summary>
        private static float[,] TemperatureMap(IRImg image, int frame, int width, int height, double emissivity = double.NaN, double background = 0)
        {
            double average, stdDev;
            int coldest, hottest;
            Rectangle sensor = new Rectangle(0, 0, width, height);
            using (IDisposableDataBlock map = double.IsNaN(emissivity)
                ? image.GetTempMapOfIRSensor2(frame, false, sensor, TEMP_UNIT.CELSIUS, out average, out stdDev, out coldest, out hottest)
                : image.GetTempMapOfIRSensor2Ex(frame, false, sensor, emissivity, background, TEMP_UNIT.CELSIUS, out average, out stdDev, out coldest, out hottest))
            {
                // The array is copied out of the data block before the using statement disposes
                // it, so the caller holds its own array.
                return (float[,])((float[,])map.Data).Clone();
            }
        }

        private string NewSample()
        {
            string path = Path.Combine(folder, "sample.is2");
            Assert.True(ZipFileLoader.CreateSampleIS2(path));
            return path;
        }

        // An IS2 (one frame) or IS3 (several) imported from an IRB of frames grabbed off the stand-in.
        private string ImportIRB(string name, int frames)
        {
            string irbFile = Path.Combine(folder, name + ".irb");
            // No emissivity command is sent here; expected values come from the imported image's
            // own map, so the camera's setting is not assumed.
            IntPtr camera = PhantomWrapper.vc_irbonline_connect("10.6.11.9");
            Assert.NotEqual(IntPtr.Zero, camera);
            try
            {
                PhantomWrapper.vc_irbonline_set_livemode(camera, PhantomWrapper.VC_LIVEMODE_IR, 0, 0, 0);
                PhantomWrapper.vc_irbonline_image_grab(camera);
                for (int i = 0; i < frames; i++)
                {
                    IRDataFrame_Phantom frame;
                    while ((frame = PhantomWrapper.vc_irbonline_grab_ir(camera, true)) == null)
                    {
                    }
                    // Every frame goes to the same IRB, making a sequence when frames is above
                    // one.
                    Assert.True(frame.WriteToFile(irbFile, null));
                }
                PhantomWrapper.vc_irbonline_image_grab_stop(camera);
            }
            finally
            {
                PhantomWrapper.vc_irbonline_disconnect(camera);
            }
            string imageFile = Path.Combine(folder, name + ".is2");
            // With more than one frame the import changes imageFile to the .IS3 name, which is
            // what this returns.
            Assert.True(new IRFileExObject().ImportIRBFile(irbFile, ref imageFile));
            return imageFile;
        }
    }
}
