using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energies of a Gemini (or ComboTool) still image: the pixels each frame's IR.data holds, with
    /// the super-resolution IRx2.data when the frame has one.
    /// </summary>
    public class ImageEnergySource_Gemini_IS2 : ImageEnergySource_Common
    {
        private TI_FAMILY _cameraFamily;

        /// <summary>
        /// True for a still image of a Gemini or ComboTool camera whose first frame holds IR.data.
        /// </summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            if (imageType != ImageTypes.Image2)
            {
                return false;
            }
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(sourceData);
            if (cameraInfo == null
                || (cameraInfo.cameraFamily != TI_FAMILY.TI_FAMILY_GEMINI && cameraInfo.cameraFamily != TI_FAMILY.TI_FAMILY_COMBOTOOL))
            {
                return false;
            }
            Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, sourceData);
            return frameDataset != null && frameDataset.ContainsKey("IR.data");
        }

        /// <summary>An energy source over the frames of the image's dictionary.</summary>
        public static ImageEnergySource_Gemini_IS2 New(string fileName, ImageTypes imageType,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Gemini_IS2()
            {
                FileName = fileName,
                EBTInfo = ebt,
                VLFrameCallback = vlFrameCallback,
                SourceData = sourceData,
                _cameraFamily = DictionaryBufferHelpers.GetCameraInfo(sourceData).cameraFamily,
            };
        }

        /// <summary>
        /// Makes the stored image info of a frame (of every frame in "Images" when frameIndex is -1)
        /// name the calibration range that the header row of the frame's IR.data names.
        /// </summary>
        public static void DoFrameCorrelation(int frameIndex, Dictionary<string, object> sourceData)
        {
            int first = frameIndex;
            int last = frameIndex;
            if (frameIndex == -1)
            {
                first = 0;
                last = ((Dictionary<string, object>)sourceData[ZipFileLoader.GetKeyFor("Images")]).Count - 1;
            }
            for (int i = first; i <= last; i++)
            {
                Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(i, sourceData);
                THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = DictionaryBufferHelpers.GetImageInfo(i, sourceData);
                object irData;
                if (imageInfo != null && frameDataset.TryGetValue("IR.data", out irData) && irData is byte[])
                {
                    IRDataFrame frame = GeminiSingleFrameData.New((byte[])irData, null).GetIRDataFrameForSingleFrame(i);
                    if (frame != null)
                    {
                        imageInfo.calRangeIndex = frame.CalRangeIndex;
                    }
                }
            }
        }

        /// <summary>
        /// The frame read from its IR.data (Gemini: header row and 16-bit pixels, ComboTool: byte
        /// pixels), kept once read; null when the frame holds no IR.data.
        /// </summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            IRDataFrame frame;
            if (!_frameCache.TryGetValue(frameIndex, out frame))
            {
                Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(frameIndex, SourceData);
                object irData = null;
                object irDataX2 = null;
                if (frameDataset == null || !frameDataset.TryGetValue("IR.data", out irData))
                {
                    return null;
                }
                if (_cameraFamily == TI_FAMILY.TI_FAMILY_COMBOTOOL)
                {
                    frame = FrameData_ComboTool.New((byte[])irData).GetIRDataFrameForSingleFrame(frameIndex);
                }
                else
                {
                    frameDataset.TryGetValue("IRx2.data", out irDataX2);
                    frame = GeminiSingleFrameData.New((byte[])irData, (byte[])irDataX2).GetIRDataFrameForSingleFrame(frameIndex);
                }
                _frameCache[frameIndex] = frame;
            }
            return frame;
        }
    }
}
