namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// One overlay frame of a movie.
    /// </summary>
    public interface IImageFrame
    {
    }
}
