namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Kind of file a movie was read from.
    /// </summary>
    public enum FILE_TYPE
    {
        /// <summary>No valid movie file.</summary>
        FILE_TYPE_NOTVALID = 0,
        /// <summary>An .IS2 file.</summary>
        FILE_TYPE_IS2 = 1,
        /// <summary>An .IS3 (Matroska) file.</summary>
        FILE_TYPE_IS3 = 2
    }
}
