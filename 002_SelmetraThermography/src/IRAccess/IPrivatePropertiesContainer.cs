namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Holds private (application-defined) named properties.
    /// </summary>
    public interface IPrivatePropertiesContainer
    {
    }
}
