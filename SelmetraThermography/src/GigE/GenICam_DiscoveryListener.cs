/*
 * Listens on one host address for discovery acknowledgements arriving on the GVCP port and records
 * each responding camera in GenICam_DiscoveryAgent.AvailableGenICamDevices, keyed by serial.
 * StartListening_Async binds a UDP socket to that address, starts a chain of asynchronous receives
 * and then blocks its caller in one-second sleeps until StopThread sets the stop flag; after that
 * it closes the client and the socket. Each finished receive is parsed into a discovered device,
 * which either refreshes the timestamp of a known serial or is added as a new entry.
 * SendGenICamSearchRequest sends a discovery command through the same socket, so it sends nothing
 * until StartListening_Async has created that socket.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Selmetra.Thermography.GigE
{

    public class GenICam_DiscoveryListener
    {

        /// <summary>
        /// Serves two purposes: it is the local bind address, and it is stamped as HostAddress on
        /// every discovered device. It must parse as an IPv4 address, or StartListening_Async ends
        /// silently in its outer catch.
        /// </summary>
        public string GenICam_Discovery_CameraIPAddress { get; set; }
        private Socket GenICam_Discovery_ReceiveSocket { get; set; }

        /// <summary>
        /// Discovery requests go to GenICam_DiscoveryAgent.DiscoveryAddress, read at each send: the
        /// limited broadcast address unless a host sets another. The socket needs the Broadcast
        /// option set before broadcasting.
        /// </summary>
        IPAddress _multicastAddress => GenICam_DiscoveryAgent.DiscoveryAddress;
        readonly byte[] _broadcastMessage = Encoding.UTF8.GetBytes("M-SEARCH * HTTP/1.1\r\n" +
                                                                   "Host: 239.255.255.250:1900\r\n" +
                                                                   "Man: \"ssdp:discover\"\r\n" +
                                                                   "ST: ssdp:all\r\n" +
                                                                   "MX: 3\r\n" +
                                                                   "User-Agent:  GSSDP/0.14.6\r\n\r\n");

        private const int MulticastPort = GenICam_Utils.GVCP_PORT;
        /// <summary>
        /// Marked volatile so that a stop set by StopThread or the finalizer on another thread is
        /// seen by the sleep loop and by the receive callback.
        /// </summary>
        private volatile bool _stopThread = false;
        private UdpClient _receivingUdpClient;

        /// <summary>
        /// Post-incremented on each send, so the first request carries id 0; as a ushort it wraps
        /// from 65535 back to 0.
        /// </summary>
        private ushort _reqId;

        public GenICam_DiscoveryListener(string hostAddr)
        {
            GenICam_Discovery_CameraIPAddress = hostAddr;
        }

        ~GenICam_DiscoveryListener()
        {
            StopThread();
        }

        public void StopThread()
        {
            _stopThread = true;
        }

        /// <summary>
        /// A failing EndReceive, such as one on a socket that has already been closed, is swallowed
        /// and leaves receiveBytes null, so that datagram is skipped and the chain goes on.
        /// </summary>
        public void udp_AsyncCallback(IAsyncResult ar)
        {
            GenICam_DiscoveryListener ds = (GenICam_DiscoveryListener)ar.AsyncState;
            UdpClient receiveUByte = ds._receivingUdpClient;

            IPEndPoint groupEP = null;
            Byte[] receiveBytes = null;
            
            try
            {
                receiveBytes = receiveUByte.EndReceive(ar, ref groupEP);
            }
            catch (Exception)
            { }

            if (receiveBytes != null)
            {
                if (receiveBytes.Length > 0)
                {
                    HandlePacket(receiveBytes);
                }
            }

            // Each BeginReceive yields only one datagram, so the chain stops receiving after the
            // current one unless it is re-armed here.
            if (!_stopThread)
            {
                //next
                receiveUByte.BeginReceive(udp_AsyncCallback, ds);
            }
        }

        /// <summary>
        /// Packets with an empty serial are dropped. For a serial already known (matched by ordinal
        /// comparison), only the TimeStamp of the stored entry is refreshed and the new packet's
        /// data is discarded.
        /// </summary>
        private void HandlePacket(byte[] receiveBytes)
        {
            var packet = GetGenICamDevice(receiveBytes);
            if (packet != null)
            {
                if (!string.IsNullOrEmpty(packet.CameraSerial))
                {
                    bool bExisted = false;
                    foreach (var value in GenICam_DiscoveryAgent.AvailableGenICamDevices.Values)
                    {
                        if (string.Compare(value.CameraSerial, packet.CameraSerial, StringComparison.Ordinal) == 0)
                        {
                            bExisted = true;
                            value.TimeStamp = DateTime.Now;
                            break;
                        }
                    }
                    if (!bExisted)
                    {
                        packet.TimeStamp = DateTime.Now;
                        GenICam_DiscoveryAgent.AvailableGenICamDevices[packet.CameraSerial] = packet;
                    }
                }
            }
        }

        public void StartListening_Async()
        {
            GenICam_Discovery_ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                IPEndPoint hostEndPoint = new IPEndPoint(IPAddress.Parse(GenICam_Discovery_CameraIPAddress), MulticastPort);
                GenICam_Discovery_ReceiveSocket.Bind(hostEndPoint);
                // Without the Broadcast option, SendTo toward the limited broadcast address in
                // SendGenICamSearchRequest would be refused.
                GenICam_Discovery_ReceiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                _receivingUdpClient = new UdpClient {Client = GenICam_Discovery_ReceiveSocket};
                // Only blocking receives are affected by this timeout; the BeginReceive chain does
                // not depend on it.
                _receivingUdpClient.Client.ReceiveTimeout = 1000;
                _receivingUdpClient.BeginReceive(udp_AsyncCallback, this);
                // The caller's thread is held here until StopThread is called, so this method is
                // normally run on a thread of its own.
                while (!_stopThread)
                {
                    Thread.Sleep(1000);
                }

                if (_receivingUdpClient != null)
                {
                    try
                    {
                        _receivingUdpClient.Close();
                    }
                    catch (Exception)
                    { }
                }
                if (GenICam_Discovery_ReceiveSocket != null)
                {
                    try
                    {
                        GenICam_Discovery_ReceiveSocket.Close();
                        GenICam_Discovery_ReceiveSocket = null;
                    }
                    catch (Exception)
                    { }
                }
            }

            catch (Exception)
            {}
        }

        private GenICam_DiscoveredDevice GetGenICamDevice(byte[] receivedMessage)
        {
            var cameraInfo = GenICam_Utils.GetDiscoveryAckFromBytes(receivedMessage);
            // Each device is tagged with the host address that heard it, so replies from different
            // local interfaces can be told apart.
            var device = new GenICam_DiscoveredDevice {DiscoveryInfo = cameraInfo, HostAddress = GenICam_Discovery_CameraIPAddress};
            return device;
        }

        public void SendGenICamSearchRequest()
        {
            var request = new GenICam_Utils.CMD_HEADER
            {
                hardKey = GenICam_Utils.HARD_GENI_HEADER_CONSTANT,
                flag = 0x11,
                command = GenICam_Utils.GVCP_CMD_DISCOVERY
            };

            request.length = 0;
            request.reqId = _reqId++;
            var message = GenICam_Utils.CmdToBytes(request);
            
            if (GenICam_Discovery_ReceiveSocket != null)
                GenICam_Discovery_ReceiveSocket.SendTo(message, 0, message.Length, SocketFlags.None,
                                                                       new IPEndPoint(_multicastAddress, MulticastPort));
        }
    }

    public class GenICam_DiscoveredDevice
    {
        public string HostAddress { get; set; }
        public GenICam_Utils.DISCOVERY_ACK DiscoveryInfo { get; set; }
        public string CameraSerial { get { return DiscoveryInfo.SerialNumber; } }
        public DateTime TimeStamp { get; set; }
    }
}
