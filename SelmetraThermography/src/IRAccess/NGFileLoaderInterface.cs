using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Reads and writes one file format to and from the dictionary state of an image.
    /// </summary>
    public interface NGFileLoaderInterface
    {
        /// <summary>Reads a file into a dictionary state, or returns null.</summary>
        Dictionary<string, object> Deserialize(string fileName);

        /// <summary>Writes the state of a loaded object to a file.</summary>
        bool Serialize(string fileName, IRLoadable loadable);

        /// <summary>Makes an in-memory copy of the object a file object has loaded.</summary>
        IRLoadable SaveAsRAMFile(IRFileExObject rootObject);

        /// <summary>Releases what a dictionary state holds (temporary files, streams).</summary>
        void DisposeThis(Dictionary<string, object> state);

        /// <summary>Imports an .IRB file into a dictionary state; may change the destination name.</summary>
        Dictionary<string, object> ImportIRBFile(string sourceFileName, ref string destinationFileName);
    }
}
