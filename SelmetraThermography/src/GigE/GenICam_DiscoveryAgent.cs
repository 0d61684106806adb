using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Selmetra.Thermography.GigE
{
    /// <summary>
    /// Keeps one discovery listener per local IPv4 adapter. A 2 s timer rescans adapters, drops
    /// devices not seen for 6 s, and sends search requests to DiscoveryAddress.
    /// </summary>
    public class GenICam_DiscoveryAgent
    {

        private static bool _stopRequested = false;
        private static Timer _checkAvailableCamerasTimer;
        /// <summary>
        /// In seconds. With 2 s between searches, a device is dropped after missing about three
        /// rounds.
        /// </summary>
        private const int ExpiredEntryTime = 6;
        private const int TimerInterval = 2000;

        /// <summary>
        /// Holds a list of GenICam_DiscoveryListener objects - one per interface
        /// </summary>
        static private List<GenICam_DiscoveryListener> _GenICam_Discovery_ListenerList = new List<GenICam_DiscoveryListener>();


        static private ConcurrentDictionary<string, GenICam_DiscoveredDevice> _availableGenICamDevices = new ConcurrentDictionary<string, GenICam_DiscoveredDevice>();

        /// <summary>
        /// Dictionary of the GigE devices we have found so far.  
        /// </summary>
        public static ConcurrentDictionary<string, GenICam_DiscoveredDevice> AvailableGenICamDevices
        {
            get { return _availableGenICamDevices; }
            // The setter replaces the shared dictionary for every user of this static state.
            set { _availableGenICamDevices = value; }
        }

        /// <summary>
        /// Where search requests go: the limited broadcast 255.255.255.255 unless a host sets
        /// another address before discovery starts (one camera, or a stand-in camera on this
        /// machine). A loopback address makes discovery listen on loopback only, so nothing is
        /// sent to the network.
        /// </summary>
        public static IPAddress DiscoveryAddress { get; set; } = IPAddress.Broadcast;

        public GenICam_DiscoveryAgent()
        {
            _stopRequested = false;
            CreateListenerThreads();
            _checkAvailableCamerasTimer = new Timer(CheckAvailableCamerasTimerEventProcessor, null, 0, TimerInterval);
        }
        
        /// <summary>
        /// Tells all DiscoveryClients to stop
        /// </summary>
        public static void StopThreads()
        {
            _stopRequested = true;
            lock (_GenICam_Discovery_ListenerList)
            {
                foreach (GenICam_DiscoveryListener device in _GenICam_Discovery_ListenerList)
                {
                    if (device != null)
                    {
                        device.StopThread();
                    }
                }
                // The list is emptied after stopping, so a later CreateListenerThreads would start
                // fresh listeners. The stop flag blocks the timer from doing so.
                _GenICam_Discovery_ListenerList.Clear();
            }
        }

        /// <summary>
        /// Handle timed events. 
        /// </summary>
        private static void CheckAvailableCamerasTimerEventProcessor(Object myObject)
        {
            if (_stopRequested)
            {
                return;
            }

            var currentPriority = Thread.CurrentThread.Priority;
            // Discovery work runs at lowest priority so it does not compete with streaming. The
            // old priority is restored on the pooled thread afterwards.
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            Thread.Sleep(10);

            try
            {
                // This timer is also checking to see if the network adapter configurations have changed, and if new threads need to be added.
                CreateListenerThreads();
                DateTime timeNow = DateTime.Now;
                foreach (GenICam_DiscoveredDevice device in AvailableGenICamDevices.Values)
                {
                    // The dictionary is keyed by camera serial, so removal uses the serial, not
                    // the address.
                    if ((timeNow - device.TimeStamp).TotalSeconds > ExpiredEntryTime)
                    {
                        GenICam_DiscoveredDevice discard;
                        AvailableGenICamDevices.TryRemove(device.CameraSerial, out discard);
                    }

                }

                lock (_GenICam_Discovery_ListenerList)
                {
                    foreach (GenICam_DiscoveryListener device in _GenICam_Discovery_ListenerList)
                    {
                        if (device != null)
                        {
                            device.SendGenICamSearchRequest();
                        }
                    }
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // The remote host refused the connection.  This happens while a camera reboots.
            }
            catch (Exception ex)
            {
                // Continue to the timer as needed.
            }

            Thread.CurrentThread.Priority = currentPriority;

        }

        /// <summary>
        /// Infrastructure to allow for dynamic configuration changes.  A timer thread calls into here to check adapter configurations.
        /// </summary>
        private static void CreateListenerThreads()
        {
            // The host adapter query occurs here, we create a thread per adapter.

            foreach (IPAddress adapterAddress in GetListofLocalNetworkAddresses())
            {
               string adapterAddresString = adapterAddress.ToString();
                bool newAddress = false;
                lock (_GenICam_Discovery_ListenerList)
                {
                    foreach (GenICam_DiscoveryListener _client in _GenICam_Discovery_ListenerList)
                    {
                        if (_client.GenICam_Discovery_CameraIPAddress != null && string.Compare(_client.GenICam_Discovery_CameraIPAddress, adapterAddresString, StringComparison.Ordinal) == 0)
                        {
                            // The flag is set when the adapter already has a listener, which skips
                            // creating one.
                            newAddress = true; //already in our list
                            break;
                        }
                    }
                }
                if (!newAddress)
                {
                    try
                    {
                        GenICam_DiscoveryListener listener = new GenICam_DiscoveryListener(adapterAddresString);

                        lock (_GenICam_Discovery_ListenerList)
                        {
                            _GenICam_Discovery_ListenerList.Add(listener);
                        }

                        Thread thread = new Thread(() => listener.StartListening_Async());
                        thread.Name = "GigEVision.GenICam_DiscoveryAgent.ListenerThread(" + adapterAddresString + ")";
                        thread.Start();
                        while (!thread.IsAlive)
                            Thread.Sleep(2);

                    }
                    catch (System.Exception ex)
                    {
                        // Thread creation problems are not fatal, the thread timer will try again.
                        // Simply swallow the exceptions here.
                    }
                }
            }
        }

        /// <summary>
        /// Returns IPv4 addresses of adapters that are up. An adapter with the camera DNS suffix
        /// gives only its DHCP addresses. Other Ethernet adapters give all their IPv4 addresses.
        /// Nothing is deduplicated.
        /// </summary>
        public static List<IPAddress> GetListofLocalNetworkAddresses()
        {
            List<IPAddress> ret = new List<IPAddress>();
            // The adapter scan below leaves loopback out, so discovery pointed at this machine
            // listens on 127.0.0.1 alone.
            if (IPAddress.IsLoopback(DiscoveryAddress))
            {
                ret.Add(IPAddress.Loopback);
                return ret;
            }

            try
            {

                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (networkInterfaces == null || networkInterfaces.Length < 1)
                {
                    return ret; // empty list.
                }

                // Get a list of IP Addresses associated with this computer
                foreach (NetworkInterface netInterface in networkInterfaces)
                {
                    bool foundCameraMasterAddress = false;
                    IPInterfaceProperties properties = netInterface.GetIPProperties();
                    IPInterfaceProperties ipProps = netInterface.GetIPProperties();

                    if (OperationalStatus.Up == netInterface.OperationalStatus)
                    {
                        try
                        {
                            IPv4InterfaceProperties ipv4 = netInterface.GetIPProperties().GetIPv4Properties();
                            if (ipv4 == null)
                            {
                                // Adapters without IPv4 properties, or whose query throws, are
                                // skipped.
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }

                        if (!foundCameraMasterAddress)
                        {
                            if (ipProps.DnsSuffix.Contains("thermography.selmetra.local"))
                            {
                                foreach (UnicastIPAddressInformation address in ipProps.UnicastAddresses)
                                {
                                    // This branch does not filter by address family, so a DHCP
                                    // IPv6 address could be added too.
                                    if (address.PrefixOrigin == PrefixOrigin.Dhcp)
                                    {
                                        IPAddress dhcpAdapterAddress = new IPAddress(address.Address.GetAddressBytes());
                                        ret.Add(dhcpAdapterAddress);
                                        foundCameraMasterAddress = true;
                                    }
                                }
                            }
                        }

                        if (!foundCameraMasterAddress)
                        {
                            if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                 netInterface.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                            {
                                foreach (UnicastIPAddressInformation unicastInfo in ipProps.UnicastAddresses)
                                {
                                    IPv4InterfaceProperties v4props = netInterface.GetIPProperties().GetIPv4Properties();
                                    if (v4props != null)
                                    {
                                        if (AddressFamily.InterNetwork == unicastInfo.Address.AddressFamily)
                                        {
                                            IPAddress dhcpAdapterAddress = new IPAddress(unicastInfo.Address.GetAddressBytes());
                                            ret.Add(dhcpAdapterAddress);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.NullReferenceException ex)
            {
                // This call will throw a NullReferenceException when the network connection is down. Ignore it.
            }
            return ret;
        }

        /// <summary>
        /// Only an exact string match counts. forceCommunicationCheck is not used.
        /// </summary>
        public static bool IsSelmetraCameraDhcpServerAddress(string ipAddress, bool forceCommunicationCheck)
        {
            bool retVal = string.Compare(ipAddress.ToUpper(), "172.31.32.33", StringComparison.Ordinal) == 0;

            return retVal;
        }
        /// <summary>
        /// Treats the camera as reachable if its HTTP settings endpoint answers with text
        /// containing BTMode. Up to four tries, each with a 1 s timeout.
        /// </summary>
        public static bool IsCameraConnected(GenICam_DiscoveredDevice deviceRecord)
        {
            bool retVal = false;

            // Query the BTMode setting, up to 4 times before failing for good.
            for (int tries = 4; tries > 0; tries--)
            {
                try
                {
                    IPAddress ipAddress = new IPAddress(deviceRecord.DiscoveryInfo.currentIP);

                    HttpWebRequest req;
                    req = (HttpWebRequest)System.Net.WebRequest.Create(@"http://" + ipAddress + @"/camera/settings?setting=BTMode");
                    req.ProtocolVersion = HttpVersion.Version10;
                    req.Method = "GET";
                    req.Timeout = 1000; //millis, but ok to miss if it takes too long.
                    string response = SendHttpRequestAndReceiveTextResponse(req);
                    // Failed or timed-out requests give an empty string, so they count as a miss
                    // and the loop tries again.
                    if (response.Contains("BTMode"))
                    {
                       retVal = true;
                       break;
                    }
                }
                catch
                {
                }
            }
            return retVal;
        }

        /// <summary>
        /// Never throws. Any failure returns an empty string, so callers cannot tell an error from
        /// an empty body.
        /// </summary>
        private static string SendHttpRequestAndReceiveTextResponse(HttpWebRequest req)
        {
            try
            {
                req.Accept = "application/json";
                string retVal = string.Empty;
                try
                {
                    using (WebResponse response = req.GetResponse())
                    {
                        if (response == null)
                        {
                            throw new ArgumentNullException("The response to the HttpWebRequest was NULL");
                        }

                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            retVal = reader.ReadToEnd().Trim();
                            response.Close();
                            reader.Close();
                        }
                    }
                }
                catch (System.TimeoutException ex)
                {
                }
                catch (System.Net.WebException ex)
                {
                }
                return retVal;
            }
            catch (System.Exception ex)
            {
            }

            // No content, send an empty string.
            return string.Empty;
        }


    }
}
