namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The movie held by an image.
    /// </summary>
    public interface IRMovie
    {
    }
}
