/*
 * Checks the GVCP helpers of GenICam_Utils against byte arrays built by hand. A discovery ack is
 * parsed into its address and strings, the three read and write commands are serialized in network
 * byte order, and memory and register read acks are parsed back into their fields. The expected
 * layout of each packet is spelled out in the arrays themselves.
 */
using System;
using System.Text;
using Selmetra.Thermography.GigE;
using Xunit;

namespace Selmetra.Thermography.Tests.GigE
{
    public class GvcpPacketTests
    {
        [Fact]
        public void DiscoveryAckParsesToCameraIpModelAndSerial()
        {
            // 8-byte ack header (big-endian), then the 248-byte payload as a camera fills it.
            byte[] datagram = new byte[256];
            // Status 0, ack code 0x0003 (discovery ack), payload length 0x00F8 = 248 and ack id 1;
            // 8 + 248 gives the 256-byte datagram.
            new byte[] { 0x00, 0x00, 0x00, 0x03, 0x00, 0xF8, 0x00, 0x01 }.CopyTo(datagram, 0);
            // Payload offsets are datagram offsets less the 8-byte header: the IP at 44 is payload
            // byte 36, the manufacturer at 80 is 72, the model at 112 is 104 and the serial at 224
            // is 216.
            new byte[] { 192, 168, 10, 42 }.CopyTo(datagram, 44);
            Encoding.ASCII.GetBytes("Selmetra").CopyTo(datagram, 80);
            Encoding.ASCII.GetBytes("TiX580").CopyTo(datagram, 112);
            Encoding.ASCII.GetBytes("SN0042").CopyTo(datagram, 224);

            GenICam_Utils.DISCOVERY_ACK ack = GenICam_Utils.GetDiscoveryAckFromBytes(datagram);

            Assert.Equal("192.168.10.42", ack.DeviceIp);
            Assert.Equal("Selmetra", ack.ManufacturerName);
            Assert.Equal("TiX580", ack.ModelName);
            Assert.Equal("SN0042", ack.SerialNumber);
        }

        [Fact]
        public void CommandsSerializeBigEndianWithRequestId()
        {
            var readReg = new GenICam_Utils.CMD_HEADER_READREGISTER { hardKey = 0x42, flag = 1, command = GenICam_Utils.GVCP_CMD_READREG, length = 4, reqId = 0x1234, registerAddress = 0x0A00 };
            var writeReg = new GenICam_Utils.CMD_HEADER_WRITEREGISTER { hardKey = 0x42, flag = 1, command = GenICam_Utils.GVCP_CMD_WRITEREG, length = 8, reqId = 0x1235, registerAddress = 0x0938, registerValue = 5000 };
            var readMem = new GenICam_Utils.CMD_HEADER_READMEM { hardKey = 0x42, flag = 1, command = GenICam_Utils.GVCP_CMD_READMEM, length = 8, reqId = 0x1236, address = 0xA104, count = 512 };

            // Each command is hardKey, flag, a 16-bit command code, a 16-bit length and a 16-bit
            // request id, then 32-bit fields; for example registerValue 5000 becomes 0x00001388
            // and count 512 becomes 0x00000200.
            Assert.Equal(new byte[] { 0x42, 1, 0x00, 0x80, 0, 4, 0x12, 0x34, 0, 0, 0x0A, 0x00 }, GenICam_Utils.RawSerialize(readReg));
            Assert.Equal(new byte[] { 0x42, 1, 0x00, 0x82, 0, 8, 0x12, 0x35, 0, 0, 0x09, 0x38, 0, 0, 0x13, 0x88 }, GenICam_Utils.RawSerialize(writeReg));
            Assert.Equal(new byte[] { 0x42, 1, 0x00, 0x84, 0, 8, 0x12, 0x36, 0, 0, 0xA1, 0x04, 0, 0, 0x02, 0x00 }, GenICam_Utils.RawSerialize(readMem));
        }

        [Fact]
        public void ReadAcksParseBackToAddressAndData()
        {
            // Ack code 0x0085 with length 8: four bytes of address 0x0000A104, then four bytes of
            // data.
            byte[] memAck = { 0, 0, 0x00, 0x85, 0, 8, 0x12, 0x36, 0x00, 0x00, 0xA1, 0x04, 1, 2, 3, 4 };
            GenICam_Utils.CMD_HEADER_READMEM_ACK mem = GenICam_Utils.CMD_HEADER_READMEM_ACK.FromBytes(memAck).Value;
            Assert.Equal(0x1236, mem.ackID);
            Assert.Equal(0xA104u, mem.address);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, mem.data);

            // Any other ack code carries no data, which ReadBigMem takes as a failed read.
            memAck[3] = 0x83;
            Assert.Null(GenICam_Utils.CMD_HEADER_READMEM_ACK.FromBytes(memAck).Value.data);

            byte[] regAck = { 0, 0, 0x00, 0x81, 0, 4, 0x12, 0x34, 0x00, 0x00, 0x01, 0x10 };
            GenICam_Utils.CMD_HEADER_READREGISTER_ACK reg = GenICam_Utils.CMD_HEADER_READREGISTER_ACK.FromBytes_static(regAck, true).Value;
            Assert.Equal(0x1234, reg.ackId);
            Assert.Equal(new uint[] { 0x0110 }, reg.data);
        }
    }
}
