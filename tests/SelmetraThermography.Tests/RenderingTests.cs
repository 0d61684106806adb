/*
 * Builds the sample IS2 file, opens it, and checks its rendering: palette colours, the scale and
 * its saturation colours, isotherms, colour alarms, fusion with the visible picture, and
 * persistence after saving. Open loads a file, makes it opaque and stores its sensor temperatures
 * in _temps. Pixels reads _temps, so every test calls Open before it samples. Draw renders at
 * sensor size with nearest-neighbour interpolation, so bitmap pixel (x, y) is sensor pixel (x, y).
 * NewFile records each temp path, and Dispose deletes them after every test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.LibSupport;
using Xunit;

namespace Selmetra.Thermography.Tests
{
    /// <summary>
    /// The sample of ZipFileLoader.CreateSampleIS2 (rings of 0..100 °C, a 120 °C hot spot at (79, 59),
    /// a -10 °C cold spot at (239, 59)) drawn through its palette, isotherm and colour alarms.
    /// </summary>
    public class RenderingTests : IDisposable
    {
        /// <summary>
        /// Both points are sensor coordinates, so they can be read directly from 320x240 drawings.
        /// </summary>
        private static readonly Point Hot = new Point(79, 59);
        private static readonly Point Cold = new Point(239, 59);
        /// <summary>
        /// This holds every path handed out by NewFile, including ones that were never written, so
        /// Dispose can remove them all.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        /// <summary>
        /// Each call to Open overwrites this field, so after reopening, Pixels samples the reopened
        /// image.
        /// </summary>
        private float[,] _temps;

        public void Dispose()
        {
            // File.Delete does not throw for a path that was never created, for example when
            // sample creation failed.
            _files.ForEach(File.Delete);
        }

        private string NewFile()
        {
            _files.Add(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".is2"));
            return _files[_files.Count - 1];
        }

        /// <summary>The sample opened as a host opens it, drawn opaque, its sensor temperatures in _temps.</summary>
        private IRImg Open(IRFileExObject file, string path = null)
        {
            // With no path, a new sample is written first. The reopening test passes the path it
            // has just saved instead.
            if (path == null)
            {
                path = NewFile();
                Assert.True(ZipFileLoader.CreateSampleIS2(path));
            }
            IRImg image = (IRImg)file.Load(path);
            image.BlendingLevel = 255;
            double average, stdDev;
            int coldest, hottest;
            // This reads the whole 320x240 sensor in Celsius. The average, deviation and extreme
            // outputs are not used.
            using (IDisposableDataBlock map = image.GetTempMapOfIRSensor2(0, false, new Rectangle(0, 0, 320, 240), TEMP_UNIT.CELSIUS, out average, out stdDev, out coldest, out hottest))
            {
                _temps = (float[,])map.Data;
            }
            return image;
        }

        private static Bitmap Draw(IRImg image)
        {
            // Nearest-neighbour at the sensor's own size keeps each colour unmixed, so a pixel's
            // colour can be matched to its own temperature.
            return image.GetIRBitmap(320, 240, PixelFormat.Format32bppArgb, InterpolationMode.NearestNeighbor);
        }

        /// <summary>Every third sensor pixel of the image whose temperature is not within 0.2 °C of a boundary.</summary>
        private IEnumerable<Point> Pixels(params double[] boundaries)
        {
            // The loop starts at 1 in steps of 3, giving x = 1..319 and y = 1..238, so 107 x 80
            // candidate points. Starting at 1 leaves room for the x - 1 and y - 1 neighbour
            // lookups in the fusion check.
            for (int x = 1; x < 320; x += 3)
            {
                for (int y = 1; y < 240; y += 3)
                {
                    // With no boundaries, All is true and every candidate is yielded. Given
                    // boundary 90, a pixel at 90.1 °C is skipped because its colour could land on
                    // either side.
                    if (boundaries.All(b => Math.Abs(_temps[x, y] - b) > 0.2))
                    {
                        yield return new Point(x, y);
                    }
                }
            }
        }

        [Fact]
        public void ImageIsDrawnHotterPixelsFurtherUpThePaletteFusedOverItsVisiblePictureInEachSchemesOwnColours()
        {
            IRImg image = Open(new IRFileExObject());
            // Colour alarms are switched off so every pixel shows the plain gray mapping.
            image.Palette.EnableColorAlarms(false);
            image.Palette.Settings.PaletteScheme = IR_PALETTE.IR_PALETTE_GRAY_SCALE;
            Rectangle sensor = new Rectangle(0, 0, 320, 240);
            using (Bitmap ir = Draw(image))
            using (IDisposableDataBlock colorMap = image.GetColorMapOfIRSensor3Ex(0, false, sensor, 1.0, 20.0))
            using (IDisposableDataBlock lowEmissivity = image.GetColorMapOfIRSensor3Ex(0, false, sensor, 0.8, 20.0))
            {
                // Gray runs black to white over the range (autoscaled to -10..120 °C).
                Assert.Equal(Color.Black.ToArgb(), ir.GetPixel(Cold.X, Cold.Y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), ir.GetPixel(Hot.X, Hot.Y).ToArgb());
                // Pixels are ordered by temperature and their red channels taken. The next
                // assertion requires that order to be non-decreasing, so a hotter pixel is never
                // darker.
                int[] grays = Pixels().OrderBy(p => _temps[p.X, p.Y]).Select(p => (int)ir.GetPixel(p.X, p.Y).R).ToArray();
                Assert.Equal(grays.OrderBy(g => g), grays);
                // At emissivity 1 and 20 °C, the colour map must give the same ARGB value the
                // bitmap shows for every sampled pixel.
                Assert.All(Pixels(), p => Assert.Equal(ir.GetPixel(p.X, p.Y).ToArgb(), ((int[,])colorMap.Data)[p.X, p.Y]));
                // Seen with emissivity 0.8 the same counts read hotter: a lighter gray.
                Assert.True(Color.FromArgb(((int[,])lowEmissivity.Data)[160, 120]).R > ir.GetPixel(160, 120).R);
            }

            // Fused: where a colour alarm (above 90 °C) makes the IR transparent, the visible picture shows.
            Assert.True(image.HasEmbeddedControlImage);
            // The alarm is enabled before its range and boundary are set, so the fused drawings
            // use the 90 °C rule.
            image.Palette.EnableColorAlarms(true);
            image.Palette.ColorAlarmSettings.AlarmRange = ColorAlarmRangeSelection.ColorAlarmRangeAbove;
            image.Palette.ColorAlarmSettings.TempRange.SetHighBoundaryTemp(90);
            // At 640x480, sensor pixel (x, y) lands at (2x, 2y). The call with level 0 gives the
            // picture the test takes as the visible image.
            using (Bitmap ir = image.GetIRBitmap(640, 480, PixelFormat.Format32bppArgb, InterpolationMode.Default))
            using (Bitmap fused = image.GetFusedBitmap(640, 480, 255, false, PixelFormat.Format32bppArgb, InterpolationMode.Default, InterpolationMode.Default))
            using (Bitmap visible = image.GetFusedBitmap(640, 480, 0, false, PixelFormat.Format32bppArgb, InterpolationMode.Default, InterpolationMode.Default))
            {
                // Sensor pixels whose neighbours lie on the same side of 90 °C, at their place in the 640x480 picture.
                Point[] inner = Pixels(90).Where(p => p.X < 319 && p.Y < 239 && Enumerable.Range(0, 9).Select(n => _temps[p.X - 1 + (n % 3), p.Y - 1 + (n / 3)] - 90)
                    .All(d => Math.Abs(d) > 0.2 && (d > 0) == (_temps[p.X, p.Y] > 90))).ToArray();
                // Default interpolation mixes neighbours, so only pixels whose whole 3x3 block
                // lies clearly on one side of 90 °C are compared. The x < 319 and y < 239 filter
                // keeps x + 1 and y + 1 inside the sensor. Contains makes sure at least one
                // alarmed pixel is checked, so the All check below cannot pass on hot pixels
                // vacuously.
                Assert.Contains(inner, p => _temps[p.X, p.Y] > 90);
                // An alarmed pixel must show the visible image and any other pixel the IR colour.
                Assert.All(inner, p => Assert.Equal(_temps[p.X, p.Y] > 90 ? visible.GetPixel(2 * p.X, 2 * p.Y) : ir.GetPixel(2 * p.X, 2 * p.Y), fused.GetPixel(2 * p.X, 2 * p.Y)));
            }

            image.Palette.EnableColorAlarms(false);
            var renderings = new HashSet<string>();
            foreach (PaletteSchemes scheme in Enum.GetValues(typeof(PaletteSchemes)))
            {
                // Each PaletteSchemes value is cast to IR_PALETTE. The sampled colours are joined
                // into one string per scheme.
                image.Palette.Settings.PaletteScheme = (IR_PALETTE)scheme;
                using (Bitmap ir = Draw(image))
                {
                    renderings.Add(string.Join(",", Pixels().Select(p => ir.GetPixel(p.X, p.Y).ToArgb())));
                }
            }
            // The set only reaches the number of schemes if no two schemes draw the same colours.
            Assert.Equal(Enum.GetValues(typeof(PaletteSchemes)).Length, renderings.Count);
        }

        [Fact]
        public void PaletteGivesThePixelsColourOfEachTemperatureItsEntriesAndBars()
        {
            IRImg image = Open(new IRFileExObject());
            IRPalette3 palette = (IRPalette3)image.Palette;
            palette.Settings.PaletteScheme = IR_PALETTE.IR_PALETTE_GRAY_SCALE;
            palette.ColorAlarmSettings.AlarmRange = ColorAlarmRangeSelection.ColorAlarmRangeAbove;
            palette.ColorAlarmSettings.TempRange.SetHighBoundaryTemp(90);
            using (Bitmap ir = Draw(image))
            {
                // For each sampled pixel, the palette's colour for its temperature must equal the
                // drawn colour.
                Assert.All(Pixels(), p => Assert.Equal(ir.GetPixel(p.X, p.Y), palette.GetPaletteColorForTemp(_temps[p.X, p.Y], TEMP_UNIT.CELSIUS)));
                // 263.15 K is -10 °C, the cold spot, so the palette converts Kelvin input itself.
                Assert.Equal(ir.GetPixel(Cold.X, Cold.Y), palette.GetPaletteColorForTemp(263.15, TEMP_UNIT.KELVIN));
            }

            // 130 entries over the autoscaled -10..120 °C, one per degree; above 90 °C the alarm's
            // transparent colour, unless left out.
            float[] temps = palette.GetPaletteTemperatureEntries(130, TEMP_UNIT.CELSIUS);
            // 130 entries over the 130-degree span give one entry per degree. Entry i is centred
            // at -10 + i + 0.5, so entry 0 is -9.5 and entry 129 is 119.5.
            Assert.Equal(-9.5, temps[0], 3);
            Assert.Equal(119.5, temps[129], 3);
            // -9.5 °C is -9.5 * 1.8 + 32 = 14.9 °F.
            Assert.Equal(14.9, palette.GetPaletteTemperatureEntries(130, TEMP_UNIT.FAHRENHEIT)[0], 3);
            uint[] marked = palette.GetPaletteARGBEntries(130, true, true);
            uint[] plain = palette.GetPaletteARGBEntries(130, true, false);
            // The marked entries are 0 above 90 °C and equal to the plain entries everywhere else.
            Assert.All(Enumerable.Range(0, 130), i => Assert.Equal(temps[i] > 90 ? 0u : plain[i], marked[i]));
            // Every plain entry's red channel is at least that of the entry before it, so the gray
            // scale rises with temperature.
            Assert.All(Enumerable.Range(1, 129), i => Assert.True(Color.FromArgb((int)plain[i]).R >= Color.FromArgb((int)plain[i - 1]).R));

            // Bars: vertical hot end up, horizontal hot end right; built with blue and red saturation
            // areas behind green dividers and border.
            using (Bitmap vertical = (Bitmap)palette.GetPaletteBarBitmap(default(BITMAP_OBJECT_TYPE), true, Color.Black, Color.White, 10, 100))
            using (Bitmap horizontal = (Bitmap)palette.GetPaletteBarBitmap(default(BITMAP_OBJECT_TYPE), false, Color.Black, Color.White, 100, 10))
            {
                // The top of the vertical bar is near white and the bottom near black.
                Assert.True(vertical.GetPixel(5, 0).R > 250 && vertical.GetPixel(5, 99).R < 5);
                // The horizontal bar's ends must match the vertical bar's ends, hot at the right
                // and cold at the left.
                Assert.Equal(vertical.GetPixel(5, 0), horizontal.GetPixel(99, 5));
                Assert.Equal(vertical.GetPixel(5, 99), horizontal.GetPixel(0, 5));
            }
            // Saturation colours are turned on so the bar draws its blue and red areas.
            palette.Settings.EnableSaturationColors(true);
            using (Bitmap bar = palette.BuildIRPaletteBarBitmap(true, 1, 4, 1, 130, 8, Color.Lime, false, true, false))
            {
                // The entries fill columns 6..135, so six columns on each side plus 130 entries
                // give the width of 142.
                Assert.Equal(new Size(142, 10), bar.Size);
                // Row 5, column 6 + i carries plain entry i unchanged.
                Assert.All(Enumerable.Range(0, 130), i => Assert.Equal((int)plain[i], bar.GetPixel(6 + i, 5).ToArgb()));
                Assert.Equal(new[] { Color.Lime, Color.Blue, Color.Lime, Color.Lime, Color.Red }.Select(c => c.ToArgb()),
                    new[] { bar.GetPixel(0, 0), bar.GetPixel(3, 5), bar.GetPixel(5, 5), bar.GetPixel(136, 5), bar.GetPixel(139, 5) }.Select(c => c.ToArgb()));
            }
        }

        [Fact]
        public void ScaleFollowsTheImagesMinimumAndMaximumOrTheRangeSetInAnyUnitWithSaturationColoursBeyondIt()
        {
            IRImg image = Open(new IRFileExObject());
            IRPaletteSettings settings = image.Palette.Settings;
            image.Palette.EnableColorAlarms(false);
            settings.PaletteScheme = IR_PALETTE.IR_PALETTE_GRAY_SCALE;
            // The ring pixel lies in the middle of the image, where temperatures fall between the
            // extremes.
            Point ring = new Point(160, 120);

            // Automatic: black at the coldest -10 °C, white at the hottest 120 °C, gray in between.
            Assert.True(settings.AutoscaleMode);
            Assert.Equal(-10.0, settings.TempRange.GetLowBoundaryTemp(), 3);
            Assert.Equal(120.0, settings.TempRange.GetHighBoundaryTemp(), 3);
            using (Bitmap ir = Draw(image))
            {
                Assert.Equal(Color.Black.ToArgb(), ir.GetPixel(Cold.X, Cold.Y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), ir.GetPixel(Hot.X, Hot.Y).ToArgb());
                // Autoscale maps -10..120 °C onto 0..255. For example, 55 °C gives 255 * 65 / 130
                // = 127.5, checked within 2.
                Assert.Equal(255 * (_temps[ring.X, ring.Y] + 10) / 130, ir.GetPixel(ring.X, ring.Y).R, tolerance: 2.0);
            }

            // Manual, 32..212 °F: 0..100 °C.
            settings.AutoscaleMode = false;
            // The unit is set before the boundaries, so 32 and 212 are read as Fahrenheit, which
            // is 0 and 100 °C.
            settings.TempRange.TempUnits = TEMP_UNIT.FAHRENHEIT;
            settings.TempRange.SetLowBoundaryTemp(32);
            settings.TempRange.SetHighBoundaryTemp(212);
            using (Bitmap ir = Draw(image))
            {
                // The cold spot lies below 0 °C and the hot spot above 100 °C, so both clamp to
                // the ends of the gray scale.
                Assert.Equal(Color.Black.ToArgb(), ir.GetPixel(Cold.X, Cold.Y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), ir.GetPixel(Hot.X, Hot.Y).ToArgb());
                // Over 0..100 °C, for example, 50 °C gives a red of 127.5.
                Assert.Equal(255 * _temps[ring.X, ring.Y] / 100, ir.GetPixel(ring.X, ring.Y).R, tolerance: 2.0);
            }

            // Saturation colours: gray's blue below the range, red above it.
            settings.EnableSaturationColors(true);
            using (Bitmap ir = Draw(image))
            {
                // Out-of-range pixels now take the saturation colours instead of clamping.
                Assert.Equal(Color.Blue.ToArgb(), ir.GetPixel(Cold.X, Cold.Y).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), ir.GetPixel(Hot.X, Hot.Y).ToArgb());
                // Pixels inside the range keep their gray value.
                Assert.Equal(255 * _temps[ring.X, ring.Y] / 100, ir.GetPixel(ring.X, ring.Y).R, tolerance: 2.0);
            }
        }

        [Fact]
        public void IsothermPaintsThePixelsInItsRangeWithItsColour()
        {
            IRImg image = Open(new IRFileExObject());
            image.Palette.EnableIsotherms(true);
            // With alarms confirmed off, only the isotherm can recolour pixels.
            Assert.False(image.Palette.IsColorAlarmsEnabled);
            IRTempRange range = image.Palette.IsothermSettings.TempRange;
            range.TempUnits = TEMP_UNIT.FAHRENHEIT;
            // 86..140 °F is 30..60 °C, matching the checks below.
            range.SetLowBoundaryTemp(86);
            range.SetHighBoundaryTemp(140);
            image.Palette.IsothermSettings.IsothermColor = Color.Lime;
            using (Bitmap ir = Draw(image))
            {
                // This guarantees some sampled pixels fall inside the isotherm, so the next check
                // is not vacuous.
                Assert.Contains(Pixels(), p => _temps[p.X, p.Y] > 30 && _temps[p.X, p.Y] < 60);
                // Pixels near 30 or 60 °C are excluded. Every other sampled pixel is lime exactly
                // when it lies inside the range.
                Assert.All(Pixels(30, 60), p => Assert.Equal(_temps[p.X, p.Y] > 30 && _temps[p.X, p.Y] < 60, ir.GetPixel(p.X, p.Y).ToArgb() == Color.Lime.ToArgb()));
            }
            // The alarm settings' isotherm mode switches it off too.
            ((IRColorAlarmSettings_Implementation)image.Palette.ColorAlarmSettings).IsothermMode = false;
            Assert.False(image.Palette.IsIsothermsEnabled);
        }

        [Fact]
        public void ColourAlarmsMakeThePixelsThatBreakThemTransparent()
        {
            IRImg image = Open(new IRFileExObject());
            IRColorAlarmSettings alarm = image.Palette.ColorAlarmSettings;
            image.Palette.EnableColorAlarms(true);
            alarm.TempRange.TempUnits = TEMP_UNIT.KELVIN;
            // 293.15..353.15 K is 20..80 °C, the bounds used in the predicates below.
            alarm.TempRange.SetLowBoundaryTemp(293.15);
            alarm.TempRange.SetHighBoundaryTemp(353.15);
            var breaks = new Dictionary<ColorAlarmRangeSelection, Func<float, bool>>
            {
                { ColorAlarmRangeSelection.ColorAlarmRangeAbove, t => t > 80 },
                { ColorAlarmRangeSelection.ColorAlarmRangeBelow, t => t < 20 },
                { ColorAlarmRangeSelection.ColorAlarmRangeInside, t => t > 20 && t < 80 },
                { ColorAlarmRangeSelection.ColorAlarmRangeOutside, t => t < 20 || t > 80 },
            };
            foreach (var rule in breaks)
            {
                // Each rule sets AlarmRange itself, so the dictionary's iteration order does not
                // matter.
                alarm.AlarmRange = rule.Key;
                using (Bitmap ir = Draw(image))
                {
                    // An alarmed pixel is drawn fully transparent (alpha 0), and all other sampled
                    // pixels are not.
                    Assert.All(Pixels(20, 80), p => Assert.Equal(rule.Value(_temps[p.X, p.Y]), ir.GetPixel(p.X, p.Y).A == 0));
                }
            }
            // Outside without its high boundary leaves the alarm below the low one.
            ((IRColorAlarmSettings_Implementation)alarm).EnableHighBoundary(false);
            Assert.Equal(ColorAlarmRangeSelection.ColorAlarmRangeBelow, alarm.AlarmRange);
        }

        [Fact]
        public void RenderingSettingsSurviveSavingAndReopening()
        {
            var file = new IRFileExObject();
            IRImg image = Open(file);
            IRPalette palette = image.Palette;
            palette.Settings.PaletteScheme = IR_PALETTE.IR_PALETTE_IRON_BOW;
            palette.Settings.AutoscaleMode = false;
            // These boundaries are set without changing the unit and are read back as the same
            // numbers below.
            palette.Settings.TempRange.SetLowBoundaryTemp(5);
            palette.Settings.TempRange.SetHighBoundaryTemp(95);
            palette.Settings.EnableSaturationColors(true);
            palette.EnableIsotherms(true);
            palette.IsothermSettings.TempRange.SetLowBoundaryTemp(30);
            palette.IsothermSettings.TempRange.SetHighBoundaryTemp(60);
            palette.IsothermSettings.IsothermColor = Color.Lime;
            string drawn;
            using (Bitmap ir = Draw(image))
            {
                // The sampled ARGB values are joined into one string to compare against the
                // reopened drawing.
                drawn = string.Join(",", Pixels().Select(p => ir.GetPixel(p.X, p.Y).ToArgb()));
            }
            string path = NewFile();
            // SaveAs is called on the same file object that loaded the image whose settings were
            // changed.
            file.SaveAs(path);

            // A fresh file object reopens the saved path. Open replaces _temps with the reopened
            // temperatures.
            IRImg reopenedImage = Open(new IRFileExObject(), path);
            IRPalette reopened = reopenedImage.Palette;
            Assert.Equal(IR_PALETTE.IR_PALETTE_IRON_BOW, reopened.Settings.PaletteScheme);
            Assert.False(reopened.Settings.AutoscaleMode);
            // The expected values are the palette's low and high boundaries, then the isotherm's,
            // in that order.
            Assert.Equal(new[] { 5.0, 95.0, 30.0, 60.0 }, new[] { reopened.Settings.TempRange, reopened.IsothermSettings.TempRange }
                .SelectMany(r => new[] { r.GetLowBoundaryTemp(), r.GetHighBoundaryTemp() }));
            Assert.True(reopened.Settings.AreSaturationColorsInUse && reopened.IsIsothermsEnabled);
            Assert.Equal(Color.Lime.ToArgb(), reopened.IsothermSettings.IsothermColor.ToArgb());
            using (Bitmap ir = Draw(reopenedImage))
            {
                // Identical strings mean the reopened image draws every sampled pixel exactly as
                // before saving.
                Assert.Equal(drawn, string.Join(",", Pixels().Select(p => ir.GetPixel(p.X, p.Y).ToArgb())));
            }
        }
    }
}
