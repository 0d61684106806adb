// Stand-in for the sensor and factory calibration of a GigE Vision thermal camera: a made-up scene
// (a 22 °C room with a warm spot circling through it, driven by the clock), its counts through the
// camera's own calibration curves, and the frame layout and calibration block the host reads.
using System;
using System.IO;

namespace Selmetra.Thermography.Stubs
{
    /// <summary>
    /// Frames and calibration of the stand-in camera. Counts follow E = (U2·T + U1)·T + U0 (T in °C)
    /// of the curve whose [start, end] holds T, the same curves the calibration block reports, so
    /// the host's conversion of counts back to temperatures gives the scene's temperatures.
    /// </summary>
    public static class ThermalScene
    {
        public const int Width = 320;
        public const int Height = 240;
        public const int FramesPerSecond = 9;
        public const int VisibleWidth = 640;
        public const int VisibleHeight = 480;

        /// <summary>
        /// Per range: calRangeMinC, calRangeMaxC, minDisplayableC, maxDisplayableC,
        /// minManualPaletteSpanC, minAutoPaletteSpanC.
        /// </summary>
        private static readonly float[][] Ranges =
        {
            new float[] { -20f, 150f, -20f, 150f, 2f, 5f },
            new float[] { 100f, 650f, 0f, 650f, 10f, 20f },
        };

        /// <summary>
        /// Per range, its curves as U0, U1, U2, startC, endC. They cover one degree below the
        /// lowest displayable temperature, which the host's table starts from, and join without a
        /// step.
        /// </summary>
        private static readonly float[][][] Curves =
        {
            new[] { new float[] { 8000f, 40f, 0.15f, -40f, 60f }, new float[] { 8360f, 28f, 0.25f, 60f, 200f } },
            new[] { new float[] { 4000f, 10f, 0.02f, -40f, 700f } },
        };

        /// <summary>
        /// Temperature of the scene at pixel (x, y) at the given time: 22 °C at the top rising to
        /// 26 °C at the bottom, plus a warm spot (85 °C at its centre) that circles once in 8 s.
        /// </summary>
        public static double TemperatureC(int x, int y, double seconds)
        {
            double angle = seconds * 2 * Math.PI / 8;
            double spotX = Width * (0.5 + 0.3 * Math.Cos(angle));
            double spotY = Height * (0.5 + 0.3 * Math.Sin(angle));
            double distanceSquared = (x - spotX) * (x - spotX) + (y - spotY) * (y - spotY);
            return 22 + 4.0 * y / Height + 63 * Math.Exp(-distanceSquared / (2 * 12 * 12));
        }

        /// <summary>
        /// Counts for a temperature in a range; beyond its curves the sensor saturates at their
        /// ends.
        /// </summary>
        public static ushort Counts(double temperatureC, int range)
        {
            float[][] curves = Curves[range];
            float t = (float)Math.Max(curves[0][3], Math.Min(curves[curves.Length - 1][4], temperatureC));
            foreach (float[] c in curves)
            {
                if (c[3] <= t && t <= c[4])
                {
                    return (ushort)Math.Max(0, Math.Min(65535, Math.Round((t * c[2] + c[1]) * t + c[0])));
                }
            }
            return 0;
        }

        /// <summary>
        /// The calibration block (little-endian): firmware and hardware revision, range count,
        /// FPA correction order, then per range six floats, the curve count and eleven curve slots
        /// of five floats (unused ones zero): 16 + 248 bytes per range.
        /// </summary>
        public static byte[] CalibrationBlock()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(1);
                writer.Write(1);
                writer.Write(Ranges.Length);
                writer.Write(100);
                for (int r = 0; r < Ranges.Length; r++)
                {
                    foreach (float value in Ranges[r])
                    {
                        writer.Write(value);
                    }
                    writer.Write((uint)Curves[r].Length);
                    for (int slot = 0; slot < 11; slot++)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            writer.Write(slot < Curves[r].Length ? Curves[r][slot][i] : 0f);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// One frame as the camera streams it (little-endian): a header row of Width·2 bytes, then
        /// Height rows of Width 16-bit counts, then in fusion mode a 640×480 YUYV 4:2:2 visible
        /// image (a grey rendering of the same scene).
        /// </summary>
        public static byte[] Frame(double seconds, int range, bool fusion)
        {
            int irBytes = Width * (Height + 1) * 2;
            byte[] frame = new byte[irBytes + (fusion ? VisibleWidth * VisibleHeight * 2 : 0)];
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(frame)))
            {
                // Header row: magic, then from offset 416 the versions, header length, the
                // fusion box and border, the picture-in-picture origin, the IR region
                // (fps << 24 | width << 12 | height) and the status word (range index + 1 in bits 4-7).
                writer.Write(0x4D495201);
                writer.Seek(416, SeekOrigin.Begin);
                writer.Write(1);
                writer.Write(1);
                writer.Write(Width * 2);
                foreach (ushort value in new ushort[] { 0, 0, VisibleWidth - 1, VisibleHeight - 1, 0, 0 })
                {
                    writer.Write(value);
                }
                writer.Write(0);
                writer.Write(0);
                writer.Write((uint)(FramesPerSecond << 24 | Width << 12 | Height));
                writer.Write((uint)((range + 1) << 4));

                writer.Seek(Width * 2, SeekOrigin.Begin);
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        writer.Write(Counts(TemperatureC(x, y, seconds), range));
                    }
                }

                for (int y = 0; fusion && y < VisibleHeight; y++)
                {
                    for (int x = 0; x < VisibleWidth; x++)
                    {
                        double t = TemperatureC(x * Width / VisibleWidth, y * Height / VisibleHeight, seconds);
                        writer.Write((byte)Math.Max(16, Math.Min(235, 16 + (t - 20) * 3)));
                        writer.Write((byte)128);
                    }
                }
            }
            return frame;
        }
    }
}
