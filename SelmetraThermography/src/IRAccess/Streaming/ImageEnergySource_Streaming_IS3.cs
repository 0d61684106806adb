/*
 * Supplies IR energy values for frames of a streaming .IS3 recording held in a Matroska-based
 * file. Each frame's block is located through the frame map stored in SourceData, then decoded and
 * split into header and raw IR data. GetIRData keeps one BinaryReader open on the file and finds
 * the nearest preceding IR index frame. From there it decodes forward frame by frame, because
 * delta blocks depend on the previous frame's bytes, and it caches recent results. The energy
 * getters take a frame from GetEnergyFrame and apply the emissivity/background/transmission
 * adjustment for its calibration range. They then return the frame whole, rescaled or cropped.
 * CloseIS3Reader releases the file, and a later read reopens it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Selmetra.Thermography.GigE;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;
using Selmetra.Thermography.IRAccess.Utilities;
using static Selmetra.Thermography.IRAccess.OAImageImplementation.DictionaryBufferHelpers;

namespace IRAccess.Streaming
{
    #region ImageEnergySource_Streaming_IS3
    // Reads energy or temperature data from single .IS3 file.

    class ImageEnergySource_Streaming_IS3 : ImageEnergySource_Common
    {
        /// <summary>
        /// Opened lazily by the first GetIRData call and kept open across calls; CloseIS3Reader
        /// disposes it and sets it back to null.
        /// </summary>
        BinaryReader _is3Reader = null;

        const int _maxCachedIRDataItems = 20;
        /// <summary>
        /// Lets a request resume decoding from a nearby cached frame instead of from its index
        /// frame; its capacity is _maxCachedIRDataItems.
        /// </summary>
        IRDataCache _irDataCache = new IRDataCache(_maxCachedIRDataItems);

        uint _irHeight;         // placeholder for the actual irheight
        uint _irWidth;          // placeholder for the actual irwidth
        uint _vlHeight;         // placeholder for the actual vlheight
        uint _vlWidth;          // placeholder for the actual vlwidth

        /// <summary>
        /// The same tree instance is passed to every lossless high-compression decode of this
        /// source.
        /// </summary>
        private DecodeStaticTree _tree = new DecodeStaticTree();

        /// <summary>
        /// Created in New from the IR sensor size; used only for the Huffman compression
        /// algorithms.
        /// </summary>
        HuffmanDecoder _huffDecoder = null;

        // Cache for storing last index frame data, uncompressed - use for delta compression
        byte[] _previousData = null;

        // This is an extra class to just implement the single image operations
        // and be used during the transition from the old signature Streaming .is3 image files
        // to the MKV container.
        private StreamingSingleFrameDataProvider _frameDataProvider = null;

        int _maxFrameIndex = 1;
        
        /// <summary>
        /// True only for streaming-family VideoEmbedded images whose source data carries
        /// "MovieFrameData"; GeminiTemperature and every other type are refused.
        /// </summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            bool canHandleThis = false;

            switch (imageType)
            {
                case ImageTypes.GeminiTemperature:
                    canHandleThis = false;
                    break;
                case ImageTypes.VideoEmbedded:

                        // A VideoEmbedded image whose camera info is missing, or whose camera
                        // family is not streaming, stays refused.
                        THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(sourceData);
                        if (cameraInfo != null)
                        {
                            if(cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_STREAMING)
                            {
                                canHandleThis = sourceData.ContainsKey("MovieFrameData");
                            }
                        }
                        else
                        {
                            canHandleThis = false;
                        }

                        // We've decided only to handle this only if it has frame map data definition too.
                        //  It is a signal of the need for caching an indeX
                    break;

                default:
                    break;
            }

            return canHandleThis;
        }

        /// <summary>
        /// Builds the source from the file name, EBT settings, VL callback and source data without
        /// opening the file. The source data must yield camera info, because its IR sensor width
        /// and height are read at once to size the Huffman decoder.
        /// </summary>
        public static ImageEnergySource_Streaming_IS3 New
            (string fileName, ImageTypes imageType,
                GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
                    ref Dictionary<string, object> sourceData)
        {
            var result = new ImageEnergySource_Streaming_IS3()
            {
                FileName = fileName,
                EBTInfo = ebt,
                VLFrameCallback = vlFrameCallback,
                SourceData = sourceData,
            };

            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = GetCameraInfo(sourceData);
            result._huffDecoder = new HuffmanDecoder(cameraInfo.irSensorWidth, cameraInfo.irSensorHeight);

            return result;
        }

        protected IRDataFrame GetIRDataFrameForSingleFrame_TemporaryFunction(int frameIndex)
        {
            // The raw block is split at its length-prefixed header, and both parts go to the
            // provider as SplitData left them; they are null when the buffer was too short.
            byte[] data = GetIRData(frameIndex);
            SplitData(data, out byte[] irData, out byte[] irHdr);

            var result = StreamingSingleFrameDataProvider.New(irData, irHdr, null).GetIRDataFrameForSingleFrame(frameIndex);

            return result;
        }

        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            IRDataFrame result = null;

            // Only the inherited _frameCache is read; on a miss the frame is rebuilt from the file
            // and is not stored back here.
            if (!_frameCache.TryGetValue(frameIndex, out result))
            {
                result = GetIRDataFrameForSingleFrame_TemporaryFunction(frameIndex);
            }

            return result;
        }

        private bool SplitData(byte[] data, out byte[] irData, out byte[] irHdr)
        {
            bool success = false;
            irData = null; irHdr = null;
            if (null != data && data.Length > 2)
            {
                try
                {
                    // The first two bytes give the header length, low byte first, and that length
                    // counts the two bytes themselves. Example: data[0]=64 and data[1]=1 give 320,
                    // so bytes 0..319 become irHdr and the rest become irData.
                    int szIRMetaData = (data[1] << 8) + data[0];
                    // A buffer no longer than its stated header yields false, with both outputs
                    // left null.
                    if (data.Length > szIRMetaData)
                    {
                        irHdr = new byte[szIRMetaData];
                        Buffer.BlockCopy(data, 0, irHdr, 0, szIRMetaData);

                        int szRawIRData = data.Length - szIRMetaData;
                        if (szRawIRData > 0)
                        {
                            irData = new byte[szRawIRData];
                            Buffer.BlockCopy(data, szIRMetaData, irData, 0, szRawIRData);
                            success = true;
                        }
                    }
                }
                catch
                {
                    // pass
                }
            }

            return success;
        }

        /// <summary>
        /// Builds a synthetic 640x480 frame whose pattern moves with frameIndexScaled, followed by
        /// a row of zeros; nothing is read from the file.
        /// </summary>
        public static byte[] Sample_CreatePData(double frameIndexScaled)
        {
            int width = 640;
            int height = 480;

            long tickBefore = Environment.TickCount;

            MemoryStream memstream = new MemoryStream();
            EndianBinaryWriter binaryWriter = new EndianBinaryWriter(memstream);
            ushort temp;
            ushort[,] images = new ushort[width, height];
            int n;

            // Fixed at 3, so only the radial branch runs; the other branch is reached only if this
            // constant changes.
            const int imageType = 3;
            double maxValueInData = 100;
            double lengthsqLow = images.GetLength(1);
            double lengthsqHigh = images.GetLength(0);
            double frequencyFactor = 3;
            double halfCycle = Math.PI * 2;

            // Sets the phase of the pattern: 0.01 adds 1 radian.
            double theIndexFactor = frameIndexScaled * 100;

            switch (imageType)
            {
                case 2:
                default:
                    {
                        float fy;
                        for (int j = 0; j < images.GetLength(1); j++)
                        {
                            for (int i = 0; i < images.GetLength(0); i++)
                            {
                                float tx = -3 + 6 * ((float)i / width);
                                fy = -3 + 6 * ((float)j / height);

                                double dist = tx * tx + fy * fy;
                                dist += theIndexFactor;
                                n = (int)((Math.Sin(dist) / dist + 0.6) * 100);

                                // scaling 4 to 100 to 100 to 10000
                                n *= 25;

                                images[i, j] = (ushort)n;
                            }
                        }
                        break;
                    }
                // some kind of radial amplitude
                case 3:
                    int maxIs = -1000, minIs = 10000;
                    // Only one 320x240 quarter is computed, and each value is mirrored into the
                    // other three quarters. Because of this, the rings centre on the four corners
                    // of the array.
                    for (int j = 0; j < lengthsqLow / 2; j++)
                    {
                        for (int i = 0; i < lengthsqHigh / 2; i++)
                        {
                            // The formula is n = |sin(2π·3·r/1280 + phase) + 1|·50·25, with r the
                            // distance from i=j=0, so values lie in 0..2500. Example: at r=0 with
                            // phase 0 this gives 1·50·25 = 1250.
                            n = (int)(Math.Abs((Math.Sin(frequencyFactor * (((Math.Sqrt(j * j + i * i)) / lengthsqHigh / 2)) * halfCycle + theIndexFactor) + 1) * (maxValueInData / 2)) * 25);
                            // bottom right
                            images[i, j] = (ushort)n;
                            // top right
                            images[(int)lengthsqHigh - i - 1, j] = (ushort)n;
                            // top left
                            images[(int)lengthsqHigh - i - 1, (int)lengthsqLow - j - 1] = (ushort)n;
                            // bottom left
                            images[i, (int)lengthsqLow - j - 1] = (ushort)n;
                            if (n < minIs) minIs = n;
                            if (n > maxIs) maxIs = n;
                        }
                    }
                    break;
            }

            binaryWriter.BigEndian = true;
            binaryWriter.Write(images);
            temp = 0;
            // Appends 640 zero values, one extra row of image width, after the image data.
            for (int j = 0; j < 640; ++j)
            {
                ((BinaryWriter)binaryWriter).Write(temp);
            }

            byte[] output = memstream.ToArray();
            return output;
        }
        #region Parsing Headers
        public StreamingHeaderHandler.StreamingHeader GetIRHeader(int frameIndex)
        {
            // -1 is accepted as a request for the first frame.
            if (-1 == frameIndex)
            {
                frameIndex = 0; // Use first frame
            }
            IRDataFrame frame = GetIRDataFrameForSingleFrame(frameIndex);
            if (frame != null)
            {
                // A frame of any other IRDataFrame type yields the default header instead of
                // taking the raw-data path below.
                IRDataFrame_Streaming streamingFrame = frame as IRDataFrame_Streaming;
                if (streamingFrame != null)
                {
                    return streamingFrame.IrHeader;
                }
            }
            else
            {
                // When no frame could be built, the provider gets the whole unsplit block as its
                // data and no separate header.
                var provider = StreamingSingleFrameDataProvider.New(GetIRData(frameIndex), null, null);
                if (provider != null)
                {
                    return provider.StreamingIRHeader;
                }
            }

            return default(StreamingHeaderHandler.StreamingHeader);
        }

        #endregion

        private void AdjustForEBT(int calRangeIndex, ref int pixelData, EmissivityBGTempTransmission ebtInfo)
        {
            // Wraps the pixel in a 1x1 array so the array overload does the work, then copies the
            // adjusted value back.
            int[,] theWorkingData = new int[1, 1];
            theWorkingData[0, 0] = pixelData;

            AdjustForEBT(calRangeIndex, ref theWorkingData, ebtInfo);

            pixelData = theWorkingData[0, 0];
        }

        private void AdjustForEBT(int calRangeIndex, ref int[,] pixelData, EmissivityBGTempTransmission ebtInfo)
        {
            if (ebtInfo == null)
                ebtInfo = EBTInfo;

            // Sadly, the passed in energy isn't accurate, so we ignore it and 
            // 1) take the temp out of the image data
            // 2) convert it to the max and min of the EBT relevant calibration range
            // 3) back out the energy
            // 4) do EBT for the actual image
            // 5) put it back in
            var calData = GetCalibrationData_Gemini(SourceData);

            int minEnergy = 0;
            int maxEnergy = 0;
            // calRangeIndex picks the calibration range. Its displayable temperature limits are
            // converted to graybody energies, and these bound the adjustment.
            CALIBRATION_RANGE_INFO_VGPB calIREntry = calData.calRangesInfo[calRangeIndex];

            float minJSONtemp = calIREntry.minDisplayableTempC;
            float maxJSONtemp = calIREntry.maxDisplayableTempC;
            minEnergy = ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(minJSONtemp, calIREntry);
            maxEnergy = ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(maxJSONtemp, calIREntry);

            ImageTemperatureSource_Gemini.AdjustForEBT(ref pixelData, ebtInfo,
                minEnergy, maxEnergy, calIREntry);
        }

        public override int[,] GetEnergyValues(int frameIndex, bool scaledToPIPDimensions, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] result = null;
            // GetEnergyFrame supplies the frame along with its scale factor and calibration range
            // index; a null frame makes the method return null with nothing adjusted.
            int[,] irFrameEnergyData = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            if (irFrameEnergyData != null)
            {
                // Uses the _ebtInfo field rather than a value from the caller.
                AdjustForEBT(calRangeIndex, ref irFrameEnergyData, _ebtInfo);

                if (scaledToPIPDimensions)
                {
                    // Get from the vl frame
                    VL_IMAGE_METADATA_VGPB vlMetadata = null;

                    // The output size comes from the PIP area in this frame's VL metadata; the IR
                    // grid is resized to it by nearest neighbour.
                    vlMetadata = GetVLDataFrame(frameIndex);
                    result 
                        = PixelUtilities
                            .RescaleUsingNearestNeighbor<int>
                                (irFrameEnergyData,
                                 vlMetadata.pipModeAreaWidth,
                                 vlMetadata.pipModeAreaHeight);
                }
                else
                {
                    result = irFrameEnergyData;
                }
            }
            return result;
        }

        public override int[,] GetEnergyValues(int frameIndex, Rectangle region, 
            EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] result = null;
            int[,] irFrameEnergyData = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            if (irFrameEnergyData != null)
            {
                // A null ebtInfo falls back to the instance _ebtInfo.
                AdjustForEBT(calRangeIndex, ref irFrameEnergyData, ebtInfo);

                // Negative width and height together mean the whole frame. Example with a 320x240
                // frame: a 640x480 region is rescaled, and a 100x50 region is cut out by
                // SelectRegion. A 640x200 region also goes to SelectRegion, because only one side
                // exceeds the frame.
                if(region.Width < 0 && region.Height < 0)
                {
                    result = irFrameEnergyData;
                }
                else if(region.Width == irFrameEnergyData.GetLength(0)
                    && region.Height == irFrameEnergyData.GetLength(1))
                {
                    result = irFrameEnergyData;
                }
                else if(region.Width > irFrameEnergyData.GetLength(0)
                    && region.Height > irFrameEnergyData.GetLength(1))
                {
                    result = PixelUtilities
                            .RescaleUsingNearestNeighbor<int>
                                (irFrameEnergyData,
                                    region.Width,
                                    region.Height);
                }
                else
                {
                    result = PixelUtilities.SelectRegion(irFrameEnergyData, region);
                }
            }
            return result;
        }

        public override int GetEnergyValue(int frameIndex, System.Drawing.Point p, EmissivityBGTempTransmission ebtInfo, 
            out int irScaleFactor, out int calRangeIndex)
        {
            // int.MaxValue is returned when no energy frame is available.
            int result = int.MaxValue;
            int[,] irFrameEnergyData = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            if (irFrameEnergyData != null)
            {
                // p.X indexes the first dimension and p.Y the second, so p must lie inside the
                // frame.
                int irPixelValue = irFrameEnergyData[p.X, p.Y];
                // Unlike the array overloads, a null ebtInfo here means no adjustment at all, with
                // no fallback.
                if (ebtInfo != null)
                {
                    AdjustForEBT(calRangeIndex, ref irPixelValue, ebtInfo);
                }
                result = irPixelValue;
            }
            return result;
        }

        /// <summary>
        /// Returns the decoded bytes of a movie frame, decoding forward from the nearest IR index
        /// frame or from the nearest cached frame.
        /// </summary>
        public byte[] GetIRData(int movieFrameNumber, int numReadTrys = 3)
        {
            bool found = false;

            DateTime start = DateTime.Now;
            byte[] dataBytes = null;

            {
                // see if bytes are in cache or are cached
                byte[] outBytes = null;

                // If the file cannot be opened, the error is written only to debug output and null
                // is returned.
                if (_is3Reader == null)
                {
                    try
                    {
                        FileStream fs = File.Open(_fileName, FileMode.Open, FileAccess.Read);
                        _is3Reader = new BinaryReader(fs);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("reading frameBlock err: {0}", ex.ToString());
                        // pass
                    }
                }

                if (_is3Reader != null)
                {
                    MatroskaParser matroskaParse = new MatroskaParser();

                    // This is the nearest preceding index-type entry in the frame map, where a
                    // decode chain has to start.
                    int irFrameNumber = getIRIndexFrameNumber(movieFrameNumber);
                    int lookupFrameNumber = irFrameNumber;
                    // periodic look up returns nearest frame
                    var cachedFrameData = _irDataCache.findNearestFrame(movieFrameNumber, irFrameNumber);
                    if (cachedFrameData != null)
                    {
                        dataBytes = cachedFrameData.IRData;
                        if(cachedFrameData.FrameNumber == movieFrameNumber)
                        {
                            found = true;
                        }
                        else
                        {
                            // Decoding resumes right after the cached frame, whose bytes are the
                            // previous frame of the delta chain.
                            lookupFrameNumber = cachedFrameData.FrameNumber + 1;
                            _previousData = dataBytes;
                        }
                    }

                    if(!found)
                    {
                        // Example: with index frame 10, a request for 13 and nothing cached,
                        // frames 10 to 13 are decoded in turn, each on top of the one before. If
                        // frame 11 were cached, decoding would start at 12. A skipped frame leaves
                        // dataBytes unchanged, so a requested frame with no block returns the
                        // bytes last decoded in this run.
                        for (int i = lookupFrameNumber; i <= movieFrameNumber; ++i)
                        {
                            long lookupPosition = getIRDataBlockPosition(i);
                            // Position 0 means no block: the frame has no IR data of its own, and
                            // nothing is decoded for it.
                            if (lookupPosition <= 0)
                            {
                                continue;
                            }
                            outBytes = matroskaParse.getIRData(_is3Reader, lookupPosition);

                            // Get the actual raw data (handle it being in a still actually)
                            using (MemoryStream ms = new MemoryStream(outBytes))
                            {
                                using (var reader = new BinaryReader(ms))
                                {
                                    reader.BaseStream.Seek(0, SeekOrigin.Begin);

                                    // Get the compression here (first byte)
                                    CompressionAlgorithm compAlgo
                                        = (CompressionAlgorithm)reader.ReadByte();

                                    // The first byte selects the codec; most branches read only
                                    // the bytes after it.
                                    switch (compAlgo)
                                    {
                                        // Just take the data, and be ready for delta info if it's there.
                                        case CompressionAlgorithm.LosslessHighCompressionKeyFrame:
                                        case CompressionAlgorithm.LosslessHighCompressionDelta:
                                            outBytes = reader.ReadBytes(outBytes.Length - 1);
                                            // _previousData is passed by reference, so the next
                                            // frame's decode sees whatever this call leaves in it.
                                            dataBytes = LosslessHighCompressionDecoder.Decode(outBytes, ref _previousData, _tree);
                                            break;

                                        case CompressionAlgorithm.HuffmanDecoderFrameDelta:
                                        case CompressionAlgorithm.HuffmanUncompressed:
                                        case CompressionAlgorithm.HuffmanDecoderFrameIndex:
                                            // This decoder receives the whole block, algorithm
                                            // byte included, and writes its result into dataBytes.
                                            _huffDecoder.decodeHuffmanEncodedData(outBytes, ref dataBytes);
                                            break;

                                        case CompressionAlgorithm.NoCompression:
                                            dataBytes = reader.ReadBytes(outBytes.Length - 1);
                                            break;

                                        default:
                                            // An unknown codec byte gives null for this frame, and
                                            // such a frame is not cached.
                                            dataBytes = null;
                                            break;
                                    }
                                }
                            }
                            // Every decoded frame in the run is cached under its own number, not
                            // only the requested one, so later requests nearby can resume from it.
                            if(dataBytes != null && dataBytes.Length != 0)
                            {
                                IRDataInstance irDataFrame = new IRDataInstance(i, dataBytes);
                                _irDataCache.Enqueue(irDataFrame);
                            }
                        }
                    }
                }
            }
            
            return dataBytes;
        }

        public void CloseIS3Reader()
        {
            if (_is3Reader != null)
            {
                // After this, the next GetIRData call opens the file again.
                _is3Reader.Close();
                _is3Reader.Dispose();
                _is3Reader = null;
            }
        }

        /// <summary>
        /// Walks backward from frameNumber to the nearest entry of an IR data type: calibration,
        /// thermal data, palettes or still IR/VL. Returns 0 when the map is missing, when
        /// frameNumber is negative or past the end, or when no such entry exists. An entry that is
        /// not a FrameMapEntry_Implementation also stops the walk with 0. Example: if entry 5 is
        /// thermal data and entries 6 to 8 are other types, frame 8 yields 5.
        /// </summary>
        private int getIRIndexFrameNumber(int frameNumber)
        {
            // linear search
            int result = 0;
            var map = GetFrameMap();
            if (map != null && frameNumber < map.Length)
            {
                for (; frameNumber >= 0; --frameNumber)
                {
                    var localFrame = map[frameNumber] as FrameMapEntry_Implementation;
                    if (localFrame != null)
                    {
                        if (localFrame.GetFrameType() == (int)FrameMapEntry.FrameBlockTypes.IrCalibrationData
                            || localFrame.GetFrameType() == (int)FrameMapEntry.FrameBlockTypes.MovieIrThermalData
                            || localFrame.GetFrameType() == (int)FrameMapEntry.FrameBlockTypes.MovieIrMetaColorPalettes
                            || localFrame.GetFrameType() == (int)FrameMapEntry.FrameBlockTypes.StillIrVLIR)
                        {
                            result = frameNumber;
                            break;
                        }
                        // decrement, try again
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the block's byte offset in the file, or 0 when the map is missing, the index is
        /// past its end, or the entry is not a FrameMapEntry_Implementation.
        /// </summary>
        private long getIRDataBlockPosition(int frameNumber)
        {
            long result = 0;
            var map = GetFrameMap();
            if(map != null && frameNumber < map.Length)
            {
                var localFrame = map[frameNumber] as FrameMapEntry_Implementation;
                if(localFrame != null)
                {
                    var pos = localFrame.GetBlockPositionInMKVFile();
                    result = pos;
                }
            }

            return result;
        }

        /// <summary>
        /// The map is read from SourceData on every call rather than stored, so each position
        /// lookup in the decode loop repeats both dictionary lookups. Returns null if either key is
        /// absent.
        /// </summary>
        public FrameMapEntry[] GetFrameMap()
        {
            FrameMapEntry[] archive = null;

            if (SourceData.ContainsKey("MovieFrameData"))
            {
                var mfd = (Dictionary<string, object>)SourceData["MovieFrameData"];
                if (mfd.ContainsKey("FrameMap"))
                {
                    archive = (FrameMapEntry[])mfd["FrameMap"];
                }
            }

            return archive;
        }
    }
    #endregion
}
