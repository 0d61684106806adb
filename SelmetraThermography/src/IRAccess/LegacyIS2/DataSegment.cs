using System;
using System.Runtime.InteropServices;

namespace Selmetra.Thermography.IRAccess.LegacyIS2
{
    /// <summary>
    /// Converts the fixed-layout structs of old IS2 files and stream headers to and from their
    /// raw bytes, as laid out by their StructLayout (host byte order).
    /// </summary>
    public class DataSegment
    {
        /// <summary>
        /// The marshalled bytes of a struct; throws ArgumentException for a type that has no
        /// fixed layout.
        /// </summary>
        public static byte[] RawSerialize(object anything)
        {
            int rawSize = Marshal.SizeOf(anything);
            byte[] rawData = new byte[rawSize];
            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            try
            {
                Marshal.StructureToPtr(anything, buffer, false);
                Marshal.Copy(buffer, rawData, 0, rawSize);
                // Frees what the marshaller allocated for string or array fields.
                Marshal.DestroyStructure(buffer, anything.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return rawData;
        }

        /// <summary>
        /// The struct of type anyType whose bytes start at position; null when fewer bytes than
        /// the struct's size follow position.
        /// </summary>
        public static object RawDeserialize(byte[] rawData, int position, Type anyType)
        {
            int rawSize = Marshal.SizeOf(anyType);
            if (rawData == null || rawSize > rawData.Length - position)
            {
                return null;
            }

            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            try
            {
                Marshal.Copy(rawData, position, buffer, rawSize);
                return Marshal.PtrToStructure(buffer, anyType);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
