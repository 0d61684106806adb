/*
 * Checks that movies written through VideoRecorder read back intact. One test records a grabbed
 * Phantom frame 17 times while switching compression schemes, then checks the frame-type map, the
 * camera family and every frame's raw bytes through MatroskaFileLoader and
 * ImageEnergySource_Phantom_IS3. The other tests record a synthetic streaming-camera movie with
 * RecordStreamingMovie and load it through IRFileExObject. SceneC gives the expected Celsius value
 * of each pixel, and the recorder turns it into counts with the same quadratic curve it stores in
 * the calibration attachment, so temperatures read back can be compared with SceneC. Each
 * recording follows the same call order: StartRecording, then a VL and an IR frame per timestamp,
 * StopRecording, WriteAttachmentsData, and finally CloseMatroskaFile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.LibSupport;
using Xunit;

namespace Selmetra.Thermography.Tests
{
    /// <summary>
    /// Movies (.IS3) recorded with VideoRecorder as the library's live recorders record them (IR
    /// frame = camera header + 16-bit counts, one VL frame beside each, ATTACHMENT_DATA_VGPB at the
    /// end), then opened and saved through IRFileExObject.
    /// </summary>
    public class MovieTests : IDisposable
    {
        /// <summary>
        /// Width and Height size the synthetic streaming frames and Frames is how many of them
        /// RecordStreamingMovie writes; the Phantom test uses its own frame count of 17 and sizes
        /// of 640×480.
        /// </summary>
        private const int Width = 32, Height = 24, Frames = 5;
        /// <summary>
        /// Base timestamp: frame f is stamped Start + 40·f ms, which gives 25 frames per second.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 3, 1, 12, 0, 0);
        /// <summary>
        /// The GUID in "N" format is 32 hex digits, so each test instance records into its own
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "movietests-" + Guid.NewGuid().ToString("N"));

        public MovieTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Passing true deletes the recorded movies together with the folder.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RecorderWritesEachIRFrameWithTheCompressionSchemeInForce()
        {
            // A frame of the Phantom SDK's stand-in, recorded as PhantomImageSource records it
            // (high compression, Lossless_Fast while frames back up), 3 counts warmer each frame.
            IRDataFrame_Phantom grabbed = GrabPhantomFrame();
            // The buffer is sized from the marshalled size of the header's InternalStructure type,
            // then filled by marshalling IrbIRHeader into unmanaged memory and copying it back,
            // giving the raw header bytes that open every IR frame.
            byte[] header = new byte[Marshal.SizeOf(grabbed.IrbIRHeader.InternalStructure.GetType())];
            IntPtr ptr = Marshal.AllocHGlobal(header.Length);
            Marshal.StructureToPtr(grabbed.IrbIRHeader, ptr, true);
            Marshal.Copy(ptr, header, 0, header.Length);
            // The unmanaged block is freed at once; the managed copy in header keeps the bytes.
            Marshal.FreeHGlobal(ptr);
            string path = Path.Combine(_folder, "phantom.is3");
            var frames = new List<byte[]>();

            var recorder = new VideoRecorder(true, true, false, true, 640, 480, 640, 480, 1, 0, 16);
            recorder.StartRecording(path, Start);
            for (int f = 0; f < 17; f++)
            {
                // The scheme switches to Lossless_Fast before frame 3 and back to
                // Lossless_HighCompression before frame 5, so only frames 3 and 4 are written
                // under Lossless_Fast.
                if (f == 3 || f == 5)
                {
                    recorder.CompressionScheme = (f == 3) ? CompressionScheme.Lossless_Fast : CompressionScheme.Lossless_HighCompression;
                }
                byte[] pixels = grabbed.PixelDataInBytes;
                // Each little-endian 16-bit count is raised by 3·f and cast back to ushort, so a
                // count of 1000 becomes 1048 at f = 16; the header bytes stay unchanged, and every
                // frame is kept for a byte-exact comparison later.
                byte[] frame = header.Concat(Enumerable.Range(0, pixels.Length / 2)
                    .SelectMany(i => BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(pixels, 2 * i) + 3 * f)))).ToArray();
                frames.Add(frame);
                // The VL frame goes in before the IR frame that has the same timestamp; it is 64
                // zero bytes.
                recorder.WriteVLFrameOfData(Start.AddMilliseconds(40 * f), new byte[64]);
                recorder.WriteIRFrameOfData(Start.AddMilliseconds(40 * f), frame);
            }
            // The stop time lies one 40 ms interval after the last frame, at 680 ms.
            recorder.StopRecording(Start.AddMilliseconds(40 * 17));
            var cameraInfo = new THERMAL_IMAGER_INFO_DATA_GPB { cameraFamily = TI_FAMILY.TI_FAMILY_PHANTOM, irSensorWidth = 640, irSensorHeight = 480 };
            // The attachment is written after StopRecording and before CloseMatroskaFile; the
            // loader exposes its camera info under "CameraInfo.gpbenc".
            recorder.WriteAttachmentsData(Serialize(new ATTACHMENT_DATA_VGPB { cameraInfo = cameraInfo }));
            recorder.CloseMatroskaFile();

            Dictionary<string, object> movie = new MatroskaFileLoader(null).Deserialize(path);
            // The loader returns nested dictionaries, and the frame map sits under
            // "MovieFrameData" and then "FrameMap".
            var frameMap = (FrameMapEntry[])((Dictionary<string, object>)movie["MovieFrameData"])["FrameMap"];
            // Key frames (5) open the movie, follow a switch of scheme and come again on the 12th
            // frame from the last; between them deltas (4); Lossless_Fast frames stand alone (3).
            Assert.Equal(new byte[] { 5, 4, 4, 3, 3, 5, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 5 },
                frameMap.Select(e => ((FrameMapEntry_Implementation)e).GetFrameType()));
            Assert.Equal(TI_FAMILY.TI_FAMILY_PHANTOM, ((THERMAL_IMAGER_INFO_DATA_GPB)movie["CameraInfo.gpbenc"]).cameraFamily);
            // The movie dictionary is passed by ref, so the reader works from the already parsed
            // movie.
            ImageEnergySource_Phantom_IS3 reader = ImageEnergySource_Phantom_IS3.New(path, ImageTypes.VideoEmbedded, null, null, ref movie);
            for (int f = 0; f < frames.Count; f++)
            {
                // Byte-exact equality shows that every frame round-trips losslessly, including the
                // delta frames and the Lossless_Fast ones.
                Assert.Equal(frames[f], reader.GetIRData(f));
            }
            reader.CloseIS3Reader();
        }

        [Fact]
        public void OpenedMovieHasTheRecordedFramesTimesAndTemperatures()
        {
            string path = RecordStreamingMovie("open.is3");

            var file = new IRFileExObject();
            IRLoadable loaded = file.Load(path);
            // The one loaded object is cast both to IRMovie and to IRImg; either cast throws if
            // the object doesn't implement that interface.
            IRMovie movie = (IRMovie)loaded;
            IRImg image = (IRImg)loaded;

            // Frame times come from the header timestamps: 0 to 160 ms in 40 ms steps.
            Assert.Equal(new[] { 0, 40, 80, 120, 160 }, movie.GetFrameMap().Select(e => e.GetMSReading()));
            // This matches both the header's frameRate of 25 and the 40 ms spacing.
            Assert.Equal(25, movie.GetFramesPerSecond());
            // Frames are read out of order, so reading a frame can't rely on the frame before it
            // having been read first.
            foreach (int f in new[] { 3, 0, 4, 1, 2 })
            {
                // For example, frame 3 at (0,0) should read 20 + 1.5·3 = 24.5 °C. Rounding counts
                // to whole numbers costs at most half a count, about 0.01 °C at a slope of 40 to
                // 54 counts per degree, which the 0.02 tolerance covers.
                Assert.Equal(SceneC(0, 0, f), image.GetIRSensorTemp(f, 0, 0, TEMP_UNIT.CELSIUS), 0.02);
                Assert.Equal(SceneC(17, 9, f), image.GetIRSensorTemp(f, 17, 9, TEMP_UNIT.CELSIUS), 0.02);
                Assert.Equal(SceneC(31, 23, f), image.GetIRSensorTemp(f, 31, 23, TEMP_UNIT.CELSIUS), 0.02);
            }
            // Autoscaled gray runs black to white over each frame's own coldest and hottest pixel.
            foreach (int f in new[] { 0, 4 })
            {
                // The rectangle covers the whole sensor. The data is indexed [x, y], and SceneC
                // rises with both x and y, so (0,0) is each frame's coldest pixel and (Width-1,
                // Height-1) its hottest.
                using (IDisposableDataBlock colours = image.GetColorMapOfIRSensor3Ex(f, false, new Rectangle(0, 0, Width, Height), 1.0, 22.0))
                {
                    Assert.Equal(Color.Black.ToArgb(), ((int[,])colours.Data)[0, 0]);
                    Assert.Equal(Color.White.ToArgb(), ((int[,])colours.Data)[Width - 1, Height - 1]);
                }
            }
            // Closing the reader releases the movie before Dispose deletes the folder.
            file.CloseIS3Reader();
        }

        [Fact]
        public void EditedMarkersAndPaletteSurviveSavingTheMovie()
        {
            string path = RecordStreamingMovie("edit.is3");
            var file = new IRFileExObject();
            var image = (IRImage_Implementation)file.Load(path);
            // This switches to a manual 18 to 30 °C iron-bow scale, overriding the auto grayscale
            // stored in the attachment.
            image.Palette.Settings.AutoscaleMode = false;
            image.Palette.Settings.PaletteScheme = IR_PALETTE.IR_PALETTE_IRON_BOW;
            image.Palette.Settings.TempRange.SetLowBoundaryTemp(18);
            image.Palette.Settings.TempRange.SetHighBoundaryTemp(30);
            image.CreatePointRectEllipseMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_USER, new Rectangle(2, 3, 6, 4), "box", true, true);

            // Save writes the edits back into the file at path.
            file.Save();
            // A fresh IRFileExObject is used, so every value checked below comes from the saved
            // file rather than from memory.
            var reopened = (IRImage_Implementation)new IRFileExObject().Load(path);

            Assert.False(reopened.Palette.Settings.AutoscaleMode);
            Assert.Equal(IR_PALETTE.IR_PALETTE_IRON_BOW, reopened.Palette.Settings.PaletteScheme);
            Assert.Equal(18, reopened.Palette.Settings.TempRange.GetLowBoundaryTemp(), 3);
            Assert.Equal(30, reopened.Palette.Settings.TempRange.GetHighBoundaryTemp(), 3);
            Assert.Equal(1, reopened.GetUserDefinedMarkerCount());
            var marker = (IRMarker_Implementation)reopened.GetUserDefinedMarkerByIndex(0);
            Assert.Equal("box", marker.Name);
            // The marker's sensor location for frame 0 equals the rectangle it was created with.
            Assert.Equal(new Rectangle(2, 3, 6, 4), marker.GetSensorLocation(0));
            Assert.Equal(Frames, reopened.GetFrameMap().Length);
            // Saving must keep the frames as well: SceneC(17, 9, 4) = 20 + 4.25 + 4.5 + 6 = 34.75
            // °C.
            Assert.Equal(SceneC(17, 9, 4), reopened.GetIRSensorTemp(4, 17, 9, TEMP_UNIT.CELSIUS), 0.02);
            reopened.CloseIS3Reader();
        }

        // A streaming camera's movie as StreamingImageSource records it: per frame the header
        // (StreamingHeaderHandler.HeaderToByteArray, with the camera's calibration range) and the
        // counts, 40 ms apart; the attachment holds camera, image, calibration and VL data.
        private string RecordStreamingMovie(string name)
        {
            string path = Path.Combine(_folder, name);
            // Calibration range from -20 to 150 °C. Its single curve, counts = 8000 + 40·T +
            // 0.15·T² over -40 to 200 °C, uses the same coefficients that turn SceneC into counts
            // further down.
            var range = new CALIBRATION_RANGE_INFO_VGPB { maxCalRangeIndex = 1, calRangeMinTempC = -20, calRangeMaxTempC = 150, minDisplayableTempC = -20, maxDisplayableTempC = 150, minManualPaletteSpanDegreesC = 2, minAutoPaletteSpanDegreesC = 5 };
            range.geminiUInverseCurves.Add(new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB { U0 = 8000, U1 = 40, U2 = 0.15f, startTempC = -40, endTempC = 200 });
            // ambTemp is in kelvin: 295.15 K is 22 °C, which the attachment converts back with
            // -273.15.
            var header = new StreamingHeaderHandler.StreamingHeader
            {
                irWidth = Width, irHeight = Height, visWidth = 640, visHeight = 480, frameRate = 25,
                emissivity = 1, ambTemp = 295.15f, tauP = 1, cameraFamily = (ushort)TI_FAMILY.TI_FAMILY_STREAMING,
                camera_name = "ircam ti".PadRight(22).ToCharArray(), lens_name = new char[32], lens_spec = new char[32], lens_sn = new char[16],
                calibrationRangeInfo = range,
            };

            // CompressionScheme.None, so the frames are stored uncompressed.
            var recorder = new VideoRecorder(true, true, false, true, 640, 480, Width, Height, 1, 0d, 16, 0, CompressionScheme.None);
            recorder.StartRecording(path, Start);
            for (int f = 0; f < Frames; f++)
            {
                // The timestamp is set before serializing, so each frame's header carries that
                // frame's own time.
                header.timestamp = Start.AddMilliseconds(40 * f);
                byte[] headerBytes;
                // HeaderToByteArray reports failure by returning false, and the assert turns that
                // into a failed test.
                Assert.True(StreamingHeaderHandler.HeaderToByteArray(header, out headerBytes));
                var counts = new List<byte>();
                // Counts are written row by row, x fastest, as little-endian ushorts; for example,
                // SceneC(0,0,0) = 20 °C gives 8000 + 800 + 60 = 8860.
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        double t = SceneC(x, y, f);
                        counts.AddRange(BitConverter.GetBytes((ushort)Math.Round(8000 + 40 * t + 0.15 * t * t)));
                    }
                }
                // The VL frame is 2560 zero bytes.
                recorder.WriteVLFrameOfData(header.timestamp, new byte[640 * 4]);
                recorder.WriteIRFrameOfData(header.timestamp, headerBytes.Concat(counts).ToArray());
            }
            recorder.StopRecording(Start.AddMilliseconds(40 * Frames));

            // The attachment repeats the header's camera, emissivity, background and transmission
            // values, and asks for an auto-scaled grayscale palette, which the autoscale check in
            // the opening test depends on.
            var attachment = new ATTACHMENT_DATA_VGPB
            {
                cameraInfo = new THERMAL_IMAGER_INFO_DATA_GPB { companyName32Chars = "Selmetra", modelName32Chars = header.CameraName, cameraFamily = header.CameraFamily, irSensorWidth = Width, irSensorHeight = Height, vlSensorWidth = 640, vlSensorHeight = 480 },
                imageInfo = new THERMAL_IMAGE_INFO_DATA_VGPB
                {
                    irDataWidth = Width, irDataHeight = Height, capturedEmissivity = header.emissivity, capturedBackgroundTempC = header.ambTemp - 273.15f, capturedTransmissionFactor = header.tauP,
                    basicPresentationFlags = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB { presentationTempUnits = TEMP_UNIT.CELSIUS, showRadiometricAnnotations = true, irAlphaLevel = 255 },
                    irPaletteSetup = new IR_PALETTE_DATA_VGPB { paletteSize = 256, paletteScaleMode = PaletteScaleMode.PSM_AUTO, paletteScheme = PaletteSchemes.PALSCHEME_GRAYSCALE },
                },
                calibrationData = new CALIBRATION_DATA_VGPB(),
                vlImageMetadata = new VL_IMAGE_METADATA_VGPB { vlDataWidth = 640, vlDataHeight = 480, fovImageWidth = Width, fovImageHeight = Height },
            };
            // This is the same range the headers carry, so the reader converts counts with the
            // same curve that produced them.
            attachment.calibrationData.calRangesInfo.Add(header.calibrationRangeInfo);
            recorder.WriteAttachmentsData(Serialize(attachment));
            recorder.CloseMatroskaFile();
            return path;
        }

        // The scene of frame f: 20 °C at the top left, warmer to the right and down, 1.5 °C warmer
        // each frame.
        private static double SceneC(int x, int y, int f)
        {
            // For example, SceneC(31, 23, 4) = 20 + 7.75 + 11.5 + 6 = 45.25; frame 0 spans 20 to
            // 39.25 °C.
            return 20 + 0.25 * x + 0.5 * y + 1.5 * f;
        }

        private static byte[] Serialize(ATTACHMENT_DATA_VGPB attachment)
        {
            using (var stream = new MemoryStream())
            {
                // NonGeneric serializes by the object's runtime type.
                ProtoBuf.Serializer.NonGeneric.Serialize(stream, attachment);
                return stream.ToArray();
            }
        }

        private static IRDataFrame_Phantom GrabPhantomFrame()
        {
            IntPtr camera = PhantomWrapper.vc_irbonline_connect("10.6.11.10");
            // A zero handle means the connect failed.
            Assert.NotEqual(IntPtr.Zero, camera);
            try
            {
                // The steps switch to IR live mode, start grabbing, take one IR frame and stop;
                // the finally block disconnects even when one of these calls throws.
                PhantomWrapper.vc_irbonline_set_livemode(camera, PhantomWrapper.VC_LIVEMODE_IR, 0, 0, 0);
                PhantomWrapper.vc_irbonline_image_grab(camera);
                IRDataFrame_Phantom frame = PhantomWrapper.vc_irbonline_grab_ir(camera, true);
                PhantomWrapper.vc_irbonline_image_grab_stop(camera);
                return frame;
            }
            finally
            {
                PhantomWrapper.vc_irbonline_disconnect(camera);
            }
        }
    }
}
