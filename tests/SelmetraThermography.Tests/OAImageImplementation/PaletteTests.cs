/*
 * Checks palette drawing and colour mapping. Every PaletteSchemes value must draw a distinct ramp
 * between its own saturation colours, and grayscale and inverted grayscale must mirror each other
 * inside their saturation ends. ColorMapper_Implementation must clamp energies to its range before
 * looking them up, and it maps temperatures through its table, with saturation colours outside the
 * range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.OAImageImplementation
{
    public class PaletteTests
    {
        [Fact]
        public void EachSchemeDrawsItsOwnRampHotOnTopBetweenItsSaturationColours()
        {
            // Each scheme's interior ramp is stored as a string, so the set's size at the end
            // counts the distinct ramps.
            var ramps = new HashSet<string>();
            var schemes = (PaletteSchemes[])Enum.GetValues(typeof(PaletteSchemes));
            foreach (PaletteSchemes scheme in schemes)
            {
                IRPaletteDef def = IRPaletteDef.GetIRPaletteDefinition(scheme, 64);
                // A bar one pixel wide with 64 rows: row 0 is the hot end and row 63 the cold end.
                using (Bitmap bar = def.GetPaletteImage(full: true, width: 1))
                {
                    Assert.Equal(def.StandardSaturationHighColor.ToArgb(), bar.GetPixel(0, 0).ToArgb());
                    Assert.Equal(def.StandardSaturationLowColor.ToArgb(), bar.GetPixel(0, 63).ToArgb());
                    ramps.Add(string.Join(",", Enumerable.Range(1, 62).Select(y => bar.GetPixel(0, y).ToArgb())));
                }
            }
            // As many distinct ramps as schemes means no two schemes share a ramp.
            Assert.Equal(schemes.Length, ramps.Count);

            // Gray scale runs from black at its cold end to white at its hot end; inverted, the other way.
            int[] gray = CommonPalettes.GetPalette(PaletteSchemes.PALSCHEME_GRAYSCALE).Generate32bppLookupTable(64);
            int[] inverted = CommonPalettes.GetPalette(PaletteSchemes.PALSCHEME_GRAYSCALE_INVERTED).Generate32bppLookupTable(64);
            Assert.Equal(Color.Black.ToArgb(), gray[1]);
            Assert.Equal(Color.White.ToArgb(), gray[62]);
            Assert.Equal(gray.Skip(1).Take(62).Reverse(), inverted.Skip(1).Take(62));
        }

        [Fact]
        public void ColorMapperMapsEnergiesAndTemperaturesThroughItsTables()
        {
            // A gray ramp over 0..10 °C at 4 entries per degree (its ends the saturation colours),
            // and energies 100..104 mapped to its entries 0, 10, 20, 30 and 39.
            int[] t2c = new GrayScalePalette(false, true).Generate32bppLookupTable(40);
            int[] e2c = { t2c[0], t2c[10], t2c[20], t2c[30], t2c[39] };
            ColorMapper mapper = ColorMapper_Implementation.New(100, 104, 0f, 10f, 4f, e2c, t2c);

            // 90 lies below the energy range 100 to 104 and clamps to the first entry, t2c[0]. 200
            // clamps to the last, t2c[39]. 101 and 103 pick e2c[1] = t2c[10] and e2c[3] = t2c[30].
            int[,] energies = { { 90, 101 }, { 103, 200 } };
            int[,] colours = mapper.MapEnergyGrid(energies);
            // Mapping leaves the input grid unchanged.
            Assert.Equal(101, energies[0, 1]);
            Assert.Equal(t2c[0], colours[0, 0]);
            Assert.Equal(t2c[10], colours[0, 1]);
            Assert.Equal(t2c[30], colours[1, 0]);
            Assert.Equal(t2c[39], colours[1, 1]);

            // Below 0 °C the mapper returns Blue rather than a table entry.
            Assert.Equal(Color.Blue.ToArgb(), mapper.MapTemperature(-5f).ToArgb());
            // 2.5 °C × 4 entries per degree lands on entry 10.
            Assert.Equal(t2c[10], mapper.MapTemperature(2.5f).ToArgb());
            // Grayscale brightens with temperature, so the red channel grows.
            Assert.True(mapper.MapTemperature(7.5f).R > mapper.MapTemperature(2.5f).R);
            // At 10 °C, the top of the range, the mapper returns Red.
            Assert.Equal(Color.Red.ToArgb(), mapper.MapTemperature(10f).ToArgb());
        }
    }
}
