namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A file an image is loaded from.
    /// </summary>
    public interface IRFile_Base
    {
        /// <summary>Full path of the file.</summary>
        string FullPath { get; }
    }
}
