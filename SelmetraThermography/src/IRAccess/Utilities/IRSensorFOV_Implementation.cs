using System.Drawing;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Field of view of the IR sensor, from the image info of the first frame.
    /// </summary>
    public class IRSensorFOV_Implementation : ISensorFOV
    {
        private THERMAL_IMAGE_INFO_DATA_VGPB _info;

        /// <summary>
        /// Reads the frame layout from the image info.
        /// </summary>
        public IRSensorFOV_Implementation(THERMAL_IMAGE_INFO_DATA_VGPB info)
        {
            _info = info;
        }

        /// <summary>
        /// Where the imaged area starts in the IR data: below the header rows that the frame
        /// carries.
        /// </summary>
        public Point CurrentOffset
        {
            get { return new Point(0, _info.numHeaderRows); }
        }
    }
}
