using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy source of a Phantom movie (.IS3): each IR block of the file holds one frame as the
    /// camera's IR data header and counts (see PhantomSingleFrameDataProvider), stored as
    /// VideoRecorder writes it: uncompressed, or as lossless key and delta frames, which the IS3
    /// reader decodes.
    /// </summary>
    public class ImageEnergySource_Phantom_IS3 : ImageEnergySource_Phantom
    {
        private global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3 _is3Reader;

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
                _vlFrameCallback = vlFrameCallback,
                _is3Reader = global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData),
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

        /// <summary>The decoded IR block of a movie frame (header and counts), or null.</summary>
        public byte[] GetIRData(int movieFrameNumber)
        {
            return _is3Reader.GetIRData(movieFrameNumber);
        }

        /// <summary>
        /// Closes the movie file; the next GetIRData opens it again.
        /// </summary>
        public void CloseIS3Reader()
        {
            _is3Reader.CloseIS3Reader();
        }
    }
}
