/*
 * Holds records of discovered cameras. GEVCamera copies the serial number and user-defined name
 * from a GenICam discovered device, stamps its local creation time and starts disconnected.
 * SsdpDevice is a plain record of a location, serial, channel, time stamp and native handle.
 */
using System;
using Selmetra.Thermography.GigE;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class GEVCamera
    {
        public bool IsConnected { get; set; }

        public string UserDefinedName { get; set; }

        public string CameraSerial { get; set; }

        public DateTime TimeStamp { get; set; }

        public GenICam_DiscoveredDevice Device { get; set; }

        public GEVCamera(GenICam_DiscoveredDevice device)
        {
            Device = device;
            CameraSerial = device.DiscoveryInfo.SerialNumber;
            TimeStamp = System.DateTime.Now;
            UserDefinedName = device.DiscoveryInfo.UserDefinedName;
            IsConnected = false;
        }

        /// <summary>
        /// A record is valid only while it is under 5 s old by the local clock: 4.9 s old gives
        /// true, 5.0 s gives false. Nothing here refreshes TimeStamp.
        /// </summary>
        public bool IsValid()
        {
            TimeSpan age = System.DateTime.Now.Subtract(this.TimeStamp);
            TimeSpan validRange = TimeSpan.FromSeconds(5);

            return age < validRange;
        }
    }
    public class SsdpDevice
    {
        public string Location { get; set; }
        public string CameraSerial { get; set; }
        public CameraCommChannel CommChannel { get; set; }
        public DateTime TimeStamp { get; set; }
        public IntPtr CameraHandle { get; set; }
    }
}
