namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// An image that can hold a movie.
    /// </summary>
    public interface IRMovieObject
    {
    }
}
