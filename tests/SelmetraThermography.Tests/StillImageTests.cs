/*
 * Tests loading, editing, saving and copying still thermal images built by the sample generator.
 * Each expected temperature comes from inverting the count curve: T = (−20 + √(400 + 0.2·(E −
 * 1000))) / 0.1. NewFile records every temporary path, and Dispose deletes them after each test.
 * The edits (emissivity, background, transmission, title, audio) are checked both on the open
 * image and after a fresh load of the saved file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.LibSupport;
using Xunit;

namespace Selmetra.Thermography.Tests
{
    /// <summary>
    /// Still images made by ZipFileLoader.CreateSampleIS2: rings of 0..100 °C, a 120 °C hot spot at
    /// (79, 59) and a -10 °C cold spot at (239, 59), on counts E(T) = 0.05·T² + 20·T + 1000.
    /// </summary>
    public class StillImageTests : IDisposable
    {
        /// <summary>
        /// File.Delete does not throw for a missing file, so a path that was recorded but never
        /// written causes no trouble in Dispose.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        private string NewFile(string extension)
        {
            // The name is random within the temp directory, with the caller's extension. It is
            // recorded before being returned.
            _files.Add(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension));
            return _files[_files.Count - 1];
        }

        private string NewSample()
        {
            string path = NewFile(".is2");
            // CreateSampleIS2 reports failure by returning false, which stops the test here.
            Assert.True(ZipFileLoader.CreateSampleIS2(path));
            return path;
        }

        public void Dispose()
        {
            // xUnit makes a new instance for each test and disposes it after, so each test cleans
            // up only its own files.
            _files.ForEach(File.Delete);
        }

        [Fact]
        public void SampleImageHoldsItsEntriesWhereTheLoaderReadsThem()
        {
            // The archive is read into a dictionary keyed by entry name. Some values, such as
            // Thumbnails, are nested dictionaries.
            Dictionary<string, object> contents = new ZipFileLoader(null).Deserialize(NewSample());

            Assert.NotNull(DictionaryBufferHelpers.GetImageInfo(0, contents).irPaletteSetup);
            Assert.NotNull(DictionaryBufferHelpers.GetControlImageForSingleFrame(0, IR_CAMERA_FAMILY.GEMINI, true, false, contents));
            Size size;
            // Every thumbnail's name must encode a size that ParseSizeEncodingFilename can parse;
            // the parsed size itself is not checked.
            Assert.All(((Dictionary<string, object>)contents["Thumbnails"]).Keys, name => Assert.True(StringUtilities.ParseSizeEncodingFilename(name, out size)));
            // The hot and cold spots' counts, read as GeminiSingleFrameData reads them, on the calibration's curve.
            int[,] counts = GeminiSingleFrameData.New((byte[])DictionaryBufferHelpers.GetDatasetForSingleFrame(0, contents)["IR.data"], null).GetIRDataFrameForSingleFrame(0).PixelData;
            CALIBRATION_RANGE_INFO_VGPB range = DictionaryBufferHelpers.GetCalibrationData_Gemini(contents).calRangesInfo[0];
            // E(120) = 0.05·14400 + 2400 + 1000 = 4120, the hot spot's count used throughout.
            Assert.Equal(ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(120, range), counts[79, 59]);
            Assert.Equal(ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(-10, range), counts[239, 59]);
        }

        [Fact]
        public void OpenedSampleReadsTheTemperaturesItsCountsAndCalibrationGiveInEachUnit()
        {
            IRImg image = (IRImg)new IRFileExObject().Load(NewSample());

            Assert.Equal(120.0, image.GetIRSensorTemp(0, 79, 59, TEMP_UNIT.CELSIUS), 3);
            // The cold spot's −10 °C reads as 263.15 K.
            Assert.Equal(263.15, image.GetIRSensorTemp(0, 239, 59, TEMP_UNIT.KELVIN), 3);
            // 120 °C · 9/5 + 32 = 248 °F.
            Assert.Equal(248.0, image.GetIRSensorTemp(0, 79, 59, TEMP_UNIT.FAHRENHEIT), 3);
            // A ring pixel at count 2250: 0.05·T² + 20·T + 1000 = 2250.
            Assert.Equal((-20 + Math.Sqrt(400 + 0.2 * 1250)) / 0.1, image.GetIRSensorTemp(0, 0, 0, TEMP_UNIT.CELSIUS), 3);

            double average, stdDev;
            int coldest, hottest;
            Rectangle sensor = new Rectangle(0, 0, 320, 240);
            // coldest and hottest are linear indices y·320 + x over the 320-wide rectangle. The
            // cold spot gives 59·320 + 239 = 19119.
            using (IDisposableDataBlock map = image.GetTempMapOfIRSensor2(0, false, sensor, TEMP_UNIT.KELVIN, out average, out stdDev, out coldest, out hottest))
            {
                Assert.Equal(59 * 320 + 239, coldest);
                Assert.Equal(59 * 320 + 79, hottest);
                // The map is in kelvin: 120 + 273.15.
                Assert.Equal(393.15, ((float[,])map.Data)[79, 59], 2);
            }
            // Seen with emissivity 0.9 before 20 °C (count 1420): 0.9·E(T) + 0.1·1420 = 4120 gives E(T) = 4420.
            using (IDisposableDataBlock map = image.GetTempMapOfIRSensor2Ex(0, true, sensor, 0.9, 20, TEMP_UNIT.CELSIUS, out average, out stdDev, out coldest, out hottest))
            {
                // E(T) = 4420 leaves 3420 above the curve's constant term. The result is √1084 ≈
                // 32.92, so about 129.2 °C: below emissivity 1 the spot reads hotter.
                Assert.Equal((-20 + Math.Sqrt(400 + 0.2 * 3420)) / 0.1, ((double[,])map.Data)[79, 59], 2);
            }
            // The single-pixel call must give the same value as the map built with the same
            // emissivity and background.
            Assert.Equal((-20 + Math.Sqrt(400 + 0.2 * 3420)) / 0.1, ((IRImage_Implementation)image).GetIRSensorTempEx(0, 79, 59, 0.9, 20, TEMP_UNIT.CELSIUS), 2);
            Assert.Equal(-20.0, image.CalInfo.GetDisplayRangeMinTemp(TEMP_UNIT.CELSIUS), 3);
            // 853.15 K is a 580 °C range maximum.
            Assert.Equal(853.15, image.CalInfo.GetCalibrationRangeMaxTemp(TEMP_UNIT.KELVIN), 3);

            string notAnImage = NewFile(".is2");
            File.WriteAllText(notAnImage, "not an image");
            // Load returns null, rather than throwing, for a file that is not an image archive.
            Assert.Null(new IRFileExObject().Load(notAnImage));
        }

        [Fact]
        public void EmissivityBackgroundAndTransmissionChangeTemperaturesAsTheModelSaysAndSaveKeepsThem()
        {
            string path = NewSample();
            IRFileExObject file = new IRFileExObject();
            IRImg image = (IRImg)file.Load(path);
            Assert.Equal(120.0, image.GetIRSensorTemp(0, 79, 59, TEMP_UNIT.CELSIUS), 3);

            image.SetEmissivity(0.8);
            image.SetBackgroundTemp(68, TEMP_UNIT.FAHRENHEIT);
            image.SetTransmissionCorrectionCoefficient(0.9f);
            file.Save();

            // count = τ·(ε·E(T) + (1 − ε)·E(bg)) + (1 − τ)·E(bg), E(20 °C) = 1420: 4120 = 0.72·E(T) + 0.28·1420 gives E(T) = 5170.
            double expected = (-20 + Math.Sqrt(400 + 0.2 * 4170)) / 0.1;
            // The open image and a fresh load of the saved file must agree, so Save has to keep
            // all three settings.
            foreach (IRImg read in new[] { image, (IRImg)new IRFileExObject().Load(path) })
            {
                Assert.Equal(0.8, read.GetEmissivity(), 5);
                Assert.Equal(20.0, read.GetBackgroundTemp(TEMP_UNIT.CELSIUS), 3);
                Assert.Equal(0.9, read.GetTransmissionCorrectionCoefficient(), 5);
                Assert.Equal(expected, read.GetIRSensorTemp(0, 79, 59, TEMP_UNIT.CELSIUS), 2);
            }
        }

        [Fact]
        public void SaveAsAndClonesGiveCopiesThatReadTheSameAndChangeOnTheirOwn()
        {
            string path = NewSample();
            IRFileExObject file = new IRFileExObject();
            IRImg image = (IRImg)file.Load(path);
            image.SetEmissivity(0.8);
            double ring = image.GetIRSensorTemp(0, 0, 0, TEMP_UNIT.CELSIUS);
            string copyPath = NewFile(".is2");
            // SaveAs writes to the new path. The next line checks that the originally loaded file
            // still has emissivity 1.0.
            file.SaveAs(copyPath);

            Assert.Equal(1.0, ((IRImg)new IRFileExObject().Load(path)).GetEmissivity(), 5);
            IRImg clone = (IRImg)new IRCloneObject().Clone((IRLoadable)image);
            // The saved copy, the clone and the image loaded from a clone must all carry the
            // edited emissivity and read the same ring temperature.
            foreach (IRImg copy in new[] { (IRImg)new IRFileExObject().Load(copyPath), clone, (IRImg)new IRCloneObject().LoadFromClone((IRLoadable)image) })
            {
                Assert.Equal(0.8, copy.GetEmissivity(), 5);
                Assert.Equal(ring, copy.GetIRSensorTemp(0, 0, 0, TEMP_UNIT.CELSIUS), 3);
            }

            // After copying, each side changes alone: the clone's emissivity and the image's
            // background must not reach the other.
            clone.SetEmissivity(0.5);
            image.SetBackgroundTemp(30, TEMP_UNIT.CELSIUS);
            Assert.Equal(0.8, image.GetEmissivity(), 5);
            Assert.Equal(20.0, clone.GetBackgroundTemp(TEMP_UNIT.CELSIUS), 3);
            Assert.NotEqual(image.GetIRSensorTemp(0, 0, 0, TEMP_UNIT.CELSIUS), clone.GetIRSensorTemp(0, 0, 0, TEMP_UNIT.CELSIUS), 3);
        }

        [Fact]
        public void CameraInfoAndTheReadingsAFileHoldsComeBack()
        {
            // The sample is built in memory, so frame 0's image info can be given readings before
            // SaveToZip writes it.
            Dictionary<string, object> contents = ZipFileLoader.CreateSampleIS2Data();
            THERMAL_IMAGE_INFO_DATA_VGPB info = DictionaryBufferHelpers.GetImageInfo(0, contents);
            var position = new Dictionary<string, string> { ["Latitude"] = "48.1173", ["Longitude"] = "-11.5167", ["Altitude"] = "545.4" };
            // The position is given as decimal strings and encoded into an NMEA reading string,
            // marked valid.
            info.gpsReading = new GPS_READING { gpsReading = GPSUtilities.GetGPSReadingNMEAString(position), readingValid = 1 };
            // The compass reading is left empty; only its presence is checked.
            info.compassReading = new COMPASS_READING();
            info.humidityAdjustment = new HUMIDITY_ADJUSTMENT { humidityAdjustment = 45 };
            info.airTemperatureAdjustment = new AIR_TEMPERATURE_ADJUSTMENT { airTemperatureAdjustment = 23.5 };
            info.distanceReading = new DISTANCE_READING { distanceInMillimeters = 2500 };
            string path = NewFile(".is2");
            Assert.True(ZipFileLoader.SaveToZip(path, contents));

            IRImg image = (IRImg)new IRFileExObject().Load(path);
            IRCameraInfo camera = image.CameraInfo;
            Assert.Equal("Ti200", camera.ModelName);
            Assert.Equal("Ti200-12120001", camera.SerialNumber);
            Assert.Equal(IR_CAMERA_FAMILY.GEMINI, camera.IRCameraFamily);
            Assert.Equal(new DateTime(2012, 12, 3), camera.CalibrationDate);
            Assert.Equal(new Size(320, 240), camera.IRSensorSize);
            Assert.Equal(new Size(640, 480), camera.VLSensorSize);
            Assert.Equal(new Size(320, 240), image.ModelIRSensorSize);
            // Latitude and longitude are compared to 4 decimals, the precision of the strings
            // given.
            Assert.Equal(48.1173, image.GPSInfo.GetLatitude(0), 4);
            Assert.Equal(-11.5167, image.GPSInfo.GetLongitude(0), 4);
            Assert.Equal(545.4, image.GPSInfo.GetAltitude(0), 3);
            Assert.NotNull(image.CompassInfo);
            Assert.Equal(45, image.HumidityAdjustmentInfo.GetHumidityAdjustment(0));
            Assert.Equal(23.5, image.AirTemperatureAdjustmentInfo.GetAirTemperatureAdjustment(0));
            Assert.Equal(2500, image.GetDistanceMeasurement(0).GetDistanceInMillimeters(0));
            Assert.Equal("device info string", Assert.Single(image.MeterData.GetDeviceInfoList()).DeviceInfo);
            Assert.Equal("empty", Assert.Single(image.MeterData.GetMeasurementList(0)).PrettifiedMeasurementString);
        }

        [Fact]
        public void TitleCommentsPrivatePropertiesAndAudioThatAreSetAreSaved()
        {
            string path = NewSample();
            IRFileExObject file = new IRFileExObject();
            IRImage_Implementation image = (IRImage_Implementation)file.Load(path);
            image.Title = "Pump 3";
            image.Comments = "Bearing runs hot";
            ((IPrivatePropertiesContainer)image).SetPrivateProperty("Inspector", "J. Doe");
            // A mono, 8000 Hz, 16-bit wave, which setAudioAnnotation accepts.
            byte[] mono = Wave(1, 8000, 16);
            image.setAudioAnnotation(mono);
            image.setAudioAnnotation(Wave(2, 44100, 16));   // not a format the cameras record: refused
            file.Save();

            IRImg reopened = (IRImg)new IRFileExObject().Load(path);
            Assert.Equal("Pump 3", reopened.Title);
            Assert.Equal("Bearing runs hot", reopened.Comments);
            Assert.Equal("J. Doe", ((IPrivatePropertiesContainer)reopened).GetPrivateProperty("Inspector"));
            // The saved entry must equal the mono wave byte for byte, so the refused stereo call
            // left it in place.
            Assert.Equal(mono, DictionaryBufferHelpers.GetDatasetForSingleFrame(0, new ZipFileLoader(null).Deserialize(path))["Audio.wav"]);
        }

        /// <summary>A RIFF wave file of PCM samples.</summary>
        private static byte[] Wave(ushort channels, uint samplesPerSecond, ushort bitsPerSample)
        {
            var wave = new MemoryStream();
            var writer = new BinaryWriter(wave);
            // A char array makes BinaryWriter write the bare ASCII letters, without the length
            // prefix it gives strings.
            writer.Write("RIFF".ToCharArray());
            // The file is 52 bytes, and the RIFF size excludes its first 8: 52 − 8 = 44.
            writer.Write(44);
            writer.Write("WAVEfmt ".ToCharArray());
            // This is the fmt chunk length, covering the format tag, channels, rate, byte rate,
            // block align and bits.
            writer.Write(16);
            // Format tag 1 is PCM.
            writer.Write((ushort)1);
            writer.Write(channels);
            writer.Write(samplesPerSecond);
            // Byte rate for the mono wave: 8000 · 1 · 16 / 8 = 16000.
            writer.Write(samplesPerSecond * channels * bitsPerSample / 8);
            // Block align: 1 · 16 / 8 = 2 bytes per sample frame.
            writer.Write((ushort)(channels * bitsPerSample / 8));
            writer.Write(bitsPerSample);
            writer.Write("data".ToCharArray());
            // The data chunk holds 8 bytes, one long's worth of sample bytes.
            writer.Write(8);
            writer.Write(0x0102030405060708L);
            return wave.ToArray();
        }
    }
}
