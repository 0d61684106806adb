namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// A file in the .IS2/.IS3 formats, with its name and access state.
    /// </summary>
    public interface IRFileEx : IRFile
    {
        /// <summary>File name with extension, without folder.</summary>
        string Name { get; }

        /// <summary>File name without extension and folder.</summary>
        string NameWithoutExtension { get; }

        /// <summary>True when the file cannot be written.</summary>
        bool IsReadOnly { get; }

        /// <summary>True when the file lies on read-only media.</summary>
        bool IsOnReadOnlyMedia { get; }

        /// <summary>Flags the file was opened with.</summary>
        int OpenFlags { get; }
    }
}
