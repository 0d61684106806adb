/*
 * Encodes and decodes the binary messages of the GigE Vision control channel (GVCP) and its stream
 * packets. Outgoing commands are built in one of two ways: the CmdToBytes overloads pack every
 * multi-byte field most significant byte first, and a struct's ToBytes writes through an
 * EndianBinaryWriter. Replies are parsed by each struct's FromBytes through an EndianBinaryReader.
 * Discovery replies are instead marshaled straight onto a Pack = 1 layout, or picked apart byte by
 * byte. RawDeserialize and RawSerialize join the two paths: they use a struct's
 * IGenICam_Serializer methods when it implements them and fall back to Marshal copying otherwise.
 * The class holds constants and no fields, so its static methods depend on their arguments alone.
 */
namespace Selmetra.Thermography.GigE
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Selmetra.Thermography.IRAccess.Utilities;

    /// <summary>
    /// Groups the wire structs, status codes, command and acknowledge codes, register addresses and
    /// the static pack and unpack helpers; it has no instance members.
    /// </summary>
    public class GenICam_Utils
    {
        #region Enums

        /// <summary>
        /// Status codes carried in the first word of an acknowledge header. DISCOVERY_ACK.ToString
        /// casts header_status to this enum, so a known code prints by name and any other value
        /// prints as its number.
        /// </summary>
        public enum Status : ushort
        {
            SUCCESS = 0x0,
            PACKET_RESEND = 0x0100,
            NOT_IMPLEMENTED = 0x8001,
            INVALID_PARAMETER = 0x8002,
            INVALID_ADDRESS = 0x8003,
            WRITE_PROTECT = 0x8004,
            BAD_ALIGNMENT = 0x8005,
            ACCESS_DENIED = 0x8006,
            PACKET_UNAVAILABLE = 0x800C,
            DATA_OVERUN = 0x800D,
            INVALID_HEADER = 0x800E,
            PACKET_NOT_YET_AVAILABLE = 0x8010,
            PACKET_AND_PREV_REMOVED_FROM_MEMORY = 0x8011,
            PACKET_REMOVED_FROM_MEMORY = 0x8012,
            NO_REF_TIME = 0x8013,
            PACKET_TEMPORARILY_UNAVAILABLE = 0x0814,
            STATUS_OVERFLOW = 0x0815,
            ACTION_LATE = 0x0816,
            ERROR = 0x8FFF,
        }

        #endregion Enums

        #region Interfaces

        /// <summary>
        /// Implemented by structs that pack and unpack themselves field by field; RawDeserialize
        /// and RawSerialize test for it and, when present, use these methods instead of Marshal
        /// copying.
        /// </summary>
        public interface IGenICam_Serializer
        {
            /// <summary>
            /// In every implementation shown, this returns false only when src is null. The default
            /// of true for bigEndian applies only to calls made through the interface, since the
            /// implementing structs declare the parameter without a default.
            /// </summary>
            bool FromBytes(byte[] src, bool bigEndian = true);
            byte[] ToBytes();
        }

        #endregion Interfaces

        #region Structs

        /// <summary>
        /// Eight-byte acknowledge header of four 16-bit words; Pack = 1 keeps the fields back to
        /// back with no padding, so the layout lines up with the datagram bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACK_HEADER
        {
            public ushort               status;
            public ushort               acknowledge;
            public ushort               length;
            public ushort               ackId;
        }

        /// <summary>
        /// Eight-byte command header: key byte, flag byte, then command, payload length and request
        /// id as 16-bit words; CmdToBytes packs it by hand, high byte first.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER
        {
            public byte hardKey;
            public byte flag;
            public ushort command;
            public ushort length;
            public ushort reqId;
        }

        /// <summary>
        /// Same fields and byte layout as CMD_HEADER, declared as a separate type.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_REG_HEADER
        {
            public byte hardKey;
            public byte flag;
            public ushort command;
            public ushort length;
            public ushort reqId;
        }

        /// <summary>
        /// The discovery command is the bare header with no payload, matching SizeOfDiscoveryCmd of
        /// 0.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DISCOVERY_CMD
        {
            public CMD_HEADER header;
        }

        /// <summary>
        /// Discovery acknowledge with a nested ACK_HEADER; GetDiscoveryAckFromBytes_manual fills it
        /// by indexing the datagram, and FixHeader swaps the bytes of its header words. The manual
        /// parser never fills the reserved arrays or the text fields, so they stay null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DISCOVERY_ACK_OLD
        {
            public ACK_HEADER   header;
            public ushort specVersionMajor;
            public ushort specVersionMinor;
            public uint deviceMode;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] reserved1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] deviceMACAddressHigh;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] deviceMACAddressLow;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ipConfigOptions;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ipConfigCurrent;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] reserved2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] currentIP;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] reserved3;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] currentSubnetMask;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] reserved4;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] defaultGateway;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] manufacturerName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] modelName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] deviceVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
            public char[] manufacturerSpecificInformation;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] serialNumber;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] userDefinedName;
        }

        /// <summary>
        /// Flat form of the discovery acknowledge, marshaled directly from the datagram by
        /// GetDiscoveryAckFromBytes. With the default one-byte ANSI marshaling of the char arrays,
        /// the fields run back to back to 256 bytes, the 8-byte header plus SizeOfDiscoveryAck:
        /// subnet mask at 60, gateway at 76 and the text fields from 80. This struct does not
        /// implement IGenICam_Serializer, so no byte swapping is applied to its ushort and uint
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DISCOVERY_ACK
        {
            public ushort header_status;
            public ushort header_acknowledge;
            public ushort header_length;
            public ushort header_ackId;
            public ushort specVersionMajor;
            public ushort specVersionMinor;
            public uint deviceMode;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] reserved1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] deviceMACAddressHigh;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] deviceMACAddressLow;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ipConfigOptions;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ipConfigCurrent;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] reserved2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] currentIP; // at offset 44

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] reserved3;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] currentSubnetMask;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] reserved4;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] defaultGateway;

            /// <summary>
            /// The text fields are private; the string properties below expose each one through
            /// GenICam_StringUtils.ZeroFilledCharArrayToString.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] manufacturerName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] modelName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] deviceVersion;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
            private char[] manufacturerSpecificInformation;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] serialNumber;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            private char[] userDefinedName;

            public string SerialNumber
            {
                get
                {
                    return GenICam_StringUtils.ZeroFilledCharArrayToString(serialNumber);
                }
            }

            public string UserDefinedName
            {
                get
                {
                    return GenICam_StringUtils.ZeroFilledCharArrayToString(userDefinedName);
                }
            }

            public string ManufacturerSpecificInformation
            {
                get
                {
                    return GenICam_StringUtils.ZeroFilledCharArrayToString(manufacturerSpecificInformation);
                }
            }

            public string DeviceVersion
            {
                get
                {
                    return GenICam_StringUtils.ZeroFilledCharArrayToString(deviceVersion);
                }
            }

            public string ModelName
            {
                get
                {
                    return GenICam_StringUtils.ZeroFilledCharArrayToString(modelName);
                }
            }

            public string ManufacturerName
            {
                get
                {
                    return GenICam_StringUtils.ZeroFilledCharArrayToString(manufacturerName);
                }
            }

            public string DeviceIp
            {
                get
                {
                    return currentIP[0] + "." + currentIP[1] + "." + currentIP[2] + "." + currentIP[3];
                }
            }


            /// <summary>
            /// Multi-line dump of header and payload. Like DeviceIp, it indexes the byte arrays, so
            /// it throws on a struct whose arrays were never filled.
            /// </summary>
            public override string ToString()
            {
                // this should only be used for debugging.
                StringBuilder retStr = new StringBuilder();
                retStr.AppendLine("HEADER");
                retStr.AppendLine("\tSTATUS:\t" + ((Status)header_status));
                retStr.AppendLine("\tPayload Size:\t" + header_length);
                retStr.AppendLine("\tAcknowledge:\t" + header_acknowledge);
                retStr.AppendLine("\tAck Id:\t" + header_ackId);
                retStr.AppendLine("PAYLOAD");
                retStr.AppendLine("\tName:\t" + this.UserDefinedName);
                retStr.AppendLine("\tModel Name:\t" + this.ModelName);
                retStr.AppendLine("\tManufacturer Name:\t" + this.ManufacturerName);
                retStr.AppendLine("\tSerial:\t" + this.SerialNumber);
                retStr.AppendLine("\tDevice Version:\t" + DeviceVersion);
                retStr.AppendLine("\tDevice Mode:\t" + deviceMode);
                retStr.AppendLine("\tManufacturer Info:\t" + ManufacturerSpecificInformation);
                retStr.AppendLine("\tSpec Version:\t" + "major:\t" + specVersionMajor + "minor:\t" + specVersionMinor);
                // The MAC bytes use format "x" without zero padding, so 0x0A prints as "a" rather
                // than "0a".
                retStr.AppendLine("\tMac Info:\t" +
                deviceMACAddressHigh[0].ToString("x") + ":" +
                deviceMACAddressHigh[1].ToString("x") + ":" +
                deviceMACAddressLow[0].ToString("x") + ":" +
                deviceMACAddressLow[1].ToString("x") + ":" +
                deviceMACAddressLow[2].ToString("x") + ":" +
                deviceMACAddressLow[3].ToString("x")
                );
                // IP and subnet mask print as dotted decimal from their four bytes in array order.
                retStr.AppendLine("\tIP Address:\t" + currentIP[0] + "." + currentIP[1] + "." + currentIP[2] + "." + currentIP[3]);
                retStr.AppendLine("\tSubnet:\t" + currentSubnetMask[0] + "." + currentSubnetMask[1] + "." + currentSubnetMask[2] + "." + currentSubnetMask[3]);

                return retStr.ToString();
            }
        }

        /// <summary>
        /// Read-register command: the 8-byte header followed by one 32-bit register address, 12
        /// bytes in all when serialized.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_READREGISTER : GenICam_Utils.IGenICam_Serializer
        {
            public byte hardKey;
            public byte flag;
            public ushort command;
            public ushort length;
            public ushort reqId;
            public uint registerAddress;

            /// <summary>
            /// Writes the fields in declaration order; BigEndian is left at the writer's default
            /// here.
            /// </summary>
            public byte[] ToBytes()
            {
                MemoryStream    outputStream = new MemoryStream();
                BinaryWriter    outputWriter = new EndianBinaryWriter(outputStream);

                outputWriter.Write(hardKey);
                outputWriter.Write(flag);
                outputWriter.Write(command);
                outputWriter.Write(length);
                outputWriter.Write(reqId);
                outputWriter.Write(registerAddress);

                return outputStream.ToArray();
            }

            /// <summary>
            /// Returns null only for a null src, because FromBytes has no other failure return;
            /// otherwise returns the parsed copy.
            /// </summary>
            public static CMD_HEADER_READREGISTER? FromBytes_static(byte[] src, bool bigEndian)
            {
                CMD_HEADER_READREGISTER tmp = new CMD_HEADER_READREGISTER();
                if (tmp.FromBytes(src, bigEndian))
                {

                    return tmp;
                }
                return null;
            }
            /// <summary>
            /// Reads 12 bytes in field order, so src needs at least that many for all the reads.
            /// </summary>
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    EndianBinaryReader inputReader = new EndianBinaryReader(new MemoryStream(src));

                    // GenICam is Big Endian
                    inputReader.BigEndian = true;

                    this.hardKey = inputReader.ReadByte();
                    this.flag = inputReader.ReadByte();
                    this.command = inputReader.ReadUInt16();
                    this.length = inputReader.ReadUInt16();
                    this.reqId = inputReader.ReadUInt16();
                    this.registerAddress = inputReader.ReadUInt32();

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Generic 8-byte acknowledge header; its FromBytes passes the caller's bigEndian choice on
        /// to the reader.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_GENERIC_ACK_HEADER : GenICam_Utils.IGenICam_Serializer
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackId;

            public byte[] ToBytes()
            {
                MemoryStream    outputStream = new MemoryStream();
                BinaryWriter    outputWriter = new EndianBinaryWriter(outputStream);

                outputWriter.Write(status);
                outputWriter.Write(ack);
                outputWriter.Write(length);
                outputWriter.Write(ackId);

                return outputStream.ToArray();
            }
            public static CMD_HEADER_GENERIC_ACK_HEADER? FromBytes_static(byte[] src, bool bigEndian)
            {
                CMD_HEADER_GENERIC_ACK_HEADER tmp = new CMD_HEADER_GENERIC_ACK_HEADER();
                if (tmp.FromBytes(src, bigEndian))
                {

                    return tmp;
                }
                return null;
            }
            /// <summary>
            /// Decodes the four header words in the byte order chosen by bigEndian; any bytes after
            /// the first 8 are ignored.
            /// </summary>
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    EndianBinaryReader inputReader = new EndianBinaryReader(new MemoryStream(src));
                    inputReader.BigEndian = bigEndian;
                    this.status = inputReader.ReadUInt16();
                    this.ack = inputReader.ReadUInt16();
                    this.length = inputReader.ReadUInt16();
                    this.ackId = inputReader.ReadUInt16();

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Header-only layout of the read-register acknowledge, field for field the same as
        /// CMD_HEADER_GENERIC_ACK_HEADER.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_READREGISTER_ACK_HEADER
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackId;
        }

        /// <summary>
        /// Read-register acknowledge: the 8-byte header followed by the register values as 32-bit
        /// words. data stays null unless FromBytes sees a read-register ack with a nonzero length.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_READREGISTER_ACK : GenICam_Utils.IGenICam_Serializer
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackId;
            public uint[] data;

            /// <summary>
            /// Writes the header words, then the data array through the EndianBinaryWriter array
            /// overload. That overload is reached by casting, since the base BinaryWriter has no
            /// uint[] overload.
            /// </summary>
            public byte[] ToBytes()
            {
                MemoryStream    outputStream = new MemoryStream();
                BinaryWriter    outputWriter = new EndianBinaryWriter(outputStream);

                outputWriter.Write(this.status);
                outputWriter.Write(this.ack);
                outputWriter.Write(this.length);
                outputWriter.Write(this.ackId);
                ((EndianBinaryWriter)outputWriter).Write(this.data);

                return outputStream.ToArray();
            }
            /// <summary>
            /// Returns a value for any non-null src; the result of FromBytes is not checked because
            /// it can only be false for null.
            /// </summary>
            public static CMD_HEADER_READREGISTER_ACK? FromBytes_static(byte[] src, bool bigEndian)
            {
                CMD_HEADER_READREGISTER_ACK? tmpObj = null;
                if (src != null)
                {
                    CMD_HEADER_READREGISTER_ACK tmp = new CMD_HEADER_READREGISTER_ACK();
                    tmp.FromBytes(src, bigEndian);
                    tmpObj = tmp;
                }

                return tmpObj;
            }
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    EndianBinaryReader inputReader = new EndianBinaryReader(new MemoryStream(src));

                    this.status = inputReader.ReadUInt16();
                    this.ack = inputReader.ReadUInt16();
                    this.length = inputReader.ReadUInt16();
                    this.ackId = inputReader.ReadUInt16();

                    // Only a READREG acknowledge carries register values; for any other ack code,
                    // or a length of 0, data is left as it was.
                    if (this.ack == GVCP_ACK_READREG && this.length > 0)
                    {
                        // The word count is the smaller of what the header claims and what the
                        // datagram holds past its 8-byte header. E.g. length 8 in a 16-byte
                        // datagram gives available = 2 and dataSize = min(2, 2) = 2; the same
                        // header in a 12-byte datagram gives available = 1 and reads one word. A
                        // length that is not a multiple of 4 loses its remainder to integer
                        // division.
                        int available = Math.Max(0, src.Length - 8) / 4;
                        int dataSize = Math.Min(this.length / 4, available);
                        this.data = inputReader.ReadUInt32Array(dataSize);
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Write-register command for a single register: header, address and value, 16 bytes when
        /// serialized.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_WRITEREGISTER : GenICam_Utils.IGenICam_Serializer
        {
            public byte hardKey;
            public byte flag;
            public ushort command;
            public ushort length;
            public ushort reqId;
            public uint registerAddress;
            public uint registerValue;    // NOTE: This can be an array, this implementation will have to change if we need to support writing to a block of registers instead of a single register

            /// <summary>
            /// BigEndian is set on the writer, so every field goes out high byte first. These are
            /// the same bytes CmdToBytes(cmd, register, value) produces for the same values.
            /// </summary>
            public byte[] ToBytes()
            {
                MemoryStream outputStream = new MemoryStream();
                BinaryWriter outputWriter = new EndianBinaryWriter(outputStream) { BigEndian = true };

                outputWriter.Write(this.hardKey);
                outputWriter.Write(this.flag);
                outputWriter.Write(this.command);
                outputWriter.Write(this.length);
                outputWriter.Write(this.reqId);
                outputWriter.Write(this.registerAddress);
                outputWriter.Write(this.registerValue);

                return outputStream.ToArray();
            }
            /// <summary>
            /// Returns null for a null src and the parsed struct otherwise.
            /// </summary>
            public static CMD_HEADER_WRITEREGISTER? FromBytes_static(byte[] src, bool bigEndian)
            {
                CMD_HEADER_WRITEREGISTER? tmpObj = null;
                if (src != null)
                {
                    CMD_HEADER_WRITEREGISTER tmp = new CMD_HEADER_WRITEREGISTER();
                    tmp.FromBytes(src, bigEndian);
                    tmpObj = tmp;
                }

                return tmpObj;
            }
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    EndianBinaryReader inputReader = new EndianBinaryReader(new MemoryStream(src));

                    // GenICam is Big Endian
                    inputReader.BigEndian = true;
                    this.hardKey = inputReader.ReadByte();
                    this.flag = inputReader.ReadByte();
                    this.command = inputReader.ReadUInt16();
                    this.length = inputReader.ReadUInt16();
                    this.reqId = inputReader.ReadUInt16();
                    this.registerAddress = inputReader.ReadUInt32();
                    this.registerValue = inputReader.ReadUInt32();

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Write-register acknowledge: the header plus a reserved word and an index word, 12 bytes
        /// when complete.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_WRITEREGISTER_ACK : GenICam_Utils.IGenICam_Serializer
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackId;
            public ushort reserved;
            public ushort index;

            public byte[] ToBytes()
            {
                MemoryStream outputStream = new MemoryStream();
                BinaryWriter outputWriter = new EndianBinaryWriter(outputStream);

                outputWriter.Write(this.status);
                outputWriter.Write(this.ack);
                outputWriter.Write(this.length);
                outputWriter.Write(this.ackId);
                outputWriter.Write(this.reserved);
                outputWriter.Write(this.index);

                return (outputStream.ToArray());
            }
            public static CMD_HEADER_WRITEREGISTER_ACK? FromBytes_static(byte[] src, bool bigEndian)
            {
                CMD_HEADER_WRITEREGISTER_ACK? tmpObj = null;
                if (src != null)
                {
                    CMD_HEADER_WRITEREGISTER_ACK tmp = new CMD_HEADER_WRITEREGISTER_ACK();
                    tmp.FromBytes(src, bigEndian);
                    tmpObj = tmp;
                }

                return tmpObj;
            }
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    EndianBinaryReader inputReader = new EndianBinaryReader(new MemoryStream(src));
                    this.status = inputReader.ReadUInt16();
                    this.ack = inputReader.ReadUInt16();
                    this.length = inputReader.ReadUInt16();
                    this.ackId = inputReader.ReadUInt16();

                    // reserved and index are read only when the header declares at least 4 payload
                    // bytes and the datagram really holds 12. Otherwise they are left unchanged,
                    // which is 0 when reached through FromBytes_static.
                    if (this.length >= 4 && src.Length >= 12)
                    {
                        this.reserved = inputReader.ReadUInt16();
                        this.index = inputReader.ReadUInt16();
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Read-memory command: header, 32-bit start address, a reserved word and the byte count to
        /// read, 16 bytes in all.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_READMEM : GenICam_Utils.IGenICam_Serializer
        {
            public byte hardKey;
            public byte flag;
            public ushort command;
            public ushort length;
            public ushort reqId;
            public uint address;
            public ushort reserved;
            public ushort count;

            public byte[] ToBytes()
            {
                MemoryStream    outputStream = new MemoryStream();
                BinaryWriter    outputWriter = new EndianBinaryWriter(outputStream);

                outputWriter.Write(this.hardKey);
                outputWriter.Write(this.flag);
                outputWriter.Write(this.command);
                outputWriter.Write(this.length);
                outputWriter.Write(this.reqId);
                outputWriter.Write(this.address);
                outputWriter.Write(this.reserved);
                outputWriter.Write(this.count);

                return (outputStream.ToArray());
            }

            public static CMD_HEADER_READMEM? FromBytes_static(byte[] src, bool bigEndian)
            {
                CMD_HEADER_READMEM tmp = new CMD_HEADER_READMEM();
                if (tmp.FromBytes(src, bigEndian))
                {

                    return tmp;
                }
                return null;
            }
            /// <summary>
            /// Reads the 16 bytes in the byte order the caller passes in bigEndian.
            /// </summary>
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    EndianBinaryReader  inputReader = new EndianBinaryReader(new MemoryStream(src));
                    inputReader.BigEndian = bigEndian;
                    this.hardKey = inputReader.ReadByte();
                    this.flag = inputReader.ReadByte();
                    this.command = inputReader.ReadUInt16();
                    this.length = inputReader.ReadUInt16();
                    this.reqId = inputReader.ReadUInt16();
                    this.address = inputReader.ReadUInt32();
                    this.reserved = inputReader.ReadUInt16();
                    this.count = inputReader.ReadUInt16();

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Fixed part of a read-memory acknowledge: the 8-byte header plus the 32-bit address.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_READMEM_ACK_HEADER
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackID;
            public uint address;
        }

        /// <summary>
        /// Read-memory acknowledge. It does not implement IGenICam_Serializer and parses through a
        /// static FromBytes that returns null rather than a bool.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_READMEM_ACK
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackID;
            public uint address;
            public byte[] data;

            public byte[] ToBytes()
            {
                MemoryStream    outputStream = new MemoryStream();
                BinaryWriter    outputWriter = new EndianBinaryWriter(outputStream);

                outputWriter.Write(this.status);
                outputWriter.Write(this.ack);
                outputWriter.Write(this.length);
                outputWriter.Write(this.ackID);
                outputWriter.Write(this.address);
                outputWriter.Write(this.data);

                return (outputStream.ToArray());
            }

            /// <summary>
            /// Returns null for a null src or one shorter than 8 bytes; otherwise returns a struct
            /// with at least the header filled.
            /// </summary>
            public static CMD_HEADER_READMEM_ACK? FromBytes(byte[] src)
            {
                CMD_HEADER_READMEM_ACK? tmpObj = null;
                if (src != null && src.Length >= 8)
                {
                    CMD_HEADER_READMEM_ACK inputStruct = new CMD_HEADER_READMEM_ACK();
                    EndianBinaryReader inputReader = new EndianBinaryReader(new MemoryStream(src));

                    inputStruct.status = inputReader.ReadUInt16();
                    inputStruct.ack = inputReader.ReadUInt16();
                    inputStruct.length = inputReader.ReadUInt16();
                    inputStruct.ackID = inputReader.ReadUInt16();

                    // Address and data are read only for a READMEM ack whose length covers the
                    // address and whose datagram holds both header and address; otherwise address
                    // stays 0 and data stays null.
                    if (inputStruct.ack == GVCP_ACK_READMEM && inputStruct.length >= 4 && src.Length >= 12)
                    {
                        // Address is 4 bytes, length must be 4 or greater
                        inputStruct.address = inputReader.ReadUInt32();
                        // The data length is length minus the 4 address bytes, capped by what
                        // follows byte 12. E.g. length 12 in a 20-byte datagram gives min(8, 8) =
                        // 8 bytes; if the datagram is cut to 16 bytes, min(8, 4) = 4.
                        int size = Math.Min(inputStruct.length - 4, src.Length - 12);
                        inputStruct.data = inputReader.ReadBytes(size);
                    }

                    tmpObj = inputStruct;
                }

                return tmpObj;
            }
        }

        /// <summary>
        /// Write-memory command: header, start address and the bytes to write. No packing code for
        /// it is part of this class.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_WRITEMEM
        {
            public byte hardKey;
            public byte flag;
            public ushort command;
            public ushort length;
            public ushort reqId;
            public uint memoryAddress;
            public byte[] data;
        }

        /// <summary>
        /// Write-memory acknowledge, with the same fields as CMD_HEADER_WRITEREGISTER_ACK but
        /// without its parsing methods.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CMD_HEADER_WRITEMEM_ACK
        {
            public ushort status;
            public ushort ack;
            public ushort length;
            public ushort ackID;
            public ushort reserved;
            public ushort index;
        }

        /// <summary>
        /// One stream-channel packet: a status word, a block id and a combined flags, format and
        /// packet-id word, followed by the remaining bytes as payload.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct STREAMING_PACKET : GenICam_Utils.IGenICam_Serializer
        {
            /// <summary>
            /// Bit values for the flag field of a stream packet, combinable through [Flags].
            /// </summary>
            [Flags]
            public enum GEV_STREAM_PACKET_FLAGS
            {
                GEV_FLAG_RESEND_RANGE_ERROR     = 1 << 5, // 0x20
                GEV_FLAG_PREVIOUS_BLOCK_DROPPED = 1 << 6, // 0x40
                GEV_FLAG_PACKET_RESEND          = 1 << 7, // 0x80
            }

            /// <summary>
            /// Values of the 4-bit format field that PacketFormat extracts from bits 24 to 27 of
            /// the combined word.
            /// </summary>
            public enum GEV_STREAM_PACKET_FORMAT
            {
                DATA_LEADER_FORMAT = 0x1,
                DATA_TRAILER_FORMAT = 0x2,
                DATA_PAYLOAD_FORMAT_GENERIC = 0x3,
                ALL_IN_FORMAT = 0x4,
                DATA_PAYLOAD_FORMAT_H264 = 0x5,
                DATA_PAYLOAD_FORMAT_MULTIZONE_IMAGE = 0x6,
            }

            public ushort status;
            public ushort block_id;
            /// <summary>
            /// Bit 31 is the EI bit, bits 24 to 27 hold the packet format and the low bits hold the
            /// packet id, as decoded by the properties below.
            /// </summary>
            public uint packet_flags_and_packet_id;
            public byte[] data;

            /// <summary>
            /// Bit 31 of the combined word marks the extended-id packet form.
            /// </summary>
            public bool EI
            {
                get
                {
                    return (packet_flags_and_packet_id & 0x80000000u) == 0x80000000u;
                }
            }

            /// <summary>
            /// Returns block_id when the EI bit is set and 0 otherwise.
            /// </summary>
            public ushort Flag
            {
                get
                {
                    if (!EI)
                    {
                        return 0;
                    }
                    return block_id;
                }
            }

            /// <summary>
            /// Shifts the top byte down and keeps its low nibble. E.g. 0x03000005 gives 3,
            /// DATA_PAYLOAD_FORMAT_GENERIC; a nibble outside 1 to 6 still casts, to an unnamed
            /// value.
            /// </summary>
            public GEV_STREAM_PACKET_FORMAT PacketFormat
            {
                get
                {
                    return (GEV_STREAM_PACKET_FORMAT)(byte)((packet_flags_and_packet_id >> 24) & 0x0Fu);
                }
            }

            /// <summary>
            /// Masks the low 12 bits, so 0x03000005 gives packet id 5, and so does 0x03001005.
            /// </summary>
            public uint PacketId
            {
                get
                {
                    return packet_flags_and_packet_id & 0x0FFFu;
                }
            }

            public ushort BlockId
            {
                get
                {
                    return block_id;
                }
            }

            /// <summary>
            /// Uses a big-endian writer, so the output is the 8-byte header followed by data as is.
            /// </summary>
            public byte[] ToBytes()
            {
                MemoryStream outputStream = new MemoryStream();
                BinaryWriter outputWriter = new EndianBinaryWriter(outputStream) { BigEndian = true };

                outputWriter.Write(this.status);
                outputWriter.Write(this.block_id);
                outputWriter.Write(this.packet_flags_and_packet_id);
                outputWriter.Write(this.data);

                return outputStream.ToArray();
            }
            /// <summary>
            /// Returns null only for a null src; otherwise returns the parsed packet without
            /// checking the FromBytes result.
            /// </summary>
            public static STREAMING_PACKET? FromBytes_static(byte[] src, bool bigEndian)
            {
                STREAMING_PACKET? tmpObj = null;
                if (src != null)
                {
                    STREAMING_PACKET tmp = new STREAMING_PACKET();
                    tmp.FromBytes(src, bigEndian);
                    tmpObj = tmp;
                }

                return tmpObj;
            }
            public bool FromBytes(byte[] src, bool bigEndian)
            {
                if (src != null)
                {
                    MemoryStream inputStream = new MemoryStream(src);
                    EndianBinaryReader inputReader = new EndianBinaryReader(inputStream);

                    this.status = inputReader.ReadUInt16();
                    this.block_id = inputReader.ReadUInt16();
                    this.packet_flags_and_packet_id = inputReader.ReadUInt32();

                    // Everything after the 8-byte header becomes data; a packet of exactly 8 bytes
                    // reads zero payload bytes.
                    long remaining = src.Length - inputStream.Position;
                    this.data = inputReader.ReadBytes((int)remaining);

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// An assembled image for one block: when it was completed, the block id widened to uint,
        /// and the frame bytes.
        /// </summary>
        public struct CompleteFrame
        {
            public DateTime TimeStamp;
            public uint BlockId;
            public byte[] Frame;
        }

        #endregion Structs

        /// <summary>
        /// UDP port of the GVCP control channel.
        /// </summary>
        public const ushort GVCP_PORT = 3956;

        /// <summary>
        /// Payload bytes of a discovery acknowledge after its 8-byte header, so the full datagram
        /// is 256 bytes.
        /// </summary>
        public const ushort SizeOfDiscoveryAck  = 248; // Size of GVCP_ACK_DISCOVERY
        public const ushort SizeOfDiscoveryCmd  = 0;   // There's no payload on discovery cmd

        /// HARD_GVCP_HEADER
        /// Constant 0x42
        public const byte HARD_GENI_HEADER_CONSTANT = 0x42;

        // case of discovery
        public const ushort GVCP_CMD_DISCOVERY = 0x0002;
        public const ushort GVCP_ACK_DISCOVERY = 0x0003;

        // GVCP2.0
        public const ushort GVCP_CMD_PACKETRESEND = 0x0040;

        /// <summary>
        /// Each acknowledge code is its command code plus one, e.g. READREG 0x0080 is answered by
        /// 0x0081; the parsers compare the ack word against these.
        /// </summary>
        public const ushort GVCP_CMD_READREG  = 0x0080;
        public const ushort GVCP_ACK_READREG  = 0x0081;
        public const ushort GVCP_CMD_WRITEREG = 0x0082;
        public const ushort GVCP_ACK_WRITEREG = 0x0083;

        public const ushort GVCP_CMD_READMEM  = 0x0084;
        public const ushort GVCP_ACK_READMEM  = 0x0085;
        public const ushort GVCP_WRITEMEM_CMD = 0x0086;
        public const ushort GVCP_WRITEMEM_ACK = 0x0087;

        // GVCP2.0
        public const ushort GVCP_PENDING_ACK  = 0x0089;

        /// <summary>
        /// Register addresses; being ushort, they widen implicitly to the uint register and address
        /// fields the commands carry.
        /// </summary>
        public const ushort HeartbeatTimeout_REG = 0x0938;

        // deprecated GVCP_PRIMARY_APPLICATION_SOCKET
        public const ushort PrimAppPort_REG = 0x0A04;

        // deprecated GVCP_PRIMARY_APPLICATION_IPADDRESS
        public const ushort PrimAppIP_REG = 0x0A14;

        public const ushort SCPx_REG  = 0x0D00;
        public const ushort SCPSx_REG = 0x0D04;
        public const ushort SCDAx_REG = 0x0D18;
        public const ushort SCSPx_REG = 0x0D1C;
        public const ushort CCP_REG   = 0x0A00;

        /// <summary>
        /// Packs the 8-byte header by hand, high byte of each 16-bit word first. E.g. command
        /// 0x0080 becomes 0x00, 0x80 and length 4 becomes 0x00, 0x04.
        /// </summary>
        public static byte[] CmdToBytes(CMD_HEADER cmd)
        {
            return new byte[]
            {
                cmd.hardKey,
                cmd.flag,
                (byte)(cmd.command >> 8), (byte)cmd.command,
                (byte)(cmd.length >> 8), (byte)cmd.length,
                (byte)(cmd.reqId >> 8), (byte)cmd.reqId,
            };
        }

        /// <summary>
        /// Appends the 32-bit register address after the header, high byte first, giving a 12-byte
        /// request; e.g. register 0x0938 appends 0x00, 0x00, 0x09, 0x38.
        /// </summary>
        public static byte[] CmdToBytes(CMD_HEADER cmd, uint register)
        {
            return new byte[]
            {
                cmd.hardKey,
                cmd.flag,
                (byte)(cmd.command >> 8), (byte)cmd.command,
                (byte)(cmd.length >> 8), (byte)cmd.length,
                (byte)(cmd.reqId >> 8), (byte)cmd.reqId,
                (byte)(register >> 24), (byte)(register >> 16), (byte)(register >> 8), (byte)register,
            };
        }

        /// <summary>
        /// Appends the address and then the value, 16 bytes in total. cmd.length is copied as
        /// given; it is not derived from the appended fields.
        /// </summary>
        public static byte[] CmdToBytes(CMD_HEADER cmd, uint register, uint value)
        {
            return new byte[]
            {
                cmd.hardKey,
                cmd.flag,
                (byte)(cmd.command >> 8), (byte)cmd.command,
                (byte)(cmd.length >> 8), (byte)cmd.length,
                (byte)(cmd.reqId >> 8), (byte)cmd.reqId,
                (byte)(register >> 24), (byte)(register >> 16), (byte)(register >> 8), (byte)register,
                (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value,
            };
        }

        /// <summary>
        /// Marshals a discovery datagram onto DISCOVERY_ACK. Any failure yields a default struct
        /// whose arrays are null, so DeviceIp and ToString throw on it.
        /// </summary>
        public static DISCOVERY_ACK GetDiscoveryAckFromBytes(byte[] datagram)
        {
            DISCOVERY_ACK ack = new DISCOVERY_ACK();
            // With fewer than the 8 header bytes, the empty struct is returned at once.
            if (datagram.Length < 8)
            {
                return ack;
            }

            try
            {
                // RawDeserialize returns null when the datagram is shorter than the 256-byte
                // marshaled size, which also leaves ack at its default.
                object deserialized = RawDeserialize(datagram, 0, typeof(DISCOVERY_ACK), true);
                if (deserialized != null)
                {
                    ack = (DISCOVERY_ACK)deserialized;
                }
            }
            catch
            {
                // a malformed datagram yields an empty acknowledge
            }

            return ack;
        }

        /// <summary>
        /// Hand-parses a discovery datagram, reading every multi-byte field high byte first. Only
        /// the header, version, mode and address fields are filled.
        /// </summary>
        public static DISCOVERY_ACK_OLD GetDiscoveryAckFromBytes_manual(byte[] datagram)
        {
            DISCOVERY_ACK_OLD ack = new DISCOVERY_ACK_OLD();
            ACK_HEADER header = new ACK_HEADER();
            if (datagram.Length < 8)
            {
                return ack;
            }

            // Each header word is built as (high << 8) + low; e.g. bytes 0x00, 0x03 at offset 2
            // give acknowledge 0x0003, GVCP_ACK_DISCOVERY.
            header.status = (ushort)((datagram[0] << 8) + datagram[1]);
            header.acknowledge = (ushort)((datagram[2] << 8) + datagram[3]);
            header.length = (ushort)((datagram[4] << 8) + datagram[5]);
            header.ackId = (ushort)((datagram[6] << 8) + datagram[7]);
            ack.header = header;

            // The body is parsed only when the datagram length equals the header's length plus 8
            // and reaches byte 80, the end of the gateway field; otherwise only the header is
            // returned. A full ack with length 248 passes at 256 bytes.
            if (datagram.Length != header.length + 8 || datagram.Length < 80)
            {
                return ack;
            }

            // The spec version words and the 32-bit device mode sit at 8, 10 and 12, each
            // assembled high byte first.
            ack.specVersionMajor = (ushort)((datagram[8] << 8) + datagram[9]);
            ack.specVersionMinor = (ushort)((datagram[10] << 8) + datagram[11]);
            ack.deviceMode = ((uint)datagram[12] << 24) + ((uint)datagram[13] << 16) + ((uint)datagram[14] << 8) + datagram[15];
            // Bytes 16 and 17, the reserved1 slot, are skipped; the gaps at 32 to 43, 48 to 59 and
            // 64 to 75 are the reserved fields, which stay null.
            ack.deviceMACAddressHigh = new byte[] { datagram[18], datagram[19] };
            ack.deviceMACAddressLow = new byte[] { datagram[20], datagram[21], datagram[22], datagram[23] };
            ack.ipConfigOptions = new byte[] { datagram[24], datagram[25], datagram[26], datagram[27] };
            ack.ipConfigCurrent = new byte[] { datagram[28], datagram[29], datagram[30], datagram[31] };
            // Offsets 44, 60 and 76 match the currentIP, currentSubnetMask and defaultGateway
            // positions in the marshaled DISCOVERY_ACK layout.
            ack.currentIP = new byte[] { datagram[44], datagram[45], datagram[46], datagram[47] };
            ack.currentSubnetMask = new byte[] { datagram[60], datagram[61], datagram[62], datagram[63] };
            ack.defaultGateway = new byte[] { datagram[76], datagram[77], datagram[78], datagram[79] };

            return ack;
        }

        /// <summary>
        /// Swaps the two bytes of each header word in place, e.g. 0x0300 becomes 0x0003; calling it
        /// twice restores the original values.
        /// </summary>
        public static void FixHeader(ref DISCOVERY_ACK_OLD ack)
        {
            // (byte)(x >> 8) isolates the old high byte, and the ushort cast drops the bits
            // shifted past 16, so the old low byte becomes the high byte.
            ack.header.length = (ushort)((ack.header.length << 8) + (byte)(ack.header.length >> 8));
            ack.header.ackId = (ushort)((ack.header.ackId << 8) + (byte)(ack.header.ackId >> 8));
            ack.header.acknowledge = (ushort)((ack.header.acknowledge << 8) + (byte)(ack.header.acknowledge >> 8));
            ack.header.status = (ushort)((ack.header.status << 8) + (byte)(ack.header.status >> 8));
        }

        /// <summary>
        /// Marshals rawData from position onto a new anyType instance. If that type implements
        /// IGenICam_Serializer, its FromBytes then re-parses rawData in the requested byte order
        /// and overwrites the marshaled values.
        /// </summary>
        public static object RawDeserialize(byte[] rawData, int position, Type anyType, bool bigEndian)
        {
            // Returns null when rawData is smaller than the marshaled size of anyType.
            int rawSize = Marshal.SizeOf(anyType);
            if (rawSize > rawData.Length)
            {
                return null;
            }

            // Uses an unmanaged scratch buffer: the bytes are copied in, the struct is built from
            // it, and then the buffer is freed.
            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            Marshal.Copy(rawData, position, buffer, rawSize);
            object retObj = Marshal.PtrToStructure(buffer, anyType);
            Marshal.FreeHGlobal(buffer);

            // retObj is a boxed struct, so calling FromBytes through the interface changes the
            // very boxed copy that is returned. FromBytes reads rawData from its start, not from
            // position.
            IGenICam_Serializer serializer = retObj as IGenICam_Serializer;
            if (serializer != null && serializer.FromBytes(rawData, bigEndian))
            {
                retObj = serializer;
            }

            return retObj;
        }

        /// <summary>
        /// The inverse path: ToBytes for serializer structs and Marshal copying otherwise, which
        /// writes the fields with no byte swapping.
        /// </summary>
        public static byte[] RawSerialize(object anything)
        {
            byte[] rawData;
            IGenICam_Serializer serializer = anything as IGenICam_Serializer;
            if (serializer != null)
            {
                rawData = serializer.ToBytes();
            }
            else
            {
                // The false argument tells StructureToPtr not to free any previous contents of the
                // freshly allocated buffer.
                int rawSize = Marshal.SizeOf(anything);
                IntPtr buffer = Marshal.AllocHGlobal(rawSize);
                Marshal.StructureToPtr(anything, buffer, false);
                rawData = new byte[rawSize];
                Marshal.Copy(buffer, rawData, 0, rawSize);
                Marshal.FreeHGlobal(buffer);
            }

            return rawData;
        }
    }
}
