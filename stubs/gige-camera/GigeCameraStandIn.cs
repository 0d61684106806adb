// Stand-in for a GigE Vision thermal camera on this machine (127.0.0.x), written from the GigE
// Vision protocol: it answers GVCP on its own address, UDP 3956 (discovery, READREG, WRITEREG,
// READMEM of its calibration block), and while acquiring streams GVSP frames (leader, payload
// packets, trailer) of ThermalScene to the stream destination the host wrote.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Selmetra.Thermography.Stubs
{
    /// <summary>
    /// One stand-in camera bound to address:3956 (control) and address:S (stream source port S,
    /// readable in SCSP0). Registers keep what the host writes. Dispose stops it.
    /// </summary>
    public sealed class GigeCameraStandIn : IDisposable
    {
        public const string Manufacturer = "Selmetra Thermography";
        public const string Model = "TiX580";
        public const int GvcpPort = 3956;

        public const uint HeartbeatTimeoutRegister = 0x0938;
        public const uint ControlRegister = 0x0A00;
        public const uint ControllerPortRegister = 0x0A04;
        public const uint ControllerIpRegister = 0x0A14;
        public const uint StreamPortRegister = 0x0D00;
        public const uint StreamPacketSizeRegister = 0x0D04;
        public const uint StreamDestinationRegister = 0x0D18;
        public const uint StreamSourcePortRegister = 0x0D1C;
        public const uint CalibrationLengthRegister = 0xA100;
        public const uint CalibrationAddress = 0xA104;
        public const uint AcquisitionStartRegister = 0x10A104;
        public const uint AcquisitionStopRegister = 0x10A108;
        public const uint StreamModeRegister = 0x10A110;
        public const uint RangeRegister = 0x20A134;

        private const ushort InvalidAddress = 0x8003;
        private const ushort InvalidParameter = 0x8002;
        private const ushort WriteProtect = 0x8004;
        private const ushort AccessDenied = 0x8006;
        private const ushort NotImplemented = 0x8001;

        private readonly Socket _control = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly Socket _stream = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();
        private readonly byte[] _calibrationMemory = new byte[0x1000];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Thread _controlThread;
        private readonly Thread _streamThread;
        private volatile bool _stop;
        private long _lastControllerContactMs;

        public GigeCameraStandIn(IPAddress address)
        {
            Address = address;
            Serial = Model + "-" + address.GetAddressBytes()[3].ToString("D4");
            _control.Bind(new IPEndPoint(address, GvcpPort));
            _control.ReceiveTimeout = 200;
            _stream.Bind(new IPEndPoint(address, 0));

            byte[] calibration = ThermalScene.CalibrationBlock();
            calibration.CopyTo(_calibrationMemory, 0);
            _registers[0x0000] = 0x00010002; // GigE Vision version 1.2
            _registers[HeartbeatTimeoutRegister] = 3000;
            _registers[ControlRegister] = 0;
            _registers[ControllerPortRegister] = 0;
            _registers[ControllerIpRegister] = 0;
            _registers[StreamPortRegister] = 0;
            _registers[StreamPacketSizeRegister] = 576;
            _registers[StreamDestinationRegister] = 0;
            _registers[StreamSourcePortRegister] = (uint)((IPEndPoint)_stream.LocalEndPoint).Port;
            _registers[CalibrationLengthRegister] = (uint)calibration.Length;
            _registers[AcquisitionStartRegister] = 0;
            _registers[AcquisitionStopRegister] = 0;
            _registers[StreamModeRegister] = 1;
            _registers[RangeRegister] = 1;

            _controlThread = new Thread(ServeControl) { IsBackground = true, Name = "GigE camera stand-in control" };
            _streamThread = new Thread(ServeStream) { IsBackground = true, Name = "GigE camera stand-in stream" };
            _controlThread.Start();
            _streamThread.Start();
        }

        public IPAddress Address { get; }

        /// <summary>
        /// Model, a dash and the last octet of the address, e.g. "TiX580-0002" on 127.0.0.2.
        /// </summary>
        public string Serial { get; }

        /// <summary>
        /// Reads a register as the host last left it.
        /// </summary>
        public uint ReadRegister(uint address)
        {
            lock (_registers)
            {
                return _registers[address];
            }
        }

        public void Dispose()
        {
            _stop = true;
            _controlThread.Join();
            _streamThread.Join();
            _control.Close();
            _stream.Close();
        }

        private void ServeControl()
        {
            byte[] buffer = new byte[1500];
            while (!_stop)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    int length = _control.ReceiveFrom(buffer, ref sender);
                    if (length < 8 || buffer[0] != 0x42)
                    {
                        continue;
                    }
                    byte[] reply;
                    lock (_registers)
                    {
                        reply = Answer(buffer, length, (IPEndPoint)sender);
                    }
                    // Flag bit 0 asks for an acknowledge; heartbeats and fire-and-forget writes
                    // have it clear.
                    if ((buffer[1] & 0x01) != 0)
                    {
                        _control.SendTo(reply, sender);
                    }
                }
                catch (SocketException)
                {
                    // Receive timeout (to look at the stop flag) or an unreachable sender.
                }
            }
        }

        private byte[] Answer(byte[] request, int length, IPEndPoint sender)
        {
            ushort command = Get16(request, 2);
            int payloadLength = Math.Min(Get16(request, 4), length - 8);
            ushort requestId = Get16(request, 6);
            if (_registers[ControlRegister] != 0 && Get32(sender.Address.GetAddressBytes(), 0) == _registers[ControllerIpRegister])
            {
                _lastControllerContactMs = _clock.ElapsedMilliseconds;
            }

            switch (command)
            {
                case 0x0002:
                    return DiscoveryAck(requestId);

                case 0x0080:
                    {
                        List<byte> data = new List<byte>();
                        for (int offset = 8; offset + 4 <= 8 + payloadLength; offset += 4)
                        {
                            uint value;
                            // Only the registers set in the constructor exist in this stub. Reads
                            // of other bootstrap registers that a GigE Vision camera exposes, such
                            // as the MAC address at 0x0008 and 0x000C, fail here with an
                            // invalid-address status. The reply then carries only the values read
                            // before the failing address.
                            if (!_registers.TryGetValue(Get32(request, offset), out value))
                            {
                                return Ack(InvalidAddress, 0x0081, requestId, data.ToArray());
                            }
                            data.AddRange(Be32(value));
                        }
                        return Ack(0, 0x0081, requestId, data.ToArray());
                    }

                case 0x0082:
                    {
                        ushort written = 0;
                        ushort status = 0;
                        for (int offset = 8; status == 0 && offset + 8 <= 8 + payloadLength; offset += 8)
                        {
                            status = WriteRegister(Get32(request, offset), Get32(request, offset + 4), sender);
                            written += (ushort)(status == 0 ? 1 : 0);
                        }
                        return Ack(status, 0x0083, requestId, new byte[] { 0, 0, (byte)(written >> 8), (byte)written });
                    }

                case 0x0084:
                    {
                        uint address = Get32(request, 8);
                        int count = Get16(request, 14);
                        long start = (long)address - CalibrationAddress;
                        if (start < 0 || start + count > _calibrationMemory.Length)
                        {
                            return Ack(InvalidAddress, 0x0085, requestId, new byte[0]);
                        }
                        byte[] data = new byte[4 + count];
                        Be32(address).CopyTo(data, 0);
                        Array.Copy(_calibrationMemory, start, data, 4, count);
                        return Ack(0, 0x0085, requestId, data);
                    }

                default:
                    return Ack(NotImplemented, (ushort)(command + 1), requestId, new byte[0]);
            }
        }

        /// <summary>
        /// Stores a value as a camera would: only known, writable registers, only from the
        /// controlling host once one holds control. Writing the control register takes or
        /// releases control; releasing also closes the stream channel.
        /// </summary>
        private ushort WriteRegister(uint address, uint value, IPEndPoint sender)
        {
            uint senderIp = Get32(sender.Address.GetAddressBytes(), 0);
            if (!_registers.ContainsKey(address))
            {
                return InvalidAddress;
            }
            // Only these two registers are refused as read-only in this stub. A GigE Vision camera
            // also rejects host writes to its other read-only bootstrap registers, such as the
            // version register at 0x0000, which this stub accepts and stores.
            if (address == StreamSourcePortRegister || address == CalibrationLengthRegister)
            {
                return WriteProtect;
            }
            if (_registers[ControlRegister] != 0 && senderIp != _registers[ControllerIpRegister])
            {
                return AccessDenied;
            }
            if (address == RangeRegister && value != 1 && value != 2)
            {
                return InvalidParameter;
            }

            _registers[address] = value;
            if (address == ControlRegister && value != 0)
            {
                _registers[ControllerIpRegister] = senderIp;
                _registers[ControllerPortRegister] = (uint)sender.Port;
                _lastControllerContactMs = _clock.ElapsedMilliseconds;
            }
            else if (address == ControlRegister)
            {
                ReleaseControl();
            }
            else if (address == AcquisitionStopRegister && value != 0)
            {
                _registers[AcquisitionStartRegister] = 0;
            }
            return 0;
        }

        private void ReleaseControl()
        {
            _registers[ControlRegister] = 0;
            _registers[ControllerIpRegister] = 0;
            _registers[ControllerPortRegister] = 0;
            _registers[AcquisitionStartRegister] = 0;
            _registers[StreamPortRegister] = 0;
        }

        /// <summary>
        /// While acquisition runs and a destination is set, sends one frame per 1/fps s: a
        /// leader (id 0), payload packets 1..K sized by SCPS0 less IP, UDP and GVSP headers, and a
        /// trailer (id K+1), all under one block id (1..65535, wrapping).
        /// </summary>
        private void ServeStream()
        {
            ushort blockId = 0;
            long nextFrameMs = 0;
            while (!_stop)
            {
                long waitMs = nextFrameMs - _clock.ElapsedMilliseconds;
                if (waitMs > 0)
                {
                    Thread.Sleep((int)Math.Min(waitMs, 100));
                    continue;
                }
                nextFrameMs = _clock.ElapsedMilliseconds + 1000 / ThermalScene.FramesPerSecond;

                IPEndPoint destination;
                int packetData;
                bool fusion;
                int range;
                lock (_registers)
                {
                    // Control lapses only when this loop reaches a frame tick, not on a timer of
                    // its own. So the stub may drop the controlling host up to one frame period
                    // after the heartbeat timeout has passed, and its check is only as fine as
                    // ThermalScene.FramesPerSecond allows.
                    if (_registers[ControlRegister] != 0 && _clock.ElapsedMilliseconds - _lastControllerContactMs > _registers[HeartbeatTimeoutRegister])
                    {
                        ReleaseControl();
                    }
                    if (_registers[AcquisitionStartRegister] == 0 || _registers[StreamPortRegister] == 0 || _registers[StreamDestinationRegister] == 0)
                    {
                        continue;
                    }
                    destination = new IPEndPoint(new IPAddress(Be32(_registers[StreamDestinationRegister])), (int)(_registers[StreamPortRegister] & 0xFFFF));
                    packetData = Math.Max(64, (int)(_registers[StreamPacketSizeRegister] & 0xFFFF) - 36);
                    fusion = _registers[StreamModeRegister] == 3;
                    range = (int)_registers[RangeRegister] - 1;
                }

                blockId = (ushort)(blockId == 0xFFFF ? 1 : blockId + 1);
                byte[] frame = ThermalScene.Frame(_clock.Elapsed.TotalSeconds, range, fusion);
                int packets = (frame.Length + packetData - 1) / packetData;
                try
                {
                    SendPacket(destination, blockId, 1, 0, Leader(frame.Length));
                    for (int id = 1; id <= packets; id++)
                    {
                        int offset = (id - 1) * packetData;
                        byte[] chunk = new byte[Math.Min(packetData, frame.Length - offset)];
                        Array.Copy(frame, offset, chunk, 0, chunk.Length);
                        SendPacket(destination, blockId, 3, id, chunk);
                        // A short pause now and then keeps a burst within the host's receive buffer.
                        if (id % 16 == 0)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    SendPacket(destination, blockId, 2, packets + 1, new byte[] { 0, 0, 0, 1, 0, 0, 0, (byte)(ThermalScene.Height + 1) });
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Image leader: payload type 1 (image), a timestamp in ns since 2000-01-01 UTC, pixel
        /// format Mono16, and the size of the whole block as one 16-bit image.
        /// </summary>
        private static byte[] Leader(int frameBytes)
        {
            List<byte> leader = new List<byte> { 0, 0, 0, 1 };
            // This timestamp is wall-clock nanoseconds since 2000. A GigE Vision camera stamps
            // blocks with its own device timestamp counter, whose tick frequency it publishes in a
            // register that this stub does not have.
            ulong ns = (ulong)(DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;
            leader.AddRange(Be32((uint)(ns >> 32)));
            leader.AddRange(Be32((uint)ns));
            leader.AddRange(Be32(0x01100007));
            leader.AddRange(Be32(ThermalScene.Width));
            leader.AddRange(Be32((uint)(frameBytes / (ThermalScene.Width * 2))));
            leader.AddRange(new byte[12]);
            return leader.ToArray();
        }

        private void SendPacket(IPEndPoint destination, ushort blockId, int format, int packetId, byte[] data)
        {
            byte[] packet = new byte[8 + data.Length];
            packet[2] = (byte)(blockId >> 8);
            packet[3] = (byte)blockId;
            Be32((uint)(format << 24 | packetId)).CopyTo(packet, 4);
            data.CopyTo(packet, 8);
            _stream.SendTo(packet, destination);
        }

        /// <summary>
        /// The 256-byte discovery acknowledge: header, version, device mode, MAC, IP settings,
        /// then the manufacturer, model, version, information, serial and user-name strings.
        /// </summary>
        private byte[] DiscoveryAck(ushort requestId)
        {
            byte[] ack = new byte[256];
            Ack(0, 0x0003, requestId, new byte[248]).CopyTo(ack, 0);
            Be32(0x00010002).CopyTo(ack, 8);
            Be32(0x80000001).CopyTo(ack, 12);
            byte[] ip = Address.GetAddressBytes();
            new byte[] { 0x02, 0x00, ip[0], ip[1], ip[2], ip[3] }.CopyTo(ack, 18);
            Be32(0x00000007).CopyTo(ack, 24);
            Be32(0x00000001).CopyTo(ack, 28);
            ip.CopyTo(ack, 44);
            new byte[] { 255, 0, 0, 0 }.CopyTo(ack, 60);
            Encoding.ASCII.GetBytes(Manufacturer).CopyTo(ack, 80);
            Encoding.ASCII.GetBytes(Model).CopyTo(ack, 112);
            Encoding.ASCII.GetBytes("1.0 stand-in").CopyTo(ack, 144);
            Encoding.ASCII.GetBytes("made-up scene").CopyTo(ack, 176);
            Encoding.ASCII.GetBytes(Serial).CopyTo(ack, 224);
            Encoding.ASCII.GetBytes("stand-in").CopyTo(ack, 240);
            return ack;
        }

        private static byte[] Ack(ushort status, ushort acknowledge, ushort requestId, byte[] data)
        {
            byte[] ack = new byte[8 + data.Length];
            ack[0] = (byte)(status >> 8);
            ack[1] = (byte)status;
            ack[2] = (byte)(acknowledge >> 8);
            ack[3] = (byte)acknowledge;
            ack[4] = (byte)(data.Length >> 8);
            ack[5] = (byte)data.Length;
            ack[6] = (byte)(requestId >> 8);
            ack[7] = (byte)requestId;
            data.CopyTo(ack, 8);
            return ack;
        }

        private static ushort Get16(byte[] b, int offset)
        {
            return (ushort)(b[offset] << 8 | b[offset + 1]);
        }

        private static uint Get32(byte[] b, int offset)
        {
            return (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]);
        }

        private static byte[] Be32(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
