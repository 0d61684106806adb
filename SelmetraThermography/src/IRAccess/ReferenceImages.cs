namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Reference images stored with an image.
    /// </summary>
    public interface ReferenceImages
    {
    }
}
