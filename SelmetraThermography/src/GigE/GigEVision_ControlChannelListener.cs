/*
 * Sends commands to one camera over UDP and hands each caller the matching acknowledgement.
 * ReadMem, WriteMem, ReadRegister and WriteRegister build a header, take the next request id under
 * lock(this) and queue it. A 10 ms timer sends one queued request at a time and resends it on
 * every tick until HandlePacket, fed by an asynchronous receive on the same socket, sees an ack
 * with that id and releases the waiting caller's semaphore; a waiting caller gives up after 2000
 * ms. When a tick sends nothing and the heartbeat interval has passed, the timer queues a
 * heartbeat register read. The remaining methods read and write fixed camera registers and memory
 * on top of these four, to take control, configure, open a stream channel, start and stop
 * acquisition and fetch description and calibration data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using static Selmetra.Thermography.GigE.GigEVision_Utils;

namespace Selmetra.Thermography.GigE
{
    /// <summary>
    /// Three kinds of thread touch its state: callers of the public methods, the timer callback and
    /// the socket's receive callback. lock(this) is taken around request-id allocation with
    /// enqueueing, around promoting a queued request, and around ack matching and DropRequest.
    /// </summary>
    public class GigEVision_ControlChannelListener
    {
        /// <summary>
        /// The camera's command endpoint, built from the camera address and
        /// _deviceControlChannelPort on the listener thread and used as the SendTo target in
        /// ResendRequest.
        /// </summary>
        private IPEndPoint _remoteEndPoint;

        /// <summary>
        /// Set by StopThread and read on the timer and receive-callback threads. Once it is set,
        /// the timer returns at once and the receive callback no longer re-arms BeginReceive.
        /// </summary>
        private volatile bool _stopRequested = false;
        private Timer _checkProtocolProgressTimer;

        /// <summary>
        /// Period of the protocol timer, which is also how often an unacknowledged request is
        /// resent: within the 2000 ms timeout a request can go out about 200 times before its
        /// caller drops it.
        /// </summary>
        private const int TimerIntervalInMilliseconds = 10;
        /// <summary>
        /// How long a caller waits for its ack. A request still unanswered then is dropped, so a
        /// camera that went away blocks neither its caller nor the requests queued behind it.
        /// </summary>
        private const int RequestTimeoutInMilliseconds = 2000;

        private int _deviceControlChannelPort = 3956;
        /// <summary>
        /// Longest idle gap before the timer sends a heartbeat; 100 until Configure replaces it
        /// with a fifth of the camera's heartbeat timeout.
        /// </summary>
        private int _heartbeatIntervalInMilliseconds = 100;

        /// <summary>
        /// Reusable semaphores handed out by GetCritSection, so a new one is not created for every
        /// waiting request.
        /// </summary>
        private ConcurrentQueue<Semaphore> _mutexPool = new ConcurrentQueue<Semaphore>();
        private int _mutexPoolLimit = 20;
        /// <summary>
        /// FIFO of requests not yet sent, filled by caller threads through AddToSendQueue and
        /// drained one request at a time by the timer through SendNextRequest.
        /// </summary>
        private ConcurrentQueue<SendQueueRecord> _outboundRequests = new ConcurrentQueue<SendQueueRecord>();

        /// <summary>
        /// Chunk size for ReadBigMem, and the size of each of the two description-URL reads.
        /// </summary>
        private const int MaxBytesPerMemread = 512;
        /// <summary>
        /// Cache for XmlDescriptionUrls. It stays null while the camera reports no URL, so the two
        /// reads run again on the next access.
        /// </summary>
        private string[] _xmlDescriptionUrls = null;

        public string GigEVision_ConnectedCamera_IPAddress { get; set; }
        public string GigEVision_Host_IPAddress { get; set; }

        /// <summary>
        /// Starts at construction time, so the first heartbeat is due once one interval has passed
        /// after construction.
        /// </summary>
        private DateTime _lastHeartbeat = DateTime.Now;
        /// <summary>
        /// Last issued id. IncrementRequestId runs before every use and wraps to 1, so 0 is never
        /// sent.
        /// </summary>
        private UInt16 _requestId = 0;
        /// <summary>
        /// The single request in flight. SendNextRequest sets it and each timer tick resends it
        /// while it is set. It is cleared by a matching ack in HandlePacket, by DropRequest on
        /// timeout, or by ResendRequest right after a no-ack request has been sent once.
        /// </summary>
        private SendQueueRecord _currentRequest = null;

        /// <summary>
        /// Bound on the listener thread. The same socket sends commands and receives acks, so the
        /// camera answers to the port the OS picked.
        /// </summary>
        private Socket GigEVision_ControlChannel_ReceiveSocket { get; set; }
        private UdpClient _receivingUdpClient;

        //we need this to send heartbeats
        public void SendHeartbeatMessage(bool waitForResult)
        {
            // 2360 is 0x938, the heartbeat timeout register that Configure writes. When
            // waitForResult is false, the read is only queued and the method returns the default
            // ack at once.
            ReadRegister(2360, waitForResult, 4);
        }

        public GigEVision_Utils.CMD_HEADER_READMEM_ACK ReadMem(UInt32 address, UInt32 byteCount, bool waitForResult)
        {
            // This default is returned when nothing usable arrives, that is, on timeout or when
            // FromBytes yields no value.
            GigEVision_Utils.CMD_HEADER_READMEM_ACK ret = new GigEVision_Utils.CMD_HEADER_READMEM_ACK();

            byte[] receiveBytes = null;
            CMD_HEADER_READMEM readMemCma = new CMD_HEADER_READMEM();

            // Length 8 covers the 4-byte address and the count that follow the header.
            readMemCma.length = (UInt16)8;
            readMemCma.hardKey = (byte)0x42;
            readMemCma.flag = (byte)1; //acknowledge required
            readMemCma.command = (UInt16)Selmetra.Thermography.GigE.GigEVision_Utils.COMMAND_ID.GEV_CMD_READMEM;
            readMemCma.address = address;
            // The count is cast to 16 bits; ReadBigMem never asks for more than 512 bytes.
            readMemCma.count = (UInt16)byteCount;

            SendQueueRecord sendRecord = null;
            // Id allocation and enqueueing happen as one step under the lock, so queue order
            // matches id order when several threads issue commands at once.
            lock (this)
            {
                readMemCma.reqId = IncrementRequestId();
                sendRecord = AddToSendQueue(readMemCma.reqId, readMemCma, waitForResult);
            }

            //then wait for the response.
            if (sendRecord != null)
            {
                // HandlePacket releases this semaphore when the ack with the matching id arrives.
                // On timeout the request stops being resent, and the queue moves on.
                if (!sendRecord.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                {
                    DropRequest(sendRecord);
                }
                // Result holds the raw ack bytes. After a timeout it stays null unless the ack
                // landed between the timeout and DropRequest.
                receiveBytes = sendRecord.Result;
            }

            if (receiveBytes != null)
            {
                GigEVision_Utils.CMD_HEADER_READMEM_ACK? retVal = GigEVision_Utils.CMD_HEADER_READMEM_ACK.FromBytes(receiveBytes);
                if (retVal.HasValue)
                {
                    ret = retVal.Value;
                }
            }

            return ret;
        }

        public GigEVision_Utils.CMD_HEADER_WRITEMEM_ACK WriteMem(UInt32 address, byte[] value, bool waitForResult)
        {
            GigEVision_Utils.CMD_HEADER_WRITEMEM_ACK ret = new GigEVision_Utils.CMD_HEADER_WRITEMEM_ACK();

            byte[] receiveBytes = null;
            CMD_HEADER_WRITEMEM writeMemCma = new CMD_HEADER_WRITEMEM();
            // Length counts the 4-byte address plus the data, so 64 data bytes give 68.
            writeMemCma.length = (UInt16)(value.Length + 4);
            writeMemCma.hardKey = (byte)0x42;
            writeMemCma.flag = (byte)1; //acknowledge required
            writeMemCma.command = (UInt16)Selmetra.Thermography.GigE.GigEVision_Utils.COMMAND_ID.GEV_CMD_WRITEMEM;
            writeMemCma.memoryAddress = address;
            writeMemCma.data = value;


            SendQueueRecord sendRecord = null;
            lock (this)
            {
                writeMemCma.reqId = IncrementRequestId();
                sendRecord = AddToSendQueue(writeMemCma.reqId, writeMemCma, waitForResult);
            }

            //then wait for the response.
            if (sendRecord != null)
            {
                if (!sendRecord.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                {
                    DropRequest(sendRecord);
                }
                receiveBytes = sendRecord.Result;
            }

            if (receiveBytes != null)
            {
                GigEVision_Utils.CMD_HEADER_WRITEMEM_ACK? retVal = GigEVision_Utils.CMD_HEADER_WRITEMEM_ACK.FromBytes(receiveBytes);
                if (retVal.HasValue)
                {
                    ret = retVal.Value;
                }
            }

            return ret;
        }

        /// <summary>
        /// length defaults to 4, the size of the register address.
        /// </summary>
        public GigEVision_Utils.CMD_HEADER_READREGISTER_ACK ReadRegister(UInt32 address, bool waitForResult, UInt16 length = 4)
        {
            GigEVision_Utils.CMD_HEADER_READREGISTER_ACK ret = new GigEVision_Utils.CMD_HEADER_READREGISTER_ACK();

            byte[] receiveBytes = null;
            CMD_HEADER_READREGISTER readReg = new CMD_HEADER_READREGISTER();
            readReg.length = length;
            readReg.hardKey = (byte)0x42;
            // Without waitForResult the flag stays 0 and AddToSendQueue attaches no semaphore. The
            // command is then sent once, and the method returns the default ack immediately.
            if (waitForResult)
            {
                readReg.flag = (byte)1; //acknowledge required, wait for response
            }
            readReg.command = (UInt16)Selmetra.Thermography.GigE.GigEVision_Utils.COMMAND_ID.GEV_CMD_READREG;
            readReg.registerAddress = address;

            SendQueueRecord sendRecord = null;
            lock (this)
            {
                readReg.reqId = IncrementRequestId();
                sendRecord = AddToSendQueue(readReg.reqId, readReg, waitForResult);
            }

            //then wait for the response.
            if (sendRecord != null)
            {
                // A null CritSection marks a no-ack command and skips the wait. On timeout the
                // status becomes ERROR so that callers testing status see a failure. An ack that
                // lands between the timeout and DropRequest still fills Result, and its parsed
                // header then replaces that status.
                if (sendRecord.CritSection != null && !sendRecord.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                {
                    DropRequest(sendRecord);
                    ret.status = (UInt16)GenICam_Utils.Status.ERROR;
                }
                receiveBytes = sendRecord.Result;
            }

            if (receiveBytes != null)
            {
                GigEVision_Utils.CMD_HEADER_READREGISTER_ACK? retVal = GigEVision_Utils.CMD_HEADER_READREGISTER_ACK.FromBytes_static(receiveBytes, true);
                if (retVal.HasValue)
                {
                    ret = retVal.Value;
                }
            }

            return ret;
        }

        /// <summary>
        /// length defaults to 8: the 4-byte address plus the 4-byte value.
        /// </summary>
        public GigEVision_Utils.CMD_HEADER_WRITEREGISTER_ACK WriteRegister(UInt32 address, UInt32 value, bool waitForResult, UInt16 length = 8)
        {
            GigEVision_Utils.CMD_HEADER_WRITEREGISTER_ACK ret = new GigEVision_Utils.CMD_HEADER_WRITEREGISTER_ACK();
            
            byte[] receiveBytes = null;
            CMD_HEADER_WRITEREGISTER writeReg = new CMD_HEADER_WRITEREGISTER();
            writeReg.length = length; //length needs to 8 sometimes. when we want to wait for an ack, need length 8
            writeReg.hardKey = (byte)0x42;
            if(waitForResult)
            {
                writeReg.flag = (byte)1; //acknowledge required, wait for response
            }
            writeReg.command = (UInt16)Selmetra.Thermography.GigE.GigEVision_Utils.COMMAND_ID.GEV_CMD_WRITEREG;
            writeReg.registerAddress = address;
            writeReg.registerValue = value;
            
            SendQueueRecord sendRecord = null;
            lock (this)
            {
                writeReg.reqId = IncrementRequestId();
                sendRecord = AddToSendQueue(writeReg.reqId, writeReg, waitForResult);
            }

            //then wait for the response.
            if (sendRecord != null)
            {
                if (sendRecord.CritSection != null && !sendRecord.CritSection.WaitOne(RequestTimeoutInMilliseconds))
                {
                    DropRequest(sendRecord);
                    // OpenStreamChannel, GetControl, Configure and the register helpers below
                    // treat any non-zero status as failure, so a timeout counts as one.
                    ret.status = (UInt16)GenICam_Utils.Status.ERROR;
                }
                receiveBytes = sendRecord.Result;
            }
            
            if (receiveBytes != null)
            {
                GigEVision_Utils.CMD_HEADER_WRITEREGISTER_ACK? retVal = GigEVision_Utils.CMD_HEADER_WRITEREGISTER_ACK.FromBytes_static(receiveBytes, true);
                if (retVal.HasValue)
                {
                    ret = retVal.Value;
                }
            }
            
            return ret;
        }


        /// <summary>
        /// Reads the two 512-byte areas at 0x200 and 0x400 and keeps each one that converts to a
        /// non-empty string. One URL gives a one-element array; none gives null.
        /// </summary>
        private string[] GetXmlDescriptionUrls()
        {
            GigEVision_Utils.CMD_HEADER_READMEM_ACK read1 = ReadMem(512, MaxBytesPerMemread, true); //512 and 1024 are defined in documentation. 
            GigEVision_Utils.CMD_HEADER_READMEM_ACK read2 = ReadMem(1024,MaxBytesPerMemread, true);

            string xmlDescription1 = GigEVision_StringUtils.ZeroFilledByteArrayToString(read1.data);
            string xmlDescription2 = GigEVision_StringUtils.ZeroFilledByteArrayToString(read2.data);

            List<string> urls = new List<string>();
            if (!String.IsNullOrEmpty(xmlDescription1))
            {
                urls.Add(xmlDescription1);
            }
            if(!String.IsNullOrEmpty(xmlDescription2))
            {
                urls.Add(xmlDescription2);
            }

            if (urls.Count == 0)
            {
                return null;
            }
            else
            {
                return urls.ToArray();
            }
        }

        public string GetXmlDescription(string url)
        {
            string ret = string.Empty;

            // Only "local:" URLs, in any letter case, are handled, by reading the XML from camera
            // memory. Any other URL yields an empty string.
            if (url.ToLower().StartsWith("local:"))
            {
                string[] splits = url.Split(';');
                // Expects exactly three ';'-separated parts, the second a hex address and the
                // third a hex size. For example, "local:x;8000;1A00" reads 0x1A00 = 6656 bytes at
                // 0x8000.
                if (3 == splits.Length)
                {
                    UInt32 memAddress = 0;
                    int memSize = 0;
                    try
                    {
                        memAddress = UInt32.Parse(splits[1], System.Globalization.NumberStyles.HexNumber);
                        memSize = Int32.Parse(splits[2], System.Globalization.NumberStyles.HexNumber);
                    }
                    catch
                    {

                    }

                    // A parse failure leaves the address or the size at 0, and this test then
                    // skips the read. A malformed URL therefore returns an empty string instead of
                    // throwing.
                    if (memAddress != 0 && memSize > 0)
                    {
                        string xmlDescription = GigEVision_StringUtils.ZeroFilledByteArrayToString(ReadBigMem(memAddress, memSize));
                        if (!String.IsNullOrEmpty(xmlDescription))
                        {
                            ret = xmlDescription;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads length bytes from address in chunks of at most 512 through ReadMem and copies each
        /// acknowledged chunk into one buffer. For example, 1300 bytes take reads of 512, 512 and
        /// 276; a length of 0 returns an empty array without reading.
        /// </summary>
        public byte[] ReadBigMem(UInt32 address, int length)
        {
            byte[] ret = new byte[length];

            int copyAt = 0;
            int remaining = length;
            UInt32 currentAddress = address;
            UInt16 currentLength = MaxBytesPerMemread;

            while (remaining > 0)
            {
                byte[] currentBytes = null;

                GigEVision_Utils.CMD_HEADER_READMEM_ACK read = ReadMem(currentAddress, currentLength, true);
                // A chunk counts only when the ack field holds the READMEM ack code. Otherwise
                // nothing is copied on this pass and the address and offset stay where they were.
                if (read.ack == (int)GigEVision_Utils.COMMAND_ID.GEV_STATUS_ACK_READMEM)
                {
                    currentBytes = read.data;
                }

                if (currentBytes != null)
                {
                    // Min keeps the copy inside ret if the camera returns more bytes than are
                    // still needed.
                    int count = Math.Min(currentBytes.Length, remaining);
                    Array.Copy(currentBytes, 0, ret, copyAt, count);
                    currentAddress = (UInt32)(currentAddress + count);
                    copyAt = copyAt + count;
                    remaining = remaining - count;
                }

                // Shrinks the last request to exactly what is left, for example 276 after two
                // 512-byte chunks of 1300.
                if (remaining < MaxBytesPerMemread)
                {
                    currentLength = (UInt16)(remaining);
                }
            }

            return ret;
        }

        /// <summary>
        /// Points the camera's stream registers at a freshly bound local socket and reads the
        /// camera's stream source port. It then creates a GigEVision_StreamChannelAgent connection
        /// for that port and rewrites the destination registers with the connection's own address
        /// and port. Each register step must return status 0; the first failure returns null.
        /// </summary>
        public GigEVision_StreamChannelListener OpenStreamChannel(GigEVision_DiscoveredDevice device, int streamNumber)
        {
            GigEVision_StreamChannelListener ret;
            UdpClient dataSocket = new UdpClient();
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(device.HostAddress), 0);
            // Binding to port 0 on the device's host address lets the OS pick a free port, which
            // is read back from LocalEndPoint.
            dataSocket.Client.Bind(endpoint);
            IPEndPoint localAddr = (IPEndPoint)dataSocket.Client.LocalEndPoint;
            int localPort = localAddr.Port;
            byte[] localIP = localAddr.Address.GetAddressBytes();
            // Packs the IPv4 bytes most significant first: bytes a, b, c and d become
            // (a<<24)|(b<<16)|(c<<8)|d, the layout the register write expects.
            UInt32 localIP32 = (UInt32)localIP[0] << 24;
            localIP32 += (UInt32)localIP[1] << 16;
            localIP32 += (UInt32)localIP[2] << 8;
            localIP32 += (UInt32)localIP[3];

            //disable destination port for stream 0
            UInt32 selectorRegisterAddress = 0xd00; //streamChannelSelectorRegister = 0xD00, //page 122
            CMD_HEADER_WRITEREGISTER_ACK writeReg1 = WriteRegister(selectorRegisterAddress, 0, true);
            if (writeReg1.status != 0) { return null; }

            UInt32 destinationIpRegister = 0xd18; //streamChannelDestinationAddressRegister = 0xD18, //page 122
            CMD_HEADER_WRITEREGISTER_ACK writeReg2 = WriteRegister(destinationIpRegister, 0, true);
            if (writeReg2.status != 0) { return null; }
            CMD_HEADER_WRITEREGISTER_ACK writeReg3 = WriteRegister(destinationIpRegister, localIP32, true);
            if (writeReg3.status != 0) { return null; }

            UInt32 portRegister = 0xd00; // streamChannelPortRegister = 0xD00
            CMD_HEADER_WRITEREGISTER_ACK writeReg4 = WriteRegister(portRegister, (uint)localPort, true);
            if (writeReg4.status != 0) { return null; }

            // read the source port from the camera
            UInt32 streamChannelSourcePortRegister = 0xd1c;  // streamChannelSourcePortRegister = 0xD1C
            CMD_HEADER_READREGISTER_ACK readReg = ReadRegister(streamChannelSourcePortRegister, true);
            if (readReg.data.Length == 0 || readReg.status != 0) { return null; }
            // The camera's port number is taken from the last word of the register ack's data.
            UInt32 cameraModifiedPortNumber = (UInt32)readReg.data[readReg.data.Length - 1];

            //there's also a heartbeat that must be occuring to keep the connection open.

            //send a fake "udp stream request" to the device, it responds by setting the signal gva_nic_blockstart on the gva nic.
            //this gets picked up by the kernel and assists in summoning the stream packets.
            byte[] streamRequest = { (byte)0x42, //hardkey
                                 (byte)1, //flag for acknowledge
                                 0x00, 0x80, //code 0x0080 for video data request
                                 0x00, 0x04, //length 4
                                 0x00, 0x01, //request id 1, same as the read port, just some magic number
                                 0x00, 0x00, //address hi
                                 TimerIntervalInMilliseconds, 0x00 //address lo
            };

            IPEndPoint imageEndpoint = new IPEndPoint(IPAddress.Parse(GigEVision_ConnectedCamera_IPAddress), (int)cameraModifiedPortNumber);
            // Sent from dataSocket, so the request leaves from the local port that was just
            // written to the camera.
            dataSocket.Send(streamRequest, streamRequest.Length, imageEndpoint);

            //create the agent.
            IPAddress host = new IPAddress(device.DiscoveryInfo.currentIP);
            // The agent's connection supplies the ClientIp and ClientPort that are written below,
            // replacing the address and port written earlier.
            ret = GigEVision_StreamChannelAgent.GetListener(GigEVision_StreamChannelAgent.CreateCameraConnection(device.HostAddress, host.ToString(), (int)cameraModifiedPortNumber));
            Thread.Sleep(500);

            // write the host IP
            UInt32 dstIpAddressRegister = 0xd18; //streamChannelDestinationAddressRegister = 0xD18, //page 122
            CMD_HEADER_WRITEREGISTER_ACK writeReg5 = WriteRegister(dstIpAddressRegister, ret.ClientIp, true);
            // The agent connection just created is closed before null is returned, so a failed
            // setup does not leave it open.
            if (writeReg5.status != 0) { GigEVision_StreamChannelAgent.CloseCameraConnection(device.HostAddress); return null; }

            // write the host port
            UInt32 dstPortRegister = 0xd00; //streamChannelDestinationPortRegister = 0xD00, //page 122
            CMD_HEADER_WRITEREGISTER_ACK writeReg6 = WriteRegister(dstPortRegister, (uint)ret.ClientPort, true);
            if (writeReg6.status != 0) { GigEVision_StreamChannelAgent.CloseCameraConnection(device.HostAddress); return null; }

            return ret;
        }

        /// <summary>
        /// Tries up to five times to obtain the control privilege.
        /// </summary>
        public bool GetControl()
        {
            return GetControl_retry(5);
        }

        // NOTE, only use this when referenced from GetControl. That's why the parameter and the function name.
        private bool GetControl_retry(int retries)
        {
            // retries counts down from 5, and five failed privilege writes end here with false.
            // Each failed write can wait the full 2000 ms timeout, so the whole attempt can block
            // for about 10 seconds.
            if (0 == retries)
                return false;

            try
            {

                //page 100 - control access
                UInt32 packetRegister = 0xA00; //controlChannelPrivilege, - page 126
                CMD_HEADER_READREGISTER_ACK readReg1 = ReadRegister(packetRegister, true);
                if (readReg1.data.Length == 0) { return false; }
                // Bit 0x02 of the last word of the privilege register decides the path. If it is
                // set, control is already held and only the recorded address is checked; if it is
                // clear, the privilege is requested by writing 0x02.
                if ((readReg1.data[readReg1.data.Length - 1] & 0x02) == 0x02)
                {
                    //have read/write control
                    UInt32 dstIpRegister = 0xA14; //GEV_READREGISTER_CONTROLCHANNEL = 0xA14, //page 101 -page 127
                    CMD_HEADER_READREGISTER_ACK readReg2 = ReadRegister(dstIpRegister, true);
                    if (readReg2.data.Length == 0) { return false; }
                    UInt32 ip = readReg2.data[readReg2.data.Length - 1];
                    byte[] bytes = IPAddress.Parse(GigEVision_Host_IPAddress).GetAddressBytes();
                    if (bytes[0] != ((ip >> 24) & 0xFF) ||
                        bytes[1] != ((ip >> 16) & 0xFF) ||
                        bytes[2] != ((ip >> 8) & 0xFF) ||
                        bytes[3] != (ip & 0xFF))
                    {
                        return false;
                    }
                }
                else
                {
                    // A non-zero status, including the ERROR set on timeout, starts another
                    // attempt with one retry fewer. Success returns true without reading the
                    // register again.
                    CMD_HEADER_WRITEREGISTER_ACK writeReg1 = WriteRegister(packetRegister, 0x02, true);
                    if (writeReg1.status != 0)
                        return GetControl_retry(retries = retries - 1);
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception ends the attempt with false and no further retries, for example a
                // FormatException from IPAddress.Parse on a malformed host address.
                return false;
            }
        }

        /// <summary>
        /// Writing 0 to the privilege register gives up control. The write is queued without an
        /// ack, so true only means the command was queued.
        /// </summary>
        public bool ReleaseControl()
        {
            //release
            try
            {
                UInt32 controlChannelPrivilegeRegister = 0xA00; //controlChannelPrivilege, - page 126

                //ignore the write result, since the other side may have already closed...
                WriteRegister(controlChannelPrivilegeRegister, 0x00, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A packetSize of 0 selects NegotiatePacketSize's value. The heartbeat timeout is written
        /// first, and the local interval changes and the packet size is written only after that
        /// write succeeds.
        /// </summary>
        public bool Configure(UInt32 heartbeatInMs, UInt32 packetSize = 0)
        {
            try
            {
                if (packetSize == 0)
                {
                    packetSize = NegotiatePacketSize();
                }

                UInt32 gevHeartbeatTimeoutRegister = 0x938;  //heartbeat timeout

                CMD_HEADER_WRITEREGISTER_ACK writeReg1 = WriteRegister(gevHeartbeatTimeoutRegister, heartbeatInMs, true);
                if (writeReg1.status != 0) { return false; }
                UInt32 factor = 5;
                // Heartbeats go out at a fifth of the camera's timeout; 3000 ms gives 600 ms, so
                // several heartbeats fit in one timeout. Integer division makes 4 ms give 0, which
                // makes a heartbeat due on every idle tick.
                _heartbeatIntervalInMilliseconds = (int)(heartbeatInMs / factor);

                UInt32 gevScpsPacketSizeRegister_UInt32 = 0xD04; // streamChannelPacketSizeRegister = 0xD04, //page 122
                CMD_HEADER_WRITEREGISTER_ACK writeReg22 = WriteRegister(gevScpsPacketSizeRegister_UInt32, packetSize, true);
                if (writeReg22.status != 0) { return false; }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private UInt32 NegotiatePacketSize()
        {
            //do-not-fragment bit with a packet size of 1444 bytes
            UInt32 negotiatedPacketSize = 0x400005A4;
            return negotiatedPacketSize;
        }

        /// <summary>
        /// Writes 1 to 0x10A104 and waits for the ack. A non-zero status or an exception returns
        /// false.
        /// </summary>
        public bool AcquisitionStart()
        {
            try
            {
                UInt32 acquisitionStartRegister = 0x10A104;
                CMD_HEADER_WRITEREGISTER_ACK writeReg1 = WriteRegister(acquisitionStartRegister, 1, true);
                if (writeReg1.status != 0) { return false; }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes 1 to 0x10A108, a different address from the start register. The write is not
        /// awaited, so true is returned once it is queued.
        /// </summary>
        public bool AcquisitionStop()
        {
            try
            {
                UInt32 acquisitionStopRegister = 0x10A108;
                //ignore the write result, since the other side may have already closed...
                WriteRegister(acquisitionStopRegister, 1, false);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a size from the register at 0xA100, then reads that many bytes of memory starting
        /// 4 bytes later, at 0xA104.
        /// </summary>
        public bool CalDataFromDevice(out byte[] calData)
        {
            calData = null;
            try
            {
                UInt32 calDataLocation = 0xA100;// regData location == 41216;
                CMD_HEADER_READREGISTER_ACK readReg = ReadRegister(calDataLocation, true);

                if (readReg.status == 0)
                {
                    if (readReg.data.Length > 0)
                    {
                        // The size is the sum of all words in the ack's data. A single word of
                        // 8192, for example, makes ReadBigMem issue 16 reads of 512 bytes.
                        uint calSize = readReg.data.Aggregate((current, u) => u + current);

                        calData = ReadBigMem(calDataLocation + 4, (int)calSize);
                    }
                }

                // calData stays null, and false is returned, on a non-zero status or empty data. A
                // size of 0 gives an empty array and true.
                if (calData == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// value is widened to 32 bits and written to 0x10A110; the result is true only for an
        /// acknowledged status of 0.
        /// </summary>
        public bool SetStreamMode(UInt16 value)
        {
            try
            {
                UInt32 streamModeAddress = 0x10A110;

                CMD_HEADER_WRITEREGISTER_ACK writeReg = WriteRegister(streamModeAddress, value, true);

                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// ReduceREDataResolutionBy2, RestoreNativeREDataResolution, SetFirstRange and
        /// SetSecondRange all write the register at 2138420, with the values 16, 17, 1 and 2. Each
        /// returns true only for an acknowledged status of 0, and false on any error or exception.
        /// </summary>
        public bool ReduceREDataResolutionBy2()
        {
            try
            {
                uint regClientAddress = 2138420;
                uint regClientValue = 16;

                CMD_HEADER_WRITEREGISTER_ACK writeReg = WriteRegister(regClientAddress, regClientValue, true);

                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        public bool RestoreNativeREDataResolution()
        {
            try
            {
                uint regClientAddress = 2138420;
                uint regClientValue = 17;

                CMD_HEADER_WRITEREGISTER_ACK writeReg = WriteRegister(regClientAddress, regClientValue, true);

                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reads register 41024 + 0x58 (41112) and returns its last data word. -1 means the ack
        /// carried no data; -2 means an exception was thrown.
        /// </summary>
        public int GetREDataRate()
        {
            try
            {
                uint regClientAddress = 41024 + 0x58;

                CMD_HEADER_READREGISTER_ACK read = ReadRegister(regClientAddress, true);

                if (read.data.Length == 0) { return -1; }

                return (int)read.data[read.data.Length - 1];
            }
            catch { }

            return -2;
        }

        public bool SetFirstRange()
        {
            try
            {
                uint regClientAddress = 2138420;
                uint regClientValue = 1;

                CMD_HEADER_WRITEREGISTER_ACK writeReg = WriteRegister(regClientAddress, regClientValue, true);

                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        public bool SetSecondRange()
        {
            try
            {
                uint regClientAddress = 2138420;
                uint regClientValue = 2;

                CMD_HEADER_WRITEREGISTER_ACK writeReg = WriteRegister(regClientAddress, regClientValue, true);

                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Clamps the distance to 150..10000 before writing, so 50 is sent as 150 and 20000 as
        /// 10000. The value goes to 2138420 + 4, while GetFocus reads 2138420 + 8.
        /// </summary>
        public bool SetFocus(uint mm)
        {
            if (mm < 150)
            {
                mm = 150;
            }
            if (mm > 10000)
            {
                mm = 10000;
            }

            try
            {
                uint regClientAddress = 2138420 + 0x4;
                uint regClientValue = mm;

                CMD_HEADER_WRITEREGISTER_ACK writeReg = WriteRegister(regClientAddress, regClientValue, true);

                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        public int GetFocus()
        {
            try
            {
                uint regClientAddress = 2138420 + 0x8;

                CMD_HEADER_READREGISTER_ACK read = ReadRegister(regClientAddress, true);

                // Same convention as GetREDataRate: -1 for an ack without data, -2 below when an
                // exception escaped.
                if (read.data.Length == 0) { return -1; }

                return (int)read.data[read.data.Length - 1];
            }
            catch { }

            return -2;
        }

        /// <summary>
        /// Challenge-response: reads 64 bytes at 41024 + 0x78 and hashes them with SHA-256 as ASCII
        /// text followed by a fixed key. The digest is written back to the same address as
        /// lowercase hex.
        /// </summary>
        public bool Unlock()
        {
            // set the unlock bit.

            try
            {
                uint regClientAddress = 41024 + 0x78;
                string SecretSigKey = "<UNLOCK_SECRET_KEY>";

                SHA256 mySHA256 = SHA256.Create();

                // read/get the challenge (serial number)  system_reg_serial_number
                CMD_HEADER_READMEM_ACK response = ReadMem(regClientAddress, 64, true);
                if (response.status != 0) { return false; }
                byte[] cc = response.data;

                // hash it
                string hash = Encoding.ASCII.GetString(cc) + SecretSigKey;
                byte[] hf = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(hash));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hf)
                {
                    sb.Append(b.ToString("x2"));
                }
                string hfString = sb.ToString().ToLower();
                // The 32-byte digest becomes 64 hex characters, so 64 ASCII bytes are written
                // back, the same size as the challenge that was read.
                byte[] hb = Encoding.ASCII.GetBytes(hfString);

                // write the response --it's the unlock
                CMD_HEADER_WRITEMEM_ACK writeReg = WriteMem(regClientAddress, hb, true);
                if (writeReg.status == 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Starts the receive thread first, then the timer, whose due time of 0 runs the first tick
        /// immediately and every 10 ms after that.
        /// </summary>
        public GigEVision_ControlChannelListener(string hostAddr, string cameraAddr)
        {
            GigEVision_Host_IPAddress = hostAddr;
            GigEVision_ConnectedCamera_IPAddress = cameraAddr;

            CreateListenerThreads();

            _checkProtocolProgressTimer = new Timer
                (
                    new TimerCallback(this.CheckProtocolProgressTimerEventProcessor), //TimerEventProcessor method
                    null,
                    0,
                    TimerIntervalInMilliseconds
                );

        }

        /// <summary>
        /// Runs CloseConnection when the object is collected without an explicit close.
        /// </summary>
        ~GigEVision_ControlChannelListener()
        {
            CloseConnection();
        }

        private UInt16 RequestId
        {
            get
            {
                return _requestId;
            }
        }

        /// <summary>
        /// The first access reads two camera memory areas over this channel and blocks for their
        /// acks; later accesses return the cached array.
        /// </summary>
        public string[] XmlDescriptionUrls
        {
            get
            {
                if (_xmlDescriptionUrls == null)
                {
                    _xmlDescriptionUrls = GetXmlDescriptionUrls();
                }
                return _xmlDescriptionUrls;
            }
        }
        /// <summary>
        /// The stop flag is set before the close, so the receive callback that runs when Close ends
        /// the pending receive does not start another one.
        /// </summary>
        public void StopThread()
        {
            _stopRequested = true;

            if (_receivingUdpClient != null)
            {
                try
                {
                    _receivingUdpClient.Close();
                }
                catch { }
            }

            if (GigEVision_ControlChannel_ReceiveSocket != null)
            {
                try
                {
                    GigEVision_ControlChannel_ReceiveSocket.Close();
                    // Nulling the property makes a second StopThread skip the close.
                    GigEVision_ControlChannel_ReceiveSocket = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// The privilege release is queued first, then receiving stops, then the timer is disposed.
        /// The method returns true whatever those steps report.
        /// </summary>
        public bool CloseConnection()
        {
            ReleaseControl();

            StopThread();

            if (_checkProtocolProgressTimer != null)
            {
                _checkProtocolProgressTimer.Dispose();
                _checkProtocolProgressTimer = null;
            }

            return true;
        }

        /// <summary>
        /// Runs every 10 ms on a thread-pool thread and does at most one send per tick: it resends
        /// the request in flight, or else sends the next queued one. Only when neither sends
        /// anything and the heartbeat interval has passed does it queue a heartbeat.
        /// </summary>
        private void CheckProtocolProgressTimerEventProcessor(Object myObject)
        {

            if (_stopRequested)
            {
                return;
            }

            bool sentHeartbeatThisTime = true;

            if (DateTime.MinValue == _lastHeartbeat)
            {
                _lastHeartbeat = DateTime.Now;
            }
            else
            {
                double ellapsed = (DateTime.Now - _lastHeartbeat).TotalMilliseconds;

                // A heartbeat is due only when more than the interval has passed. With 600 ms, a
                // tick 601 ms after the last heartbeat qualifies and one at exactly 600 ms does
                // not.
                sentHeartbeatThisTime = ((int)ellapsed > _heartbeatIntervalInMilliseconds) ? true : false;
            }

            try
            {
                if (_currentRequest != null)
                {
                    // A request sent on this tick counts as traffic and suppresses the heartbeat.
                    // _lastHeartbeat is not moved, so a heartbeat can follow on the first idle
                    // tick.
                    if (ResendRequest())
                    {
                        sentHeartbeatThisTime = false;
                    }
                }
                else if (_outboundRequests.Count > 0)
                {
                    if (SendNextRequest())
                    {
                        sentHeartbeatThisTime = false;
                    }
                }

                if (sentHeartbeatThisTime)
                {
                    _lastHeartbeat = DateTime.Now;
                    // With false, the heartbeat is only queued; a later tick sends it through
                    // SendNextRequest, and ResendRequest then discards it because it expects no
                    // ack.
                    SendHeartbeatMessage(false);
                }
            }
            catch (SocketException)
            {

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The thread only runs StartListening_Async, which returns after arming BeginReceive;
        /// later receives complete in udp_AsyncCallback.
        /// </summary>
        private void CreateListenerThreads()
        {
            try
            {
                //control thread
                Thread controlThread = new Thread(() =>
                {
                    StartListening_Async();
                });

                controlThread.Name = "GigEVision.GigEVision_ControlChannelListener.ListenerThread(" + GigEVision_ConnectedCamera_IPAddress + ")";
                controlThread.Start();

                // Waits only until the thread has started, not until the socket is bound.
                while (!controlThread.IsAlive) { Thread.Sleep(2); }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Completes one receive, passes any non-empty datagram to HandlePacket and re-arms the
        /// receive unless a stop was requested. EndReceive errors, such as those after StopThread
        /// closes the client, are swallowed and leave receiveBytes null.
        /// </summary>
        public void udp_AsyncCallback(IAsyncResult ar)
        {
            GigEVision_ControlChannelListener listener = (GigEVision_ControlChannelListener)ar.AsyncState;
            UdpClient udp = listener._receivingUdpClient;

            IPEndPoint receivedFrom = null;
            byte[] receiveBytes = null;
            try
            {
                receiveBytes = udp.EndReceive(ar, ref receivedFrom);

            }
            catch
            {
            }

            if (receiveBytes != null && receiveBytes.Length > 0)
            {
                HandlePacket(receiveBytes);
            }

            if (!_stopRequested)
            {
                udp.BeginReceive(new AsyncCallback(udp_AsyncCallback), listener);
            }
        }

        /// <summary>
        /// Matches an incoming ack to the request in flight by ack id and hands the raw bytes to
        /// that request's waiting caller.
        /// </summary>
        private void HandlePacket(byte[] receiveBytes)
        {
            // Acks that arrive with nothing in flight are ignored. These include late copies of an
            // ack already matched, which repeated resends can produce.
            if (_currentRequest == null)
            {
                return;
            }
            // Decoded first with the last RawDeserialize argument set to true. If the id does not
            // match, the header is decoded again with false below, and that header is used when
            // its id does match.
            object ret = RawDeserialize(receiveBytes, 0, typeof(GigEVision_Utils.CMD_HEADER_GENERIC_ACK_HEADER), true);
            if (((GigEVision_Utils.CMD_HEADER_GENERIC_ACK_HEADER?)ret).HasValue)
            {
                GigEVision_Utils.CMD_HEADER_GENERIC_ACK_HEADER cmdHeader = (GigEVision_Utils.CMD_HEADER_GENERIC_ACK_HEADER)ret;

                lock (this)
                {
                    SendQueueRecord pending = _currentRequest;
                    if (pending != null && pending.ReqId != cmdHeader.ackId)
                    {
                        //fix endianity
                        CMD_HEADER_GENERIC_ACK_HEADER corrected = (CMD_HEADER_GENERIC_ACK_HEADER)RawDeserialize(receiveBytes, 0, typeof(GigEVision_Utils.CMD_HEADER_GENERIC_ACK_HEADER), false);
                        if (pending.ReqId == corrected.ackId)
                        {
                            cmdHeader = corrected;
                        }
                    }

                    // On a match the record stops being current, gets the raw bytes and has its
                    // semaphore released, which wakes the caller. A second ack for the same id
                    // then finds _currentRequest cleared or holding a newer id, and changes
                    // nothing.
                    if (_currentRequest?.ReqId == cmdHeader.ackId)
                    {
                        SendQueueRecord cr = _currentRequest;
                        _currentRequest = null;

                        if (cr != null)
                        {
                            cr.Result = receiveBytes;
                            cr.CritSection.Release();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binds to the host address with port 0, records the camera endpoint and arms the first
        /// asynchronous receive. Exceptions, such as a FormatException from an unparsable address,
        /// are swallowed and leave no receive armed.
        /// </summary>
        public void StartListening_Async()
        {
            GigEVision_ControlChannel_ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                //setup server..                
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(GigEVision_Host_IPAddress), 0);
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(GigEVision_ConnectedCamera_IPAddress), _deviceControlChannelPort);

                _remoteEndPoint = remoteEndPoint;
                GigEVision_ControlChannel_ReceiveSocket.Bind(localEndPoint); //pass 0 to let the OS select a port for us.

                _receivingUdpClient = new UdpClient();
                _receivingUdpClient.Client = GigEVision_ControlChannel_ReceiveSocket;
                _receivingUdpClient.Client.ReceiveTimeout = 5000;

                if (GigEVision_ControlChannel_ReceiveSocket.LocalEndPoint != null)
                {
                    string lep = GigEVision_ControlChannel_ReceiveSocket.LocalEndPoint.ToString();
                }

                _receivingUdpClient.BeginReceive(new AsyncCallback(udp_AsyncCallback), this);
            }
            catch (Exception)
            {

            }
        }

        private bool ConcludeRequest()
        {
            SendQueueRecord m = null;

            lock (this)
            {
                m = _currentRequest;

                if (m != null)
                {
                    _currentRequest = null;
                }
            }

            if (m != null)
            {
                if (m.CritSection != null)
                {
                    ReturnCritSection(m.CritSection);
                    m.CritSection = null;
                }
            }

            return true;
        }
        /// <summary>
        /// Under the lock, promotes the head of the queue to _currentRequest and sends it through
        /// ResendRequest. Returns false when a request is already in flight, or when the queue was
        /// empty and ResendRequest finds nothing to send.
        /// </summary>
        private bool SendNextRequest()
        {
            lock (this)
            {
                if (_currentRequest == null)
                {
                    SendQueueRecord sendRecord;
                    _outboundRequests.TryDequeue(out sendRecord);
                    if (sendRecord != null)
                    {
                        _currentRequest = sendRecord;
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
                // Clearing _currentRequest lets the next tick move on to the next queued request.
                if (_currentRequest == record)
                {
                    _currentRequest = null;
                }
            }
        }

        /// <summary>
        /// Serializes the current request again on every call and sends it from the receive socket,
        /// so the ack returns to the port BeginReceive listens on. Returns true when a datagram
        /// went out; an exception returns false and leaves the request current for the next tick.
        /// </summary>
        private bool ResendRequest()
        {
            try
            {
                if (_currentRequest != null)
                {
                    byte[] buf = RawSerialize(_currentRequest.Request);

                    GigEVision_ControlChannel_ReceiveSocket.SendTo(buf, 0, buf.Length, SocketFlags.None, _remoteEndPoint);

                    //purge the stored request
                    if (_currentRequest != null &&
                        _currentRequest.CritSection == null)
                    {
                        _currentRequest = null;
                    }
                    return true;
                }
            }
            catch
            { }

            return false;
        }


        /// <summary>
        /// One queued command. ReqId is matched against ack ids, and Request is the header object
        /// serialized on each send. CritSection is null for commands that expect no ack, and Result
        /// receives the raw ack bytes from HandlePacket.
        /// </summary>
        public class SendQueueRecord
        {
            public UInt16 ReqId { get; set; }
            public object Request { get; set; }
            public Semaphore CritSection { get; set; }
            public byte[] Result { get; set; }
        }

        /// <summary>
        /// Only waiting callers get a semaphore. Its presence keeps ResendRequest resending the
        /// record until an ack or DropRequest clears it.
        /// </summary>
        private SendQueueRecord AddToSendQueue(UInt16 requestId, object cmd, bool waitForResult)
        {
            SendQueueRecord newRecord = new SendQueueRecord();
            newRecord.ReqId = requestId;
            newRecord.Request = cmd;

            if (waitForResult)
            {
                newRecord.CritSection = GetCritSection();
            }
            _outboundRequests.Enqueue(newRecord);

            return newRecord;
        }

        /// <summary>
        /// Returns a pooled semaphore, or a new one created with count 0 and maximum 1, so the
        /// caller's WaitOne blocks until HandlePacket releases it once.
        /// </summary>
        private Semaphore GetCritSection()
        {
            Semaphore m;
            lock (_mutexPool)
            {
                if (_mutexPool.Count == 0)
                {
                    m = new Semaphore(0, 1);
                }
                else
                {
                    if (!_mutexPool.TryDequeue(out m))
                    {
                        m = new Semaphore(0, 1);
                    }
                }
            }

            return m;
        }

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
        /// Pre-increments and wraps 0xFFFF back to 1, so ids cycle through 1..0xFFFE; after 0xFFFE
        /// the next call returns 1. All four command methods call it under lock(this), so two
        /// threads never receive the same id at once.
        /// </summary>
        private UInt16 IncrementRequestId()
        {
            _requestId++;

            if (_requestId == 0xFFFF)
            {
                _requestId = 1;
            }

            return RequestId;
        }

    }
}
