namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// An object loaded from a file.
    /// </summary>
    public interface IRLoadable
    {
        /// <summary>The file the object was loaded from, or null.</summary>
        IRFile_Base File { get; }
    }
}
