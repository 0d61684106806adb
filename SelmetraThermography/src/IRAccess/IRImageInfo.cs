using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Sensor properties of an image.
    /// </summary>
    public interface IRImageInfo
    {
        /// <summary>Family of the camera that took the image.</summary>
        IR_CAMERA_FAMILY IRCameraFamily { get; }

        /// <summary>Size of the IR sensor of the camera model.</summary>
        Size ModelIRSensorSize { get; }
    }
}
