namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Pixel values of an image's frames.
    /// </summary>
    public interface ImagePixelValueSource
    {
    }
}
