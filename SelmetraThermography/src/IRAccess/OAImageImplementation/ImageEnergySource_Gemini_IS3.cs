using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energies of a Gemini movie (.IS3): each frame is decoded from the file by the IS3 reader
    /// and holds, like a Gemini still image's IR.data, a header row and 16-bit pixels.
    /// </summary>
    public class ImageEnergySource_Gemini_IS3 : ImageEnergySource_Common
    {
        private global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3 _is3Reader;

        /// <summary>
        /// True for a movie of a Gemini camera whose source data carries "MovieFrameData".
        /// </summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            if (imageType != ImageTypes.VideoEmbedded)
            {
                return false;
            }
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(sourceData);
            return cameraInfo != null && cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_GEMINI
                && sourceData.ContainsKey("MovieFrameData");
        }

        /// <summary>An energy source over the frames of the movie file.</summary>
        public static ImageEnergySource_Gemini_IS3 New(string fileName, ImageTypes imageType,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Gemini_IS3()
            {
                FileName = fileName,
                EBTInfo = ebt,
                VLFrameCallback = vlFrameCallback,
                SourceData = sourceData,
                _is3Reader = global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData),
            };
        }

        /// <summary>The decoded bytes of a movie frame.</summary>
        public byte[] GetIRData(int movieFrameNumber)
        {
            return _is3Reader.GetIRData(movieFrameNumber);
        }

        /// <summary>Closes the movie file; the next read opens it again.</summary>
        public void CloseIS3Reader()
        {
            _is3Reader.CloseIS3Reader();
        }

        /// <summary>The frame decoded from the movie, or null when it cannot be read.</summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            byte[] irData = GetIRData(frameIndex);
            if (irData == null)
            {
                return null;
            }
            return GeminiSingleFrameData.New(irData, null).GetIRDataFrameForSingleFrame(frameIndex);
        }
    }
}
