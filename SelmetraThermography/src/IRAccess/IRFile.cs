namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A file holding images.
    /// </summary>
    public interface IRFile : IRFile_Base
    {
    }
}
