using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// The file an image was loaded from and the flags it was opened with.
    /// </summary>
    public class ImageSourceDescriptor
    {
        private string _fileName;
        private int _openFlags;

        /// <summary>
        /// Describes fileName (which may be empty for an image that has no file yet).
        /// </summary>
        public ImageSourceDescriptor(string fileName, int openFlags)
        {
            _fileName = fileName ?? string.Empty;
            _openFlags = openFlags;
        }

        /// <summary>
        /// File name with extension, without the folder.
        /// </summary>
        public string Name
        {
            get { return Path.GetFileName(_fileName); }
        }

        /// <summary>
        /// File name without folder and extension.
        /// </summary>
        public string NameWithoutExtension
        {
            get { return Path.GetFileNameWithoutExtension(_fileName); }
        }

        /// <summary>
        /// Absolute path of the file; empty when there is none.
        /// </summary>
        public string FullPath
        {
            get { return (_fileName.Length == 0) ? _fileName : Path.GetFullPath(_fileName); }
        }

        /// <summary>
        /// Whether the file carries the read-only attribute.
        /// </summary>
        public bool IsReadOnly
        {
            get { return File.Exists(_fileName) && ((File.GetAttributes(_fileName) & FileAttributes.ReadOnly) != 0); }
        }

        /// <summary>
        /// Whether the file lies on a drive that cannot be written (an optical disc).
        /// </summary>
        public bool IsOnReadOnlyMedia
        {
            get
            {
                try
                {
                    return new DriveInfo(Path.GetPathRoot(FullPath)).DriveType == DriveType.CDRom;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The flags the image was opened with.
        /// </summary>
        public int OpenFlags
        {
            get { return _openFlags; }
        }
    }
}
