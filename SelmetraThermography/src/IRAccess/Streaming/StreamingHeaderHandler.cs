/*
 * Converts a camera streaming header between its struct form and a byte message. HeaderToByteArray
 * takes the struct's raw bytes, writes the total message length into the first two bytes and
 * appends the calibration range info serialized with protobuf. ByteArrayToHeader reverses this. It
 * checks that length prefix against the buffer length, marshals the struct back through unmanaged
 * memory and deserializes the trailing bytes into calibrationRangeInfo. The struct also offers
 * derived views, such as the timestamp split into date parts and the name fields with their NUL
 * characters removed.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.LegacyIS2;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public class StreamingHeaderHandler
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the byte layout is simply the fields in order. Reordering
        /// or retyping any field changes the message format and the value of Marshal.SizeOf for
        /// this struct.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, Pack = 1)]
        [Serializable]
        public struct StreamingHeader
        {
            /// <summary>
            /// On send this holds the total message length (struct plus calibration bytes) in
            /// little-endian order. ByteArrayToHeader requires it to equal the buffer length.
            /// </summary>
            public ushort       headerSize;
            public ushort       irWidth;
            public ushort       irHeight;
            /// <summary>
            /// The capture time as the 8-byte OLE Automation date (DATE) that the marshaller lays
            /// out for a DateTime field; Mono cannot marshal a DateTime field, so the struct holds
            /// that form and timestamp converts.
            /// </summary>
            private double      timestampOADate;
            public DateTime     timestamp { get { return DateTime.FromOADate(timestampOADate); } set { timestampOADate = value.ToOADate(); } }
            public ushort       visWidth;
            public ushort       visHeight;
            public ushort       currentRange;
            public ushort       frameRate;
            public ushort       fusion_x_Start;
            public ushort       fusion_y_Start;
            public ushort       fusion_x_Stop;
            public ushort       fusion_y_Stop;
            public ushort       border_x;
            public ushort       border_y;
            public byte         engine;
            public byte         camera;
            public byte         palette;
            public float        objDistance;
            public float        tmin;
            public float        tmax;
            public float        pathTemp;
            public float        emissivity;
            public float        ambTemp;
            public float        tauP;
            public float        span;
            public float        level;
            public ushort       cameraFamily;
            public ushort       modelNumber;
            /// <summary>
            /// Fixed at 22 characters. Unused slots hold NUL and are skipped by CameraName.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray
            , SizeConst = 22)]
            public char[]       camera_name;
            [MarshalAs(UnmanagedType.ByValArray
            , SizeConst = 32)]
            public char[]       lens_name;
            [MarshalAs(UnmanagedType.ByValArray
            , SizeConst = 32)]
            public char[]       lens_spec;
            [MarshalAs(UnmanagedType.ByValArray
            , SizeConst = 16)]
            public char[]       lens_sn;

            /// <summary>
            /// Laid out as an interface pointer, as the .NET marshaller lays out a class field by
            /// default (Mono only when told); HeaderToByteArray zeroes that slot and appends the
            /// calibration data itself.
            /// </summary>
            [MarshalAs(UnmanagedType.IUnknown)]
            public CALIBRATION_RANGE_INFO_VGPB calibrationRangeInfo;

            /// <summary>
            /// A fixed length for the calibration block after the struct. Its protobuf bytes vary
            /// in length with their values, so ByteArrayToHeader reads all the bytes that follow
            /// the struct, as HeaderToByteArray appends them, instead.
            /// </summary>
            public const int CAL_RANGE_SIZE = 0xC4;

            /// <summary>
            /// Returns a copy because the struct is a value type. The calibrationRangeInfo
            /// reference is shared with the original, not cloned.
            /// </summary>
            public StreamingHeader? Duplicate()
            {
                return this;
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                return sb.ToString();
            }

            /// <summary>
            /// Splits timestamp into year, month, day and whole milliseconds since midnight. For
            /// example, 14:30:05.250 gives 52,205,250.
            /// </summary>
            public THERMAL_IMAGE_DATE_TIME Timestamp
            {
                get
                {
                    return new THERMAL_IMAGE_DATE_TIME()
                    {
                        year4Digits = timestamp.Year,
                        month = timestamp.Month,
                        day = timestamp.Day,
                        millisecondsSinceStartOfTheDay = (int)timestamp.TimeOfDay.TotalMilliseconds
                    };
                }
            }

            public string CameraName
            {
                get
                {
                    StringBuilder sb = new StringBuilder();

                    // Drops every NUL character wherever it sits, not only trailing padding. If
                    // the array is null, as in a default struct, this throws.
                    for (int i = 0; i < this.camera_name.Length; i++)
                    {
                        if (this.camera_name[i] != 0)
                        {
                            sb.Append(this.camera_name[i]);
                        }
                    }

                    return sb.ToString();
                }
            }

            public string LensName
            {
                get
                {
                    StringBuilder sb = new StringBuilder();

                    // Uses the same NUL-skipping as CameraName, over the 32 slots of lens_name.
                    for (int i = 0; i < this.lens_name.Length; i++)
                    {
                        if (this.lens_name[i] != 0)
                        {
                            sb.Append(this.lens_name[i]);
                        }
                    }

                    return sb.ToString();
                }
            }

            public string LensSpec
            {
                get
                {
                    StringBuilder sb = new StringBuilder();

                    // Uses the same NUL-skipping, over the 32 slots of lens_spec.
                    for (int i = 0; i < this.lens_spec.Length; i++)
                    {
                        if (this.lens_spec[i] != 0)
                        {
                            sb.Append(this.lens_spec[i]);
                        }
                    }

                    return sb.ToString();
                }
            }

            public string LensSerialNumber
            {
                get
                {
                    StringBuilder sb = new StringBuilder();

                    // Uses the same NUL-skipping, over the 16 slots of lens_sn.
                    for (int i = 0; i < this.lens_sn.Length; i++)
                    {
                        if (this.lens_sn[i] != 0)
                        {
                            sb.Append(this.lens_sn[i]);
                        }
                    }

                    return sb.ToString();
                }
            }

            public byte Palette { get { return palette; } set { palette = value; } }

            public TI_FAMILY CameraFamily
            {
                get
                {
                    // Casts the raw 16-bit code without checking that it is a defined TI_FAMILY
                    // member.
                    return (TI_FAMILY)this.cameraFamily;
                }
            }

        }

        /// <summary>
        /// Byte-backed, with values 0 to 3 in declaration order; this is the same width as the
        /// header's engine byte.
        /// </summary>
        public enum EngineType : byte
        {
            mir320, cinder320, cinder640, phantom
        }

        /// <summary>
        /// Palette codes of the header's palette byte, in the camera's order (as
        /// PhantomWrapper.PhantomPaletteToOpenAccessPalette maps them).
        /// </summary>
        public enum PaletteType : byte
        {
            eRainbow, eGrayscale, eIronBow, eColor, eColor_with_White_Clip_Left, eRainbow_with_White_Clip_Left,
            eRainbow_with_Black_Clip_Left, eGrayscale_with_Iron_Clip_Both, eIronBow_with_Black_Clip_Left, eMenthol,
            eSepia, eInverted_Rainbow
        }

        /// <summary>
        /// On success, bytes holds the struct bytes followed by the protobuf calibration bytes, and
        /// the result is true. If anything throws, bytes is null and the result is false.
        /// </summary>
        public static bool HeaderToByteArray(StreamingHeader hdr, out byte[] bytes)
        {
            try
            {
                var rawData = DataSegment.RawSerialize(hdr);
                int size = rawData.Length;

                //test for cal range
                byte[] cal_range = null;
                var cal_info = hdr.calibrationRangeInfo;
                // Without calibration info, the message is the struct alone and size is just its
                // length.
                if(cal_info != null)
                {
                    var ms = new MemoryStream();
                    ProtoBuf.Serializer.NonGeneric.Serialize(ms, cal_info);
                    cal_range = ms.ToArray();
                    size += cal_range.Length;
                }

                // Clears the first byte and the calibration pointer that ends the struct (four
                // bytes in a 32-bit process, eight in a 64-bit one) before the size is written.
                rawData[0] = rawData[rawData.Length - 4] = rawData[rawData.Length - 3] = rawData[rawData.Length - 2] = rawData[rawData.Length - 1] = (byte)0;
                Array.Clear(rawData, rawData.Length - IntPtr.Size, IntPtr.Size);
                // Written after the clearing above, which zeroes rawData[0]. A size of 0x01F4
                // gives bytes 0xF4, 0x01. A size over 65,535 keeps only its low 16 bits, so
                // ByteArrayToHeader would reject the message.
                rawData[0] = (byte)(size);
                rawData[1] = (byte)(size >> 8);

                bytes = new byte[size];

                // The struct bytes fill the front of the message, and any calibration bytes start
                // exactly at rawData.Length.
                System.Buffer.BlockCopy(rawData, 0, bytes, 0, rawData.Length);
                if(cal_range != null)
                {
                    System.Buffer.BlockCopy(cal_range, 0, bytes, rawData.Length, cal_range.Length);
                }

                return true;
            }
            catch
            {
                bytes = null;
            }

            return false;
        }

        public static bool ByteArrayToHeader(byte[] bytes, out StreamingHeader hdr)
        {
            // Needs more than 4 bytes and a length prefix equal to the buffer length; a 300-byte
            // buffer must start 0x2C, 0x01. Any other input leaves hdr default and returns false.
            if(bytes.Length > 4)
            {
                int size = (bytes[1] << 8) + bytes[0];
                if(size == bytes.Length)
                {
                    try
                    {
                        // The unmanaged copy is freed inside ConvertBufferToObject, but only when
                        // marshalling returns an object.
                        var dataSize = Marshal.SizeOf(typeof(StreamingHeader));
                        var dataPtr = Marshal.AllocHGlobal(dataSize);
                        Marshal.Copy(bytes, 0, dataPtr, dataSize);
                        // If marshalling fails, ConvertBufferToObject returns null. Unboxing that
                        // null into StreamingHeader throws, which lands in the catch.
                        hdr = (StreamingHeader)ConvertBufferToObject(ref dataPtr, typeof(StreamingHeader), true);

                        //Test for cal range size
                        byte[] cal_range = new byte[bytes.Length - dataSize];
                        // The calibration data is the rest of the message. A buffer shorter than
                        // the struct is rejected by the catch below.
                        System.Buffer.BlockCopy(bytes, (int)dataSize, cal_range, 0, cal_range.Length);
                        var ms = new System.IO.MemoryStream(cal_range);
                        var cri = (CALIBRATION_RANGE_INFO_VGPB)ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(CALIBRATION_RANGE_INFO_VGPB), ms);
                        // Replaces the reference read from the struct's interface-pointer slot,
                        // which the sender zeroed.
                        hdr.calibrationRangeInfo = cri;

                        return true;
                    }
                    catch { }
                }
            }

            hdr = default(StreamingHeader);
            return false;
        }

        /// <summary>
        /// Marshals the unmanaged memory into a new instance of objectType. When asked, it frees
        /// the memory with FreeHGlobal, so the buffer must come from AllocHGlobal. Any exception is
        /// swallowed and null is returned.
        /// </summary>
        public static object ConvertBufferToObject(ref IntPtr buffer, Type objectType, bool disposeOfBufferAfterConversion)
        {
            object obj = null;
            try
            {
                obj = Marshal.PtrToStructure(buffer, objectType);
                if ((obj != null) && (disposeOfBufferAfterConversion == true))
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch { }

            return obj;
        }

    }
}
