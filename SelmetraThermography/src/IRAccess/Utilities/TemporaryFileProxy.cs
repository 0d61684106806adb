using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// This class was created as an example of reference counting a
    /// file on disk that is to be deleted when the last reference
    /// is released.
    /// </summary>
    public class TemporaryFileProxy : IDisposable
    {
        /// <summary>
        /// Starts at zero. New adds the first reference, so a proxy handed out by New always holds
        /// one.
        /// </summary>
        private int _referenceCount = 0;

        private string _filename = string.Empty;

        private TemporaryFileProxy(string filename)
        {
            _filename = filename;
        }

        public void Dispose()
        {
            lock (this)
            {
                // The file is deleted only when no references remain. With any outstanding
                // reference Dispose throws instead.
                if (_referenceCount == 0)
                {
                    try
                    {
                        File.Delete(_filename);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // The name is cleared even when the delete failed, so nothing retries the
                        // deletion later.
                        _filename = string.Empty;
                    }
                }
                else
                {
                    // Who did not release the reference they've been loaned?
                    throw new Exception("Error: attempting to Dispose() a temporary file with " + _referenceCount + " outstanding references.");
                }
            }
        }

        /// <summary>
        /// Create a temporary proxy.  Optionally specify a specific filename.
        /// </summary>
        public static TemporaryFileProxy New(string filename = null)
        {
            // if the caller has requested a specific filename, then delete it and use it
            // if the file doesn't already exist, then the deletion attempt will fail with an exception
            // we wrap the delete in a try/catch block because if we don't do it, we may end up with a 0 byte
            // file on the system that the writer has to deal with
            if (!string.IsNullOrEmpty(filename))
            {
                // An existing file at the requested name is removed so the writer starts with
                // nothing there. If the delete fails it is ignored and the file stays.
                if (File.Exists(filename))
                {
                    try
                    {
                        File.Delete(filename);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // create a temporary filename
                filename = Path.GetTempFileName();

                // Windows requires the existence of the file, but we don't want that
                // so delete it to make FFMpeg happy...
                File.Delete(filename);
            }


            // The caller receives the proxy with a count of one and owns that reference.
            TemporaryFileProxy tfp = new TemporaryFileProxy(filename);
            return tfp.AddReference();
        }

        /// <summary>
        /// Access the temporary filename if this reference is still valid.
        /// </summary>
        public string Filename
        {
            get
            {
                // A count of zero means fully released, and reading the name after that throws.
                if (_referenceCount > 0) // zero is released...
                {
                    return _filename;
                }
                else
                {
                    throw new Exception("Error: attempting to use a temporary file that has been dereferenced too many times.");

                }
            }
        }

        /// <summary>
        /// Add a new reference to the temporary file; this is typically called
        /// when the user wants to have shared ownership of the file with a 
        /// reference to the TemporaryFileProxy object controling its lifetime.
        /// </summary>
        public TemporaryFileProxy AddReference()
        {
            // Returns the same instance so a caller can hand out a share as proxy.AddReference().
            lock (this)
            {
                _referenceCount++;
            }
            return this;
        }

        /// <summary>
        /// Release access to the internally managed temporary filename.  When the last
        /// reference to this temporary file is released, the file is physically deleted.
        /// </summary>
        /// <returns>If the return value is null, then the client must stop accessing the
        /// TemporaryFileProxy object and must not attempt to dispose of it.  If the client
        /// is the final referencer, then the temporary file is removed.  A null return 
        /// value is a notification of object death.</returns>
        public TemporaryFileProxy ReleaseReference()
        {
            lock (this)
            {
                // Reaching zero deletes the file and clears the name. Going below zero throws, but
                // the count stays decremented.
                _referenceCount--;

                if (0 == _referenceCount)
                {
                    try
                    {
                        File.Delete(_filename);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        _filename = string.Empty;
                    }
                }
                else
                {
                    // This should never happen...
                    if (0 > _referenceCount)
                    {
                        throw new Exception("Error: attempting to release reference to a temporary file too many times.");

                    }
                }
            }

            // Help the system to recover the proxy object faster.
            if (0 == _referenceCount)
                return null;
            else
                return this;
        }
    } // EOC
}
