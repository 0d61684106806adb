using System;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// A plain base class; its properties are not virtual, so CameraInfo's members hide them rather
    /// than override them.
    /// </summary>
    public class CameraInfo_Interface
    {
        public string CameraSerialNumber { get; set; }
        public bool IsConnected { get; set; }
    }

    public class CameraInfo : CameraInfo_Interface
    {
        private string cameraSerialNumber;
        private bool _isConnected;

        /// <summary>
        /// Starts with an empty serial number so that ToString does not throw on a default
        /// instance.
        /// </summary>
        public CameraInfo()
        {
            this.cameraSerialNumber = string.Empty;
        }
        public CameraInfo(string cameraSerialNumber)
        {
            this.cameraSerialNumber = cameraSerialNumber;
        }

        /// <summary>
        /// Hides the base property; code that holds the object as CameraInfo_Interface reads the
        /// base field, not this one.
        /// </summary>
        public string CameraSerialNumber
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
        public bool IsConnected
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
            // Throws if the serial number was set to null.
            return "Camera SN: " + this.CameraSerialNumber.ToString() + Environment.NewLine;
        }
    }

}
