using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Selmetra.Thermography.GigE
{
    public class GenICam_StreamChannelAgent
    {
        private static bool _stopRequested;

        private static ConcurrentDictionary<string, GenICam_StreamChannelListener>
            _GenICam_StreamChannel_ListenerList = new ConcurrentDictionary<string, GenICam_StreamChannelListener>();

        public GenICam_StreamChannelAgent()
        {}

        public static void StopThreads()
        {
            _stopRequested = true;
            lock (_GenICam_StreamChannel_ListenerList)
            {
                foreach (var listener in _GenICam_StreamChannel_ListenerList.Values)
                {
                    if (listener != null)
                        listener.StopThread();
                }
                _GenICam_StreamChannel_ListenerList.Clear();
            }
        }

        public static ConcurrentDictionary<string, GenICam_StreamChannelListener> GenICam_StreamChannel_ListenerList
        {
            get
            {
                if (_stopRequested)
                    return null;
                else
                    return _GenICam_StreamChannel_ListenerList;
            }
        }

        public static GenICam_StreamChannelListener GetListener(string hostAddr)
        {
            if (_stopRequested)
                return null;

            GenICam_StreamChannelListener listener = null;
            GenICam_StreamChannel_ListenerList?.TryGetValue(hostAddr, out listener);
            return listener;
        }

        public static string CreateCameraConnection(string hostAddr, string cameraAddr, int cameraPort)
        {
            if (_stopRequested)
                return null;

            GenICam_StreamChannelListener oldHandler;
            if (GenICam_StreamChannel_ListenerList.TryRemove(hostAddr, out oldHandler) && oldHandler != null)
                oldHandler.CloseConnection();
            var newHandler = new GenICam_StreamChannelListener(hostAddr, cameraAddr, cameraPort);
            GenICam_StreamChannel_ListenerList[hostAddr] = newHandler;
            return hostAddr;
        }

        public static string CloseCameraConnection(string hostAddr)
        {
            if (_stopRequested)
                return null;

            GenICam_StreamChannelListener listener;
            GenICam_StreamChannel_ListenerList.TryRemove(hostAddr, out listener);
            if (listener != null)
                listener.CloseConnection();

            return string.Empty;
        }
    }

    public class GenICam_StreamChannelListener
    {
        #region publicMembers

        private volatile bool _stopRequested;
        private Thread _listenerThread;
        private Thread _builderThread;
        private Thread _frameMonitorThread;
        public int GenICam_ConnectedCamera_Port { get; set; }
        public string GenICam_ConnectedCamera_IPAddress { get; set; }
        public string GenICam_Host_IPAddress { get; set; }
        private Socket GenICam_StreamChannel_ReceiveSocket { get; set; }
        private UdpClient _receivingUdpClient;

        public int ClientPort { get; set; }
        public uint ClientIp { get; set; }
        #endregion

        public delegate void FrameReceivedEventHandler(object sender, uint frameIndex, GenICam_Utils.CompleteFrame frame);

        public event FrameReceivedEventHandler ImageReceived;

        private ConcurrentQueue<GenICam_Utils.STREAMING_PACKET> _packetDump = new ConcurrentQueue<GenICam_Utils.STREAMING_PACKET>();
        private ConcurrentQueue<GenICam_Utils.CompleteFrame> _completeFrames = new ConcurrentQueue<GenICam_Utils.CompleteFrame>();

        public GenICam_StreamChannelListener(string hostAddr, string cameraAddr, int cameraPort)
        {
            GenICam_ConnectedCamera_Port = cameraPort;
            GenICam_Host_IPAddress = hostAddr;
            GenICam_ConnectedCamera_IPAddress = cameraAddr;
            CreateListenerThreads();
        }
        ~GenICam_StreamChannelListener()
        {
            StopThread();
        }

        public void StopThread()
        {
            _stopRequested = true;
        }

        public GenICam_Utils.CompleteFrame GetSingleFrame()
        {
            GenICam_Utils.CompleteFrame frame = new GenICam_Utils.CompleteFrame();
            int iTimeout = 50;
            while (iTimeout > 0)
            {
                _completeFrames.TryDequeue(out frame);
                iTimeout--;
                if (frame.Frame != null)
                {
                    return frame;
                }
                Thread.Sleep(1);
            }
            return frame; //otherwise return an empty value   
        }
        public bool CloseConnection()
        {
            StopThread();
            Thread.Sleep(1);

            while (_packetDump.Count > 0)
            {
                GenICam_Utils.STREAMING_PACKET packetData;
                _packetDump.TryDequeue(out packetData);
            }
            while (_completeFrames.Count > 0)
            {
                GenICam_Utils.CompleteFrame frame;
                _completeFrames.TryDequeue(out frame);
            }
            return true;
        }
        private void CreateListenerThreads()
        {
            try
            {
                _listenerThread = new Thread(() => { StartListening_Async(); })
                     { Name = $"GigEVision.GenICam_StreamChannelListener.ListenerThread({GenICam_ConnectedCamera_IPAddress})" };
                _listenerThread.Start();
                while (!_listenerThread.IsAlive)
                {
                    Thread.Sleep(1);
                }
                _builderThread = new Thread(() => { StartBuilding_Async(); })
                    { Name = $"GigEVision_BuilderThread({GenICam_ConnectedCamera_IPAddress})" };
                _builderThread.Start();
                while (!_builderThread.IsAlive)
                {
                    Thread.Sleep(1);
                }
                _frameMonitorThread = new Thread(() => { StartFrameMonitoring_Async(); })
                    { Name = $"GigEVision_FrameMonitorThread({GenICam_ConnectedCamera_IPAddress})" };
                _frameMonitorThread.Start();
                while (!_frameMonitorThread.IsAlive)
                {
                    Thread.Sleep(1);
                }
            }
            catch (Exception)
            {}
        }

        public void udp_AsyncCallback(IAsyncResult ar)
        {
            GenICam_StreamChannelListener ds = (GenICam_StreamChannelListener)ar.AsyncState;
            UdpClient receiveUByte = ds._receivingUdpClient;

            IPEndPoint groupEP = null;
            Byte[] receiveBytes = null;
            try
            {
                receiveBytes = receiveUByte.EndReceive(ar, ref groupEP);
            }
            catch (Exception)
            { }
            if (!_stopRequested)
            {
                receiveUByte.BeginReceive(udp_AsyncCallback, ds);
            }
            if (receiveBytes != null)
            {
                if (receiveBytes.Length > 0)
                {
                    HandlePacket(receiveBytes);
                }
            }
        }

        private bool HandlePacket(byte[] receiveBytes)
        {
            try
            {
                var packet = GenICam_Utils.STREAMING_PACKET.FromBytes_static(receiveBytes, true);

                if (packet != null)
                {
                    _packetDump.Enqueue((GenICam_Utils.STREAMING_PACKET)packet);
                }

                return true;

            }
            catch
            {
                return false;
            }
        }

        private void StartListening_Async()
        {
            GenICam_StreamChannel_ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                IPEndPoint hostEndPoint = new IPEndPoint(IPAddress.Parse(GenICam_Host_IPAddress), 0);
                IPEndPoint cameraEndPoint = new IPEndPoint(IPAddress.Parse(GenICam_ConnectedCamera_IPAddress), GenICam_ConnectedCamera_Port);

                GenICam_StreamChannel_ReceiveSocket.Bind(hostEndPoint);
                GenICam_StreamChannel_ReceiveSocket.Connect(cameraEndPoint);
                _receivingUdpClient = new UdpClient();
                _receivingUdpClient.Client = GenICam_StreamChannel_ReceiveSocket;
                _receivingUdpClient.Client.ReceiveTimeout = 5000;
                _receivingUdpClient.DontFragment = true;
                var hostEndpoint = (IPEndPoint)_receivingUdpClient.Client.LocalEndPoint;
                var portInt = hostEndpoint.Port;
                var ipBytes = hostEndpoint.Address.GetAddressBytes();
                uint ip32 = (uint)ipBytes[0] << 24;
                ip32 += (uint)ipBytes[1] << 16;
                ip32 += (uint)ipBytes[2] << 8;
                ip32 += (uint)ipBytes[3];
                ClientIp = ip32;
                ClientPort = portInt;
#if DEBUG
                Trace.WriteLine($"StartListening_Async-- {GenICam_StreamChannel_ReceiveSocket.RemoteEndPoint} - {GenICam_StreamChannel_ReceiveSocket.LocalEndPoint}");
#endif

                _receivingUdpClient.BeginReceive(udp_AsyncCallback, this);

                int timeout = 3;
                while (!_stopRequested)
                {
                    if (timeout > 0)
                    {
                        timeout--;
                        try
                        {
                            var kaMessage = new byte[] {0x42, 0x01, 0x00, 0x80, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00, 0x0a, 0x00};
                            _receivingUdpClient.Client.SendTo(kaMessage, 0, kaMessage.Length, SocketFlags.None, cameraEndPoint);
                        }
                        catch
                        { }
                    }
                    Thread.Sleep(600);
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
                if (GenICam_StreamChannel_ReceiveSocket != null)
                {
                    try
                    {
                        GenICam_StreamChannel_ReceiveSocket.Close();
                        GenICam_StreamChannel_ReceiveSocket = null;
                    }
                    catch (Exception)
                    { }
                }
            }

            catch (Exception)
            { }
        }

        private void StartFrameMonitoring_Async()
        {
            while (!_stopRequested)
            {
                GenICam_Utils.CompleteFrame frame;
                if (ImageReceived != null && _completeFrames.TryDequeue(out frame))
                {
                    if (ImageReceived != null)
                    {
                        ImageReceived(this, frame.BlockId, frame);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
                else
                {
                    Thread.Yield();
                }
            }
        }

        private void StartBuilding_Async()
        {
            var blockDictionary = new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<uint, byte[]>>();
            var timestamps = new System.Collections.Generic.Dictionary<uint, DateTime>();
            GenICam_Utils.STREAMING_PACKET packet;
            short overflowDiff = 1;
            var lastTimestamp = DateTime.Now;
            while (!_stopRequested)
            {
                if (_packetDump.TryDequeue(out packet))
                {
                    if (packet.PacketFormat == GenICam_Utils.STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_LEADER_FORMAT)
                    {
                        blockDictionary[(uint)packet.BlockId] = new System.Collections.Generic.Dictionary<uint, byte[]>();
                        var timestampNow = DateTime.Now;
                        var returnDateTime = timestampNow;
                        var actualTime = timestampNow - lastTimestamp;
                        if (actualTime.TotalMilliseconds < 1.0)
                        {
                            returnDateTime = returnDateTime.AddMilliseconds(actualTime.TotalMilliseconds + 1.0);
                        }

                        timestamps[(uint)packet.BlockId] = returnDateTime;
                        lastTimestamp = returnDateTime;
                    }
                    else if (packet.PacketFormat == GenICam_Utils.STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_TRAILER_FORMAT)
                    {
                        if (blockDictionary.ContainsKey((uint)packet.BlockId))
                        {
                            bool good = EnqueueBlock(ref blockDictionary, packet, timestamps[(uint)packet.BlockId]);
                            if (!good || packet.BlockId == 0xFFFF)//Roll over break and cleanup blocks
                            {
                                blockDictionary.Remove((uint)packet.BlockId);
                                timestamps.Remove((uint)packet.BlockId);
                            }
                            if (blockDictionary.ContainsKey((uint)(packet.BlockId - overflowDiff)))
                            {
                                blockDictionary.Remove((uint)(packet.BlockId - overflowDiff));
                                timestamps.Remove((uint)(packet.BlockId - overflowDiff));
                            }
                        }
                    }
                    else if (packet.PacketFormat == GenICam_Utils.STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_PAYLOAD_FORMAT_GENERIC)
                    {
                        if (blockDictionary.ContainsKey((uint)packet.BlockId))
                            blockDictionary[(uint)packet.BlockId][packet.PacketId] = packet.data;
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        private bool EnqueueBlock(ref System.Collections.Generic.Dictionary<uint, System.Collections.Generic.Dictionary<uint, byte[]>> blockDictionary, GenICam_Utils.STREAMING_PACKET currentBlock, DateTime timestamp)
        {
            try
            {
                var frames = blockDictionary[(uint)currentBlock.BlockId];
                var keyArray = frames.Keys.ToArray();
                Array.Sort(keyArray);
                var lastKey = keyArray[keyArray.Length - 1];
                if (keyArray.Length == lastKey && currentBlock.PacketId == keyArray.Length + 1)
                {
                    var frmList = new System.Collections.Generic.List<byte>();
                    for (int i = 0; i < keyArray.Length; i++)
                    {
                        frmList.AddRange(frames[keyArray[i]]);
                    }

                    var frame = new GenICam_Utils.CompleteFrame
                    {
                        BlockId = currentBlock.BlockId,
                        TimeStamp = timestamp,
                        Frame = frmList.ToArray()
                    };
                    _completeFrames.Enqueue(frame);
                    blockDictionary.Remove((uint)currentBlock.BlockId);
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }
    }
}
