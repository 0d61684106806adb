using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Picks the energy source for an image from its type and what its dictionary holds.
    /// </summary>
    public class ImageEnergySource_Factory
    {
        /// <summary>
        /// The first file source that can handle the image, tried in this order: Gemini still,
        /// Gemini movie, Phantom still, Phantom movie, old-format still, streaming still, streaming
        /// movie. An image that none of them handles is a live one, taken by the live source of
        /// its camera family (streaming or Phantom); null when there is none.
        /// </summary>
        public static ImageEnergySource New(string fileName, ImageTypes imageType, ref Dictionary<string, object> sourceData,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt)
        {
            if (ImageEnergySource_Gemini_IS2.CanHandleThis(imageType, sourceData))
            {
                return ImageEnergySource_Gemini_IS2.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }
            if (ImageEnergySource_Gemini_IS3.CanHandleThis(imageType, sourceData))
            {
                return ImageEnergySource_Gemini_IS3.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }
            if (ImageEnergySource_Phantom_IS2.CanHandleThis(imageType, sourceData))
            {
                return ImageEnergySource_Phantom_IS2.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }
            if (ImageEnergySource_Phantom_IS3.CanHandleThis(imageType, sourceData))
            {
                return ImageEnergySource_Phantom_IS3.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }
            if (ImageEnergySource_Romulus_IS2.CanHandleThis(imageType, sourceData))
            {
                return ImageEnergySource_Romulus_IS2.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }
            if (ImageEnergySource_Streaming_IS2.CanHandleThis(imageType, sourceData))
            {
                return ImageEnergySource_Streaming_IS2.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }
            if (global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3.CanHandleThis(imageType, sourceData))
            {
                return global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3.New(fileName, imageType, vlFrameCallback, ebt, ref sourceData);
            }

            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(sourceData);
            if (cameraInfo != null && cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_STREAMING)
            {
                return ImageEnergySource_Streaming_Realtime.New(imageType, ebt, ref sourceData);
            }
            if (cameraInfo != null && cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_PHANTOM)
            {
                return ImageEnergySource_Phantom_Realtime.New(imageType, null, ref sourceData);
            }
            return null;
        }
    }
}
