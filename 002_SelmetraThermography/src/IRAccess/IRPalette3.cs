namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Third generation of the palette interface.
    /// </summary>
    public interface IRPalette3 : IRPalette
    {
    }
}
