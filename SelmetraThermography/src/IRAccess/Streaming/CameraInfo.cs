/*
 * Keeps a camera's serial number and connection flag in private fields behind the overridden
 * properties, and ToString formats the serial number as one line of text.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// A plain base class; CameraInfo overrides its properties, so callers holding the base read
    /// CameraInfo's values.
    /// </summary>
    public class CameraInfo_Interface
    {
        public virtual string CameraSerialNumber { get; set; }
        public virtual bool IsConnected { get; set; }
    }

    public class CameraInfo : CameraInfo_Interface
    {
        private string cameraSerialNumber;
        private bool _isConnected;

        /// <summary>
        /// Starts the serial as an empty string so that ToString works on a default instance;
        /// IsConnected starts false in both constructors.
        /// </summary>
        public CameraInfo()
        {
            this.cameraSerialNumber = string.Empty;
        }
        public CameraInfo(string cameraSerialNumber)
        {
            this.cameraSerialNumber = cameraSerialNumber;
        }

        public override string CameraSerialNumber
        {
            get
            {
                return this.cameraSerialNumber;
            }
            set
            {
                this.cameraSerialNumber = value;
            }
        }
        public override bool IsConnected
        {
            get
            {
                return this._isConnected;
            }
            set
            {
                this._isConnected = value;
            }
        }

        public override string ToString()
        {
            // A null serial, passed to the second constructor or set later, makes this throw
            // NullReferenceException; otherwise the text ends with a newline.
            return "Camera SN: " + this.CameraSerialNumber.ToString() + Environment.NewLine;
        }
    }

}
