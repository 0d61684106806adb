namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Second generation of the private properties container.
    /// </summary>
    public interface IPrivatePropertiesContainer2 : IPrivatePropertiesContainer
    {
    }
}
