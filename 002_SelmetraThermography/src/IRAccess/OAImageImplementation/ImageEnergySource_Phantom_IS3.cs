using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy source of a Phantom movie (.IS3): each IR block of the file holds one frame as the
    /// camera's IR data header and counts (see PhantomSingleFrameDataProvider), stored as
    /// VideoRecorder writes it: uncompressed, or as lossless key and delta frames.
    /// </summary>
    public class ImageEnergySource_Phantom_IS3 : ImageEnergySource_Phantom
    {
        private const int _maxCachedIRDataItems = 20;

        /// <summary>
        /// Opened by GetIRData on first use and kept open until CloseIS3Reader.
        /// </summary>
        private BinaryReader _is3Reader = null;
        private IRDataCache _irDataCache = new IRDataCache(_maxCachedIRDataItems);
        private DecodeStaticTree _tree = new DecodeStaticTree();
        // The last frame decoded from a lossless block, which the next delta frame builds on.
        private byte[] _previousData = null;
        private string _fileName = null;
        private Dictionary<string, object> _sourceData = null;

        /// <summary>
        /// True for a movie (VideoEmbedded) of the Phantom camera family with frame data.
        /// </summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = (imageType == ImageTypes.VideoEmbedded) ? DictionaryBufferHelpers.GetCameraInfo(sourceData) : null;
            return cameraInfo != null && cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_PHANTOM && sourceData.ContainsKey("MovieFrameData");
        }

        /// <summary>
        /// A source over the movie file and its loaded dictionary (which holds the frame map).
        /// vlFrameCallback (may be null) gives the visible-light metadata of a frame; ebt is not
        /// applied to the energy (see ImageEnergySource_Phantom).
        /// </summary>
        public static ImageEnergySource_Phantom_IS3 New(string fileName, ImageTypes imageType,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Phantom_IS3
            {
                _fileName = fileName,
                _vlFrameCallback = vlFrameCallback,
                _sourceData = sourceData,
            };
        }

        /// <summary>
        /// The frame of the given index (-1: the first frame), or null.
        /// </summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            if (frameIndex == -1)
            {
                frameIndex = 0;
            }
            return PhantomSingleFrameDataProvider.New(GetIRData(frameIndex), null).GetIRDataFrameForSingleFrame(frameIndex);
        }

        /// <summary>
        /// The decoded IR block of a movie frame (header and counts), or null. A delta frame needs
        /// the frame before it, so decoding starts at the nearest frame that stands alone, or just
        /// after the nearest cached frame past it, and runs forward; each frame decoded is cached.
        /// </summary>
        public byte[] GetIRData(int movieFrameNumber)
        {
            byte[] dataBytes = null;

            if (_is3Reader == null)
            {
                try
                {
                    _is3Reader = new BinaryReader(File.Open(_fileName, FileMode.Open, FileAccess.Read));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("reading frameBlock err: {0}", ex.ToString());
                }
            }

            if (_is3Reader != null)
            {
                int lookupFrameNumber = GetIRIndexFrameNumber(movieFrameNumber);
                IRDataInstance cachedFrameData = _irDataCache.findNearestFrame(movieFrameNumber, lookupFrameNumber);
                if (cachedFrameData != null)
                {
                    if (cachedFrameData.FrameNumber == movieFrameNumber)
                    {
                        return cachedFrameData.IRData;
                    }
                    _previousData = cachedFrameData.IRData;
                    lookupFrameNumber = cachedFrameData.FrameNumber + 1;
                }

                MatroskaParser matroskaParse = new MatroskaParser();
                for (int i = lookupFrameNumber; i <= movieFrameNumber; ++i)
                {
                    long lookupPosition = GetIRDataBlockPosition(i);
                    byte[] block = (lookupPosition > 0) ? matroskaParse.getIRData(_is3Reader, lookupPosition) : null;
                    dataBytes = (block != null && block.Length > 1) ? Decode(block) : null;
                    if (dataBytes != null)
                    {
                        _irDataCache.Enqueue(new IRDataInstance(i, dataBytes));
                    }
                }
            }

            return dataBytes;
        }

        /// <summary>
        /// Decodes one block by its first byte, the CompressionAlgorithm VideoRecorder wrote it with;
        /// null for any other algorithm.
        /// </summary>
        private byte[] Decode(byte[] block)
        {
            byte[] data = new byte[block.Length - 1];
            Buffer.BlockCopy(block, 1, data, 0, data.Length);

            switch ((CompressionAlgorithm)block[0])
            {
                case CompressionAlgorithm.LosslessHighCompressionKeyFrame:
                case CompressionAlgorithm.LosslessHighCompressionDelta:
                    return LosslessHighCompressionDecoder.Decode(data, ref _previousData, _tree);
                case CompressionAlgorithm.NoCompression:
                    return data;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Closes the movie file; the next GetIRData opens it again.
        /// </summary>
        public void CloseIS3Reader()
        {
            if (_is3Reader != null)
            {
                _is3Reader.Close();
                _is3Reader.Dispose();
                _is3Reader = null;
            }
        }

        /// <summary>
        /// Walks back from frameNumber to the nearest frame that decodes without the one before;
        /// 0 when there is no map or the number is outside it.
        /// </summary>
        private int GetIRIndexFrameNumber(int frameNumber)
        {
            FrameMapEntry[] map = GetFrameMap();
            for (; map != null && frameNumber < map.Length && frameNumber >= 0; --frameNumber)
            {
                FrameMapEntry_Implementation entry = map[frameNumber] as FrameMapEntry_Implementation;
                if (entry == null)
                {
                    break;
                }
                // Of the frame types that stand alone, VideoRecorder writes these two.
                if (entry.GetFrameType() == (int)FrameMapEntry.FrameBlockTypes.MovieIrMetaColorPalettes
                    || entry.GetFrameType() == (int)FrameMapEntry.FrameBlockTypes.StillIrVLIR)
                {
                    return frameNumber;
                }
            }
            return 0;
        }

        /// <summary>
        /// Position of the frame's block in the file; 0 when the map has none.
        /// </summary>
        private long GetIRDataBlockPosition(int frameNumber)
        {
            FrameMapEntry[] map = GetFrameMap();
            FrameMapEntry_Implementation entry = (map != null && frameNumber >= 0 && frameNumber < map.Length) ? map[frameNumber] as FrameMapEntry_Implementation : null;
            return entry != null ? entry.GetBlockPositionInMKVFile() : 0;
        }

        private FrameMapEntry[] GetFrameMap()
        {
            object movieFrameData;
            _sourceData.TryGetValue("MovieFrameData", out movieFrameData);
            object frameMap = null;
            (movieFrameData as Dictionary<string, object>)?.TryGetValue("FrameMap", out frameMap);
            return frameMap as FrameMapEntry[];
        }
    }
}
