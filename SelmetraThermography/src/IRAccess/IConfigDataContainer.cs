namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Presentation settings of a marker.
    /// </summary>
    public interface IConfigDataContainer
    {
    }
}
