namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Settings for generating an image's bitmaps.
    /// </summary>
    public interface IIRBitmapGenerationSettings
    {
    }
}
