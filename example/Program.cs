// The library's one short example: what a host program does with it (README: "Example").
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.LibSupport;

namespace Selmetra.Thermography.Example
{
    /// <summary>
    /// Opens the file given (.IS2 image, .IS3 movie, or .IRB file imported through the Phantom
    /// SDK), or writes and opens the library's sample image when given none; prints its camera, the
    /// temperature at its centre, its coldest and hottest pixels and the standard markers'
    /// statistics; writes a PNG of the image rendered with its palette beside the file; and exports
    /// a movie to the AVI file given after it.
    /// Usage: SelmetraThermographyExample.exe [image.is2 | movie.is3 [out.avi] | file.irb]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "selmetra-sample.is2");
            if (args.Length == 0 && !ZipFileLoader.CreateSampleIS2(path))
            {
                return Fail("ZipFileLoader.CreateSampleIS2 could not write " + path);
            }
            if (string.Equals(Path.GetExtension(path), ".irb", StringComparison.OrdinalIgnoreCase))
            {
                // An IRB file becomes an .IS2 image beside it (an .IS3 movie when it holds a sequence).
                string imported = Path.ChangeExtension(path, ".is2");
                if (!new IRFileExObject().ImportIRBFile(path, ref imported))
                {
                    return Fail("IRFileExObject.ImportIRBFile imported no image from " + path);
                }
                Console.WriteLine("Imported " + path + " as " + imported);
                path = imported;
            }

            IRFileExObject file = new IRFileExObject();
            IRImg image = file.Load(path) as IRImg;
            if (image == null)
            {
                return Fail("IRFileExObject.Load opened no image from " + path);
            }

            IRCameraInfo camera = image.CameraInfo;
            Size size = camera.IRSensorSize;
            Console.WriteLine("File:    " + path);
            Console.WriteLine("Camera:  {0} ({1}), serial {2}, IR sensor {3}x{4}", camera.ModelName, camera.IRCameraFamily, camera.SerialNumber, size.Width, size.Height);
            IRMovie movie = image as IRMovie;
            bool isMovie = movie != null && movie.GetFrameMap() != null;
            if (isMovie)
            {
                Console.WriteLine("Movie:   {0} frames, {1} frames per second (values below: frame 0)", movie.GetFrameMap().Length, movie.GetFramesPerSecond());
            }

            int cx = size.Width / 2, cy = size.Height / 2;
            Console.WriteLine("Centre:  {0:F2} °C at ({1},{2})", image.GetIRSensorTemp(0, cx, cy, TEMP_UNIT.CELSIUS), cx, cy);
            double average, stdDev;
            int coldest, hottest;
            using (IDisposableDataBlock map = image.GetTempMapOfIRSensor2(0, false, new Rectangle(Point.Empty, size), TEMP_UNIT.CELSIUS, out average, out stdDev, out coldest, out hottest))
            {
                float[,] temps = (float[,])map.Data;
                Console.WriteLine("Min:     {0:F2} °C at ({1},{2})", temps[coldest % size.Width, coldest / size.Width], coldest % size.Width, coldest / size.Width);
                Console.WriteLine("Max:     {0:F2} °C at ({1},{2})", temps[hottest % size.Width, hottest / size.Width], hottest % size.Width, hottest / size.Width);
            }

            // The five standard markers: centre point and box, hot and cold point, whole sensor.
            for (IR_MARKER_TYPE type = IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED; type <= IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX; type++)
            {
                IRMarker marker = image.Markers.GetStdMarker(type);
                if (marker != null)
                {
                    Console.WriteLine("Marker:  {0,-28} avg {1:F2}, min {2:F2}, max {3:F2}, std dev {4:F2} °C", type, marker.GetAvgTemp(TEMP_UNIT.CELSIUS),
                        marker.GetMinTemp(TEMP_UNIT.CELSIUS), marker.GetMaxTemp(TEMP_UNIT.CELSIUS), marker.GetStdDev(TEMP_UNIT.CELSIUS));
                }
            }

            string png = Path.ChangeExtension(path, ".png");
            image.BlendingLevel = 255; // opaque: the IR picture alone, not blended over the visible one
            using (Bitmap bitmap = image.GetIRBitmap(size.Width, size.Height, PixelFormat.Format32bppArgb, InterpolationMode.Default))
            {
                bitmap.Save(png, ImageFormat.Png);
            }
            Console.WriteLine("PNG:     {0} ({1} palette)", png, image.Palette.Settings.PaletteScheme);

            if (isMovie && args.Length > 1)
            {
                // The AVI holds the movie's visible-light video, copied by ffmpeg.exe beside this program.
                file.CloseIS3Reader();
                Dictionary<string, object> contents = new MatroskaFileLoader(null).Deserialize(path);
                string avi = Path.GetFullPath(args[1]);
                if (!VideoHelpers.MatroskaToAVIOutOfProc(path, avi, 60000, ref contents) || !File.Exists(avi) || new FileInfo(avi).Length == 0)
                {
                    return Fail("VideoHelpers.MatroskaToAVIOutOfProc exported no AVI to " + args[1]);
                }
                Console.WriteLine("AVI:     " + avi);
            }
            file.CloseIS3Reader();
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
