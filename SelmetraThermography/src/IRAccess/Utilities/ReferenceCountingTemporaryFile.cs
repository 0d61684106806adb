/*
 * Reserves a unique path in the temp folder with a caller-chosen extension, and deletes any file
 * there once the reference count drops below one. The count starts at 1, AddRef and Release change
 * it under a lock, and Dispose deletes the file without checking the count.
 */
using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    public class ReferenceCountingTemporaryFile : IDisposable
    {
        private int _refCount;

        public static ReferenceCountingTemporaryFile New(string preferredFileExtension)
        {
            return new ReferenceCountingTemporaryFile(preferredFileExtension);
        }

        private string _filepath = string.Empty;

        private ReferenceCountingTemporaryFile(string preferredFileExtension)
        {
            // GetTempFileName creates an empty file to reserve a unique name. That file is deleted
            // at once and only its base name is kept with the new extension, so "tmp1A2B.tmp" with
            // "mkv" becomes "tmp1A2B.mkv" in the same folder.
            _filepath = Path.GetTempFileName();
            File.Delete(_filepath);
            string fullPath = Path.GetDirectoryName(_filepath);
            string filename = Path.GetFileNameWithoutExtension(_filepath) + "." + preferredFileExtension;
            _filepath = Path.Combine(fullPath, filename);
            _refCount = 1;
        }

        public string Filepath => _filepath;

        public bool AddRef()
        {
            lock (this)
            {
                _refCount++;
            }
            return true;
        }

        public bool Release()
        {
            lock (this)
            {
                _refCount--;
                if (_refCount < 1)
                {
                    Dispose();
                }
            }
            return true;
        }

        public void Dispose()
        {
            //  Grab the filepath and reset the internal attribute.
            string tmp = _filepath;
            // From here on Filepath returns an empty string, and any error from the delete is
            // swallowed.
            _filepath = string.Empty;

            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
            }
        }
    } // EOC
}
