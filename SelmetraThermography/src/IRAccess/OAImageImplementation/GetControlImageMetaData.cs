using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gives the visible-light (control image) metadata of the frame of the given index.
    /// </summary>
    public delegate VL_IMAGE_METADATA_VGPB GetControlImageMetaData(int frameIndex);
}
