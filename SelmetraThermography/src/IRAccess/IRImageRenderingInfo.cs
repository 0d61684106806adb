namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// What a renderer needs to know of an image or a live camera: its EBT values, camera,
    /// picture-in-picture mode and IR blending level.
    /// </summary>
    public interface IRImageRenderingInfo
    {
        /// <summary>Emissivity, background temperature and transmission in force.</summary>
        EmissivityBGTempTransmission EBT { get; }

        /// <summary>The camera that took the image, or null.</summary>
        IRCameraInfo CameraInfo { get; }

        /// <summary>True when the image is shown picture-in-picture.</summary>
        bool PIPMode { get; }

        /// <summary>Opacity of the IR image over the visible-light image (0..255).</summary>
        int BlendingLevel { get; set; }

        /// <summary>True when the image can be shown picture-in-picture.</summary>
        bool IsPIPModeSupported { get; }
    }
}
