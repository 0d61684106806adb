using System;
using System.Collections.Concurrent;
using Selmetra.Thermography.IRAccess.Phantom;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// One visible-light frame of a Phantom camera: its visible header and RGB24 bytes. Disposed
    /// frames give their pixel buffers to a pool that later frames take them from.
    /// </summary>
    public class VisibleDataFrame_Phantom : VisibleDataFrame, IDisposable
    {
        private const int _MAXIMUM_HEAP_BLOCK_COUNT = 10;
        private static ConcurrentStack<byte[]> _heap_pixelDataBytes = new ConcurrentStack<byte[]>();

        private VisibleDataFrame_Phantom()
        {
        }

        /// <summary>
        /// A frame with no pixels yet; AllocatePixelData gives it its pixel buffer.
        /// </summary>
        public static VisibleDataFrame_Phantom New()
        {
            return new VisibleDataFrame_Phantom();
        }

        /// <summary>
        /// A copy with its own pixel bytes; null for null.
        /// </summary>
        public static VisibleDataFrame_Phantom Clone(VisibleDataFrame_Phantom src)
        {
            if (src == null)
            {
                return null;
            }

            return new VisibleDataFrame_Phantom
            {
                FrameIndex = src.FrameIndex,
                FrameReceivedTime = src.FrameReceivedTime,
                VisibleHeader = src.VisibleHeader,
                PixelDataInBytes = (byte[])src.PixelDataInBytes?.Clone(),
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
            if (PixelDataInBytes != null && _heap_pixelDataBytes.Count < _MAXIMUM_HEAP_BLOCK_COUNT)
            {
                _heap_pixelDataBytes.Push(PixelDataInBytes);
            }
            PixelDataInBytes = null;
        }

        /// <summary>
        /// Gives the frame a buffer for width x height RGB24 pixels (three bytes each), taken from
        /// the pool when the buffer on top of it has that size.
        /// </summary>
        public void AllocatePixelData(int width, int height)
        {
            int byteSize = width * height * 3;
            byte[] pooled;
            PixelDataInBytes = (_heap_pixelDataBytes.TryPop(out pooled) && pooled.Length == byteSize) ? pooled : new byte[byteSize];
        }

        /// <summary>The pixels, RGB24 row by row.</summary>
        public byte[] PixelDataInBytes { get; set; }

        /// <summary>The camera's visible header of the frame (size and pixel format).</summary>
        public PhantomWrapper.VC_IRB_VIS_HEADER VisibleHeader { get; set; }

        /// <summary>Index of the frame in the stream it came from.</summary>
        public int FrameIndex { get; set; }

        /// <summary>When the frame was received from the camera.</summary>
        public DateTime FrameReceivedTime { get; set; }

        /// <summary>Width in pixels, from the visible header.</summary>
        public int VisibleDataWidth { get { return (int)VisibleHeader.visWidth; } }

        /// <summary>Height in pixels, from the visible header.</summary>
        public int VisibleDataHeight { get { return (int)VisibleHeader.visHeight; } }
    }
}
