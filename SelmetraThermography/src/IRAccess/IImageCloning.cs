namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Makes copies of loaded images.
    /// </summary>
    public interface IImageCloning
    {
    }
}
