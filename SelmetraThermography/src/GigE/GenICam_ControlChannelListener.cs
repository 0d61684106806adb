/*
 * Runs a GigE Vision control channel to one camera over UDP. Public calls build read-memory,
 * read-register or write-register commands, give each a request id and put it on an outbound
 * queue; when an ack is wanted, the caller blocks on a pooled semaphore. A 10 ms timer moves one
 * request at a time into the in-flight slot and resends it every tick until the listener thread
 * sees an ack with the same id, and it sends a heartbeat read when idle. Higher-level methods
 * chain these calls to take control, configure the camera, open a stream channel, and fetch the
 * XML description and calibration data. The constructor starts the listener thread and the timer,
 * and CloseConnection stops them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Selmetra.Thermography.GigE
{
    public class GenICam_ControlChannelListener
    {
        /// <summary>
        /// Camera end point: the camera IP and the control port. The listener thread sets it before
        /// receiving starts, and every send goes to it.
        /// </summary>
        private IPEndPoint _remoteEndPoint;

        /// <summary>
        /// Read by the timer, the receive callback and the listener loop, each on its own thread.
        /// Once true, ticks do nothing, the receive is not re-armed, and the listener thread closes
        /// its socket within about a second.
        /// </summary>
        private volatile bool _stopRequested = false;
        /// <summary>
        /// Drives all sending. CloseConnection disposes it and sets it to null, and also uses that
        /// null to stop waiting for the queue to drain.
        /// </summary>
        private Timer _checkProtocolProgressTimer;
        private const int TimerIntervalInMilliseconds = 10;
        /// <summary>
        /// ReadBigMem splits longer reads into READMEM requests of at most this many bytes.
        /// </summary>
        private const int MaxBytesPerMemread          = 512;
        /// <summary>
        /// How long a caller waits for its ack. A request still unanswered then is dropped, so a
        /// camera that went away blocks neither its caller nor the requests queued behind it.
        /// </summary>
        private const int RequestTimeoutInMilliseconds = 2000;
       
        /// <summary>
        /// Filled on first access of XmlDescriptionUrls.
        /// </summary>
        private string[] _xmlDescriptionUrls                = null;

        /// <summary>
        /// Last id handed out. Only IncrementRequestId changes it, and it is called under
        /// lock(this).
        /// </summary>
        private ushort _requestId = 0;
        /// <summary>
        /// The single request in flight. While it is set, each tick resends it and takes nothing
        /// from the queue. HandlePacket or DropRequest clears it, and ResendRequest clears it for
        /// requests that want no ack.
        /// </summary>
        private SendQueueRecord _currentRequest = null;

        // GenICam
        private UdpClient _receivingUdpClient = null;

        /// <summary>
        /// Camera-side UDP port for control commands, used to build _remoteEndPoint.
        /// </summary>
        private int _deviceControlChannelPort = GenICam_Utils.GVCP_PORT;
        /// <summary>
        /// Gap between idle heartbeats. It is 100 ms until Configure derives it from the camera's
        /// heartbeat timeout.
        /// </summary>
        private int _heartbeatIntervalInMilliseconds = 100;

        public  string GenICam_ConnectedCamera_IPAddress {get; set;}
        public  string GenICam_Host_IPAddress {get; set;}
        
        /// <summary>
        /// One socket both sends requests (ResendRequest) and receives acks, so replies come back
        /// to the port the requests left from.
        /// </summary>
        private Socket GenICam_ControlChannel_ReceiveSocket {get; set;}
        /// <summary>
        /// Reads the heartbeat timeout register; the read itself serves as the heartbeat. With
        /// waitForResult false the call returns at once with a default ack.
        /// </summary>
        public void SendHeartbeatMessage(bool waitForResult)
        {
            ReadRegister(GenICam_Utils.HeartbeatTimeout_REG, waitForResult);
        }
        /// <summary>
        /// Blocks until the ack arrives, at most RequestTimeoutInMilliseconds, when waitForResult is
        /// true. On no reply or an unparsable reply it returns a default ack. Callers check ack or
        /// data before use.
        /// </summary>
        public GenICam_Utils.CMD_HEADER_READMEM_ACK ReadMem(uint address, uint byteCount, bool waitForResult)
        {
            GenICam_Utils.CMD_HEADER_READMEM_ACK cmdAck = new GenICam_Utils.CMD_HEADER_READMEM_ACK();
            byte[] result = null;

            GenICam_Utils.CMD_HEADER_READMEM readRegister = new GenICam_Utils.CMD_HEADER_READMEM();
            readRegister.length = 0x0008;
            readRegister.hardKey = GenICam_Utils.HARD_GENI_HEADER_CONSTANT;
            readRegister.flag = 0x1;
            readRegister.command = GenICam_Utils.GVCP_CMD_READMEM;

            readRegister.address = address;
            readRegister.count = (ushort)byteCount;
            
            SendQueueRecord record;
            // The id is taken and the record enqueued under one lock, so queue order matches id
            // order across caller threads.
            lock (this)
            {
                readRegister.reqId = IncrementRequestId();
                record = AddToSendQueue(readRegister.reqId, readRegister, waitForResult);
            }
            if (record != null)
            {
                // On timeout DropRequest stops the resends. Result is still read below, since an
                // ack that arrived just before the drop may have filled it.
                if (!record.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                    DropRequest(record);
                result = record.Result;
            }
            if (result != null)
            {
                // FromBytes yields no value for a reply it cannot parse, and the default ack is
                // returned.
                GenICam_Utils.CMD_HEADER_READMEM_ACK? resultVal = GenICam_Utils.CMD_HEADER_READMEM_ACK.FromBytes(result);
                if (resultVal.HasValue)
                {
                    cmdAck = resultVal.Value;
                }
            }
            return cmdAck;

        }
        /// <summary>
        /// Uses the same queue-and-wait path as ReadMem, for a single register. On timeout the
        /// status is ERROR, unless a late ack was stored in Result, which then overrides it.
        /// </summary>
        public GenICam_Utils.CMD_HEADER_READREGISTER_ACK ReadRegister(uint address, bool waitForResult)
        {
            GenICam_Utils.CMD_HEADER_READREGISTER_ACK cmdAck = new GenICam_Utils.CMD_HEADER_READREGISTER_ACK();
            
            GenICam_Utils.CMD_HEADER_READREGISTER readRegister = new GenICam_Utils.CMD_HEADER_READREGISTER();
            readRegister.length = 0x0004;
            readRegister.hardKey = GenICam_Utils.HARD_GENI_HEADER_CONSTANT;
            // Without the ack flag the command is fire-and-forget: the record gets no semaphore,
            // and ResendRequest sends it once.
            if (waitForResult) readRegister.flag = 0x1;
            readRegister.command = GenICam_Utils.GVCP_CMD_READREG;

            readRegister.registerAddress = address;

            SendQueueRecord record;
            lock (this)
            {
                readRegister.reqId = IncrementRequestId();
                record = AddToSendQueue(readRegister.reqId, readRegister, waitForResult);
            }
            if (record != null)
            {
                // Waits up to RequestTimeoutInMilliseconds while the timer keeps resending. A
                // request the camera never answers is then dropped and reported as an error.
                if (record.CritSection != null && !record.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                {
                    DropRequest(record);
                    cmdAck.status = (ushort)GenICam_Utils.Status.ERROR;
                }

                byte[] result = record.Result;
                if (result != null)
                {
                    // FromBytes_static gets true, the same flag HandlePacket tries first when
                    // parsing the ack header.
                    GenICam_Utils.CMD_HEADER_READREGISTER_ACK? resultVal = GenICam_Utils.CMD_HEADER_READREGISTER_ACK.FromBytes_static(result,true);
                    if (resultVal.HasValue)
                    {
                        cmdAck = resultVal.Value;
                    }
                }
            }
            return cmdAck;
        }

        /// <summary>
        /// Writes one register value through the same queue-and-wait path and status rules as
        /// ReadRegister. Callers treat status 0 as success.
        /// </summary>
        public GenICam_Utils.CMD_HEADER_WRITEREGISTER_ACK WriteRegister(uint address, uint value, bool waitForResult)
        {
            GenICam_Utils.CMD_HEADER_WRITEREGISTER_ACK cmdAck = new GenICam_Utils.CMD_HEADER_WRITEREGISTER_ACK();
            
            GenICam_Utils.CMD_HEADER_WRITEREGISTER writeRegister = new GenICam_Utils.CMD_HEADER_WRITEREGISTER();
            writeRegister.length = 0x0008;
            writeRegister.hardKey = GenICam_Utils.HARD_GENI_HEADER_CONSTANT;
            if (waitForResult) writeRegister.flag = 0x1;
            writeRegister.command = GenICam_Utils.GVCP_CMD_WRITEREG;

            writeRegister.registerAddress = address;
            writeRegister.registerValue = value;

            SendQueueRecord record;
            lock (this)
            {
                writeRegister.reqId = IncrementRequestId();
                record = AddToSendQueue(writeRegister.reqId, writeRegister, waitForResult);
            }
            if (record != null)
            {
                if (record.CritSection != null && !record.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                {
                    DropRequest(record);
                    cmdAck.status = (ushort)GenICam_Utils.Status.ERROR;
                }

                byte[] result = record.Result;
                if (result != null)
                {
                    GenICam_Utils.CMD_HEADER_WRITEREGISTER_ACK? resultVal = GenICam_Utils.CMD_HEADER_WRITEREGISTER_ACK.FromBytes_static(result, true);
                    if (resultVal.HasValue)
                    {
                        cmdAck = resultVal.Value;
                    }
                }
            }
            return cmdAck;
        }

        /// <summary>
        /// Returns null rather than an empty array when neither block holds text, so the
        /// XmlDescriptionUrls cache stays unset and the next access reads again.
        /// </summary>
        private string[] GetXmlDescriptionUrls()
        {
            //Read 512 bytes from two fixed locations.

            GenICam_Utils.CMD_HEADER_READMEM_ACK cmd1 = this.ReadMem(512, 512, true);
            GenICam_Utils.CMD_HEADER_READMEM_ACK cmd2 = this.ReadMem(1024, 512, true);
            // Convert data to strings, remove trailing null bytes.
            string url1 = GenICam_StringUtils.ZeroFilledByteArrayToString(cmd1.data);
            string url2 = GenICam_StringUtils.ZeroFilledByteArrayToString(cmd2.data);

            List<string> urlList = new List<string>();
            // Empty strings are not kept.
            if (!string.IsNullOrEmpty(url1))
                urlList.Add(url1);
            if (!string.IsNullOrEmpty(url2))
                urlList.Add(url2);

            if (urlList.Count == 0)
                return null;

            return urlList.ToArray();
        }

        /// <summary>
        /// Handles only URLs of the form local:&lt;name&gt;;&lt;hex address&gt;;&lt;hex size&gt;;
        /// any other form gives an empty string. The bytes read through ReadBigMem become text
        /// through ZeroFilledByteArrayToString.
        /// </summary>
        public string GetXmlDescription(String url)
        {
            // request xml description file
            string xmlDescription = string.Empty;
            if (url.ToLower().StartsWith("local:"))
            {
                // Exactly three ';'-separated parts are needed. For example,
                // "local:f.xml;A000;1F4" gives address 0xA000 and size 500.
                String[] items = url.Split(';');
                if (items.Length == 3)
                {
                    uint urlAddress = 0;
                    int urlSize = 0;
                    try {urlAddress = UInt32.Parse(items[1], System.Globalization.NumberStyles.HexNumber);} catch {}
                    try {urlSize    = Int32.Parse(items[2], System.Globalization.NumberStyles.HexNumber);} catch {}
                    
                    // A part that failed to parse stays 0, and a zero address or size skips the
                    // read, leaving the empty result.
                    if (urlAddress != 0x00000000 && urlSize != 0)
                    {
                        byte[] xmlDescriptionBytes = ReadBigMem(urlAddress, urlSize);
                        if (xmlDescriptionBytes != null)
                        {
                            string xmlDescriptionControlChannel = GenICam_StringUtils.ZeroFilledByteArrayToString(xmlDescriptionBytes);
                            if (!string.IsNullOrEmpty(xmlDescriptionControlChannel))
                                xmlDescription = xmlDescriptionControlChannel;
                        }
                    }                       
                }                    
            }
            return xmlDescription;
        }

        /// <summary>
        /// Reads any length as a series of READMEM calls and joins the data. For length 1200 it
        /// asks for 512, 512 and then 176 bytes, advancing the address by each copied amount. Any
        /// failed or empty chunk makes the whole result null, and length 0 gives an empty array.
        /// </summary>
        public byte[] ReadBigMem(uint address, int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException("length");

            using (MemoryStream result = new MemoryStream())
            {
                int bytesLeft = length;
                uint addressStart = address;
                // ReadMem's count becomes a ushort on the wire, and 512 fits.
                ushort bytesPerMemRead = (ushort)MaxBytesPerMemread;
                while (bytesLeft > 0)
                {
                    byte[] resultChunk = null;
                    GenICam_Utils.CMD_HEADER_READMEM_ACK memChunkResult = this.ReadMem(addressStart, bytesPerMemRead, true);
                    if (memChunkResult.ack == GenICam_Utils.GVCP_ACK_READMEM)
                    {
                        resultChunk = memChunkResult.data;
                    }
                    if (resultChunk == null || resultChunk.Length == 0)
                    {
                        return null;
                    }
                    // Copies no more than is still wanted, even if a chunk holds more than was
                    // asked for.
                    int bytesToCopy = Math.Min(resultChunk.Length, bytesLeft);
                    result.Write(resultChunk, 0, bytesToCopy);
                    addressStart = (uint)(addressStart + bytesToCopy);
                    bytesLeft = bytesLeft - bytesToCopy;
                    // Shrinks the last request to the remainder. At 0 the loop ends.
                    if (bytesLeft < MaxBytesPerMemread)
                    {
                        bytesPerMemRead = (ushort)bytesLeft;
                    }
                }

                return result.ToArray();
            }
        }
        
        /// <summary>
        /// Sets up stream channel streamNumber's destination on the camera, pokes the camera from a
        /// new local UDP socket, opens the listener, then points the camera at that listener's
        /// address and port. Returns null on any failed register write, or when the listener could
        /// not open its socket.
        /// </summary>
        public GenICam_StreamChannelListener OpenStreamChannel(GenICam_DiscoveredDevice device, int streamNumber)
        {
            GenICam_StreamChannelListener result;

            // Temporary socket on the host adapter with an OS-chosen port. That port is the first
            // stream destination written to the camera, and the socket sends the start packet
            // below.
            var hostIpEndpoint   = new IPEndPoint(IPAddress.Parse(device.HostAddress), 0);
            UdpClient udpClient  = new UdpClient(hostIpEndpoint);
            var localEndpoint    = (IPEndPoint)udpClient.Client.LocalEndPoint;
            int localStreamPort  = localEndpoint.Port;
            byte[] hostIpBytes   = localEndpoint.Address.GetAddressBytes();

            // Packs the host IPv4 bytes with the first byte highest: bytes a.b.c.d become a<<24 |
            // b<<16 | c<<8 | d.
            uint localStreamAddress = 0x0000;
            localStreamAddress = localStreamAddress + (((uint)hostIpBytes[0]) << 24);
            localStreamAddress = localStreamAddress + (((uint)hostIpBytes[1]) << 16);
            localStreamAddress = localStreamAddress + (((uint)hostIpBytes[2]) << 8);
            localStreamAddress = localStreamAddress + (((uint)hostIpBytes[3]) << 0);

            // Each write must return status 0 or the method returns null. Port and address are
            // first zeroed, then set to the temporary socket.
            if (0 != this.WriteRegister(GenICam_Utils.SCPx_REG, 0, true).status) //SCPHn
            {
                return null;
            }
            if (0 != this.WriteRegister(GenICam_Utils.SCDAx_REG, 0, true).status) //SCDA0
            {
                return null;
            }
            if (0 != this.WriteRegister(GenICam_Utils.SCDAx_REG, localStreamAddress, true).status) //SCDA0
            {
                return null;
            }
            if (0 != this.WriteRegister(GenICam_Utils.SCPx_REG, (uint)localStreamPort, true).status) 
            {
                return null;
            }
            // The last element of this ack's data becomes the port the start packet goes to. Empty
            // data or a non-zero status ends with null.
            GenICam_Utils.CMD_HEADER_READREGISTER_ACK bufferResult = this.ReadRegister(GenICam_Utils.SCSPx_REG, true);

            if (bufferResult.data.Length == 0)
            {
                return null;
            }
            if (bufferResult.status != 0)
            {
                return null;
            }

            //tell camera to initiate connection
            uint targetPort = bufferResult.data[bufferResult.data.Length - 1];

            // Fixed 12-byte packet, sent from the temporary socket to the camera at targetPort.
            byte[] bufferVal = {0x42, 0x01, 0x00, 0x80, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00, 0x0A, 0x00 };
            // The destination uses the configured camera IP, while the listener below uses the
            // discovery record's currentIP.
            var remoteIpEndpoint = new IPEndPoint(IPAddress.Parse(GenICam_ConnectedCamera_IPAddress), (int)targetPort);
            udpClient.Send(bufferVal, bufferVal.Length, remoteIpEndpoint);

            //setup camera with port and ipaddress...
            IPAddress thisAddress = new IPAddress(device.DiscoveryInfo.currentIP);
            string resynthesizedAddress = thisAddress.ToString();

            // open new stream channel..
            result = GenICam_StreamChannelAgent.GetListener(GenICam_StreamChannelAgent.CreateCameraConnection(device.HostAddress, resynthesizedAddress, (int)targetPort));

            //Delay for stream channel to come up...
            Thread.Sleep(500);

            // Overwrites the destination set above with the listener's own address and port. On
            // failure, or with no port because the listener's socket could not be set up, the
            // opened connection is closed so it does not leak.
            if (result.ClientPort == 0 || 0 != this.WriteRegister(GenICam_Utils.SCDAx_REG, result.ClientIp, true).status)
            {
                GenICam_StreamChannelAgent.CloseCameraConnection(device.HostAddress);
                return null;
            }

            if (0 != this.WriteRegister(GenICam_Utils.SCPx_REG, (uint)result.ClientPort, true).status)
            {
                GenICam_StreamChannelAgent.CloseCameraConnection(device.HostAddress);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns true if the camera reports control already held by this host; otherwise it
        /// writes 0x02 to the control register and returns true on status 0. Control held by
        /// another host gives false, and so does any exception.
        /// </summary>
        public bool GetControl()
        {
            try
            {
                GenICam_Utils.CMD_HEADER_READREGISTER_ACK readStat = ReadRegister(GenICam_Utils.CCP_REG, true);
                if (readStat.data.Length == 0) return false;

                // Only the last element of the ack data is tested.
                uint rawStatus = readStat.data[readStat.data.Length - 1];

                if ((rawStatus & 0x02) == 0x02) //already established control
                {
                    readStat = ReadRegister(GenICam_Utils.PrimAppIP_REG, true);
                    if (readStat.data.Length == 0)
                        return false;

                    uint currentHost = readStat.data[readStat.data.Length - 1];
                    byte[] ipBytes = IPAddress.Parse(GenICam_Host_IPAddress).GetAddressBytes(); //a14..
                    // Compares the host address byte by byte with the register value, matching the
                    // first byte against bits 24 to 31.
                    if (ipBytes[0] != (byte)(currentHost >> 24) || //wrong ip
                        ipBytes[1] != (byte)(currentHost >> 16) ||
                        ipBytes[2] != (byte)(currentHost >> 8) ||
                        ipBytes[3] != (byte)(currentHost >> 0))
                    {
                        return false;
                    }
                    return true;
                }

                if (0 != WriteRegister(GenICam_Utils.CCP_REG, 0x02, true).status)
                    return false;

                return true;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }
 
        /// <summary>
        /// Queues a write of 0 without waiting for an ack. True only means queuing threw nothing,
        /// not that the camera released control.
        /// </summary>
        public bool ReleaseControl()
        {

            try
            {
                //just blast to close... 
                WriteRegister(GenICam_Utils.CCP_REG, 0, false);
                return true;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the heartbeat timeout and then the stream packet size, returning false at the
        /// first non-zero status. A packetSize of 0 is replaced by NegotiatePacketSize's fixed
        /// value.
        /// </summary>
        public bool Configure(uint heartbeatInMs, uint packetSize = 0)
        {
            try
            {
                if (packetSize == 0)
                {
                    packetSize = NegotiatePacketSize();
                }

                if (0 != WriteRegister(GenICam_Utils.HeartbeatTimeout_REG, heartbeatInMs, true).status)
                    return false;

                uint heartbeatMessagesPerTimeout = 5;
                // Five heartbeats per camera timeout: 3000 ms gives 600. Values under 5 give 0, so
                // a heartbeat goes out on every idle tick.
                _heartbeatIntervalInMilliseconds = (int)((uint)(heartbeatInMs / heartbeatMessagesPerTimeout));

                if (0 != WriteRegister(GenICam_Utils.SCPSx_REG, packetSize, true).status)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private uint NegotiatePacketSize()
        {
            return 0x400005A4; //1444 with bit 30 set.
        }
        
        /// <summary>
        /// Writes 1 to a fixed register and waits for the ack; true only on status 0.
        /// </summary>
        public bool AcquisitionStart()
        {
            try
            {
                uint iAddr = 0x0010A104;
                if (0 != WriteRegister(iAddr, 1, true).status)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes 1 to a fixed register without waiting, so true only means the request was queued.
        /// </summary>
        public bool AcquisitionStop()
        {
            try
            {
                uint iAddr = 0x0010A108;
                WriteRegister(iAddr, 1, false);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a length register, then that many bytes starting 4 past it; the length is the sum
        /// of all elements of the ack data. A zero length gives an empty array and true, and a
        /// failed read gives null and false.
        /// </summary>
        public bool CalDataFromDevice(out byte[] calData)
        {
            calData = null;
            try
            {
                uint IAddr = 0x0000A100;

                GenICam_Utils.CMD_HEADER_READREGISTER_ACK lengthAck = this.ReadRegister(IAddr, true);
                if ((lengthAck.status == 0) && (lengthAck.data.Length > 0))
                {
                    uint calDataAddress = IAddr + 4;

                    // the cal data length comes from the data payload
                    uint bigMemLengthInBytes = lengthAck.data.Aggregate(0U, (current,u) => u + current);
                    // A sum above int.MaxValue turns negative in this cast, so ReadBigMem throws
                    // and the catch returns false.
                    calData = ReadBigMem(calDataAddress, (int)bigMemLengthInBytes);
                }

                if (null == calData)
                    return false; //failed to get it..
                return true;
            }
            catch
            {
                return false;
            }
         }

        /// <summary>
        /// True only when the write is acknowledged with status 0. Exceptions and non-zero statuses
        /// give false.
        /// </summary>
        public bool SetStreamMode(ushort value)
        {
    try
            {
                uint iAddr = 0x0010A110;
                if (0 == this.WriteRegister(iAddr, value, true).status)
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
         }

        private ushort RequestId
        {
            get { return _requestId; }
        }
        public string[] XmlDescriptionUrls
        {
            get { 
                // While no URL has been found the cache stays null, so each access reads the
                // camera again.
                if (this._xmlDescriptionUrls == null)
                     this._xmlDescriptionUrls = this.GetXmlDescriptionUrls();
                return this._xmlDescriptionUrls; 
            }
        }

        /// <summary>
        /// Starts the listener thread first. The timer then fires at once and every 10 ms after
        /// that.
        /// </summary>
        public GenICam_ControlChannelListener(string hostAddr, string cameraAddr)
        {
            GenICam_Host_IPAddress = hostAddr;
            GenICam_ConnectedCamera_IPAddress = cameraAddr;

            this.CreateListenerThreads();

            // Start a timer to check progress and cleanup zombie items.
            this._checkProtocolProgressTimer = new Timer(this.CheckProtocolProgressTimerEventProcessor, null, 0, TimerIntervalInMilliseconds);
        }

        /// <summary>
        /// The finalizer runs CloseConnection, which sends the release-control write before the
        /// timer stops.
        /// </summary>
        ~GenICam_ControlChannelListener()
        {
            this.CloseConnection();
        }
        
        public void StopThread()
        {
            _stopRequested = true;
        }

        /// <summary>
        /// Queues the release, then waits up to 10 ticks (about 100 ms) while the queue or the
        /// in-flight slot is non-empty. It then sets the stop flag and disposes the timer, and
        /// always returns true.
        /// </summary>
        public bool CloseConnection()
        {
            this.ReleaseControl();
            // The timer sends what is queued; the release waits for it (a few ticks at most).
            for (int tick = 0; tick < 10 && _checkProtocolProgressTimer != null && (!_outboundRequests.IsEmpty || _currentRequest != null); tick++)
                Thread.Sleep(TimerIntervalInMilliseconds);

            // Set only after the wait, because ticks return early once it is set and would send
            // nothing more.
            this.StopThread();

            if (this._checkProtocolProgressTimer != null)
            {
                this._checkProtocolProgressTimer.Dispose();
                this._checkProtocolProgressTimer = null;
            }
            return true;
        }

        /// <summary>
        /// Handle timed events. 
        /// </summary>
        private void CheckProtocolProgressTimerEventProcessor(Object myObject)
        {
            // Once stopped, a tick sends nothing, heartbeats included.
            if (this._stopRequested)
            {
                return;
            }

            // A heartbeat is due once more than the interval has passed since the last one.
            // _lastHeartbeat starts at construction time, so the MinValue branch only restarts the
            // clock if the field holds MinValue.
            bool sendHeartbeat = true;
            if(DateTime.MinValue == _lastHeartbeat)
            {
                _lastHeartbeat = DateTime.Now;
            }
            else
            {
                sendHeartbeat = ((int)((DateTime.Now - _lastHeartbeat).TotalMilliseconds) > _heartbeatIntervalInMilliseconds);
            }

            try
            {
                // At most one send per tick: the in-flight request is resent, or else the next
                // queued one is started. Either send suppresses the heartbeat.
                if (this._currentRequest != null)
                {
                    if (ResendRequest())
                    {
                        sendHeartbeat = false;
                    }
                }
                else
                {
                    if (_outboundRequests.Count > 0)
                    {
                        if (SendNextRequest())
                        {
                            sendHeartbeat = false;
                        }
                    }
                }

                // The heartbeat is itself queued, so it goes out on a later tick.
                if (sendHeartbeat)
                {
                    _lastHeartbeat = DateTime.Now;
                    this.SendHeartbeatMessage(false);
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
        }

        /// <summary>
        /// Starts StartListening_Async on a named thread and polls in 2 ms steps until it is alive.
        /// If the start throws, the error is ignored and no receiver runs.
        /// </summary>
        private void CreateListenerThreads()
        {
            try
            {
                Thread thread = new Thread(()=>this.StartListening_Async());
                thread.Name = "GigEVision.GenICam_ControlChannelListener.ListenerThread(" + this.GenICam_ConnectedCamera_IPAddress + ")";
                thread.Start();
                while (!thread.IsAlive)
                    Thread.Sleep(2);
            }
            catch (Exception ex)
            {
                // Simply swallow the exceptions here.
            }
            return;
        }

        // The protocol class manages message pairing using sequence ids.
        // Our send method adds the command to a send queue, and waits on a sequence id semaphore.
        // A timer indexes into the send queue.  It sends a command, and waits for a response.
        // This UDP receiver just tries to process the handle the response.
        public void udp_AsyncCallback(IAsyncResult ar)
        {
            // The state passed to BeginReceive is this listener itself.
            GenICam_ControlChannelListener prot = (GenICam_ControlChannelListener)ar.AsyncState;
            UdpClient udp = prot._receivingUdpClient;

            IPEndPoint remoteClient = null;
            byte[] receivedData = null;
            try
            {
                receivedData = udp.EndReceive(ar, ref remoteClient);
            }
            catch {}

            if (receivedData != null)
            {
                if (receivedData.Length > 0)
                {
                    HandlePacket(receivedData);
                }
            }

            // Re-arms the receive for the next packet until a stop is requested. Failures in
            // EndReceive are ignored, and the loop still continues.
            if (!_stopRequested)
                udp.BeginReceive(udp_AsyncCallback, prot);
        }

        /// <summary>
        /// Completes the in-flight request when a packet's ack id equals its ReqId. Packets that
        /// arrive with nothing in flight, or with another id, are dropped.
        /// </summary>
        private void HandlePacket(byte[] receiveBytes)
        {
            // for GenICam, this just concludes the transaction...
            if (this._currentRequest == null) return;

            object objectResult = GenICam_Utils.RawDeserialize(receiveBytes, 0, typeof(GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER), true);
            if (((GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER?)objectResult).HasValue)
            {
                GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER result = (GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER)objectResult;
                // The ack header is parsed with one byte order and, on a mismatch, again with the
                // other, so an ackId in either order matches.
                if (this._currentRequest.ReqId != result.ackId)
                {
                    // Try the other byte order.
                    GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER resultp = (GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER)GenICam_Utils.RawDeserialize(receiveBytes, 0, typeof(GenICam_Utils.CMD_HEADER_GENERIC_ACK_HEADER), false);
                    if (this._currentRequest.ReqId == resultp.ackId)
                        result = resultp;
                }

                // we've got a response...
                if (this._currentRequest.ReqId == result.ackId)
                {
                    SendQueueRecord record;
                    // Clears the in-flight slot under the same lock that SendNextRequest and
                    // DropRequest use, so the timer can start the next request at once.
                    lock (this)
                    {
                        record = this._currentRequest;
                        this._currentRequest = null; // release reference.
                    }
                    if (record != null)
                    {
                        // Result is stored before Release, so the waiting caller finds it set when
                        // WaitOne returns.
                        record.Result = receiveBytes;
                        // Null once the caller has stopped waiting (DropRequest).
                        record.CritSection?.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the listener thread. It binds the control socket to the host address on an
        /// OS-chosen port, starts the async receive loop, then checks the stop flag every second
        /// and finally closes the client and the socket. Any setup error is swallowed, leaving no
        /// receive loop.
        /// </summary>
        public void StartListening_Async()
        {
            // Create a socket, IPV4, UDP.
            GenICam_ControlChannel_ReceiveSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                // Bind any port/our ip
                IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Parse(this.GenICam_Host_IPAddress), 0);
                // _remoteEndPoint is set only here, so ResendRequest has no destination until this
                // thread has run this far.
                IPEndPoint remoteEndpoint = new IPEndPoint(IPAddress.Parse(this.GenICam_ConnectedCamera_IPAddress), _deviceControlChannelPort);
                _remoteEndPoint = remoteEndpoint;

                // Bind receive socket
                GenICam_ControlChannel_ReceiveSocket.Bind(localEndpoint);

                // Wraps the bound socket, so receives come through UdpClient's BeginReceive and
                // EndReceive.
                _receivingUdpClient = new UdpClient();
                _receivingUdpClient.Client = GenICam_ControlChannel_ReceiveSocket;

                // Limit time waiting to receive
                _receivingUdpClient.Client.ReceiveTimeout = 5000;

                if (GenICam_ControlChannel_ReceiveSocket.LocalEndPoint != null)
                    GenICam_ControlChannel_ReceiveSocket.LocalEndPoint.ToString();

                // Enter the async receiving loop
                _receivingUdpClient.BeginReceive(udp_AsyncCallback,this);

                // We just sit here until we're done, the BeginReceive is the thing running..
                while (!_stopRequested)
                    Thread.Sleep(1000);

                // Closing the client ends the pending receive. Its callback then finds the stop
                // flag set and does not re-arm.
                if (_receivingUdpClient != null)
                {
                    try
                    {
                        _receivingUdpClient.Close();
                    }
                    catch { }
                }

                if (GenICam_ControlChannel_ReceiveSocket != null)
                {
                    try
                    {
                        GenICam_ControlChannel_ReceiveSocket.Close();
                        GenICam_ControlChannel_ReceiveSocket = null;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Swallow exceptions for now
            }
            return;
        }

        /// <summary>
        /// Clears the in-flight request and returns its semaphore to the pool, setting the record's
        /// reference to null so the semaphore is not returned twice. Always returns true.
        /// </summary>
        private bool ConcludeRequest()
        {

            SendQueueRecord queueRecord;
            lock (this)
            {
                queueRecord = this._currentRequest;
                if (queueRecord != null)
                {
                    this._currentRequest = null;
                }
            }
            if (queueRecord != null && (queueRecord.CritSection != null))
            {
                ReturnCritSection(queueRecord.CritSection);
                queueRecord.CritSection = null; // release reference.
            }
            return true;
        }

        /// <summary>
        /// Makes the queue head the in-flight request and sends it once. With an empty queue
        /// nothing is set and false is returned, and false also comes back when a request is
        /// already in flight.
        /// </summary>
        private bool SendNextRequest()
        {
            // Ticks overlap when a send takes longer than the interval. The lock keeps a second
            // tick from replacing the request that the first one took.
            lock (this)
            {
                if (this._currentRequest == null)
                {
                    SendQueueRecord queueRecord;
                    // An empty queue gives a null record, leaving the slot empty; ResendRequest
                    // then returns false.
                    _outboundRequests.TryDequeue(out queueRecord);
                    if (queueRecord != null)
                    {
                        this._currentRequest = queueRecord;
                    }
                    return ResendRequest();
                }
            }
            return false;
        }

        /// <summary>
        /// Gives up on a request whose ack did not come in time. It is no longer resent, and if
        /// it is still queued it goes out once with no ack awaited, so the requests behind it are
        /// sent.
        /// </summary>
        private void DropRequest(SendQueueRecord record)
        {
            lock (this)
            {
                record.CritSection = null;
                if (this._currentRequest == record)
                {
                    this._currentRequest = null;
                }
            }
        }

        /// <summary>
        /// Sends the in-flight request to the camera and returns true, or returns false when none
        /// is set. A request with no semaphore (no ack wanted, or dropped) is cleared after this
        /// single send; one with a semaphore stays for the next tick.
        /// </summary>
        private bool ResendRequest()
        {
            if (this._currentRequest != null)
            {
                // send request
                byte[] data = GenICam_Utils.RawSerialize(this._currentRequest.Request);
                this.GenICam_ControlChannel_ReceiveSocket.SendTo(data, 0, data.Length, SocketFlags.None, _remoteEndPoint);

                // Checked again because an ack handled on the listener thread may clear the slot
                // during the send.
                if (this._currentRequest != null)
                {
                    // check if we are going to wait for a result
                    if (this._currentRequest.CritSection == null)
                    {
                        this._currentRequest = null;
                    }
                }
                return true;

            }
            return false;
        }

        /// <summary>
        /// Builds the record and enqueues it; with waitForResult it carries a pooled semaphore for
        /// the caller to wait on. Callers hold lock(this), so records enter the queue in id order.
        /// </summary>
        private SendQueueRecord AddToSendQueue(UInt16 requestId, object cmd, bool waitForResult)
        {
            SendQueueRecord newEntry = new SendQueueRecord();

            newEntry.ReqId = requestId;
            newEntry.Request = cmd;
            if (waitForResult)
            {
                newEntry.CritSection = GetCritSection();
            }

            _outboundRequests.Enqueue(newEntry);

            return newEntry;
        }

        /// <summary>
        /// One queued command: its id for matching the ack, the struct to serialize, the semaphore
        /// a waiting caller blocks on (null for fire-and-forget or after a drop), and the raw ack
        /// bytes.
        /// </summary>
        public class SendQueueRecord
        {
            public SendQueueRecord() { }

            public System.UInt16 ReqId { get; set; }
            public object Request { get; set; }
            public System.Threading.Semaphore CritSection { get; set; }
            public byte[] Result { get; set; }

        }
        /// <summary>
        /// Time the last heartbeat was queued; the timer compares it with the heartbeat interval.
        /// </summary>
        private DateTime _lastHeartbeat = DateTime.Now;

        /// <summary>
        /// A pool of semaphores for syncing calls.
        /// </summary>
        private ConcurrentQueue<Semaphore> _mutexPool = new ConcurrentQueue<Semaphore>();
        /// <summary>
        /// Pool size above which ReturnCritSection disposes semaphores instead of keeping them.
        /// </summary>
        private int _mutexPoolLimit = 20;
        /// <summary>
        /// Commands waiting to be sent, in the order queued. The timer moves them one at a time
        /// into _currentRequest.
        /// </summary>
        private ConcurrentQueue<SendQueueRecord> _outboundRequests = new ConcurrentQueue<SendQueueRecord>();

        /// <summary>
        /// Gets the synchronizing semaphore from the pool.
        /// </summary>
        /// <returns></returns>
        private Semaphore GetCritSection()
        {
            // New semaphores start at 0 with a maximum of 1, so WaitOne blocks until a single
            // Release from HandlePacket.
            Semaphore newContainer;
            lock (_mutexPool)
            {
                if (_mutexPool.Count != 0)
                {
                    if (!(_mutexPool.TryDequeue(out newContainer)))
                    {
                        newContainer = new Semaphore(0, 1);
                    }
                }
                else
                {
                    newContainer = new Semaphore(0, 1);
                }
            }
            return newContainer;
        }
        /// <summary>
        /// Returns a semaphore for reuse, or disposes it when the pool already holds more than
        /// _mutexPoolLimit, so the pool peaks at the limit plus one. Returns false for null.
        /// </summary>
        private bool ReturnCritSection(Semaphore m)
        {
            if (m != null)
            {
                if (_mutexPool.Count > _mutexPoolLimit)
                {
                    m.Dispose();
                    m.Close();
                }
                else
                {
                    lock (_mutexPool)
                    {
                        _mutexPool.Enqueue(m);
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Callers hold lock(this). Ids run from 1 to 65534 and repeat: after 65534 the increment
        /// reaches 65535, which is replaced by 1, so neither 0 nor 65535 is handed out.
        /// </summary>
        private ushort IncrementRequestId()
        {
            _requestId++;
            if (_requestId == 65535)
            {
                _requestId = 1;
            }
            return RequestId;
        }

    }
}
