namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Holds private (application-defined) named properties.
    /// </summary>
    public interface IPrivatePropertiesContainer
    {
        /// <summary>The value of a named property, or an empty string.</summary>
        string GetPrivateProperty(string propertyIdentifier);

        /// <summary>Stores a named property with the image.</summary>
        void SetPrivateProperty(string propertyName, string propertyValue);
    }
}
