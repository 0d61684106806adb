namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Which frame the overlays of a movie are taken from.
    /// </summary>
    public enum OverlayFrameChoice
    {
    }
}
