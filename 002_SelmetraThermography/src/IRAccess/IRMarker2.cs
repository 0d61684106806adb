namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Second generation of the marker interface.
    /// </summary>
    public interface IRMarker2 : IRMarker
    {
    }
}
