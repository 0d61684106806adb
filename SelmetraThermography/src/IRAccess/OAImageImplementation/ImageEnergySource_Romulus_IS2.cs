using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.LegacyIS2;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energies of a still image of the old IS2 format (Romulus, Nemesis and their kin): the
    /// unpacked pixels (P_DATA_V2) each frame's IR.data holds.
    /// </summary>
    public class ImageEnergySource_Romulus_IS2 : ImageEnergySource_Common
    {
        /// <summary>True for a still image whose first frame holds its pixels as P_DATA_V2.</summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            if (imageType != ImageTypes.Image2)
            {
                return false;
            }
            Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, sourceData);
            object irData;
            return frameDataset != null && frameDataset.TryGetValue("IR.data", out irData) && irData is P_DATA_V2;
        }

        /// <summary>An energy source over the frames of the image's dictionary.</summary>
        public static ImageEnergySource_Romulus_IS2 New(string fileName, ImageTypes imageType,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Romulus_IS2()
            {
                FileName = fileName,
                EBTInfo = ebt,
                VLFrameCallback = vlFrameCallback,
                SourceData = sourceData,
            };
        }

        /// <summary>The frame made from its P_DATA_V2, kept once read; null when there is none.</summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            IRDataFrame frame;
            if (!_frameCache.TryGetValue(frameIndex, out frame))
            {
                Dictionary<string, object> frameDataset = DictionaryBufferHelpers.GetDatasetForSingleFrame(frameIndex, SourceData);
                object irData = null;
                if (frameDataset == null || !frameDataset.TryGetValue("IR.data", out irData) || !(irData is P_DATA_V2))
                {
                    return null;
                }
                frame = NemesisSingleFrameData.New((P_DATA_V2)irData).GetIRDataFrameForSingleFrame(frameIndex);
                _frameCache[frameIndex] = frame;
            }
            return frame;
        }

        /// <summary>
        /// Leaves the energies as they are: these images convert counts to degrees by their scale
        /// factor alone, with no emissivity, background or transmission model.
        /// </summary>
        protected override void AdjustEnergyForEBT(int calRangeIndex, ref int[,] energies, EmissivityBGTempTransmission ebtInfo)
        {
        }
    }
}
