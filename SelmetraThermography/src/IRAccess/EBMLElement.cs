using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// One EBML element of a Matroska file: its ID (marker bits kept, as in
    /// <see cref="Matroska.IDNumbers"/>), its data size, where each part starts in the file, and
    /// its data once read. Also builds the EBML variable-length size fields.
    /// </summary>
    public class EBMLElement
    {
        /// <summary>Element ID, marker bits kept (e.g. 0x1A45DFA3); 0 when none could be read.</summary>
        public long ID { get; set; }
        /// <summary>Length of the element's data in bytes.</summary>
        public long Size { get; set; }
        /// <summary>File position of the ID.</summary>
        public long IdPosition { get; set; }
        /// <summary>File position of the size field.</summary>
        public long SizePosition { get; set; }
        /// <summary>File position of the data.</summary>
        public long DataPosition { get; set; }
        /// <summary>The data, once read.</summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Reads the ID and size at the reader's position; the reader is left at the data.
        /// </summary>
        public void ReadElementIDandSize(ref BinaryReader reader)
        {
            this.IdPosition = reader.BaseStream.Position;
            this.ID = readVarInt(reader, true);
            if (this.ID == 0) { return; }
            this.SizePosition = reader.BaseStream.Position;
            this.Size = readVarInt(reader, false);
            this.DataPosition = reader.BaseStream.Position;
        }

        /// <summary>
        /// Reads <paramref name="size"/> bytes of data from the element's data position.
        /// </summary>
        public void ReadElementData(ref BinaryReader reader, long size)
        {
            reader.BaseStream.Seek(this.DataPosition, SeekOrigin.Begin);
            this.Data = reader.ReadBytes((int)size);
        }

        /// <summary>
        /// Reads the element at the reader's position, with its data if <paramref name="withData"/>.
        /// </summary>
        public void ReadElement(ref BinaryReader reader, bool withData)
        {
            this.ReadElementIDandSize(ref reader);
            if (withData && this.ID != 0)
            {
                this.ReadElementData(ref reader, this.Size);
            }
        }

        /// <summary>
        /// Returns the length in bytes of the variable-length integer that starts with
        /// <paramref name="firstByte"/> (0 if none), and leaves in <paramref name="mask"/> (passed
        /// in as 0x80) its length marker bit.
        /// </summary>
        public static int getVarIntSize(byte firstByte, ref byte mask)
        {
            int size = 1;
            while (mask != 0 && (firstByte & mask) == 0)
            {
                mask >>= 1;
                size++;
            }
            return (mask == 0) ? 0 : size;
        }

        /// <summary>
        /// The shortest EBML size field that holds <paramref name="size"/>.
        /// </summary>
        public static byte[] buildSizeField(long size)
        {
            int length = 1;
            // All value bits set is reserved for "unknown size".
            while (length < 8 && size >= (1L << (7 * length)) - 1)
            {
                length++;
            }
            return buildSizeField(size, length);
        }

        /// <summary>
        /// An EBML size field of <paramref name="length"/> bytes holding <paramref name="size"/>
        /// (big-endian, length marker in the first byte), to patch a reserved field in place.
        /// </summary>
        public static byte[] buildSizeField(long size, int length)
        {
            byte[] buffer = new byte[length];
            for (int i = 0; i < length; i++)
            {
                buffer[length - i - 1] = (byte)(size >> (i * 8));
            }
            buffer[0] |= (byte)(0x80 >> (length - 1));
            return buffer;
        }

        private static long readVarInt(BinaryReader reader, bool keepMarker)
        {
            byte firstByte = reader.ReadByte();
            byte mask = 0x80;
            int length = getVarIntSize(firstByte, ref mask);
            if (length == 0) { return 0; }
            long value = keepMarker ? firstByte : (firstByte & (byte)~mask);
            for (int i = 1; i < length; i++)
            {
                value = (value << 8) + reader.ReadByte();
            }
            return value;
        }
    }
}
