using System.Drawing;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Field of view of the IR image on the visible-light picture, from the VL metadata.
    /// </summary>
    public class VLSensorFOV_Implementation : ISensorFOV
    {
        private IRImageRenderingInfo _image;
        private VL_IMAGE_METADATA_VGPB _vlMetaData;

        /// <summary>
        /// Keeps the image (for its PIP mode) and the VL metadata of its first frame.
        /// </summary>
        public VLSensorFOV_Implementation(IRImg image, IR_CAMERA_FAMILY cameraFamily, VL_IMAGE_METADATA_VGPB vlMetaData)
        {
            _image = image;
            _vlMetaData = vlMetaData;
        }

        /// <summary>
        /// Top-left corner of the IR field of view on the VL picture: the PIP window's while the
        /// image is in PIP mode and the file has one (negative values mark none), else the
        /// full-screen window's.
        /// </summary>
        public Point CurrentOffset
        {
            get
            {
                if ((_image != null) && _image.PIPMode && (_vlMetaData.pipModeFOVWindowX >= 0) && (_vlMetaData.pipModeFOVWindowY >= 0))
                {
                    return new Point(_vlMetaData.pipModeFOVWindowX, _vlMetaData.pipModeFOVWindowY);
                }
                return new Point(_vlMetaData.fsModeFOVWindowX, _vlMetaData.fsModeFOVWindowY);
            }
        }
    }
}
