using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests
{
    /// <summary>
    /// Still images made by ZipFileLoader.CreateSampleIS2: rings of 0..100 °C, a 120 °C hot spot at
    /// (79, 59) and a -10 °C cold spot at (239, 59), on counts E(T) = 0.05·T² + 20·T + 1000.
    /// </summary>
    public class StillImageTests : IDisposable
    {
        private readonly List<string> _files = new List<string>();

        private string NewFile(string extension)
        {
            _files.Add(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension));
            return _files[_files.Count - 1];
        }

        private string NewSample()
        {
            string path = NewFile(".is2");
            Assert.True(ZipFileLoader.CreateSampleIS2(path));
            return path;
        }

        public void Dispose()
        {
            _files.ForEach(File.Delete);
        }

        [Fact]
        public void SampleImageHoldsItsEntriesWhereTheLoaderReadsThem()
        {
            Dictionary<string, object> contents = new ZipFileLoader(null).Deserialize(NewSample());

            Assert.NotNull(DictionaryBufferHelpers.GetImageInfo(0, contents).irPaletteSetup);
            Assert.NotNull(DictionaryBufferHelpers.GetControlImageForSingleFrame(0, IR_CAMERA_FAMILY.GEMINI, true, false, contents));
            Size size;
            Assert.All(((Dictionary<string, object>)contents["Thumbnails"]).Keys, name => Assert.True(StringUtilities.ParseSizeEncodingFilename(name, out size)));
            // The hot and cold spots' counts, read as GeminiSingleFrameData reads them, on the calibration's curve.
            int[,] counts = GeminiSingleFrameData.New((byte[])DictionaryBufferHelpers.GetDatasetForSingleFrame(0, contents)["IR.data"], null).GetIRDataFrameForSingleFrame(0).PixelData;
            CALIBRATION_RANGE_INFO_VGPB range = DictionaryBufferHelpers.GetCalibrationData_Gemini(contents).calRangesInfo[0];
            Assert.Equal(ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(120, range), counts[79, 59]);
            Assert.Equal(ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(-10, range), counts[239, 59]);
        }
    }
}
