/*
 * Holds one streamed IR frame whose pixels arrive either as a little-endian byte buffer or as a
 * 16-bit [x, y] grid, and derives the other forms lazily. PixelData parses the bytes into the
 * UInt16 grid when needed, then widens it into an int[,] taken from a static pool shared by all
 * frames. Dispose returns that array and the byte buffer to the pools, up to a cap of 10 each.
 * FreeAllocatedMemory empties and nulls both pools, and the next constructed frame recreates them.
 * MarkerStats computes the minimum, maximum and centre values once, under a lock on the instance.
 */
using System;
using System.Linq;
using Selmetra.Thermography.IRAccess.Utilities;
using System.Drawing;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using System.Collections.Concurrent;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class IRDataFrame_Streaming : IRDataFrame, IStreamFrame, IDisposable
    {
        public int _frameIndex;
        public IR_DATA_FORMAT _irDataFormat;
        public int _irScaleFactor;
        public float _capturedEmissivity;
        public float _capturedBackgroundTempC;
        public float _capturedTransmissionFactor;
        /// <summary>
        /// The int[,] view built lazily by PixelData; it may come from the shared pool and goes
        /// back to it in Dispose.
        /// </summary>
        public int[,] _pixelData;
        /// <summary>
        /// Supplies the width and height that ParseDataFrame uses, so it must describe the same
        /// frame as the pixel buffers.
        /// </summary>
        public StreamingHeaderHandler.StreamingHeader _irHeader;


        /// <summary>
        /// A frame starts with one of these two forms, depending on which constructor ran. Bytes
        /// become the grid through ParseDataFrame, and the grid becomes bytes through
        /// PixelDataInBytes.
        /// </summary>
        private byte[] _pixelDataInBytes;
        private UInt16[,] _pixelData16 = null;

        private MarkerStatistics _markerStats;
        private DateTime _frameReceivedTime = DateTime.MinValue;

        /// <summary>
        /// These pools are shared by every instance on every thread. ConcurrentStack lets Dispose
        /// push and AllocatePixelFrame pop without extra locking. FreeAllocatedMemory can set them
        /// to null, so readers check for null or copy them into a local first.
        /// </summary>
        static ConcurrentStack<byte[]> _heap_pixelDataBytes = new ConcurrentStack<Byte[]>();
        static ConcurrentStack<int[,]> _heap_pixelDataFrame = new ConcurrentStack<int[,]>();

        /// <summary>
        /// Dispose drops any array beyond this count, so neither pool grows past 10 entries.
        /// </summary>
        int _MAXIMUM_HEAP_BLOCK_COUNT = 10;

    /// <summary>
    /// With no header and no pixels, PixelData finds nothing to parse and returns null.
    /// </summary>
    private IRDataFrame_Streaming()
    {
      allocateFrameStacks();
    }
    
        IRDataFrame_Streaming(int frameNumber,      
        DateTime frameReceivedTime,
        StreamingHeaderHandler.StreamingHeader headerData,
        UInt16[,] pixelData16
        )
      {
            this._frameIndex = frameNumber;
            this._frameReceivedTime = frameReceivedTime;

            this._irHeader = headerData;
            this._pixelData16 = pixelData16;
        allocateFrameStacks();
      }

    
        IRDataFrame_Streaming(int frameNumber,
          DateTime frameReceivedTime,
          StreamingHeaderHandler.StreamingHeader headerData,
          byte[] pixelDataInBytes
          )
      {
            this._frameIndex = frameNumber;
            this._frameReceivedTime = frameReceivedTime;

            this._irHeader = headerData;
            this._pixelDataInBytes = pixelDataInBytes;
        allocateFrameStacks();
      }

    public static IRDataFrame_Streaming New()
    {
      return new IRDataFrame_Streaming();
    }

        public static IRDataFrame_Streaming New(int frameNumber,        
          DateTime frameReceivedTime,
          StreamingHeaderHandler.StreamingHeader headerData,
          UInt16[,] pixelData16
          )
        {
            IRDataFrame_Streaming image = new IRDataFrame_Streaming(frameNumber, frameReceivedTime, headerData, pixelData16);

            return image;
        }

        public static IRDataFrame_Streaming New(int frameNumber,        
          DateTime frameReceivedTime,
          StreamingHeaderHandler.StreamingHeader headerData,
          byte[] pixelDataInBytes
          )
        {

            IRDataFrame_Streaming image = new IRDataFrame_Streaming(frameNumber, frameReceivedTime, headerData, pixelDataInBytes);

            return image;
        }

    /// <summary>
    /// Recreates a pool only after FreeAllocatedMemory has nulled it. Every constructor calls this,
    /// so building any new frame restores pooling after a global release.
    /// </summary>
    private void allocateFrameStacks()
    {
      if(_heap_pixelDataBytes == null)
        _heap_pixelDataBytes = new ConcurrentStack<byte[]>();
      if(_heap_pixelDataFrame == null)
        _heap_pixelDataFrame = new ConcurrentStack<int[,]>();
    }

    /// <summary>
    /// Affects all frames at once. Frames disposed afterwards keep their arrays out of any pool,
    /// because Dispose skips the push while a pool is null.
    /// </summary>
    public static void FreeAllocatedMemory()
    {
      if(_heap_pixelDataBytes != null)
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

    /// <summary>
    /// Clears the fields that may have consumed most of the memory.
    /// </summary>
    public void Dispose()
    {
      // Return the arrays back to the heap
      if(_heap_pixelDataFrame != null)
      {
        // Pushes only a non-null array, and only while the pool is below the cap. The field is
        // nulled either way, so this frame stops referencing an array that another frame may now
        // pop and overwrite.
        if(_heap_pixelDataFrame.Count < _MAXIMUM_HEAP_BLOCK_COUNT && this._pixelData != null)
          _heap_pixelDataFrame.Push(this._pixelData);

        this._pixelData = null;
      }

      // Return the arrays back to the heap
      if(_heap_pixelDataBytes != null)
      {
        if(_heap_pixelDataBytes.Count < _MAXIMUM_HEAP_BLOCK_COUNT && this._pixelDataInBytes != null)
          _heap_pixelDataBytes.Push(this._pixelDataInBytes);

        this._pixelDataInBytes = null;
      }

      // Other things to clear
      this._pixelData16 = null;
      this._frameReceivedTime = DateTime.MinValue;
    }

    #region IRDataFrame interface implementation

    public int FrameIndex { get { return this._frameIndex; } set { this._frameIndex = value; } }
    public int IRDataWidth { get { return this._irHeader.irWidth; } }
    public int IRDataHeight { get { return this._irHeader.irHeight; } }
    /// <summary>
    /// These return fixed values and never read _irDataFormat, _irScaleFactor or the _captured*
    /// fields.
    /// </summary>
    public IR_DATA_FORMAT IRDataFormat { get { return IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_PDATA_U16; } }
    public int IRScaleFactor { get { return 1; } }
    public float CapturedEmissivity { get { return 1.0f; } }
    public float CapturedBackgroundTempC { get { return 22.0f; } }
    public float CapturedTransmissionFactor { get { return 1.0f; } }

    /// <summary>
    /// Builds the int[,] on first access by parsing the bytes if the grid is missing, then filling
    /// a pooled or new array from the grid. If parsing fails, the grid stays null and null is
    /// returned; the next access tries again.
    /// </summary>
    public int[,] PixelData
    {
      get
      {
        if(this._pixelData == null)
        {
          if(this._pixelData16 == null)
          {
            ParseDataFrame();
          }

          if (this._pixelData16 != null)
          {
            AllocatePixelFrame(this._pixelData16.GetLength(0), this._pixelData16.GetLength(1));
            PixelUtilities.ConvertToInt32Array(this._pixelData16, ref this._pixelData);
          }
        }

        return this._pixelData;
      }
    }

    /// <summary>
    /// Called with the grid's GetLength(0) and GetLength(1), so a newly allocated array has the
    /// grid's shape. A popped pool array is kept only if it passes the size check below; otherwise
    /// a new array is allocated.
    /// </summary>
    private bool AllocatePixelFrame(int width, int height)
    {
      bool readyToReturn = false;
      int size = width * height;
      int byteSize = size << 1;

      if (_pixelData != null && (_pixelData.GetLength(0) * _pixelData.GetLength(1)) != size)
        _pixelData = null;

      ConcurrentStack<int[,]> heap = _heap_pixelDataFrame;
      readyToReturn = heap != null && heap.TryPop(out _pixelData);
      if (readyToReturn && _pixelData != null && _pixelData.Length != byteSize)
      {
        readyToReturn = false;
        _pixelData = null;
      }

      if (!readyToReturn)
        _pixelData = new int[width, height];

      return true;
    }

    public int CalRangeIndex { get { return 0; } set { } }

    public DISTANCE_READING DistanceReading { get { return null; } }

    public FRAME_PALETTESCALE_RANGE CameraPaletteScaling { get { return null; } }

        public MarkerStatistics MarkerStats
        {
            get
            {
                // Locking the instance keeps concurrent readers from computing twice. If no pixels
                // can be parsed, ComputeStats leaves _markerStats null and a later read retries.
                lock (this)
                {
                    if (this._markerStats == null)
                    {
                        this.ComputeStats();
                    }
                }
                return this._markerStats;
            }
        }

    /// <summary>
    /// Reads IRDataWidth × IRDataHeight little-endian UInt16 values and unflattens them into the
    /// grid. Any exception thrown while reading or unflattening is swallowed and leaves
    /// _pixelData16 null, so every caller checks for null afterwards.
    /// </summary>
    private void ParseDataFrame()
    {
      if (this._pixelDataInBytes != null)
      {
        try
        {
          EndianBinaryReader reader = new EndianBinaryReader(new System.IO.MemoryStream(this._pixelDataInBytes));
          reader.LittleEndian = true;
          UInt16[] ints = reader.ReadUInt16Array(this.IRDataWidth * this.IRDataHeight);
          this._pixelData16 = PixelUtilities.Unflatten(ints, this.IRDataWidth, this.IRDataHeight);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Compute the stats
    /// </summary>
    private void ComputeStats()
    {
      MarkerStatistics markerStats = this._markerStats;
      if (this._markerStats == null)
      {
        markerStats = new MarkerStatistics();
      }

      // Ensure that there is an active data frame
      if (this._pixelData16 == null)
      {
        this.ParseDataFrame();
        if (this._pixelData16 == null)
        {
          return;
        }
      }

      Int32 min, max;

      UInt16 tempData = _pixelData16[0, 0];
      min = tempData;
      max = tempData;

      Point hotPoint = new Point(0, 0);
      Point coldPoint = new Point(0, 0);

      int width = _pixelData16.GetLength(0);
      int height = _pixelData16.GetLength(1);

      if (width > 0 && height > 0)
      {

        // Scans row by row, y outer and x inner, and the strict comparisons keep the first pixel
        // found when values tie. Example 2×2 grid: (0,0)=5, (1,0)=3, (0,1)=3, (1,1)=9. This gives
        // cold point (1,0) with 3 and hot point (1,1) with 9.
        for (int ix = 0; ix < height; ix++)
        {
          for (int kx = 0; kx < width; kx++)
          {
            Int32 energy = _pixelData16[kx, ix];

            if (min > energy)
            {
              min = energy;
              coldPoint.X = kx;
              coldPoint.Y = ix;
            }

            if (max < energy)
            {
              max = energy;
              hotPoint.X = kx;
              hotPoint.Y = ix;
            }
          }
        }

        markerStats.ColdPoint_Energy = min;
        markerStats.Coldpoint_Index = coldPoint;
        markerStats.Hotpoint_Energy = max;
        markerStats.Hotpoint_Index = hotPoint;
        // For even sizes this picks the pixel just above and left of the exact centre. That is
        // (0,0) in a 2×2 grid and (319,239) in a 640×480 grid.
        markerStats.CenterpointValue_Energy = _pixelData16[width / 2 - 1, height / 2 - 1];
      }

      this._markerStats = markerStats;
    }

    #endregion
        
        public StreamingHeaderHandler.StreamingHeader IrHeader { get { return this._irHeader; } }
        /// <summary>
        /// Builds the byte buffer from the grid once and caches it. Values are written row by row,
        /// low byte first, so 0x1234 becomes 0x34, 0x12, the layout ParseDataFrame reads. This
        /// needs the grid whenever no buffer exists yet.
        /// </summary>
        public byte[] PixelDataInBytes
        {
            get
            {
                if (this._pixelDataInBytes == null)
                {
                    this._pixelDataInBytes = new byte[this._pixelData16.Length * 2];

                    UInt32 cnt = 0;
                    for (int ix = 0; ix < this._pixelData16.GetLength(1); ix++)
                    {
                        for (int kx = 0; kx < this._pixelData16.GetLength(0); kx++)
                        {
                            this._pixelDataInBytes[cnt++] = (byte)(this._pixelData16[kx, ix]);
                            this._pixelDataInBytes[cnt++] = (byte)((this._pixelData16[kx, ix]) >> 8);
                        }
                    }
                }

                return this._pixelDataInBytes;
            }
        }
        /// <summary>
        /// Flattens the grid, parsing the bytes first when only they exist. Returns null when the
        /// frame holds neither form.
        /// </summary>
        public UInt16[] Pixel16
        {
            get
            {
                UInt16[] pixels = null;
                if (this._pixelData16 != null)
                {
                    pixels = PixelUtilities.Flatten(this._pixelData16);
                }
                else if (this._pixelDataInBytes != null)
                {
                    this.ParseDataFrame();
                    pixels = PixelUtilities.Flatten(this._pixelData16);
                }
                return pixels;
            }
        }
        public DateTime FrameReceivedTime { get { return this._frameReceivedTime; } set { this._frameReceivedTime = value; } }

        /// <summary>
        /// The clone shares the source's UInt16[,] instance, not a copy. It carries no byte buffer,
        /// int[,] or marker stats.
        /// </summary>
        public static IRDataFrame_Streaming Clone(IRDataFrame_Streaming src)
        {
            if (src._pixelData16 == null)
                src.ParseDataFrame();
            return IRDataFrame_Streaming.New(src._frameIndex, src._frameReceivedTime, src._irHeader, src._pixelData16);
        }

        public bool WriteToFile(String filename)
        {
            bool status = false;

            return status;
        }

        public StreamingDevice SelfIdentify()
        {
            return StreamingDevice.GigE;
        }
    }
}
