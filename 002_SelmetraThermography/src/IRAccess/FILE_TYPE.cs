namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Kind of file a movie was read from.
    /// </summary>
    public enum FILE_TYPE
    {
        /// <summary>No valid movie file.</summary>
        FILE_TYPE_NOTVALID = 0
    }
}
