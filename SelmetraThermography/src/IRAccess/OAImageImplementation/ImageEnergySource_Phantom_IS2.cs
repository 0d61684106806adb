using System;
using System.Collections.Generic;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy source of a Phantom still image (.IS2): its one frame is read through the device
    /// SDK from the IRB file that the image holds ("SourceIRBFileName" of its main image).
    /// </summary>
    public class ImageEnergySource_Phantom_IS2 : ImageEnergySource_Phantom
    {
        private IRDataFrame_Phantom _frame = null;

        /// <summary>
        /// True for a still image (Image2) of the Phantom camera family that holds its IRB file.
        /// </summary>
        public static bool CanHandleThis(ImageTypes imageType, Dictionary<string, object> sourceData)
        {
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = (imageType == ImageTypes.Image2 && !sourceData.ContainsKey("MovieFrameData")) ? DictionaryBufferHelpers.GetCameraInfo(sourceData) : null;
            return cameraInfo != null && cameraInfo.cameraFamily == TI_FAMILY.TI_FAMILY_PHANTOM && GetIRBFileName(sourceData) != null;
        }

        /// <summary>
        /// A source over the frame of the image's IRB file; it gives no frame when the file cannot
        /// be read. vlFrameCallback (may be null) gives the visible-light metadata of a frame;
        /// fileName and ebt are not read (see ImageEnergySource_Phantom).
        /// </summary>
        public static ImageEnergySource_Phantom_IS2 New(string fileName, ImageTypes imageType,
            GetControlImageMetaData vlFrameCallback, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            ImageEnergySource_Phantom_IS2 source = new ImageEnergySource_Phantom_IS2 { _vlFrameCallback = vlFrameCallback };

            string irbFileName = GetIRBFileName(sourceData);
            uint lenPreview = 0, lenIR = 0, lenVIS = 0, lenAudio = 0, lenDefinitions = 0, irFrameCount = 0;
            PhantomWrapper.VC_IRB_IRDATA_HEADER header;
            ushort[] pixels;
            if (irbFileName != null
                && PhantomWrapper.IRBW_vc3_irb_get_data_length(irbFileName, ref lenPreview, ref lenIR, ref lenVIS, ref lenAudio, ref lenDefinitions, ref irFrameCount) == PhantomWrapper.VC_RES_OK
                && PhantomWrapper.IRBW_vc_irb_get_irdata16(irbFileName, out header, out pixels, lenIR) == PhantomWrapper.VC_RES_OK
                && pixels != null)
            {
                source._frame = IRDataFrame_Phantom.New();
                source._frame.IrbIRHeader = header;
                source._frame.AllocatePixelData(header.ImgWidth, header.ImgHeight);
                Buffer.BlockCopy(pixels, 0, source._frame.PixelDataInBytes, 0, source._frame.PixelDataInBytes.Length);
            }
            return source;
        }

        /// <summary>
        /// The image's one frame, whatever the index; null when the IRB file could not be read.
        /// </summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            return _frame;
        }

        private static string GetIRBFileName(Dictionary<string, object> sourceData)
        {
            object irbFile = null;
            DictionaryBufferHelpers.GetImagesMainDictionary(sourceData)?.TryGetValue("SourceIRBFileName", out irbFile);
            return (irbFile as TemporaryFileProxy)?.Filename;
        }
    }
}
