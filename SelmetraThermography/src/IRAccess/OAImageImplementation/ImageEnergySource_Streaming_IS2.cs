using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energies of a still image of a streaming camera: the pixels the frame's IR.data holds,
    /// read with the header stored beside them as "Streaming.Header".
    /// </summary>
    public class ImageEnergySource_Streaming_IS2 : ImageEnergySource_Streaming
    {
        private const string _headerKey = "Streaming.Header";

        /// <summary>
        /// True for a still image of a streaming camera whose first frame holds IR.data and its
        /// header.
        /// </summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            if (imageType != ImageTypes.Image2)
            {
                return false;
            }
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(sourceData);
            if (cameraInfo == null || cameraInfo.cameraFamily != TI_FAMILY.TI_FAMILY_STREAMING)
            {
                return false;
            }
            Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, sourceData);
            return frameDataset != null && frameDataset.ContainsKey("IR.data") && frameDataset.ContainsKey(_headerKey);
        }

        /// <summary>An energy source over the frames of the image's dictionary.</summary>
        public static ImageEnergySource_Streaming_IS2 New(string fileName, ImageTypes imageType,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Streaming_IS2()
            {
                FileName = fileName,
                EBTInfo = ebt,
                VLFrameCallback = vlFrameCallback,
                SourceData = sourceData,
            };
        }

        /// <summary>
        /// The frame read from its IR.data and header (held as bytes once saved, as the header
        /// itself before), kept once read; null when it cannot be read.
        /// </summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            IRDataFrame frame;
            if (!_frameCache.TryGetValue(frameIndex, out frame))
            {
                Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(frameIndex, SourceData);
                object irData = null;
                object header = null;
                if (frameDataset == null || !frameDataset.TryGetValue("IR.data", out irData) || !frameDataset.TryGetValue(_headerKey, out header))
                {
                    return null;
                }
                if (header is StreamingHeaderHandler.StreamingHeader)
                {
                    StreamingHeaderHandler.StreamingHeader irHeader = (StreamingHeaderHandler.StreamingHeader)header;
                    frame = IRDataFrame_Streaming.New(frameIndex, irHeader.timestamp, irHeader, (byte[])irData);
                }
                else
                {
                    frame = StreamingSingleFrameDataProvider.New((byte[])irData, (byte[])header).GetIRDataFrameForSingleFrame(frameIndex);
                }
                _frameCache[frameIndex] = frame;
            }
            return frame;
        }
    }
}
