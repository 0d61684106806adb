using System;
using System.Collections.Concurrent;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// One IR frame of a Phantom camera: the camera's IR data header (temperatures in Kelvin) and
    /// its 16-bit counts, held as little-endian bytes row by row. Disposed frames give their pixel
    /// buffers to a pool that later frames take them from.
    /// </summary>
    public class IRDataFrame_Phantom : IRDataFrame, IDisposable
    {
        private const int _MAXIMUM_HEAP_BLOCK_COUNT = 10;
        private static ConcurrentStack<byte[]> _heap_pixelDataBytes = new ConcurrentStack<byte[]>();

        private byte[] _pixelDataInBytes = null;
        private int[,] _pixelData = null;

        private IRDataFrame_Phantom()
        {
        }

        /// <summary>
        /// A frame with no header and no pixels yet; AllocatePixelData gives it its pixel buffer.
        /// </summary>
        public static IRDataFrame_Phantom New()
        {
            return new IRDataFrame_Phantom();
        }

        /// <summary>
        /// A copy with its own header and pixel bytes, so disposing or changing either frame
        /// leaves the other as it was; null for null.
        /// </summary>
        public static IRDataFrame_Phantom Clone(IRDataFrame_Phantom src)
        {
            if (src == null)
            {
                return null;
            }

            return new IRDataFrame_Phantom
            {
                FrameIndex = src.FrameIndex,
                FrameReceivedTime = src.FrameReceivedTime,
                IrbIRHeader = src.IrbIRHeader?.Duplicate(),
                _pixelDataInBytes = (byte[])src._pixelDataInBytes?.Clone(),
            };
        }

        /// <summary>
        /// Empties the pool of pixel buffers.
        /// </summary>
        public static void FreeAllocatedMemory()
        {
            _heap_pixelDataBytes.Clear();
        }

        /// <summary>
        /// Gives the pixel buffer to the pool (which keeps up to ten) and drops the frame's pixels.
        /// </summary>
        public void Dispose()
        {
            if (_pixelDataInBytes != null && _heap_pixelDataBytes.Count < _MAXIMUM_HEAP_BLOCK_COUNT)
            {
                _heap_pixelDataBytes.Push(_pixelDataInBytes);
            }
            _pixelDataInBytes = null;
            _pixelData = null;
        }

        /// <summary>
        /// Gives the frame a buffer for width x height 16-bit pixels (width * height * 2 bytes),
        /// taken from the pool when the buffer on top of it has that size.
        /// </summary>
        public void AllocatePixelData(int width, int height)
        {
            int byteSize = width * height * sizeof(ushort);
            byte[] pooled;
            PixelDataInBytes = (_heap_pixelDataBytes.TryPop(out pooled) && pooled.Length == byteSize) ? pooled : new byte[byteSize];
        }

        /// <summary>
        /// The counts as the camera sends them: 16 bits little endian per pixel, row by row.
        /// </summary>
        public byte[] PixelDataInBytes
        {
            get { return _pixelDataInBytes; }
            set
            {
                _pixelDataInBytes = value;
                _pixelData = null;
            }
        }

        /// <summary>
        /// The camera's IR data header of the frame (size, radiometric parameters, calibration
        /// range; temperatures in Kelvin).
        /// </summary>
        public PhantomWrapper.VC_IRB_IRDATA_HEADER IrbIRHeader { get; set; }

        /// <summary>Index of the frame in the stream or movie it came from.</summary>
        public int FrameIndex { get; set; }

        /// <summary>When the frame was received from the camera.</summary>
        public DateTime FrameReceivedTime { get; set; }

        /// <summary>
        /// The counts row by row, one value per pixel; null when the frame has no pixels.
        /// </summary>
        public ushort[] PixelData16
        {
            get
            {
                ushort[] pixels = null;
                if (_pixelDataInBytes != null)
                {
                    pixels = new ushort[_pixelDataInBytes.Length / sizeof(ushort)];
                    Buffer.BlockCopy(_pixelDataInBytes, 0, pixels, 0, pixels.Length * sizeof(ushort));
                }
                return pixels;
            }
        }

        /// <summary>
        /// Writes the frame, and the visible frame when one is given, to an IRB file through the
        /// device SDK. True when the SDK reports success.
        /// </summary>
        public bool WriteToFile(string filename, VisibleDataFrame_Phantom visibleFrame)
        {
            ushort[] pixels = PixelData16;
            byte[] visibleData = visibleFrame?.PixelDataInBytes ?? new byte[0];
            PhantomWrapper.VC_IRB_VIS_HEADER visibleHeader = visibleFrame != null ? visibleFrame.VisibleHeader : new PhantomWrapper.VC_IRB_VIS_HEADER();

            return PhantomWrapper.vc_irbonline_write_irb_file(filename, IrbIRHeader, pixels, (uint)pixels.Length,
                visibleHeader, visibleData, (uint)visibleData.Length) == PhantomWrapper.VC_RES_OK;
        }

        #region IRDataFrame interface implementation

        /// <summary>
        /// The counts as a grid [x, y] of the header's width and height; null when the frame has
        /// no pixels or no header.
        /// </summary>
        public int[,] PixelData
        {
            get
            {
                if (_pixelData == null && _pixelDataInBytes != null && IrbIRHeader != null)
                {
                    _pixelData = PixelUtilities.ConvertToInt32Array(PixelUtilities.Unflatten(PixelData16, IrbIRHeader.ImgWidth, IrbIRHeader.ImgHeight));
                }
                return _pixelData;
            }
        }

        /// <summary>
        /// Always 0: a Phantom image holds the one calibration range its frames were taken in.
        /// </summary>
        public int CalRangeIndex { get { return 0; } }

        /// <summary>Always 1: the counts are not scaled.</summary>
        public int IRScaleFactor { get { return 1; } }

        /// <summary>Always null: Phantom frames carry no distance reading.</summary>
        public DISTANCE_READING DistanceReading { get { return null; } }

        #endregion
    }
}
