namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// One visible-light frame.
    /// </summary>
    public interface VisibleDataFrame
    {
    }
}
