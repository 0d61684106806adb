using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// A BinaryWriter whose 16- and 32-bit unsigned writes follow a settable byte order.
    /// Big-endian (network order, as GVCP and GVSP carry it) is the default.
    /// </summary>
    public class EndianBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// Writes to the given stream, big-endian until told otherwise.
        /// </summary>
        public EndianBinaryWriter(Stream output)
            : base(output)
        {
            this.BigEndian = true;
        }

        /// <summary>
        /// True when multi-byte values are written most significant byte first.
        /// </summary>
        public bool BigEndian { get; set; }

        /// <summary>
        /// Writes two bytes in the current byte order.
        /// </summary>
        public override void Write(ushort value)
        {
            if (this.BigEndian)
            {
                value = (ushort)((value >> 8) | (value << 8));
            }
            base.Write(value);
        }

        /// <summary>
        /// Writes four bytes in the current byte order.
        /// </summary>
        public override void Write(uint value)
        {
            if (this.BigEndian)
            {
                value = (value >> 24) | ((value >> 8) & 0x0000FF00u) | ((value << 8) & 0x00FF0000u) | (value << 24);
            }
            base.Write(value);
        }

        /// <summary>
        /// Writes each value in the current byte order.
        /// </summary>
        public void Write(UInt32[] values)
        {
            foreach (UInt32 value in values)
            {
                this.Write(value);
            }
        }

        /// <summary>
        /// Writes an image indexed [x, y] row by row, each value in the current byte order; the
        /// counterpart of EndianBinaryReader.ReadUInt16Array(width, height).
        /// </summary>
        public void Write(UInt16[,] values)
        {
            for (int y = 0; y < values.GetLength(1); y++)
            {
                for (int x = 0; x < values.GetLength(0); x++)
                {
                    this.Write(values[x, y]);
                }
            }
        }
    }
}
