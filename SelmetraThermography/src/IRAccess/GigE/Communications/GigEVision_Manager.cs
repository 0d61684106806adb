/*
 * Wraps the static discovery, control-channel and stream-channel agents behind an instance
 * interface. Discovered devices are filtered to those whose manufacturer name contains Selmetra. A
 * control channel is created and found again by host address. Stream channels are opened through
 * that control channel, after the camera IP has been matched against the discovery list. Because
 * the agents keep static tables, every manager instance sees and changes the same channels, and
 * Dispose stops all three agents for the whole process.
 */
using System;
using System.Collections.ObjectModel;
using Selmetra.Thermography.GigE;
using Selmetra.Thermography.IRAccess.Streaming;

namespace IRAccess.GigE.Communications
{
    internal class GigEVision_Manager : IGigEVisionCommunicator, IDisposable
    {
        public bool StartDiscovery()
        {
            return GigEVision_DiscoveryAgent.StartThreads();
        }

        public bool StopDiscovery()
        {
            return GigEVision_DiscoveryAgent.StopThreads();
        }

        public Collection<GEVCamera> AvailableDevices()
        {
            var temp = new Collection<GEVCamera>();

            foreach (var device in GigEVision_DiscoveryAgent.AvailableGigEVisionDevices.Values)
            {
                // Only devices whose manufacturer name contains "Selmetra" and that report a
                // current IP are returned; other vendors' cameras stay in the discovery list but
                // are hidden here.
                if (device.DiscoveryInfo.ManufacturerName.Contains("Selmetra") && device.DiscoveryInfo.currentIP != null)
                {
                    // A new GEVCamera wrapper is built on every call, so two calls return distinct
                    // objects for the same discovered device.
                    var geviDev = new GEVCamera(device);
                    temp.Add(geviDev);
                }
            }

            return temp;
        }

        public GigEVision_ControlChannelListener CreateControlChannel(GEVCamera device)
        {
            // The listener is stored under the host address, not the camera address, so a second
            // camera reached through the same host address replaces the first camera's entry; the
            // listener is then fetched back by that key.
            GigEVision_ControlChannelAgent.CreateCameraConnection(device.Device.HostAddress, device.Device.DiscoveryInfo.DeviceIp);
            return GigEVision_ControlChannelAgent.GetListener(device.Device.HostAddress);
        }

        public GigEVision_ControlChannelListener CreateControlChannel(string hostAddr, string cameraAddr)
        {
            GigEVision_ControlChannelAgent.CreateCameraConnection(hostAddr, cameraAddr);
            return GigEVision_ControlChannelAgent.GetListener(hostAddr);
        }

        public GigEVision_ControlChannelListener GetControlChannel(GEVCamera device)
        {
            return GigEVision_ControlChannelAgent.GetListener(device.Device.HostAddress);
        }

        public GigEVision_ControlChannelListener GetControlChannel(string hostAddr)
        {
            return GigEVision_ControlChannelAgent.GetListener(hostAddr);
        }

        public bool CloseControlChannel(string hostAddr)
        {
            GigEVision_ControlChannelAgent.CloseCameraConnection(hostAddr);

            // Returns true when no listener remains under the key after closing, which also holds
            // when none existed beforehand.
            if (GigEVision_ControlChannelAgent.GetListener(hostAddr) == null)
            {
                return true;
            }
            return false;
        }

        public bool CloseControlChannel(GigEVision_ControlChannelListener controlChannelListener)
        {
            // The key is read from the listener itself, so whatever listener is currently stored
            // under that host address is the one removed and closed.
            string hostAddr = controlChannelListener.GigEVision_Host_IPAddress;

            GigEVision_ControlChannelAgent.CloseCameraConnection(hostAddr);

            if (GigEVision_ControlChannelAgent.GetListener(hostAddr)  == null)
            {
                return true;
            }
            return false;
        }

        public System.Collections.Concurrent.ConcurrentDictionary<string, GigEVision_ControlChannelListener> GenICam_ControlChannel_ListenerList
        {
            get
            {
                return GigEVision_ControlChannelAgent.GigEVisionControlChannelListenerList;
            }
        }

        public GigEVision_StreamChannelListener CreateStreamChannel(GEVCamera device)
        {
            // Flags stay zero, the same value the other overloads pass to OpenStreamChannel.
            int flags = 0;

            GigEVision_ControlChannelListener controlChannel = GetControlChannel(device);
            // Yields null when no control channel is stored for the device's host address, so
            // CreateControlChannel must be called first.
            if (controlChannel != null)
            {
                return controlChannel.OpenStreamChannel(device.Device, flags);
            }

            return null;
        }

        public GigEVision_StreamChannelListener CreateStreamChannel(string hostAddr, string cameraAddr)
        {
            GigEVision_ControlChannelListener controlChannel = GetControlChannel(hostAddr);
            if (controlChannel != null)
            {
                // The first discovered Selmetra device whose IP equals cameraAddr is used;
                // cameraAddr is not compared with the camera the control channel was opened to,
                // and no match yields null.
                foreach (var device in GigEVision_DiscoveryAgent.AvailableGigEVisionDevices.Values)
                {
                    if (device.DiscoveryInfo.ManufacturerName.Contains("Selmetra"))
                    {
                        if (device.DiscoveryInfo.DeviceIp == cameraAddr)
                        {
                            return controlChannel.OpenStreamChannel(device, 0);
                        }
                    }
                }
            }

            return null;
        }

        public GigEVision_StreamChannelListener CreateStreamChannel(GigEVision_ControlChannelListener ccl)
        {
            if (ccl != null)
            {
                foreach (var device in GigEVision_DiscoveryAgent.AvailableGigEVisionDevices.Values)
                {
                    if (device.DiscoveryInfo.ManufacturerName.Contains("Selmetra"))
                    {
                        // Here the camera IP comes from the control channel, so the stream opens
                        // to the camera that channel controls; with no matching discovered device
                        // the result is null.
                        if (device.DiscoveryInfo.DeviceIp == ccl.GigEVision_ConnectedCamera_IPAddress)
                        {
                            return ccl.OpenStreamChannel(device, 0);
                        }
                    }
                }
            }

            return null;
        }

        public GigEVision_StreamChannelListener GetStreamChannel(GEVCamera device)
        {
            // Stream listeners are also keyed by host address, so the lookup uses the device's
            // host address rather than its IP.
            return GigEVision_StreamChannelAgent.GetListener(device.Device.HostAddress);
        }

        public GigEVision_StreamChannelListener GetStreamChannel(string hostAddr)
        {
            return GigEVision_StreamChannelAgent.GetListener(hostAddr);
        }

        public bool CloseStreamChannel(string hostAddr)
        {
            return GigEVision_StreamChannelAgent.CloseCameraConnection(hostAddr);
        }

        public bool CloseStreamChannel(GigEVision_StreamChannelListener streamChannelListener)
        {
            // The listener is closed by its host address key, the same rule the control-channel
            // overloads follow.
            return GigEVision_StreamChannelAgent.CloseCameraConnection(streamChannelListener.GigEVision_Host_IPAddress);
        }

        public System.Collections.Concurrent.ConcurrentDictionary<string, GigEVision_StreamChannelListener> GenICam_StreamChannel_ListenerList
        {
            get
            {
                return GigEVision_StreamChannelAgent.GigEVisionStreamChannelListenerList;
            }
        }

        public void Dispose()
        {
            // stop threads from listening for discovery
            // close stream channels
            GigEVision_DiscoveryAgent.StopThreads();
            GigEVision_StreamChannelAgent.StopThreads();
            GigEVision_ControlChannelAgent.StopThreads();
        }
    }
}
