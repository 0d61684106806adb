using System;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The camera that took an image.
    /// </summary>
    public interface IRCameraInfo
    {
        /// <summary>Size of the IR sensor.</summary>
        Size IRSensorSize { get; }

        /// <summary>Size of the visible-light sensor, (-1, -1) when there is none.</summary>
        Size VLSensorSize { get; }

        /// <summary>Model name.</summary>
        string ModelName { get; }

        /// <summary>Serial number.</summary>
        string SerialNumber { get; }

        /// <summary>Camera family.</summary>
        IR_CAMERA_FAMILY IRCameraFamily { get; }

        /// <summary>Date of the last calibration.</summary>
        DateTime CalibrationDate { get; }

        /// <summary>Description of an add-on lens.</summary>
        string AddOnIRLensDescription { get; }

        /// <summary>Serial number of an add-on lens.</summary>
        string AddOnIRLensSerialNumber { get; }
    }
}
