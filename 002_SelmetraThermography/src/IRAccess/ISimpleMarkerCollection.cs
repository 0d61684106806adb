namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// The markers of an image, by kind and index.
    /// </summary>
    public interface ISimpleMarkerCollection
    {
    }
}
