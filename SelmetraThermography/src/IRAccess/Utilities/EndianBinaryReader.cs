using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// A BinaryReader whose 16- and 32-bit unsigned reads follow a settable byte order.
    /// Big-endian (network order, as GVCP and GVSP carry it) is the default.
    /// </summary>
    public class EndianBinaryReader : BinaryReader
    {
        /// <summary>
        /// Reads from the given stream, big-endian until told otherwise.
        /// </summary>
        public EndianBinaryReader(Stream input)
            : base(input)
        {
            this.BigEndian = true;
        }

        /// <summary>
        /// Reads from the given bytes, big-endian until told otherwise.
        /// </summary>
        public EndianBinaryReader(byte[] input)
            : this(new MemoryStream(input))
        {
        }

        /// <summary>
        /// True when multi-byte values are read most significant byte first.
        /// </summary>
        public bool BigEndian { get; set; }

        /// <summary>
        /// True when multi-byte values are read least significant byte first; the opposite of
        /// BigEndian.
        /// </summary>
        public bool LittleEndian
        {
            get
            {
                return !this.BigEndian;
            }
            set
            {
                this.BigEndian = !value;
            }
        }

        /// <summary>
        /// Reads two bytes in the current byte order.
        /// </summary>
        public override ushort ReadUInt16()
        {
            ushort value = base.ReadUInt16();
            if (this.BigEndian)
            {
                value = (ushort)((value >> 8) | (value << 8));
            }
            return value;
        }

        /// <summary>
        /// Reads four bytes in the current byte order.
        /// </summary>
        public override uint ReadUInt32()
        {
            uint value = base.ReadUInt32();
            if (this.BigEndian)
            {
                value = (value >> 24) | ((value >> 8) & 0x0000FF00u) | ((value << 8) & 0x00FF0000u) | (value << 24);
            }
            return value;
        }

        /// <summary>
        /// Reads count 16-bit values in the current byte order.
        /// </summary>
        public UInt16[] ReadUInt16Array(int count)
        {
            UInt16[] values = new UInt16[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = this.ReadUInt16();
            }
            return values;
        }

        /// <summary>
        /// Reads a width x height image of 16-bit values stored row by row; the result is indexed
        /// [x, y].
        /// </summary>
        public UInt16[,] ReadUInt16Array(int width, int height)
        {
            UInt16[,] values = new UInt16[width, height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    values[x, y] = this.ReadUInt16();
                }
            }
            return values;
        }

        /// <summary>
        /// Reads count 32-bit values in the current byte order.
        /// </summary>
        public UInt32[] ReadUInt32Array(int count)
        {
            UInt32[] values = new UInt32[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = this.ReadUInt32();
            }
            return values;
        }
    }
}
