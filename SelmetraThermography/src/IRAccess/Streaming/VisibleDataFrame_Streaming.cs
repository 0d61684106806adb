/*
 * Holds one streamed visible-light frame built from a header and either raw bytes or 16-bit
 * pixels, with other views derived from those on demand. The New factories call the constructors,
 * which store the inputs and make sure the two static buffer pools exist. PixelData16 parses the
 * raw bytes into 16-bit pixels, PixelData widens those to ints, GetBitmap converts the raw bytes
 * to ARGB, and ToBytes serialises the header with the pixels. Dispose hands the int and byte
 * arrays back to the pools, which all instances share across threads; FreeAllocatedMemory empties
 * and nulls the pools, and allocateFrameStacks recreates them when the next frame is made or a
 * buffer is allocated.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using System.Drawing;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using System.Runtime.InteropServices;
using System.IO.IsolatedStorage;
using System.IO;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// Wraps one visible-light frame whose raw bytes are YUV 4:2:2 data, with optional 16-bit and
    /// int views derived from them.
    /// </summary>
    public class VisibleDataFrame_Streaming : VisibleDataFrame, IStreamFrame, IDisposable
    {
        public int _frameIndex;
        public IR_DATA_FORMAT _irDataFormat;
        public int _irScaleFactor;
        public float _capturedEmissivity;
        public float _capturedBackgroundTempC;
        public float _capturedTransmissionFactor;

        /// <summary>
        /// Int view filled lazily by PixelData; Dispose may return it to the shared pool.
        /// </summary>
        public int[,] _pixelData;
        public StreamingHeaderHandler.StreamingHeader _visibleHeader;

        /// <summary>
        /// Raw frame bytes, set by a constructor, by the property setter or by AllocatePixelData;
        /// ParseDataFrame, GetBitmap and ToBytes all read them.
        /// </summary>
        private byte[] _pixelDataInBytes = null;
        /// <summary>
        /// 16-bit view, either passed to a constructor or parsed from the raw bytes on first use.
        /// </summary>
        private UInt16[,] _pixelData16 = null;

        private MarkerStatistics _markerStats;
        private DateTime _frameReceivedTime = DateTime.MinValue;

        /// <summary>
        /// These pools are static fields of this class, so only visible frames share them; a null
        /// pool means FreeAllocatedMemory has run.
        /// </summary>
        static ConcurrentStack<byte[]> _heap_pixelDataBytes = new ConcurrentStack<Byte[]>();
        static ConcurrentStack<int[,]> _heap_pixelDataFrame = new ConcurrentStack<int[,]>();

        /// <summary>
        /// Per-instance cap checked by Dispose; a full pool makes Dispose drop the array instead of
        /// keeping it.
        /// </summary>
        int _MAXIMUM_HEAP_BLOCK_COUNT = 10;
        /// <summary>
        /// Used by the parameterless New; the frame starts with no header data and no pixels.
        /// </summary>
        private VisibleDataFrame_Streaming()
        {
            allocateFrameStacks();
        }

        VisibleDataFrame_Streaming(int frameNumber,
            DateTime frameReceivedTime,
            StreamingHeaderHandler.StreamingHeader headerData,
            byte[] pixelDataInBytes
            )
        {
            this._frameIndex = frameNumber;
            this._frameReceivedTime = frameReceivedTime;

            this._visibleHeader = headerData;
            this._pixelDataInBytes = pixelDataInBytes;

            // Called last so that a frame made after FreeAllocatedMemory can pool its buffers
            // again on Dispose.
            allocateFrameStacks();
        }

        VisibleDataFrame_Streaming(int frameNumber,
            DateTime frameReceivedTime,
            StreamingHeaderHandler.StreamingHeader headerData,
            UInt16[,] pixelData16
            )
        {
            this._frameIndex = frameNumber;
            this._frameReceivedTime = frameReceivedTime;

            this._visibleHeader = headerData;
            this._pixelData16 = pixelData16;
            allocateFrameStacks();
        }


        /// <summary>
        /// The clone gets its own copy of the source's raw byte array, so disposing one frame
        /// does not affect the buffer the other uses.
        /// </summary>
        public static VisibleDataFrame_Streaming Clone(VisibleDataFrame_Streaming src)
        {
            return VisibleDataFrame_Streaming.New(src._frameIndex, src._frameReceivedTime, src._visibleHeader, src._pixelDataInBytes == null ? null : (byte[])src._pixelDataInBytes.Clone());
        }


        private void allocateFrameStacks()
        {
            if (_heap_pixelDataBytes == null)
                _heap_pixelDataBytes = new ConcurrentStack<byte[]>();
            if (_heap_pixelDataFrame == null)
                _heap_pixelDataFrame = new ConcurrentStack<int[,]>();
        }

        public static void FreeAllocatedMemory()
        {
            if (_heap_pixelDataBytes != null)
            {
                _heap_pixelDataBytes.Clear();
                _heap_pixelDataBytes = null;
            }
            if (_heap_pixelDataFrame != null)
            {
                _heap_pixelDataFrame.Clear();
                _heap_pixelDataFrame = null;
            }
        }

        public void Dispose()
        {
            // Return the arrays back to the heap
            if (_heap_pixelDataFrame != null)
            {
                // The count check and the push are separate steps, so frames disposed on several
                // threads at once can take the pool slightly over the cap.
                if (_heap_pixelDataFrame.Count < _MAXIMUM_HEAP_BLOCK_COUNT && this._pixelData != null)
                    _heap_pixelDataFrame.Push(this._pixelData);

                // Cleared even when the array was not pooled, so this frame never touches an array
                // another frame may now own.
                this._pixelData = null;
            }

            // Return the arrays back to the heap
            if (_heap_pixelDataBytes != null)
            {
                if (_heap_pixelDataBytes.Count < _MAXIMUM_HEAP_BLOCK_COUNT && this._pixelDataInBytes != null)
                    _heap_pixelDataBytes.Push(this._pixelDataInBytes);

                // The raw bytes may have come from a caller, so after pooling they can be handed
                // out again by AllocatePixelData.
                this._pixelDataInBytes = null;
            }

            // Other things to clear
            this._pixelData16 = null;
            // Back to the field's starting value, so a disposed frame reports no receive time.
            this._frameReceivedTime = DateTime.MinValue;
        }

        /// <summary>
        /// Allocate Pixel Bytes
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns>true if the bytes were allocated</returns>
        public bool AllocatePixelData(int width, int height)
        {
            bool readyToReturn = false;
            int size = width * height;
            // For 640x480 this asks for 921600 bytes; a popped buffer of any other length is
            // discarded.
            int byteSize = size * 3; // YUV422 format, size must be 3x size
            // Needed before TryPop because the pool may have been nulled by FreeAllocatedMemory.
            allocateFrameStacks();

            if (this._pixelDataInBytes != null && this._pixelDataInBytes.Length != byteSize)
                this._pixelDataInBytes = null;

            readyToReturn = _heap_pixelDataBytes.TryPop(out _pixelDataInBytes);
            if (readyToReturn && _pixelDataInBytes != null && _pixelDataInBytes.Length != byteSize)
            {
                readyToReturn = false;
                _pixelDataInBytes = null;
            }

            if (!readyToReturn)
                _pixelDataInBytes = new byte[byteSize];

            // The result is always true, whether the buffer came from the pool or was newly
            // allocated.
            return true;
        }

        private bool AllocatePixelFrame(int width, int height)
        {
            bool readyToReturn = false;
            int size = width * height;
            int byteSize = size * 3;

            allocateFrameStacks();
            if (_pixelData != null && (_pixelData.GetLength(0) * _pixelData.GetLength(1)) != size)
                _pixelData = null;

            // A popped array is kept only when its length matches byteSize; otherwise a new width
            // by height array is made below.
            readyToReturn = _heap_pixelDataFrame.TryPop(out _pixelData);
            if (readyToReturn && _pixelData != null && _pixelData.Length != byteSize)
            {
                readyToReturn = false;
                _pixelData = null;
            }

            if (!readyToReturn)
                _pixelData = new int[width, height];

            return true;
        }

        public static VisibleDataFrame_Streaming New()
        {
            return new VisibleDataFrame_Streaming();
        }

        /// <summary>
        /// Any exception while constructing yields null instead of propagating.
        /// </summary>
        public static VisibleDataFrame_Streaming New(int frameNumber,
            DateTime frameReceivedTime,
            StreamingHeaderHandler.StreamingHeader headerData,
            byte[] pixelDataInBytes
            )
        {
            VisibleDataFrame_Streaming image;
            try
            {
                 // Only the constructor runs inside the try, so the returned frame is either fully
                 // stored or null.
                 image = new VisibleDataFrame_Streaming(frameNumber, frameReceivedTime, headerData, pixelDataInBytes);                
            }
            catch (Exception)
            {
                image = null;
            }

            return image;
        }

        public static VisibleDataFrame_Streaming New(int frameNumber,
            DateTime frameReceivedTime,
            StreamingHeaderHandler.StreamingHeader headerData,
            UInt16[,] pixelData16
            )
        {
            VisibleDataFrame_Streaming image = new VisibleDataFrame_Streaming(frameNumber, frameReceivedTime, headerData, pixelData16);

            return image;
        }


        #region VisibleDataFrame Members

        public int FrameIndex { get { return this._frameIndex; } set { this._frameIndex = value; } }
        /// <summary>
        /// Width and height come from the header, not from the byte count; ParseDataFrame and
        /// GetBitmap trust them to match the buffer.
        /// </summary>
        public int VisibleDataWidth { get { return this._visibleHeader.visWidth; } }
        public int VisibleDataHeight { get { return this._visibleHeader.visHeight; } }
        /// <summary>
        /// Builds the fusion area from the header's start and stop coordinates, e.g. start (10,20)
        /// and stop (110,220) give a 100x200 rectangle at (10,20).
        /// </summary>
        public System.Drawing.Rectangle FusionRectangle
        {
            get
            {
                try
                {
                    // Width and height are stop minus start, so a stop below its start gives a
                    // negative size.
                    return new System.Drawing.Rectangle((int)(_visibleHeader.fusion_x_Start),
                                                                   (int)(_visibleHeader.fusion_y_Start),
                                                                   (_visibleHeader.fusion_x_Stop - _visibleHeader.fusion_x_Start),
                                                                   (_visibleHeader.fusion_y_Stop - _visibleHeader.fusion_y_Start));
                }
                catch (Exception)
                {
                    // If building the rectangle throws, the whole visible frame from (0,0) is used
                    // instead.
                    return new System.Drawing.Rectangle(0, 0, VisibleDataWidth, VisibleDataHeight);
                }
            }
        }
        /// <summary>
        /// Reported as unsigned 16-bit top-down whatever the header holds.
        /// </summary>
        public IR_DATA_FORMAT VisibleDataFormat { get { return IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_PDATA_U16; } }

        public int[,] PixelData
        {
            get
            {
                // Built once; later reads return the cached array until Dispose clears it.
                if (this._pixelData == null)
                {
                    if (this._pixelData16 == null)
                    {
                        // See if we can generate a data frame
                        ParseDataFrame();
                    }

                    if (this._pixelData16 != null)
                    {
                        AllocatePixelFrame(this._pixelData16.GetLength(0), this._pixelData16.GetLength(1));
                        // Converts into the array AllocatePixelFrame just set, so it must run
                        // after that allocation.
                        PixelUtilities.ConvertToInt32Array(this._pixelData16, ref this._pixelData);
                    }
                }

                return this._pixelData;
            }
        }
        public DateTime FrameReceivedTime { get { return this._frameReceivedTime; } set { this._frameReceivedTime = value; } }

        /// <summary>
        /// Parses on first use; returns whatever Flatten gives for a null array when there are no
        /// bytes or parsing fails.
        /// </summary>
        public UInt16[] PixelData16
        {
            get
            {
                if (this._pixelData16 == null)
                {
                    // See if we can generate a data frame
                    this.ParseDataFrame();
                }

                // Flattens on every read, so each call returns a new array.
                return PixelUtilities.Flatten(this._pixelData16);
            }
        }
        /// <summary>
        /// Setting new bytes leaves any 16-bit or int view already derived in place, so those views
        /// can describe the old bytes.
        /// </summary>
        public byte[] PixelDataInBytes { get { return this._pixelDataInBytes; } set { this._pixelDataInBytes = value; } }
        /// <summary>
        /// Convert to a GDI+ Bitmap
        /// </summary>
        public System.Drawing.Bitmap GetBitmap
        {
            get
            {
                Bitmap destBitmap = null;

                try
                {
                    // Sized from the header, not from the byte count; conversion writes ARGB
                    // pixels into this bitmap.
                    destBitmap = new Bitmap(VisibleDataWidth, VisibleDataHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // If the conversion throws, the bitmap made above is still returned; only a
                    // failing Bitmap constructor gives null.
                    PixelUtilities.YUVY422_to_ARGB32(PixelDataInBytes, VisibleDataWidth, VisibleDataHeight, ref destBitmap);
                }
                catch
                {

                }
                return destBitmap;
            }
        }
        #endregion

        private void ParseDataFrame()
        {
            if (this._pixelDataInBytes != null)
            {
                try
                {
                    // Reads from the start of the raw bytes; a 640x480 frame uses the first 614400
                    // bytes, two per pixel.
                    EndianBinaryReader reader = new EndianBinaryReader(new System.IO.MemoryStream(this._pixelDataInBytes));
                    reader.LittleEndian = true;
                    UInt16[] ints = reader.ReadUInt16Array(this.VisibleDataWidth * this.VisibleDataHeight);
                    // Only set when the read succeeds; a short buffer throws, is caught, and
                    // leaves the 16-bit view null.
                    this._pixelData16 = PixelUtilities.Unflatten(ints, this.VisibleDataWidth, this.VisibleDataHeight);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Output is the marshalled header followed by the pixel data, raw bytes preferred over
        /// 16-bit pixels; null when neither exists.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes = null;
            // Uses the struct's marshalled size, which can differ from its managed layout, so the
            // output matches what the header bytes look like off the wire.
            int visibleHeaderSize = Marshal.SizeOf(typeof(StreamingHeaderHandler.StreamingHeader));
            byte[] visibleHeaderBuffer = new byte[visibleHeaderSize];
            // The header is copied through unmanaged memory to get its marshalled byte layout, and
            // that memory is freed straight after the copy.
            IntPtr vlHeaderPtr = Marshal.AllocHGlobal(visibleHeaderSize);
            Marshal.StructureToPtr(this._visibleHeader, vlHeaderPtr, true);
            Marshal.Copy(vlHeaderPtr, visibleHeaderBuffer, 0, visibleHeaderSize);
            Marshal.FreeHGlobal(vlHeaderPtr);

            if (this._pixelDataInBytes != null)
            {
                // Raw bytes win over 16-bit pixels when both exist; the output is header bytes
                // then the raw buffer unchanged.
                bytes = new byte[visibleHeaderBuffer.Length + this._pixelDataInBytes.Length];
                Buffer.BlockCopy(visibleHeaderBuffer, 0, bytes, 0, visibleHeaderBuffer.Length);
                Buffer.BlockCopy(this._pixelDataInBytes, 0, bytes, visibleHeaderBuffer.Length, this._pixelDataInBytes.Length);
            }
            else if (this._pixelData16 != null)
            {
                // A 640x480 16-bit frame gives the header size plus 614400 bytes.
                bytes = new byte[visibleHeaderBuffer.Length + 2 * this._pixelData16.Length];
                Buffer.BlockCopy(visibleHeaderBuffer, 0, bytes, 0, visibleHeaderBuffer.Length);
                // BlockCopy counts bytes, so the 16-bit array takes two bytes per pixel.
                Buffer.BlockCopy(this._pixelData16, 0, bytes, visibleHeaderBuffer.Length, 2 * this._pixelData16.Length);
            }
            return bytes;
        }

        public bool WriteToFile(String filename)
        {
            // Returns false in every case; no file is written.
            bool status = false;



            return status;
        }

        public StreamingDevice SelfIdentify()
        {
            // Every visible frame of this class reports itself as GigE.
            return StreamingDevice.GigE;
        }           
    }
}
