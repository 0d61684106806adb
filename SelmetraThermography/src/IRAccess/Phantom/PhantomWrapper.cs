/*
 * Wraps a thermal camera's native SDK for managed code. It declares P/Invoke entry points for live
 * capture, IRB file and sequence reading, and temperature calculation, plus public static wrappers
 * that move headers through unmanaged buffers and copy pixels into managed arrays. The live-camera
 * wrappers (init, connect, commands, grabs and release) read the shared _simulatorActive flag.
 * Once StartSimulator has cached a sample IRB file, they answer from that cache instead of the
 * SDK, so StartSimulator must succeed before any call for the simulator to take effect. Header
 * structs mirror the native layouts, and GetDataBuffer, ConvertObjectToBuffer and
 * ConvertBufferToObject move them between managed and HGlobal memory. Live IR and visible grabs
 * share one frame counter, and each keeps a static header buffer behind its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using System.IO;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using System.Windows.Media.Imaging;

namespace Selmetra.Thermography.IRAccess.Phantom
{
    public class PhantomWrapper
    {
        #region Class PhantomPaletteToOpenAccessPalette
        /// <summary>
        /// Maps a one-byte camera palette code to a scheme. pscc is written only for code 0x04, so
        /// callers must seed it with the value they want kept for every other code. For example,
        /// 0x0B returns PALSCHEME_PHANTOM_SWVARIO and leaves pscc as it was passed in, while 0x04
        /// returns PALSCHEME_PHANTOM_VBW and sets red/blue saturation.
        /// </summary>
        public static PaletteSchemes PhantomPaletteToOpenAccessPalette(byte p, ref PaletteSaturationColorChoice pscc)
        {
            // Codes without a case fall through to VVARIO. Only code 0x04 also changes the
            // saturation colour choice.
            PaletteSchemes ps = PaletteSchemes.PALSCHEME_GRAYSCALE;
            // The grayscale starting value is never returned, because every case, default
            // included, assigns ps before the switch ends.
            switch (p)
            {
                case 0x00: ps = PaletteSchemes.PALSCHEME_PHANTOM_VVARIO; break;
                case 0x01: ps = PaletteSchemes.PALSCHEME_PHANTOM_VBW; break;
                case 0x02: ps = PaletteSchemes.PALSCHEME_PHANTOM_VIRON; break;
                case 0x03: ps = PaletteSchemes.PALSCHEME_PHANTOM_BLRED; break;
                // Code 0x04 shares the VBW scheme with 0x01 and differs only in red/blue
                // saturation, so the reverse mapping never produces 0x04.
                case 0x04: ps = PaletteSchemes.PALSCHEME_PHANTOM_VBW; pscc = PaletteSaturationColorChoice.PSCC_REDBLUE; break;
                case 0x05: ps = PaletteSchemes.PALSCHEME_PHANTOM_RAINBOW; break;
                case 0x06: ps = PaletteSchemes.PALSCHEME_PHANTOM_STUF10; break;
                case 0x07: ps = PaletteSchemes.PALSCHEME_PHANTOM_BKRED; break;
                case 0x08: ps = PaletteSchemes.PALSCHEME_PHANTOM_FIRE; break;
                case 0x09: ps = PaletteSchemes.PALSCHEME_PHANTOM_MENTHOL; break;
                case 0x0A: ps = PaletteSchemes.PALSCHEME_PHANTOM_SEPIA; break;
                case 0x0B: ps = PaletteSchemes.PALSCHEME_PHANTOM_SWVARIO; break;
                default: ps = PaletteSchemes.PALSCHEME_PHANTOM_VVARIO; break;
            }

            return ps;
        }
        #endregion

        #region Class OpenAccessPaletteToPhantomPalette
        /// <summary>
        /// Turns a scheme back into the camera's one-byte palette code. For example,
        /// PALSCHEME_IRONBOW gives 0x02, and passing 0x02 back through
        /// PhantomPaletteToOpenAccessPalette yields PALSCHEME_PHANTOM_VIRON, not IRONBOW. A round
        /// trip through a generic scheme therefore ends on the camera-specific scheme.
        /// </summary>
        public static byte OpenAccessPaletteToPhantomPalette(PaletteSchemes ps)
        {
            byte p = 0;
            // Several generic schemes map onto the nearest camera palette, so this mapping is not
            // the exact inverse of the one above. Unknown schemes map to 0x00.
            switch (ps)
            {
                case PaletteSchemes.PALSCHEME_PHANTOM_VVARIO: p = 0x00; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_VBW:
                // Generic grayscale shares code 0x01 with the camera's VBW palette, so a grayscale
                // selection reaches the camera as VBW.
                case PaletteSchemes.PALSCHEME_GRAYSCALE: p = 0x01; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_VIRON:
                case PaletteSchemes.PALSCHEME_IRONBOW: p = 0x02; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_BLRED:
                case PaletteSchemes.PALSCHEME_BLUERED: p = 0x03; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_RAINBOW:
                // High contrast has no palette of its own on the camera side and is sent as the
                // rainbow code 0x05.
                case PaletteSchemes.PALSCHEME_HIGHCONTRAST: p = 0x05; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_STUF10: p = 0x06; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_BKRED: p = 0x07; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_FIRE:
                case PaletteSchemes.PALSCHEME_HOTMETAL: p = 0x08; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_MENTHOL: p = 0x09; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_SEPIA:
                case PaletteSchemes.PALSCHEME_AMBER: p = 0x0A; break;
                case PaletteSchemes.PALSCHEME_PHANTOM_SWVARIO: p = 0x0B; break;
                default: p = 0; break;
            }
            return p;
        }
        #endregion

        #region Structure VC_IRB_WAVE_FMT_HDR
        /// <summary>
        /// With Pack 1 the fields sit end to end with no padding: 4 + 4 + 8 + 8 + 8 + 2 + 2 + 4 + 4
        /// + 2 + 2 = 48 bytes. This is the size Marshal.SizeOf reports when vc_irb_get_audio_data
        /// allocates the audio header buffer, and the whole block is copied back with
        /// PtrToStructure.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VC_IRB_WAVE_FMT_HDR
        {
            uint length;
            uint version;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            uint[] Reserved0;
            long chunkType;
            long chunkSize;
            ushort waveFormat;
            ushort channels;
            int samplesPerSecond;
            int bytesPerSecond;
            ushort blockAlign;
            ushort bitsPerSample;

        }
        #endregion

        #region Structure VC_IRB_VIS_HEADER
        /// <summary>
        /// Five 32-bit fields with Pack 1 give a 20-byte header. visWidth and visHeight set how
        /// many bytes the visible grabs and the simulator copy or allocate, at three bytes per
        /// pixel. For example, 640 x 480 gives 921600 bytes.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VC_IRB_VIS_HEADER
        {
            public uint length;
            public uint version;
            public uint pixelFmt;
            public uint visWidth;
            public uint visHeight;

            /// <summary>
            /// Prints one field per line in declaration order, each line ending with the platform
            /// newline from AppendLine.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("length: " + length);
                builder.AppendLine("version: " + version);
                builder.AppendLine("pixelFmt: " + pixelFmt);
                builder.AppendLine("visWidth: " + visWidth);
                builder.AppendLine("visHeight: " + visHeight);

                return builder.ToString();
            }
        }
        #endregion

        #region Structure VC_IRB_IRPREVIEW_HEADER
        /// <summary>
        /// Same five-field, 20-byte shape as the visible header, but for the IR preview image. The
        /// fields are private, so after IRBW_vc_irb_get_irpreview fills the struct, its values are
        /// reachable only through ToString.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VC_IRB_IRPREVIEW_HEADER
        {
            uint length;
            uint version;
            uint pixelFmt;
            uint prvWidth;
            uint prvHeight;

            /// <summary>
            /// Prints the five preview fields in declaration order, one per line.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("length: " + length);
                builder.AppendLine("version: " + version);
                builder.AppendLine("pixelFmt: " + pixelFmt);
                builder.AppendLine("prvWidth: " + prvWidth);
                builder.AppendLine("prvHeight: " + prvHeight);

                return builder.ToString();
            }
        }
        #endregion


        /// <summary>
        /// Zero means not yet allocated. vc_irbonline_grab_ir tests and allocates it only while
        /// holding _irFrameGrabLock, so two threads cannot both allocate it. Every later real IR
        /// grab hands this same block to the SDK as the header target.
        /// </summary>
        private static IntPtr _irHeaderBuffer = IntPtr.Zero;
        /// <summary>
        /// Serialises the whole SDK IR grab, including the header conversion and pixel copy, so the
        /// shared header buffer is read back before another grab can overwrite it.
        /// </summary>
        private static object _irFrameGrabLock = new object();
        /// <summary>
        /// Same pattern as _irHeaderBuffer, but for visible grabs and guarded by _visFrameGrabLock.
        /// IR and visible grabs therefore never wait on each other's lock.
        /// </summary>
        private static IntPtr _visHeaderBuffer = IntPtr.Zero;
        /// <summary>
        /// A separate lock from the IR one, so a slow visible grab does not hold up IR frames.
        /// </summary>
        private static object _visFrameGrabLock = new object();
        /// <summary>
        /// Post-incremented for each delivered frame, so the first frame gets index 0. In the SDK
        /// path an index is taken only after a successful copy, while the simulator paths take one
        /// on every call.
        /// </summary>
        private static int _currentFrameIndex = 0;

        #region Fields
        /// <summary>
        /// Keyed by camera number. Only StartSimulator assigns it, with a single camera at key 0.
        /// The simulated init, exit and find_camera treat a non-null list as initialised.
        /// </summary>
        private static Dictionary<uint, CAMERA_INFO> _cameraList = null;
        private static Dictionary<int, uint> _connectedCameraList = null;
        /// <summary>
        /// Holds the cached sample at key 0. The simulated grabs read entry 0 without checking.
        /// StartSimulator sets _simulatorActive only after storing the entry, so the entry is
        /// present whenever those grabs can be reached.
        /// </summary>
        private static Dictionary<int, SampleDataFileRecord> _sampleDataFiles = null;

        /// <summary>
        /// Every wrapper tests this with &gt;= 0. StartSimulator is the only method in this class
        /// that assigns it, so once the simulator is on, it stays on for the life of the process.
        /// </summary>
        private static int _simulatorActive = -1;
        #endregion

        #region Constants
        /// <summary>
        /// SDK result codes: 0 is success and every failure is negative. They fall into three
        /// ranges: -101 to -111 for file and sequence access, -151 to -164 for the live connection,
        /// and -201 to -203 for the temperature algorithm. Several wrappers below return
        /// VC_RES_FILE_READ_ERROR or VC_RES_RE_CALCULATION_ERROR themselves when an exception is
        /// caught.
        /// </summary>
        public const int VC_RES_OK = 0;
        public const int VC_RES_FILE_OPEN_ERROR = -101;
        public const int VC_RES_FILE_READ_ERROR = -102;
        public const int VC_RES_IMAGE_BUFFER_TO_SHORT = -103;
        public const int VC_RES_IMAGE_NO_DATA_FOUND = -104;
        public const int VC_RES_IMAGE_DATA_ERROR = -105;
        public const int VC_RES_SEQUENCE_ALREADY_OPENED = -106;
        public const int VC_RES_INVALID_SEQUENCE_HANDLE = -107;
        public const int VC_RES_SEQUENCE_NO_OPEN = -108;
        public const int VC_RES_SEQUENCE_NO_DATA_AVAILABLE = -109;
        public const int VC_RES_AUDIO_NO_DATA_FOUND = -110;
        public const int VC_RES_RE_CALCULATION_ERROR = -111;
        public const int VC_RES_NO_INIT_DONE = -151;
        public const int VC_RES_NO_CAMERA = -152;
        public const int VC_RES_NO_POINTER = -153;
        public const int VC_RES_GET_DEVICEINFO_ERROR = -154;
        public const int VC_RES_NO_CONNECTION = -155;
        public const int VC_RES_ERROR_CLOSE_CONNECTION = -156;
        public const int VC_RES_OPCMD_TIMEOUT = -157;
        public const int VC_RES_OPCMD_ERROR = -158;
        public const int VC_RES_ALREADY_LIVE = -159;
        public const int VC_RES_ERROR_START_LIVE = -160;
        public const int VC_RES_NO_LIVE = -161;
        public const int VC_RES_NO_NEW_IMAGE = -162;
        public const int VC_RES_NO_IMAGE = -163;
        public const int VC_RES_IRBFILE_ERROR = -164;
        public const int VC_RES_ILLEGAL_TEMPHANDLE = -201;
        public const int VC_RES_TEMPALG_NOLUT = -202;
        public const int VC_RES_LUT_ERROR = -203;
        public const int IMG_STATUS_DEFAULT = 0;
        public const int IMG_STATUS_NEW_HEADER = 1;
        /// <summary>
        /// The three live-mode values are the distinct bits 1, 2 and 4.
        /// </summary>
        public const int VC_LIVEMODE_IR = 1;
        public const int VC_LIVEMODE_VIS = 2;
        public const int VC_LIVEMODE_RGB = 4;
        #endregion

        #region Structure VC_IRB_IRDATA_HEADER
        /// <summary>
        /// Lets callers use either header layout through one type. v1 and v2 differ only in the
        /// tail after palette.
        /// </summary>
        public interface VC_IRB_IRDATA_HEADER
        {
            /// <summary>
            /// Returns the struct boxed with its concrete v1 or v2 type. ConvertObjectToBuffer
            /// sizes and lays out the native copy from that runtime type, which the interface alone
            /// cannot supply.
            /// </summary>
            object InternalStructure { get; }
            VC_IRB_IRDATA_HEADER Duplicate();
            string ToString();
            string CameraName { get; }
            string LensName { get; }
            string LensSpec { get; }
            string LensSerialNumber { get; }
            THERMAL_IMAGE_DATE_TIME Timestamp { get; }

            uint Length { get; }

            uint Version { get; }

            ushort Crc16 { get; }

            byte[] Reserved0 { get; }

            ushort Compression { get; }

            /// <summary>
            /// Only ImgWidth, ImgHeight, Emissivity, AmbTemp, TauP and Palette have setters.
            /// Because the implementing types are structs, a setter called through this interface
            /// changes the boxed copy the interface refers to, not any struct variable the box was
            /// made from.
            /// </summary>
            ushort ImgWidth { get; set; }

            ushort ImgHeight { get; set; }

            ushort Reserved1 { get; }

            float Emissivity { get; set; }

            float ObjDistance { get; }

            float AmbTemp { get; set; }

            float AbsoConst { get; }

            float PathTemp { get; }

            float TauP { get; set; }

            float Lambda { get; }

            ushort NrTemps { get; }

            float[] TempVals { get; }

            float[] Camtemps { get; }

            float Tmin { get; }

            float Tmax { get; }

            char[] Camera_name { get; }

            char[] Reserved2 { get; }

            char[] Lens_name { get; }

            char[] Lens_spec { get; }

            char[] Lens_sn { get; }

            float Hfov { get; }

            float Vfov { get; }

            char[] Calib_ver { get; }
            char Smooth { get; }
            char Microscan { get; }

            float Level { get; }

            float Span { get; }

            double ImgTime { get; }

            uint ImgMilliTime { get; }

            char[] ImageComment { get; }

            float Zoom_hor { get; }

            float Zoom_vert { get; }

            byte Palette { get; set; }

            uint FrameId { get; }

            ulong TimeStamp { get; }

            ulong TrigStamp { get; }
        }

        /// <summary>
        /// Pack 4 and the fixed-size arrays must match the SDK's native header byte for byte,
        /// because Marshal.SizeOf of this type sizes every header buffer.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct VC_IRB_IRDATA_HEADER_v2 : VC_IRB_IRDATA_HEADER
        {
            /// <summary>
            /// Field order, types and MarshalAs sizes define the native byte layout, so adding,
            /// removing or reordering a field shifts every later offset.
            /// </summary>
            private uint length;
            private uint version;
            private UInt16 crc16;
            /// <summary>
            /// length, version and crc16 take 10 bytes. These 22 reserved bytes bring compression
            /// to byte offset 32.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
            private byte[] reserved0;

            private UInt16 compression;
            private UInt16 imgWidth;
            private UInt16 imgHeight;
            private UInt16 reserved1;

            /// <summary>
            /// Emissivity, AmbTemp and TauP have setters. Changed values are carried into the
            /// native copy that IRBW_vc_tempalg_init builds from InternalStructure.
            /// </summary>
            private float emissivity;
            private float objDistance;
            private float ambTemp;
            private float absoConst;
            private float pathTemp;
            private float tauP;
            private float lambda;

            /// <summary>
            /// After marshalling, tempVals always holds 270 floats whatever nrTemps says. Pack 4
            /// also puts 2 padding bytes between nrTemps and the array.
            /// </summary>
            private UInt16 nrTemps;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 270)]
            private float[] tempVals;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            private float[] camtemps;
            private float tmin;
            private float tmax;

            /// <summary>
            /// StructLayout defaults to the ANSI character set, so each element of these ByValArray
            /// char arrays is one byte natively: camera_name is 22 bytes, and the lens fields are
            /// 32, 32 and 16.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
            private char[] camera_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            private char[] reserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] lens_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] lens_spec;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            private char[] lens_sn;
            private float hfov;
            private float vfov;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            private char[] calib_ver;
            /// <summary>
            /// These single chars also marshal as one ANSI byte each, so the two together take 2
            /// bytes before level is aligned to 4.
            /// </summary>
            private char smooth;
            private char microscan;

            private float level;
            private float span;
            /// <summary>
            /// Pack 4 caps alignment at 4 bytes, so this double starts on a 4-byte boundary rather
            /// than an 8-byte one.
            /// </summary>
            private double imgTime;
            private uint imgMilliTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            private char[] imageComment;

            private float zoom_hor;
            private float zoom_vert;
            private byte palette;

            /// <summary>
            /// palette follows a float, so it starts on a 4-byte boundary, and Pack 4 adds 3
            /// padding bytes before frameId. The tail after palette is 1 + 3 + 4 + 8 + 8 + 15 = 39
            /// bytes plus 1 end-padding byte, 40 in all against v1's 36. The v2 struct is therefore
            /// 4 bytes longer than v1. Buffers sized from v2 across this class also hold a v1
            /// header.
            /// </summary>
            private uint frameId;
            private ulong timeStamp;
            private ulong trigStamp;
            /// <summary>
            /// This tail replaces v1's 35 reserved bytes with frameId, timeStamp, trigStamp and 15
            /// reserved bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public byte[] reserved3;

            /// <summary>
            /// The cast boxes a copy, so changes made through the returned object do not reach this
            /// struct.
            /// </summary>
            public object InternalStructure { get { return (object)this; } }

            /// <summary>
            /// Both helpers swallow their exceptions: a failed allocation gives a zero pointer, and
            /// a failed read gives null. Either failure shows up here as a null result instead of
            /// an exception.
            /// </summary>
            public VC_IRB_IRDATA_HEADER Duplicate()
            {
                object o = (object)this;
                // The struct round-trips through unmanaged memory, so the marshalled arrays are
                // copied and the duplicate shares no arrays with this one. The buffer is freed by
                // the conversion.
                IntPtr hBuffer = ConvertObjectToBuffer(ref o);

                return ConvertBufferToObject(ref hBuffer, typeof(VC_IRB_IRDATA_HEADER_v2), true) as VC_IRB_IRDATA_HEADER;
            }


            /// <summary>
            /// Reads through the properties, so it shows what callers see. TempVals, Camtemps,
            /// ImgTime and the frameId and stamp fields are not printed.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("length: " + Length);
                builder.AppendLine("version: " + Version);
                builder.AppendLine("crc16: " + Crc16);

                builder.AppendLine("Geometrical parameters");
                builder.AppendLine("\tcompression: " + Compression);
                builder.AppendLine("\timgWidth: " + ImgWidth);
                builder.AppendLine("\timgHeight: " + ImgHeight);

                builder.AppendLine("Radiometric parameters");
                builder.AppendLine("\temissivity: " + Emissivity);
                builder.AppendLine("\tobjDistance: " + ObjDistance);
                builder.AppendLine("\tambTemp: " + AmbTemp);
                builder.AppendLine("\tabsoConst: " + AbsoConst);
                builder.AppendLine("\tpathTemp: " + PathTemp);
                builder.AppendLine("\ttauP: " + TauP);

                builder.AppendLine("Temperature calibration parameters");
                builder.AppendLine("\tlambda: " + Lambda);
                builder.AppendLine("\tNrTemps: " + NrTemps);

                builder.AppendLine("tmin: " + Tmin);
                builder.AppendLine("tmax: " + Tmax);

                // Each text field is printed only when its first char is non-zero. Embedded NULs
                // are kept in the printed string.
                if (Camera_name[0] != 0) builder.AppendLine("camera_name: " + new string(Camera_name));
                if (Lens_name[0] != 0) builder.AppendLine("lens_name: " + new string(Lens_name));
                if (Lens_spec[0] != 0) builder.AppendLine("lens_spec: " + new string(Lens_spec));
                if (Lens_sn[0] != 0) builder.AppendLine("lens_sn: " + new string(Lens_sn));

                builder.AppendLine("hfov: " + Hfov);
                builder.AppendLine("vfov: " + Vfov);
                if (Calib_ver[0] != 0) builder.AppendLine("calib_ver: " + new string(Calib_ver));
                builder.AppendLine("smooth: " + Smooth);
                builder.AppendLine("microscan: " + Microscan);

                builder.AppendLine("Presentation parameters");
                builder.AppendLine("level: " + Level);
                builder.AppendLine("span: " + Span);

                builder.AppendLine("imgMilliTime: " + ImgMilliTime);
                if (ImageComment[0] != 0) builder.AppendLine("imageComment: " + new string(ImageComment));

                builder.AppendLine("zoom_hor: " + Zoom_hor);
                builder.AppendLine("zoom_vert: " + Zoom_vert);
                builder.AppendLine("palette: " + Palette);

                return builder.ToString();
            }

            /// <summary>
            /// Gives the camera name as one string. For example, the chars 'A', NUL, 'B' followed
            /// by NULs give "AB", where MakeString would give "A". A header made with new rather
            /// than marshalled has null arrays, as the catch fallbacks below produce, and this
            /// getter then throws NullReferenceException.
            /// </summary>
            public string CameraName
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    // Every NUL is skipped rather than stopping at the first one, so text after an
                    // embedded NUL is joined on.
                    for (int i = 0; i < (this.Camera_name.Length); i++)
                    {
                        if (this.Camera_name[i] != 0)
                        {
                            name.Append(this.Camera_name[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            /// <summary>
            /// Same NUL-skipping join as CameraName, over the 32-char lens name.
            /// </summary>
            public string LensName
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Lens_name.Length); i++)
                    {
                        if (this.Lens_name[i] != 0)
                        {
                            name.Append(this.Lens_name[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            /// <summary>
            /// Same NUL-skipping join, over the 32-char lens specification.
            /// </summary>
            public string LensSpec
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Lens_spec.Length); i++)
                    {
                        if (this.Lens_spec[i] != 0)
                        {
                            name.Append(this.Lens_spec[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            /// <summary>
            /// Same NUL-skipping join, over the 16-char lens serial field.
            /// </summary>
            public string LensSerialNumber
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Lens_sn.Length); i++)
                    {
                        if (this.Lens_sn[i] != 0)
                        {
                            name.Append(this.Lens_sn[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            /// <summary>
            /// Splits ImgTime into whole days and a fraction of a day. For example, 2.25 adds two
            /// days to the base, and the fraction 0.25 x 86400000 gives 21600000 ms, 06:00:00 into
            /// that day.
            /// </summary>
            public THERMAL_IMAGE_DATE_TIME Timestamp
            {
                get
                {
                    THERMAL_IMAGE_DATE_TIME res = new THERMAL_IMAGE_DATE_TIME();
                    double t = ImgTime;
                    // ImgTime is an OLE Automation date: whole days from 1899-12-30, with the
                    // fraction as the time of day. For example, 1.5 is 1899-12-31 12:00.
                    DateTime estd = new DateTime(1899, 12, 30); // Excel is *not* standard DateTime
                    // The int cast truncates toward zero. A negative value such as -1.25 therefore
                    // steps back one day, and then the fraction -0.25 moves back a further six
                    // hours.
                    DateTime t2 = estd.AddDays((int)t);
                    t -= (int)t;
                    t *= 86400000; // Convert to milliseconds
                    DateTime t3 = t2.AddMilliseconds(t);

                    res.year4Digits = t3.Year;
                    res.month = t3.Month;
                    res.day = t3.Day;

                    res.millisecondsSinceStartOfTheDay = (int)t3.TimeOfDay.TotalMilliseconds;
                    // The extra milliseconds are added without rolling into the next day, so the
                    // total can exceed 86400000.
                    res.millisecondsSinceStartOfTheDay += (int)this.ImgMilliTime;

                    return res;
                }
            }

            #region Properties of VC_IRB_IRDATA_HEADER currently extracted from unmanaged structure
            /// <summary>
            /// Plain accessors over the marshalled fields. The array getters return the struct's
            /// own array instance, so writing into a returned array changes this header's data and
            /// what a later marshal sends.
            /// </summary>
            public uint Length
            {
                get
                {
                    return length;
                }
            }

            public uint Version
            {
                get
                {
                    return version;
                }
            }

            public UInt16 Crc16
            {
                get
                {
                    return crc16;
                }
            }

            public byte[] Reserved0
            {
                get
                {
                    return reserved0;
                }
            }

            public UInt16 Compression
            {
                get
                {
                    return compression;
                }
            }

            /// <summary>
            /// ImgWidth and ImgHeight are ushort. Code that multiplies them, such as
            /// vc_irbonline_grab_ir, gets an int product, e.g. 640 x 480 = 307200.
            /// </summary>
            public ushort ImgWidth
            {
                get
                {
                    return imgWidth;
                }
                set
                {
                    imgWidth = value;
                }
            }

            public ushort ImgHeight
            {
                get
                {
                    return imgHeight;
                }
                set
                {
                    imgHeight = value;
                }
            }

            public UInt16 Reserved1
            {
                get
                {
                    return reserved1;
                }
            }

            /// <summary>
            /// Settable so a caller can change emissivity before the header is marshalled again,
            /// for example into IRBW_vc_tempalg_init.
            /// </summary>
            public float Emissivity
            {
                get
                {
                    return emissivity;
                }
                set
                {
                    emissivity = value;
                }
            }

            public float ObjDistance
            {
                get
                {
                    return objDistance;
                }
            }

            public float AmbTemp
            {
                get
                {
                    return ambTemp;
                }
                set
                {
                    ambTemp = value;
                }
            }

            public float AbsoConst
            {
                get
                {
                    return absoConst;
                }
            }

            public float PathTemp
            {
                get
                {
                    return pathTemp;
                }
            }

            public float TauP
            {
                get
                {
                    return tauP;
                }
                set
                {
                    tauP = value;
                }
            }

            public float Lambda
            {
                get
                {
                    return lambda;
                }
            }

            public ushort NrTemps
            {
                get
                {
                    return nrTemps;
                }
            }

            /// <summary>
            /// Returns the fixed 270-element array itself, not a copy limited to NrTemps.
            /// </summary>
            public float[] TempVals
            {
                get
                {
                    return tempVals;
                }
            }

            public float[] Camtemps
            {
                get
                {
                    return camtemps;
                }
            }

            public float Tmin
            {
                get
                {
                    return tmin;
                }
            }
            public float Tmax
            {
                get
                {
                    return tmax;
                }
            }

            /// <summary>
            /// Raw fixed-size name array, NUL padding included. CameraName builds the readable
            /// string from it.
            /// </summary>
            public char[] Camera_name
            {
                get
                {
                    return camera_name;
                }
            }

            public char[] Reserved2
            {
                get
                {
                    return reserved2;
                }
            }

            public char[] Lens_name
            {
                get
                {
                    return lens_name;
                }
            }

            public char[] Lens_spec
            {
                get
                {
                    return lens_spec;
                }
            }

            public char[] Lens_sn
            {
                get
                {
                    return lens_sn;
                }
            }

            public float Hfov
            {
                get
                {
                    return hfov;
                }
            }

            public float Vfov
            {
                get
                {
                    return vfov;
                }
            }

            public char[] Calib_ver
            {
                get
                {
                    return calib_ver;
                }
            }

            public char Smooth
            {
                get
                {
                    return smooth;
                }
            }

            public char Microscan
            {
                get
                {
                    return microscan;
                }
            }

            public float Level
            {
                get
                {
                    return level;
                }
            }

            public float Span
            {
                get
                {
                    return span;
                }
            }

            public double ImgTime
            {
                get
                {
                    return imgTime;
                }
            }

            public uint ImgMilliTime
            {
                get
                {
                    return imgMilliTime;
                }
            }
            public char[] ImageComment
            {
                get
                {
                    return imageComment;
                }
            }

            public float Zoom_hor
            {
                get
                {
                    return zoom_hor;
                }
            }

            public float Zoom_vert
            {
                get
                {
                    return zoom_vert;
                }
            }

            public byte Palette
            {
                get
                {
                    return palette;
                }
                set
                {
                    palette = value;
                }
            }

            public uint FrameId
            {
                get
                {
                    return frameId;
                }
            }

            public ulong TimeStamp
            {
                get
                {
                    return timeStamp;
                }
            }

            public ulong TrigStamp
            {
                get
                {
                    return trigStamp;
                }
            }
            #endregion

        }

        
        /// <summary>
        /// This is the older layout with no frame id or stamps. Those properties always return 0.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct VC_IRB_IRDATA_HEADER_v1 : VC_IRB_IRDATA_HEADER
        {
            /// <summary>
            /// Same field list and Pack 4 layout as v2 up to palette, so the offsets of every
            /// shared field match between the two versions.
            /// </summary>
            private uint length;
            private uint version;
            private UInt16 crc16;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
            private byte[] reserved0;

            private UInt16 compression;
            private UInt16 imgWidth;
            private UInt16 imgHeight;
            private UInt16 reserved1;

            private float emissivity;
            private float objDistance;
            private float ambTemp;
            private float absoConst;
            private float pathTemp;
            private float tauP;
            private float lambda;

            /// <summary>
            /// Like v2, the marshalled array always has 270 elements, whatever nrTemps holds.
            /// </summary>
            private UInt16 nrTemps;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 270)]
            private float[] tempVals;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            private float[] camtemps;
            private float tmin;
            private float tmax;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
            private char[] camera_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            private char[] reserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] lens_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private char[] lens_spec;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            private char[] lens_sn;
            private float hfov;
            private float vfov;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            private char[] calib_ver;
            private char smooth;
            private char microscan;

            private float level;
            private float span;
            private double imgTime;
            private uint imgMilliTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            private char[] imageComment;

            private float zoom_hor;
            private float zoom_vert;
            private byte palette;
            /// <summary>
            /// palette starts on a 4-byte boundary, and 1 + 35 = 36 bytes keep the end of the
            /// struct on one too, so v1 has no end padding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 35)]
            private byte[] reserved3;

            public object InternalStructure { get { return (object)this; } }

            /// <summary>
            /// this.InternalStructure.GetType() is always VC_IRB_IRDATA_HEADER_v1 here, so the copy
            /// keeps the v1 layout. As in v2, the buffer is freed by the read-back, and a
            /// marshalling failure gives null.
            /// </summary>
            public VC_IRB_IRDATA_HEADER Duplicate()
            {
                object o = (object)this;
                IntPtr hBuffer = ConvertObjectToBuffer(ref o);

                return ConvertBufferToObject(ref hBuffer, this.InternalStructure.GetType(), true) as VC_IRB_IRDATA_HEADER;
            }


            /// <summary>
            /// Prints the same fields in the same order as the v2 version. v1 has no frame id or
            /// stamps to print.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("length: " + Length);
                builder.AppendLine("version: " + Version);
                builder.AppendLine("crc16: " + Crc16);

                builder.AppendLine("Geometrical parameters");
                builder.AppendLine("\tcompression: " + Compression);
                builder.AppendLine("\timgWidth: " + ImgWidth);
                builder.AppendLine("\timgHeight: " + ImgHeight);

                builder.AppendLine("Radiometric parameters");
                builder.AppendLine("\temissivity: " + Emissivity);
                builder.AppendLine("\tobjDistance: " + ObjDistance);
                builder.AppendLine("\tambTemp: " + AmbTemp);
                builder.AppendLine("\tabsoConst: " + AbsoConst);
                builder.AppendLine("\tpathTemp: " + PathTemp);
                builder.AppendLine("\ttauP: " + TauP);

                builder.AppendLine("Temperature calibration parameters");
                builder.AppendLine("\tlambda: " + Lambda);
                builder.AppendLine("\tNrTemps: " + NrTemps);

                builder.AppendLine("tmin: " + Tmin);
                builder.AppendLine("tmax: " + Tmax);

                if (Camera_name[0] != 0) builder.AppendLine("camera_name: " + new string(Camera_name));
                if (Lens_name[0] != 0) builder.AppendLine("lens_name: " + new string(Lens_name));
                if (Lens_spec[0] != 0) builder.AppendLine("lens_spec: " + new string(Lens_spec));
                if (Lens_sn[0] != 0) builder.AppendLine("lens_sn: " + new string(Lens_sn));

                builder.AppendLine("hfov: " + Hfov);
                builder.AppendLine("vfov: " + Vfov);
                if (Calib_ver[0] != 0) builder.AppendLine("calib_ver: " + new string(Calib_ver));
                builder.AppendLine("smooth: " + Smooth);
                builder.AppendLine("microscan: " + Microscan);

                builder.AppendLine("Presentation parameters");
                builder.AppendLine("level: " + Level);
                builder.AppendLine("span: " + Span);

                builder.AppendLine("imgMilliTime: " + ImgMilliTime);
                if (ImageComment[0] != 0) builder.AppendLine("imageComment: " + new string(ImageComment));

                builder.AppendLine("zoom_hor: " + Zoom_hor);
                builder.AppendLine("zoom_vert: " + Zoom_vert);
                builder.AppendLine("palette: " + Palette);

                return builder.ToString();
            }

            /// <summary>
            /// Same NUL-skipping join as the v2 getter. The lens getters below follow it exactly.
            /// </summary>
            public string CameraName
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Camera_name.Length); i++)
                    {
                        if (this.Camera_name[i] != 0)
                        {
                            name.Append(this.Camera_name[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            public string LensName
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Lens_name.Length); i++)
                    {
                        if (this.Lens_name[i] != 0)
                        {
                            name.Append(this.Lens_name[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            public string LensSpec
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Lens_spec.Length); i++)
                    {
                        if (this.Lens_spec[i] != 0)
                        {
                            name.Append(this.Lens_spec[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            public string LensSerialNumber
            {
                get
                {
                    StringBuilder name = new StringBuilder();
                    for (int i = 0; i < (this.Lens_sn.Length); i++)
                    {
                        if (this.Lens_sn[i] != 0)
                        {
                            name.Append(this.Lens_sn[i]);
                        }
                    }
                    return name.ToString();
                }
            }

            /// <summary>
            /// Same conversion as the v2 Timestamp: base date plus whole days, then the fraction in
            /// milliseconds, then ImgMilliTime added without wrapping into the next day.
            /// </summary>
            public THERMAL_IMAGE_DATE_TIME Timestamp
            {
                get
                {
                    THERMAL_IMAGE_DATE_TIME res = new THERMAL_IMAGE_DATE_TIME();
                    double t = ImgTime;
                    DateTime estd = new DateTime(1899, 12, 30); // Excel is *not* standard DateTime
                    DateTime t2 = estd.AddDays((int)t);
                    t -= (int)t;
                    t *= 86400000; // Convert to milliseconds
                    DateTime t3 = t2.AddMilliseconds(t);

                    res.year4Digits = t3.Year;
                    res.month = t3.Month;
                    res.day = t3.Day;

                    res.millisecondsSinceStartOfTheDay = (int)t3.TimeOfDay.TotalMilliseconds;
                    res.millisecondsSinceStartOfTheDay += (int)this.ImgMilliTime;

                    return res;
                }
            }

            #region Properties of VC_IRB_IRDATA_HEADER currently extracted from unmanaged structure
            public uint Length
            {
                get
                {
                    return length;
                }
            }

            public uint Version
            {
                get
                {
                    return version;
                }
            }

            public UInt16 Crc16
            {
                get
                {
                    return crc16;
                }
            }

            public byte[] Reserved0
            {
                get
                {
                    return reserved0;
                }
            }

            public UInt16 Compression
            {
                get
                {
                    return compression;
                }
            }

            public ushort ImgWidth
            {
                get
                {
                    return imgWidth;
                }
                set
                {
                    imgWidth = value;
                }
            }

            public ushort ImgHeight
            {
                get
                {
                    return imgHeight;
                }
                set
                {
                    imgHeight = value;
                }
            }

            public UInt16 Reserved1
            {
                get
                {
                    return reserved1;
                }
            }

            public float Emissivity
            {
                get
                {
                    return emissivity;
                }
                set
                {
                    emissivity = value;
                }
            }

            public float ObjDistance
            {
                get
                {
                    return objDistance;
                }
            }

            public float AmbTemp
            {
                get
                {
                    return ambTemp;
                }
                set
                {
                    ambTemp = value;
                }
            }

            public float AbsoConst
            {
                get
                {
                    return absoConst;
                }
            }

            public float PathTemp
            {
                get
                {
                    return pathTemp;
                }
            }

            public float TauP
            {
                get
                {
                    return tauP;
                }
                set
                {
                    tauP = value;
                }
            }

            public float Lambda
            {
                get
                {
                    return lambda;
                }
            }

            public ushort NrTemps
            {
                get
                {
                    return nrTemps;
                }
            }

            public float[] TempVals
            {
                get
                {
                    return tempVals;
                }
            }

            public float[] Camtemps
            {
                get
                {
                    return camtemps;
                }
            }

            public float Tmin
            {
                get
                {
                    return tmin;
                }
            }
            public float Tmax
            {
                get
                {
                    return tmax;
                }
            }

            public char[] Camera_name
            {
                get
                {
                    return camera_name;
                }
            }

            public char[] Reserved2
            {
                get
                {
                    return reserved2;
                }
            }

            public char[] Lens_name
            {
                get
                {
                    return lens_name;
                }
            }

            public char[] Lens_spec
            {
                get
                {
                    return lens_spec;
                }
            }

            public char[] Lens_sn
            {
                get
                {
                    return lens_sn;
                }
            }

            public float Hfov
            {
                get
                {
                    return hfov;
                }
            }

            public float Vfov
            {
                get
                {
                    return vfov;
                }
            }

            public char[] Calib_ver
            {
                get
                {
                    return calib_ver;
                }
            }

            public char Smooth
            {
                get
                {
                    return smooth;
                }
            }

            public char Microscan
            {
                get
                {
                    return microscan;
                }
            }

            public float Level
            {
                get
                {
                    return level;
                }
            }

            public float Span
            {
                get
                {
                    return span;
                }
            }

            public double ImgTime
            {
                get
                {
                    return imgTime;
                }
            }

            public uint ImgMilliTime
            {
                get
                {
                    return imgMilliTime;
                }
            }
            public char[] ImageComment
            {
                get
                {
                    return imageComment;
                }
            }

            public float Zoom_hor
            {
                get
                {
                    return zoom_hor;
                }
            }

            public float Zoom_vert
            {
                get
                {
                    return zoom_vert;
                }
            }

            public byte Palette
            {
                get
                {
                    return palette;
                }
                set
                {
                    palette = value;
                }
            }

            public uint FrameId {
                get {
                    return 0;
                }
            }

            public ulong TimeStamp {
                get {
                    return 0;
                }
            }

            public ulong TrigStamp {
                get {
                    return 0;
                }
            }
            #endregion

        }
        #endregion

        #region Class CAMERA_INFO
        /// <summary>
        /// Native camera record with 20 + 20 + 32 + 32 + 16 = 120 char elements. Under the default
        /// ANSI character set that is 120 bytes with no padding. vc_irbonline_enumerate_cameras and
        /// get_camera_info fill these from native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4), Serializable]
        public struct CAMERA_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public char[] MacAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public char[] IPAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] Manuf;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] Model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] SerialNr;

            /// <summary>
            /// These getters trim at the first NUL through MakeString. A CAMERA_INFO built with
            /// new, as in the catch fallbacks, has null arrays, and MakeString then throws
            /// NullReferenceException.
            /// </summary>
            public string MacAddr_String
            {
                get
                {
                    return MakeString(MacAddr);
                }
            }

            public string IPAddr_String
            {
                get
                {
                    return MakeString(IPAddr);
                }
            }

            public string Manuf_String
            {
                get
                {
                    return MakeString(Manuf);
                }
            }

            public string Model_String
            {
                get
                {
                    return MakeString(Model);
                }
            }

            public string SerialNr_String
            {
                get
                {
                    return MakeString(SerialNr);
                }
            }

            public string HumanReadableIdentifier
            {
                get
                {
                    // The serial number is preferred as the label, and the IP address is used only
                    // when the serial is empty.
                    return (SerialNr_String != string.Empty) ? SerialNr_String : IPAddr_String;
                }
            }
        }
        #endregion

        #region Class SampleDataFileRecord
        /// <summary>
        /// Caches one IRB file's IR header, 16-bit IR pixels, visible header and RGB bytes, so the
        /// simulator can serve frames without touching the file again. Initialize fills the private
        /// fields directly.
        /// </summary>
        class SampleDataFileRecord
        {
            /// <summary>
            /// Declared through the interface, but IRBW_vc_irb_get_irdata16 always stores a v2
            /// struct here.
            /// </summary>
            private VC_IRB_IRDATA_HEADER _irHeader = null;
            private VC_IRB_VIS_HEADER _visHeader;
            private ushort[] _irDataArray = null;
            private byte[] _visDataArray = null;
            /// <summary>
            /// Filled by get_data_length. _lenVIS sets exactly how many visible bytes are copied,
            /// while the IR read takes its pixel count from the header rather than _lenIR.
            /// </summary>
            private UInt32 _lenIRPreview = 0;
            private UInt32 _lenIR = 0;
            private UInt32 _lenVIS = 0;
            private UInt32 _lenAudio = 0;
            private UInt32 _lenDefinitions = 0;
            private UInt32 _irFrameCount = 0;
            private string _filename = string.Empty;

            /// <summary>
            /// Runs three reads in order, and each later read runs only when the previous one
            /// returned VC_RES_OK. A failure at any step leaves rc non-zero and the method returns
            /// null.
            /// </summary>
            public static SampleDataFileRecord Initialize(string filename)
            {
                SampleDataFileRecord record = new SampleDataFileRecord();
                // Seeded with an error code, so the record is discarded if nothing assigns rc
                // before an exception.
                int rc = VC_RES_FILE_OPEN_ERROR;
                try
                {
                    // vc_irb_get_data_length()
                    rc = IRBW_vc3_irb_get_data_length(filename, ref record._lenIRPreview, ref record._lenIR, ref record._lenVIS, ref record._lenAudio, ref record._lenDefinitions, ref record._irFrameCount);
                    // _lenIR is passed along, but the IR wrapper sizes its copy from the header's
                    // width and height.
                    if (rc == VC_RES_OK) rc = IRBW_vc_irb_get_irdata16(filename, out record._irHeader, out record._irDataArray, record._lenIR);
                    if (rc == VC_RES_OK) rc = IRBW_vc_irb_get_vis(filename, out record._visHeader, out record._visDataArray, record._lenVIS);
                    record._filename = filename;
                    // Success needs all three reads to succeed and both data arrays to be filled.
                    if (rc == VC_RES_OK && (record._irDataArray == null || record._visDataArray == null)) rc = VC_RES_FILE_READ_ERROR;
                }
                catch { }

                // A null record makes StartSimulator fail, because the simulator grab methods
                // index entry 0 directly.
                return (rc != 0) ? (SampleDataFileRecord)null : record;
            }

            public VC_IRB_IRDATA_HEADER IrHeader { get { return _irHeader; } }
            public VC_IRB_VIS_HEADER VisHeader { get { return _visHeader; } set { _visHeader = value; } }
            public UInt16[] IrDataArray { get { return _irDataArray; } }
            public Byte[] VisDataArray { get { return _visDataArray; } }
        }
        #endregion

        #region Class StartSimulator
        /// <summary>
        /// Builds one fake camera at key 0, then loads the sample file. _simulatorActive is set
        /// only if the load succeeds. Returns 1 on success and -1 on failure. A failed load still
        /// leaves the new camera and connection dictionaries assigned. Calling it again replaces
        /// every dictionary with a fresh one.
        /// </summary>
        public static int StartSimulator(int type = 0)
        {
            bool error = false;

            // Simulator parameters
            _cameraList = new Dictionary<uint, CAMERA_INFO>();
            // MacAddr and Model stay null in the stored struct. get_camera_info_TESTING supplies
            // Model on the copy it returns.
            CAMERA_INFO camera = new CAMERA_INFO();

            // Only IPAddr, Manuf and SerialNr are set here. The simulated get_camera_info copies
            // these three fields and fills in Model itself.
            camera.IPAddr = "555.555.555.555".ToCharArray();
            camera.Manuf = "Selmetra".ToCharArray();
            camera.SerialNr = "Simulated TiX640".ToCharArray();
            // Key 0 matches the camera number that enumerate_cameras passes to the simulated
            // get_camera_info.
            _cameraList[0] = camera;
            _connectedCameraList = new Dictionary<int, uint>();
            try
            {
                // The sample file is looked up beside the entry assembly. GetEntryAssembly can
                // return null when the code is hosted without a managed entry point, and the
                // resulting exception sets error.
                string path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), @"TiX660_Sample_1.IRB");
                // The dictionary is created before the load, so on failure it stays assigned but
                // empty.
                _sampleDataFiles = new Dictionary<int, SampleDataFileRecord>();
                SampleDataFileRecord sampleDataFileRecord = SampleDataFileRecord.Initialize(path);
                if (sampleDataFileRecord != null)
                {
                    _sampleDataFiles[0] = sampleDataFileRecord;
                }
                else
                {
                    error = true;
                }
            }
            catch
            {
                error = true;
            }

            if (!error)
            {
                // Any value of zero or more switches every public vc_* wrapper to its _TESTING
                // counterpart. The field starts at -1, so the real SDK is used until this method
                // succeeds.
                _simulatorActive = 1;
                // The return values are 1 and -1, not the VC_RES codes, so callers must not
                // compare the result with VC_RES_OK.
                return 1;
            }
            return -1;
        }

        #endregion

        #region String helpers
        /// <summary>
        /// This stops at the first NUL, unlike the header name getters, which skip NULs and keep
        /// going.
        /// </summary>
        public static string MakeString(char[] src)
        {
            StringBuilder builder = new StringBuilder();
            // A src with no NUL is copied in full, and an empty array gives an empty string. A
            // null src throws NullReferenceException.
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] == 0)
                {
                    break;
                }
                builder.Append(src[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Each byte becomes the char with the same code, 0 to 255, so bytes above 127 come out as
        /// Latin-1 characters. No code page is used. operate_command builds its answer with this.
        /// </summary>
        public static string MakeString(byte[] src)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] == 0)
                {
                    break;
                }
                builder.Append((char)src[i]);
            }
            return builder.ToString();
        }
        #endregion

        #region DllImport definitions
        /// <summary>
        /// Entry points of the camera SDK DLL. CharSet.Ansi sends each string argument as a
        /// NUL-terminated ANSI copy. ExactSpelling stops the runtime from also trying names with an
        /// A or W suffix.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_init")]
        protected static extern int INTERNAL_vc_irbonline_init();

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_exit")]
        protected static extern int INTERNAL_vc_irbonline_exit();


        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_get_camera_info")]
        protected static extern int INTERNAL_vc_irbonline_get_camera_info(uint CamNr, IntPtr CamInf);

        /// <summary>
        /// The returned pointer is the camera handle that the later live calls take as CamNr.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_connect")]
        protected static extern IntPtr INTERNAL_vc_irbonline_connect(string camIp);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_disconnect")]
        protected static extern int INTERNAL_vc_irbonline_disconnect(IntPtr CamNr);

        /// <summary>
        /// [In, Out] makes the marshaller copy the native writes back into the managed CAMERA_INFO
        /// array after the call.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_enumerate_cameras")]
        protected static extern int INTERNAL_vc_irbonline_enumerate_cameras([In, Out] CAMERA_INFO[] pCamerasFound, uint maxNrOfCameras, uint TimeOut);


        /// <summary>
        /// Answ is a raw pointer into a caller-pinned buffer. No length travels with it.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_operate_command")]
        protected static extern int INTERNAL_vc_irbonline_operate_command(IntPtr CamNr, string Cmd, IntPtr Answ, uint TimeOut);


        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_set_livemode")]
        protected static extern int INTERNAL_vc_irbonline_set_livemode(IntPtr CamNr, uint LiveMode, uint SkipIR, uint SkipVIS, uint SkipRGB);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_image_grab")]
        protected static extern int INTERNAL_vc_irbonline_image_grab(IntPtr CamNr);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_image_grab_stop")]
        protected static extern int INTERNAL_vc_irbonline_image_grab_stop(IntPtr CamNr);

        /// <summary>
        /// ImgData receives a native image pointer, which the wrappers copy from and then pass back
        /// to vc_release_image.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_image_grab_latest_ir")]
        protected static extern int INTERNAL_vc_irbonline_image_grab_latest_ir(IntPtr CamNr, ref IntPtr ImgData, IntPtr IRDataHeader, int OnlyNew);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_image_grab_latest_vis")]
        protected static extern int INTERNAL_vc_irbonline_image_grab_latest_vis(IntPtr CamNr, ref IntPtr ImgData, IntPtr VISHeader, int OnlyNew);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_image_grab_latest_rgb")]
        protected static extern int INTERNAL_vc_irbonline_image_grab_latest_rgb(IntPtr CamNr, ref IntPtr ImgData, IntPtr Nx, IntPtr Ny, int OnlyNew);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_release_image")]
        protected static extern int INTERNAL_vc_release_image(IntPtr ImgData);


        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irbonline_write_irb_file")]
        protected static extern int INTERNAL_vc_irbonline_write_irb_file(string FilePath, IntPtr IRDataHeader, IntPtr IRData16, uint IRData16Len, IntPtr VISHeader, IntPtr VISData, uint VISDataLen);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_data_length")]
        protected static extern int INTERNAL_vc3_irb_get_data_length(string Filename, ref UInt32 LenIRPreview, ref UInt32 LenIR, ref UInt32 LenVIS, ref UInt32 LenAudio, ref UInt32 LenDefinitions, ref UInt32 IRCount);

        /// <summary>
        /// This SDK reader hands back its own image pointer through IRData16, which the wrapper
        /// releases after copying.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_irdata16")]
        protected static extern int INTERNAL_vc3_irb_get_irdata16(string Filename, IntPtr IRHeader, ref IntPtr IRData16);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_irpreview")]
        protected static extern int INTERNAL_vc_irb_get_irpreview(string Filename, IntPtr IRPrevHeader, IntPtr IRPrevData, UInt32 IRPrevDataLen);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_vis")]
        protected static extern int INTERNAL_vc_irb_get_vis(string Filename, IntPtr VISHeader, ref IntPtr VISRGBData);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_audio_data")]
        protected static extern int INTERNAL_vc_irb_get_audio_data(string Filename, IntPtr AudioHeader, IntPtr AudioData, UInt32 AudioDataLen);



        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_sequence_open")]
        protected static extern int INTERNAL_vc_irb_sequence_open(string Filename, IntPtr IRHeader, ref IntPtr IRData16, ref IntPtr NextIRID, ref IntPtr SequHandle);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_sequence_getnext_irdata")]
        protected static extern int INTERNAL_vc_irb_sequence_getnext_irdata(IntPtr SequHandle, IntPtr IRHeader, ref IntPtr IRData16, ref IntPtr NextIRID);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_sequence_close")]
        protected static extern int INTERNAL_vc_irb_sequence_close(IntPtr SequHandle);

        /// <summary>
        /// The second library's sequence calls write into a caller buffer of a given length instead
        /// of returning a native pointer. Its close function is exported as vc_irb_close_sequence.
        /// </summary>
        [DllImport("IRB.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_sequence_open")]
        protected static extern int INTERNAL_vc_irb_sequence_open_IRBDLL(string Filename, IntPtr IRHeader, IntPtr IRData16, UInt32 IRData16Len, ref IntPtr NextIRID, ref IntPtr SequHandle);

        [DllImport("IRB.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_sequence_getnext_irdata")]
        protected static extern int INTERNAL_vc_irb_sequence_getnext_irdata_IRBDLL(IntPtr SequHandle, IntPtr IRHeader, IntPtr IRData16, UInt32 IRData16Len, ref IntPtr NextIRID);

        [DllImport("IRB.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_close_sequence")]
        protected static extern int INTERNAL_vc_irb_sequence_close_IRBDLL(IntPtr SequHandle);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_audio_wavefile")]
        protected static extern int INTERNAL_vc_irb_get_audio_wavefile(string FilenameIrb, string FilenameWave);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_irb_get_definitions")]
        protected static extern int INTERNAL_vc_irb_get_definitions(string FilenameIrb, IntPtr Definitions, UInt32 DefinitionsLen);


        /// <summary>
        /// Returns a raw native pointer, which IRBW_vc_tempalg_init wraps in an IntPtr as the
        /// algorithm handle.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_tempalg_init")]
        protected static extern unsafe void* INTERNAL_vc_tempalg_init(IntPtr Header);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_tempalg_close_handle")]
        protected static extern int INTERNAL_vc_tempalg_close_handle(IntPtr ta);

        /// <summary>
        /// Kenn and Temp are output pointers. IRBW_vc_tempalg_gettemp_frompixel points them at an
        /// int and a double on its stack.
        /// </summary>
        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_tempalg_gettemp_frompixel")]
        protected static extern int INTERNAL_vc_tempalg_gettemp_frompixel(IntPtr ta, int Pixel, IntPtr Kenn, IntPtr Temp);


        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_tempalg_gettemps_fromimage")]
        protected static extern int INTERNAL_vc_tempalg_gettemps_fromimage(IntPtr ta, IntPtr Pixel16, IntPtr FTemps);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_tempalg_getpixel_fromtemp")]
        protected static extern int INTERNAL_vc_tempalg_getpixel_fromtemp(IntPtr ta, double Temp, IntPtr Pixel);

        [DllImport("TiX_sdk_32.dll", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = true, EntryPoint = "vc_tempalg_img16bit_tovideoimage")]
        protected static extern int INTERNAL_vc_tempalg_img16bit_tovideoimage(IntPtr ta, IntPtr Image16Bit, IntPtr VideoData, double Level, double Range);
        #endregion

        #region OA Wrapper Methods
        /// <summary>
        /// The simulated init returns VC_RES_OK only after StartSimulator has built _cameraList,
        /// and VC_RES_NO_INIT_DONE otherwise.
        /// </summary>
        public static int vc_irbonline_init()
        {
            int retval = 0;
            try
            {
                // Both init and exit return 0 when an exception is swallowed, and 0 is the same
                // value as VC_RES_OK.
                if (_simulatorActive >= 0)
                {
                    retval = vc_irbonline_init_TESTING();
                }
                else
                {
                    retval = INTERNAL_vc_irbonline_init();
                }
            }
            catch
            {
            }
            return retval;
        }

        /// <summary>
        /// The simulated exit releases nothing, so init and exit can be repeated in any order while
        /// the simulator is on.
        /// </summary>
        public static int vc_irbonline_exit()
        {
            int retval = 0;
            try
            {
                if (_simulatorActive >= 0)
                {
                    retval = vc_irbonline_exit_TESTING();
                }
                else
                {
                    retval = INTERNAL_vc_irbonline_exit();
                }
            }
            catch
            {
            }

            return retval;
        }


        public static int vc_irbonline_find_camera_OLDSDK(UInt32 TimeOut)
        {
            int retval = 0;
            try
            {
                if (_simulatorActive >= 0)
                {
                    retval = vc_irbonline_find_camera_TESTING(TimeOut);
                }
            }
            catch (Exception e)
            {
            }
            return retval;
        }
        /// <summary>
        /// Exceptions in either branch are swallowed and give 0, the same answer as finding no
        /// camera.
        /// </summary>
        public static int vc_irbonline_find_camera(UInt32 TimeOut)
        {
            int retval = 0;
            try
            {
                if (_simulatorActive >= 0)
                {
                    retval = vc_irbonline_find_camera_TESTING(TimeOut);
                }
                else
                {
                    CAMERA_INFO[] ci;
                    // The simulator branch returns a camera count, while this branch returns the
                    // count from enumerate_cameras, capped at 10 cameras.
                    retval = vc_irbonline_enumerate_cameras(out ci, 10, TimeOut);

                }
            }
            catch (Exception e)
            {
            }
            return retval;
        }

        /// <summary>
        /// In the simulator this returns 1 on success and VC_RES_NO_CAMERA for an unknown number.
        /// The SDK path returns VC_RES_OK or -1.
        /// </summary>
        public static int vc_irbonline_get_camera_info(UInt32 CamNr, out CAMERA_INFO CamInf)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_get_camera_info_TESTING(CamNr, out CamInf);
            }

            int rc = -1;
            try
            {
                IntPtr hCAMERA_INFO;
                // The buffer size matches the struct that PtrToStructure reads back on the next
                // lines.
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.CAMERA_INFO)), out hCAMERA_INFO);

                rc = INTERNAL_vc_irbonline_get_camera_info(CamNr, hCAMERA_INFO);
                CamInf = (CAMERA_INFO)PhantomWrapper.ConvertBufferToObject(ref hCAMERA_INFO, typeof(PhantomWrapper.CAMERA_INFO), false);
                // rc is forced to VC_RES_OK whatever the native call returned. The buffer is not
                // freed after conversion because false is passed.
                rc = VC_RES_OK;
            }
            catch
            {
                CamInf = new CAMERA_INFO();
            }
            return rc;
        }

        /// <summary>
        /// Returns the number of cameras placed in cameraList and is never negative. The simulator
        /// yields 0 or 1, and the SDK path yields 0 on any exception. cameraList is always a
        /// non-null array, possibly empty.
        /// </summary>
        public static int vc_irbonline_enumerate_cameras(out CAMERA_INFO[] cameraList, uint maxNrOfCameras, uint TimeOut)
        {
            List<CAMERA_INFO> camList = new List<CAMERA_INFO>();

            if (_simulatorActive >= 0)
            {
                CAMERA_INFO testCamera = new CAMERA_INFO();
                // The simulated camera info returns 1 on success rather than VC_RES_OK, so the
                // test here is greater than zero.
                if (vc_irbonline_get_camera_info_TESTING(0, out testCamera) > 0)
                {
                    camList.Add(testCamera);
                }
            }
            else
            {
                try
                {
                    // The array length is the capacity the native call is told it may fill.
                    PhantomWrapper.CAMERA_INFO[] arr = new PhantomWrapper.CAMERA_INFO[maxNrOfCameras];

                    int retval = INTERNAL_vc_irbonline_enumerate_cameras(arr, maxNrOfCameras, TimeOut);

                    // The native return value is treated as the number of filled entries. A
                    // negative error code therefore adds nothing to the list.
                    for (int i = 0; i < retval; i++)
                    {
                        camList.Add(arr[i]);
                    }
                }
                catch
                {
                    // If the native result is larger than the array, arr[i] throws
                    // IndexOutOfRangeException. The partly built list is then cleared, so the
                    // method reports 0 cameras.
                    camList.Clear();
                }
            }
            cameraList = camList.ToArray();
            return camList.Count;
        }

        /// <summary>
        /// Returns IntPtr.Zero when the SDK call throws, for example when the DLL cannot be loaded.
        /// The simulator returns its fake handle and ignores ipAddr.
        /// </summary>
        public static IntPtr vc_irbonline_connect(string ipAddr)
        {
            IntPtr retval = IntPtr.Zero;
            if (_simulatorActive >= 0)
            {
                retval = vc_irbonline_connect_TESTING(ipAddr);
            }
            else
            {
                try
                {
                    retval = INTERNAL_vc_irbonline_connect(ipAddr);
                }
                catch
                {
                }
            }

            return retval;
        }

        /// <summary>
        /// Unlike connect, the SDK path has no try block, so load or marshalling exceptions reach
        /// the caller.
        /// </summary>
        public static int vc_irbonline_disconnect(IntPtr camHandle)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_disconnect_TESTING(camHandle);
            }
            return INTERNAL_vc_irbonline_disconnect(camHandle);
        }

        /// <summary>
        /// answ is always assigned: the simulator sets it in every branch, and the SDK path builds
        /// it from the buffer after the call.
        /// </summary>
        public static int vc_irbonline_operate_command(IntPtr cameraHandle, string cmd, out string answ, UInt32 timeOut = 2000)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_operate_command_TESTING(cameraHandle, cmd, out answ, timeOut);
            }

            // The answer buffer is fixed at 4096 bytes. The native side gets no length, so replies
            // are assumed to fit. MakeString stops at the first NUL byte.
            byte[] arrChar = new byte[4096];
            int err;
            unsafe
            {
                // The array is pinned only for the duration of the call. The native side must not
                // keep the pointer after it returns.
                fixed (byte* pArr = &arrChar[0])
                {

                    // The IntPtr is only valid inside the fixed block, so it is created there and
                    // used once.
                    IntPtr answer = new IntPtr(pArr);
                    err = INTERNAL_vc_irbonline_operate_command(cameraHandle, cmd, answer, timeOut);
                }
            }

            // The array is read after the fixed block ends, from managed memory, once the native
            // call has returned.
            answ = MakeString(arrChar);
            return err;
        }

        /// <summary>
        /// set_livemode, image_grab and image_grab_stop only choose between simulator and SDK and
        /// return that code unchanged. The simulated versions always return VC_RES_OK, because
        /// IsConnected always returns true.
        /// </summary>
        public static int vc_irbonline_set_livemode(IntPtr CamNr, uint LiveMode, uint SkipIR, uint SkipVIS, uint SkipRGB)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_set_livemode_TESTING(CamNr, LiveMode, SkipIR, SkipVIS, SkipRGB);
            }
            return INTERNAL_vc_irbonline_set_livemode(CamNr, LiveMode, SkipIR, SkipVIS, SkipRGB);
        }

        public static int vc_irbonline_image_grab(IntPtr CamNr)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_image_grab_TESTING(CamNr);
            }
            return INTERNAL_vc_irbonline_image_grab(CamNr);
        }

        public static int vc_irbonline_image_grab_stop(IntPtr CamNr)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_image_grab_stop_TESTING(CamNr);
            }
            return INTERNAL_vc_irbonline_image_grab_stop(CamNr);
        }

        /// <summary>
        /// Returns a filled IRDataFrame_Phantom, or null when the SDK grab fails after its retries
        /// or the header conversion or copy throws. The simulator path never returns null. It
        /// either returns a frame or lets an exception through.
        /// </summary>
        public static IRDataFrame_Phantom vc_irbonline_grab_ir(IntPtr CamNr, bool OnlyNew)
        {
            IRDataFrame_Phantom irFrame = IRDataFrame_Phantom.New();

            int rc = -1;
            // The frame's existing pixel buffer, if any, is reused in both paths. Only a null
            // buffer triggers an allocation.
            byte[] pImgBytes = irFrame.PixelDataInBytes;
            PhantomWrapper.VC_IRB_IRDATA_HEADER ir_header = irFrame.IrbIRHeader;

            DateTime frameReceivedTime = DateTime.MinValue;

            if (_simulatorActive >= 0)
            {
                // The simulator reallocates pImgBytes when its length differs from the sample, so
                // the assignments below hand the possibly new array and header back to the frame.
                rc = vc_irbonline_image_grab_latest_ir_TESTING(CamNr, ref pImgBytes, ref ir_header, OnlyNew);
                // The frame index counter is shared by IR and visible grabs, so indices interleave
                // across both streams.
                irFrame.FrameIndex = _currentFrameIndex++;
                irFrame.PixelDataInBytes = pImgBytes;
                irFrame.IrbIRHeader = ir_header;
                // Simulated frames are stamped with the time of return, after the simulated work
                // has finished.
                irFrame.FrameReceivedTime = DateTime.Now;
            }
            else
            {
                try
                {
                    UInt32 lImgSize = 0;
                    unsafe
                    {
                        // The header buffer is static and shared, so the lock keeps concurrent
                        // grabs from overwriting each other's header before it is converted.
                        lock (_irFrameGrabLock)
                        {
                            // The header buffer is allocated once, sized for the v2 header, and
                            // reused for every grab. It is never freed.
                            if (IntPtr.Zero == _irHeaderBuffer)
                            {
                                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out _irHeaderBuffer);
                            }

                            IntPtr hIRData16 = _irHeaderBuffer;
                            // phpImg receives the SDK's image pointer through the ref argument on
                            // each try.
                            IntPtr phpImg = new IntPtr(0);
                            new IntPtr(&lImgSize);

                            const int MAX_TRIES = 10;

                            int tryCount = MAX_TRIES;
                            // The grab is tried up to 10 times with a 1 ms sleep between tries, so
                            // a grab that never succeeds costs roughly 10 ms or more before giving
                            // up with a null frame.
                            do
                            {
                                rc = INTERNAL_vc_irbonline_image_grab_latest_ir(CamNr, ref phpImg, hIRData16, OnlyNew ? 1 : 0);
                                if (rc == VC_RES_OK)
                                {
                                    break;
                                }
                                Thread.Sleep(1);
                                tryCount--;
                            } while (rc != VC_RES_OK && tryCount > 0);

                            if (rc == VC_RES_OK)
                            {
                                frameReceivedTime = DateTime.Now;
                                PhantomWrapper.VC_IRB_IRDATA_HEADER hdr;
                                // The shared buffer is always read as v2, whatever layout the
                                // camera used. It is not freed, because it is reused by the next
                                // grab.
                                hdr = (PhantomWrapper.VC_IRB_IRDATA_HEADER)PhantomWrapper.ConvertBufferToObject(ref hIRData16, typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2), false);
                                // The size comes from the header the camera returned, not from the
                                // frame's preallocated buffer. For example, 640 x 480 pixels gives
                                // 307200 pixels and 614400 bytes.
                                int pixelcount = hdr.ImgWidth * hdr.ImgHeight;
                                try
                                {
                                    int imgDataLen = pixelcount * sizeof(UInt16);
                                    // Only when the frame came without a buffer is one allocated
                                    // from the header's size. An existing buffer is used as it is.
                                    if (pImgBytes == null)
                                    {
                                        irFrame.AllocatePixelData(hdr.ImgWidth, hdr.ImgHeight); // To get size right...
                                        pImgBytes = irFrame.PixelDataInBytes;
                                    }

                                    // The copy happens before the native image is released. If the
                                    // frame's existing buffer is smaller than imgDataLen, Copy
                                    // throws and the image is not released on that path.
                                    Marshal.Copy(phpImg, pImgBytes, 0, imgDataLen);
                                    // Released only after the copy has succeeded, so the native
                                    // image is never read after release.
                                    vc_release_image(phpImg);

                                    // Header, time and index are set only once the copy has
                                    // succeeded, so a failed copy consumes no frame index.
                                    irFrame.IrbIRHeader = hdr;
                                    irFrame.FrameReceivedTime = frameReceivedTime;
                                    irFrame.FrameIndex = _currentFrameIndex++;
                                }
                                catch (Exception copyError)
                                {
                                    // On a copy failure the whole frame is dropped rather than
                                    // returned half filled.
                                    irFrame = null;
                                }
                            }
                            else
                            {
                                irFrame = null;
                            }
                        } // lock
                    } // unsafe
                }
                catch (Exception error)
                {
                    // A header that fails to convert comes back null, and reading its ImgWidth
                    // outside the inner try throws into this catch, which yields a null frame.
                    irFrame = null;
                }
            }
            return irFrame;
        }


        /// <summary>
        /// Visible counterpart of vc_irbonline_grab_ir. It makes one native try, reads the header
        /// as VC_IRB_VIS_HEADER and copies three bytes per pixel. It returns null on SDK failure
        /// and never returns null in the simulator path.
        /// </summary>
        public static VisibleDataFrame_Phantom vc_irbonline_grab_visible_frame(IntPtr CamNr, bool OnlyNew)
        {
            VisibleDataFrame_Phantom irFrame = VisibleDataFrame_Phantom.New();

            int rc = -1;
            // The frame's own buffer is reused when present, as in the IR grab.
            byte[] pImgBytes = irFrame.PixelDataInBytes;

            VC_IRB_VIS_HEADER vis_header = irFrame.VisibleHeader;

            DateTime frameReceivedTime = DateTime.MinValue;

            if (_simulatorActive >= 0)
            {
                rc = vc_irbonline_image_grab_latest_vis_TESTING(CamNr, out pImgBytes, out vis_header, OnlyNew);

                irFrame.FrameIndex = _currentFrameIndex++;
                // The frame receives the sample's own array, not a copy, so writing into it
                // changes what later simulated visible frames return.
                irFrame.PixelDataInBytes = pImgBytes;
                irFrame.VisibleHeader = vis_header;
                irFrame.FrameReceivedTime = DateTime.Now;
            }
            else
            {
                try
                {
                    lock(_visFrameGrabLock) {

                        if (IntPtr.Zero == _visHeaderBuffer)
                        {
                            // This buffer is sized for the IR v2 header, which is larger than
                            // VC_IRB_VIS_HEADER, so the visible header fits inside it.
                            PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out _visHeaderBuffer);
                        }

                        IntPtr hVisData_VisHeader = _visHeaderBuffer;
                        IntPtr phpImg = new IntPtr(0);

                        // With one try, the loop makes a single attempt. The sleep only runs
                        // before the loop exits on failure.
                        const int MAX_TRIES = 1;

                        int tryCount = MAX_TRIES;
                        do
                        {
                            rc = INTERNAL_vc_irbonline_image_grab_latest_vis(CamNr, ref phpImg, hVisData_VisHeader, OnlyNew ? 1 : 0);
                            if (rc == VC_RES_OK)
                            {
                                break;
                            }
                            Thread.Sleep(2);
                            tryCount--;
                        } while (rc != VC_RES_OK && tryCount > 0);

                        if (rc == VC_RES_OK)
                        {
                            frameReceivedTime = DateTime.Now;
                            vis_header = (VC_IRB_VIS_HEADER)PhantomWrapper.ConvertBufferToObject(ref hVisData_VisHeader, typeof(VC_IRB_VIS_HEADER), false);
                            // The two uint sides are multiplied as uint and then cast. 640 x 480
                            // gives 307200 pixels.
                            int pixelcount = (int)(vis_header.visWidth * vis_header.visHeight);
                            try
                            {
                                // Three bytes per pixel assume 24-bit RGB. For example, 640 x 480
                                // gives 921600 bytes.
                                int imgDataLen = pixelcount * 3; // vis_header.pixelFmt == 1
                                if (pImgBytes == null)
                                {
                                    // The frame is sized from this header's width and height, so
                                    // the next line's copy fits it.
                                    irFrame.AllocatePixelData((int)vis_header.visWidth, (int)vis_header.visHeight); // To get size right...
                                    pImgBytes = irFrame.PixelDataInBytes;
                                }

                                Marshal.Copy(phpImg, pImgBytes, 0, imgDataLen);
                                irFrame.VisibleHeader = vis_header;
                                irFrame.FrameReceivedTime = frameReceivedTime;
                                irFrame.FrameIndex = _currentFrameIndex++;
                            }
                            catch (Exception copyError)
                            {
                                // A failed copy drops the frame. The native image is still
                                // released just below.
                                irFrame = null;
                            }
 
                            // Unlike the IR path, the release here runs even when the copy threw,
                            // because it sits outside the inner try.
                            vc_release_image(phpImg);
                        }
                        else
                        {
                            irFrame = null;
                        }
                    }
                }
                catch (Exception error)
                {
                    // Covers exceptions outside the inner try, such as a null header from a failed
                    // conversion or a missing DLL.
                    irFrame = null;
                }
            }
            return irFrame;
        }

        /// <summary>
        /// Returns VC_RES_OK with a new RGB array, the SDK's error code with null data and a zeroed
        /// header, or VC_RES_FILE_READ_ERROR if an exception escapes. Unlike the frame grab, it
        /// never reuses a caller buffer.
        /// </summary>
        public static int vc_irbonline_image_grab_latest_vis(IntPtr CamNr, out byte[] ImgData_InRGBBytes, out VC_IRB_VIS_HEADER VISHeader, bool OnlyNew)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_image_grab_latest_vis_TESTING(CamNr, out ImgData_InRGBBytes, out VISHeader, OnlyNew);
            }


            // Seeded with -1. Every path below replaces it with the native code or the exception
            // code.
            int retval = -1;
            byte[] imgDataBytes = null;
            try
            {
                UInt32 imgLen = 0;
                unsafe
                {
                    char* pImg = null;

                    IntPtr hVISHeader;
                    // A fresh header buffer is allocated on every call and is not freed, since
                    // ConvertBufferToObject is called with false.
                    PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(VC_IRB_VIS_HEADER)), out hVISHeader);
                    IntPtr phpImg = new IntPtr(0);

                    IntPtr p_imgLen = new IntPtr(&imgLen);

                    // Retries every 10 ms while the camera has no new frame yet. Any other answer,
                    // a frame or an error such as no live mode or no image of this kind, ends it.
                    do
                    {
                        retval = INTERNAL_vc_irbonline_image_grab_latest_vis(CamNr, ref phpImg, hVISHeader, OnlyNew ? 1 : 0);
                        if (retval != VC_RES_NO_NEW_IMAGE)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    } while (retval != VC_RES_OK);

                    // Any non-OK code left after the loop, other than the no-new-image case, falls
                    // to the else branch.
                    if (retval == VC_RES_OK)
                    {
                        VISHeader = (VC_IRB_VIS_HEADER)PhantomWrapper.ConvertBufferToObject(ref hVISHeader, typeof(VC_IRB_VIS_HEADER), false);
                        int pixelcount = (int)(VISHeader.visWidth * VISHeader.visHeight);

                        try
                        {
                            int imgDataLen = pixelcount * 3; // VISHeader.pixelFmt == 1;
                            byte[] raw = new byte[imgDataLen];
                            Marshal.Copy(phpImg, raw, 0, imgDataLen);
                            imgDataBytes = raw;
                        }
                        catch (Exception copyError)
                        {
                        }

                        // If the copy threw, retval is still VC_RES_OK while ImgData_InRGBBytes
                        // comes back null, so callers must check the array as well as the code.
                        vc_release_image(phpImg);
                        ImgData_InRGBBytes = imgDataBytes;
                    }
                    else
                    {
                        // On a native error the header is a zeroed default, with width and height
                        // 0.
                        VISHeader = new VC_IRB_VIS_HEADER();
                        ImgData_InRGBBytes = null;
                    }
                }
            }
            catch (Exception error)
            {
                // The exception code replaces whatever the native call had returned.
                retval = VC_RES_FILE_READ_ERROR;
                VISHeader = new VC_IRB_VIS_HEADER();
                ImgData_InRGBBytes = null;
            }
            return retval;
        }

        /// <summary>
        /// Same retry and copy pattern as the vis variant, but the size comes from width and height
        /// written by the native call into two stack locals rather than from a header.
        /// </summary>
        public static int vc_irbonline_image_grab_latest_rgb(IntPtr CamNr, out byte[] ImgData_InRGBBytes, out UInt32 imgWidth_Param, out UInt32 imgHeight_Param, bool OnlyNew)
        {
            if (_simulatorActive >= 0)
            {
                return vc_irbonline_image_grab_latest_rgb_TESTING(CamNr, out ImgData_InRGBBytes, out imgWidth_Param, out imgHeight_Param, OnlyNew);
            }

            int retval = -1;
            byte[] imgDataBytes = null;
            try
            {
                UInt32 imgLen = 0;
                UInt32 imgWidth = 0;
                UInt32 imgHeight = 0;
                unsafe
                {
                    char* pImg = null;
                    IntPtr phpImg = new IntPtr(0);
                    IntPtr p_imgLen = new IntPtr(&imgLen);
                    IntPtr p_imgWidth = new IntPtr(&imgWidth);
                    IntPtr p_imgHeight = new IntPtr(&imgHeight);
                    // Like the vis variant, this loop retries every 10 ms only while the camera has
                    // no new RGB frame yet.
                    do
                    {
                        // The width and height pointers aim at locals of this method. They are
                        // plain stack variables inside the unsafe block, so they need no fixed
                        // statement.
                        retval = INTERNAL_vc_irbonline_image_grab_latest_rgb(CamNr, ref phpImg, p_imgWidth, p_imgHeight, OnlyNew? 1 : 0);
                        if (retval != VC_RES_NO_NEW_IMAGE)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    } while (retval != VC_RES_OK);

                    if (retval == VC_RES_OK)
                    {
                        // 640 x 480 gives 307200 pixels and so 921600 RGB bytes.
                        int pixelcount = (int)(imgWidth * imgHeight);

                        try
                        {
                            int imgDataLen = pixelcount * 3;
                            byte[] raw = new byte[imgDataLen];
                            Marshal.Copy(phpImg, raw, 0, imgDataLen);
                            imgDataBytes = raw;
                        }
                        catch (Exception copyError)
                        {
                        }

                        // Released whether or not the copy succeeded, because it sits outside the
                        // inner try.
                        vc_release_image(phpImg);
                        ImgData_InRGBBytes = imgDataBytes;
                    }
                    else
                    {
                        ImgData_InRGBBytes = null;
                    }
                    // Width and height come from the native call through pointers to these locals
                    // and are returned even if the copy failed.
                    imgWidth_Param = imgWidth;
                    imgHeight_Param = imgHeight;
                }
            }
            catch (Exception error)
            {
                retval = VC_RES_FILE_READ_ERROR;
                ImgData_InRGBBytes = null;
                imgWidth_Param = 0;
                imgHeight_Param = 0;
            }
            return retval;
        }

        /// <summary>
        /// The grab and IRB readers above pass their native image pointers back through this
        /// method. In simulator mode it returns 0 without calling the SDK.
        /// </summary>
        public static int vc_release_image(IntPtr ImgPtr)
        {
            if (_simulatorActive >= 0)
            {
                // In simulator mode the images are managed arrays, so there is nothing native to
                // release.
                return 0;
            }
            return INTERNAL_vc_release_image(ImgPtr);
        }
        #endregion

        #region TESTING_METHODS
        /// <summary>
        /// Only its address is used, as the fake camera handle. Its value stays 0 and is never
        /// read.
        /// </summary>
        static int _testingCameraHandleFakeHandle = 0;
        /// <summary>
        /// Zero means not connected. Connect sets it and disconnect clears it. The simulated calls
        /// do not consult it, because IsConnected always returns true.
        /// </summary>
        static IntPtr _testingCameraHandle = IntPtr.Zero;

        /// <summary>
        /// A starting step of 10 gives the fast initial ramp. GetBreathingValue replaces it with
        /// plus or minus 2 once the value passes 500.
        /// </summary>
        static int _breathingIncrement = 10;
        static int _breathingValue = 0;

        /// <summary>
        /// Succeeds only after StartSimulator has created _cameraList, whether or not the sample
        /// file load worked.
        /// </summary>
        public static int vc_irbonline_init_TESTING()
        {
            if (_cameraList != null)
            {
                return PhantomWrapper.VC_RES_OK;
            }
            return VC_RES_NO_INIT_DONE;
        }

        /// <summary>
        /// Releases nothing and mirrors init's check, so repeated exits keep returning VC_RES_OK.
        /// </summary>
        public static int vc_irbonline_exit_TESTING()
        {
            if (_cameraList != null)
            {
                return PhantomWrapper.VC_RES_OK;
            }
            return VC_RES_NO_INIT_DONE;
        }

        /// <summary>
        /// For example, a TimeOut of 2000 sleeps between 0 and 1999 ms and then returns 1, the
        /// single camera's count. A TimeOut of 0 sleeps 0 ms. Before StartSimulator this returns
        /// VC_RES_OK, which reads as zero cameras.
        /// </summary>
        public static int vc_irbonline_find_camera_TESTING(UInt32 TimeOut)
        {
            if (_cameraList != null)
            {
                // This waits a random time below TimeOut, to mimic a network search. TimeOut must
                // fit in an int, or the cast goes negative and Next throws.
                System.Threading.Thread.Sleep(new Random().Next((int)TimeOut));
                return _cameraList.Count;
            }
            return PhantomWrapper.VC_RES_OK;
        }

        /// <summary>
        /// The char arrays are copied by reference, so the returned struct shares them with the
        /// stored camera. MacAddr stays null.
        /// </summary>
        public static int vc_irbonline_get_camera_info_TESTING(UInt32 CamNr, out CAMERA_INFO CamInf)
        {
            int rc = PhantomWrapper.VC_RES_NO_CAMERA;
            try
            {
                // An unknown CamNr throws KeyNotFoundException, which is caught and yields
                // VC_RES_NO_CAMERA. Success returns 1, not VC_RES_OK.
                CAMERA_INFO camIn = _cameraList[CamNr];

                // A fresh struct is built, so the stored camera's null Model is never handed out.
                CamInf = new CAMERA_INFO();
                CamInf.IPAddr = camIn.IPAddr;
                CamInf.Manuf = camIn.Manuf;
                CamInf.SerialNr = camIn.SerialNr;

                // The model name comes only from this line, not from StartSimulator's stored
                // camera.
                CamInf.Model = "TiX660".ToCharArray();

                rc = 1;
            }
            catch
            {
                CamInf = new CAMERA_INFO();
            }
            return rc;
        }

        /// <summary>
        /// ipAddr is ignored, and repeated calls return the same handle until disconnect clears it.
        /// </summary>
        public static IntPtr vc_irbonline_connect_TESTING(string ipAddr)
        {
            if (IntPtr.Zero == _testingCameraHandle)
            {
                unsafe
                {
                    // The fake handle is the address of a static int. It only has to be non-zero
                    // and stable enough to compare with IntPtr.Zero, and it is never dereferenced.
                    fixed (int* phFake = &_testingCameraHandleFakeHandle)
                        _testingCameraHandle = new IntPtr(phFake);
                }
            }
            return _testingCameraHandle;
        }

        /// <summary>
        /// Returns VC_RES_OK for any handle passed, even when nothing is connected.
        /// </summary>
        public static int vc_irbonline_disconnect_TESTING(IntPtr CamNr)
        {
            if (IntPtr.Zero != _testingCameraHandle)
            {
                _testingCameraHandle = IntPtr.Zero;
            }
            return PhantomWrapper.VC_RES_OK;
        }

        /// <summary>
        /// Answers only the two calibration queries with fixed text. The ?calibs reply is a header
        /// line and a data line joined by \n\r. A null cmd throws NullReferenceException at
        /// CompareTo.
        /// </summary>
        public static int vc_irbonline_operate_command_TESTING(IntPtr CamNr, string cmd, out string answ, UInt32 timeOut)
        {
            if (IsConnected(System.Threading.Thread.CurrentThread.ManagedThreadId))
            {
                // Each query is matched exactly, so '?calibs' does not fall into the '?calib'
                // branch.
                if (cmd.CompareTo("?calibs") == 0)
                {
                    answ = "!calibs 1\n\r" + "4001,233,393,0,b,S";
                }
                else if (cmd.CompareTo("?calib") == 0)
                {
                    answ = "!calib 4001";
                }
                else
                {
                    // Commands with no special case are echoed back with ':' turned into '!', so a
                    // set command reads as its own reply.
                    answ = cmd.Replace(':', '!');
                }
                return PhantomWrapper.VC_RES_OK;
            }
            else
            {
                answ = "";
                return PhantomWrapper.VC_RES_NO_CONNECTION;
            }
        }

        /// <summary>
        /// Accepts any live mode and skip values and reports success.
        /// </summary>
        public static int vc_irbonline_set_livemode_TESTING(IntPtr CamNr, uint LiveMode, uint SkipIR, uint SkipVIS, uint SkipRGB)
        {
            if (IsConnected(System.Threading.Thread.CurrentThread.ManagedThreadId))
            {
                return PhantomWrapper.VC_RES_OK;
            }
            else
            {
                return PhantomWrapper.VC_RES_NO_CONNECTION;
            }
        }

        public static int vc_irbonline_image_grab_TESTING(IntPtr CamNr)
        {
            if (IsConnected(System.Threading.Thread.CurrentThread.ManagedThreadId))
            {
                return PhantomWrapper.VC_RES_OK;
            }
            else
            {
                return PhantomWrapper.VC_RES_NO_CONNECTION;
            }
        }

        public static int vc_irbonline_image_grab_stop_TESTING(IntPtr CamNr)
        {
            if (IsConnected(System.Threading.Thread.CurrentThread.ManagedThreadId))
            {
                return PhantomWrapper.VC_RES_OK;
            }
            else
            {
                return PhantomWrapper.VC_RES_NO_CONNECTION;
            }
        }

        /// <summary>
        /// Starting from 0, the value rises by 10 for 51 calls to 510. It then falls by 2 to -502
        /// and rises back to 502, because each limit is tested before the step is added. After the
        /// first ramp the range is -502 to 502.
        /// </summary>
        private static int GetBreathingValue()
        {
            // The offset ramps by 10 at first, then swings between about -500 and +500 in steps of
            // 2. This gives a slowly rising and falling image.
            if (_breathingValue > 500) _breathingIncrement = -2;
            if (_breathingValue < -500) _breathingIncrement = 2;

            _breathingValue += _breathingIncrement;
            return _breathingValue;
        }

        /// <summary>
        /// Builds a frame from the cached sample and always returns VC_RES_OK. CamNr and OnlyNew
        /// are ignored. A missing sample entry makes the dictionary lookup throw to the caller.
        /// </summary>
        public static int vc_irbonline_image_grab_latest_ir_TESTING(IntPtr CamNr, ref byte[] ImgDataInBytes, ref VC_IRB_IRDATA_HEADER IRDataHeader, bool OnlyNew)
        {
            int retval = -1;
            DateTime dStart = DateTime.Now;
            UInt32 TestingFPS = 16;

            // The result is fixed to VC_RES_OK before any work, so no failure in the body is
            // reported as a code.
            retval = VC_RES_OK;
            unsafe
            {
                // Each grab gets its own copy of the header, so callers that change emissivity or
                // palette do not alter the stored sample header.
                IRDataHeader = _sampleDataFiles[0].IrHeader.Duplicate();

                ushort[] imageData = _sampleDataFiles[0].IrDataArray;
                // Two bytes per pixel. For example, 307200 pixels need 614400 bytes.
                int byteCount = imageData.Length * sizeof(ushort);
                if ((null == ImgDataInBytes) || (ImgDataInBytes.Length != byteCount))
                {
                    ImgDataInBytes = new byte[byteCount];
                }
                // One breathing step per grab, so successive frames shift the whole image by the
                // same offset.
                int breathing = GetBreathingValue();
                int j = 0;
                
                for (int i = 0; i < imageData.Length; i++)
                {
                    // The offset is added without clamping. Values past 0..65535 wrap when masked
                    // into the two little-endian bytes.
                    Int32 testVal = imageData[i] + breathing; // Animate IIR/FIR/SPAN/LEVEL settings
                    // For example, a raw 100 with a breathing value of -502 gives -402. The
                    // arithmetic shift keeps the sign, so the bytes are 0x6E and 0xFE, which read
                    // back as 65134.
                    ImgDataInBytes[j++] = (byte)(testVal & 0xff);
                    ImgDataInBytes[j++] = (byte)(testVal >> 8 & 0xff);
                }
            }

            // The elapsed time is measured over the copy loop only.
            TimeSpan ts = (DateTime.Now - dStart);
            // TestingFPS is used as a millisecond budget here. Sixteen minus the elapsed time is
            // never above 16, so this sleep never runs with these values.
            int msDuration = (int)(TestingFPS - ts.TotalMilliseconds);
            if (msDuration > 20)
            {
                System.Threading.Thread.Sleep(msDuration / 8);
            }
            return retval;
        }

        /// <summary>
        /// Hands out the cached visible header and RGB array and always returns VC_RES_OK. CamNr
        /// and OnlyNew are ignored.
        /// </summary>
        public static int vc_irbonline_image_grab_latest_vis_TESTING(IntPtr CamNr, out byte[] ImgData_InRGBBytes, out VC_IRB_VIS_HEADER VISHeader, bool OnlyNew)
        {
            int retval = -1;
            DateTime dStart = DateTime.Now;
            int TestingFPS = 16; // fps for simulated camera

            retval = VC_RES_OK;
            unsafe
            {
                // VC_IRB_VIS_HEADER is a struct, so the caller gets a copy of the cached header,
                // unlike the RGB array.
                VISHeader = _sampleDataFiles[0].VisHeader;
                ImgData_InRGBBytes = _sampleDataFiles[0].VisDataArray;
            }

            TimeSpan ts = (DateTime.Now - dStart);
            int msDuration = (int)(TestingFPS - ts.TotalMilliseconds);
            if (msDuration > 0)
            {
                // With a 16 ms budget and near-zero work, this sleeps about 10 ms per visible
                // frame. The same array instance is returned every time.
                System.Threading.Thread.Sleep(msDuration * 2 / 3);
            }
            return retval;
        }

        /// <summary>
        /// Returns a blank RGB image the size of the sample's visible image, or
        /// VC_RES_FILE_READ_ERROR with zero sizes if the sample entry cannot be read.
        /// </summary>
        public static int vc_irbonline_image_grab_latest_rgb_TESTING(IntPtr CamNr, out byte[] ImgData_InRGBBytes, out UInt32 imgWidth_Param, out UInt32 imgHeight_Param, bool OnlyNew)
        {
            int retval = -1;
            try
            {
                VC_IRB_VIS_HEADER vh = _sampleDataFiles[0].VisHeader;
                // The image is zero-filled to the sample's visible size.
                ImgData_InRGBBytes = new byte[3 * vh.visWidth * vh.visHeight]; // zero fill
                // For example, 640 x 480 reports those sizes with a 921600-byte zero image.
                imgWidth_Param = vh.visWidth;
                imgHeight_Param = vh.visHeight;
                retval = VC_RES_OK;
            }
            catch (Exception error)
            {
                retval = VC_RES_FILE_READ_ERROR;
                ImgData_InRGBBytes = null;
                imgWidth_Param = 0;
                imgHeight_Param = 0;
            }
            return retval;
        }
        #endregion

        #region Simulator state
        private static bool IsConnected(int threadID)
        {
            // Every simulated call is treated as connected, whatever thread asks.
            return true;
        }
        #endregion

        #region IRBWrapper methods
       
        /// <summary>
        /// Native result codes pass through unchanged. An exception, such as a missing DLL or entry
        /// point, becomes VC_RES_FILE_READ_ERROR.
        /// </summary>
        public static int IRBW_vc3_irb_get_data_length(string Filename, 
            ref UInt32 lenIRPreview, ref UInt32 lenIR, ref UInt32 lenVIS, ref UInt32 lenAudio, ref UInt32 lenDefinitions,
            ref UInt32 irFrameCount)
        {
            int rc = -1;
            try
            {
                rc = INTERNAL_vc3_irb_get_data_length(Filename, ref lenIRPreview, ref lenIR, ref lenVIS, ref lenAudio, ref lenDefinitions, ref irFrameCount);
            }
            catch { rc = PhantomWrapper.VC_RES_FILE_READ_ERROR; }

            return rc;
        }

        /// <summary>
        /// Once the header and pixels are copied, rc is set to VC_RES_OK, so the native code does
        /// not reach the caller. On an exception the caller gets a default v2 header with null
        /// arrays and null data.
        /// </summary>
        public static int IRBW_vc_irb_get_irdata16(string filename, out VC_IRB_IRDATA_HEADER IRHeader, out ushort[] IRData16, UInt32 IRData16Len)
        {
            int rc = -1;

            // dataCount is computed but not used. The pixel count below comes from the header
            // instead.
            int dataCount = (int)IRData16Len / sizeof(ushort);
            
            try
            {
                ushort[] returnVal = null;

                IntPtr hh;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out hh);

                IntPtr phIRData16 = new IntPtr(0);
                // The SDK writes the header into hh and returns its own pixel pointer in
                // phIRData16.
                rc = INTERNAL_vc3_irb_get_irdata16(filename, hh, ref phIRData16);

                // The header buffer is read but not freed, because false is passed.
                IRHeader = (VC_IRB_IRDATA_HEADER)PhantomWrapper.ConvertBufferToObject(ref hh, typeof(VC_IRB_IRDATA_HEADER_v2), false);
                
                // The pixel count is taken from the header width and height. For example, 640 x
                // 480 gives 307200 values copied from the native pointer.
                int pixelcount = IRHeader.ImgWidth * IRHeader.ImgHeight;
                // If the native pointer is zero, Marshal.Copy throws inside
                // ConvertBufferToU16Array, which returns null while rc still ends as VC_RES_OK.
                // SampleDataFileRecord.Initialize checks for that null array.
                returnVal = PhantomWrapper.ConvertBufferToU16Array(ref phIRData16, pixelcount);

                // Released after the copy, so the managed array no longer depends on native
                // memory.
                vc_release_image(phIRData16);
                IRData16 = returnVal;
                rc = VC_RES_OK;
            }
            catch (Exception error)
            {
                rc = (int)PhantomWrapper.VC_RES_FILE_READ_ERROR;
                // A header made with new has null arrays, so its string getters throw if a caller
                // uses them.
                IRHeader = new VC_IRB_IRDATA_HEADER_v2();
                IRData16 = null;
            }
            return rc;
        }


        /// <summary>
        /// The preview is written straight into a pinned managed array of IRPrevDataLen bytes. rc
        /// is set to VC_RES_OK after the header is read, whatever the native call returned.
        /// </summary>
        public static int IRBW_vc_irb_get_irpreview(string filename, out VC_IRB_IRPREVIEW_HEADER IRPrevHeader, out byte[] IRPrevData, UInt32 IRPrevDataLen)
        {
            int rc = -1;
            try
            {
                // An IRPrevDataLen of 0 makes &imgDataBytes[0] throw, which returns
                // VC_RES_FILE_READ_ERROR.
                byte[] imgDataBytes = new byte[IRPrevDataLen];

                IntPtr hh;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRPREVIEW_HEADER)), out hh);
                unsafe
                {
                    fixed (byte* arPixData = &imgDataBytes[0])
                    {
                        IntPtr phpPixData = new IntPtr(arPixData);
                        rc = INTERNAL_vc_irb_get_irpreview(filename, hh, phpPixData, IRPrevDataLen);
                    }
                }

                // The whole buffer is returned, including any bytes the native call left at zero.
                IRPrevData = imgDataBytes;

                // The preview header buffer is freed here, after conversion, because true is
                // passed.
                IRPrevHeader = (VC_IRB_IRPREVIEW_HEADER)PhantomWrapper.ConvertBufferToObject(ref hh, typeof(PhantomWrapper.VC_IRB_IRPREVIEW_HEADER), true);

                rc = VC_RES_OK;
            }
            catch
            {
                rc = PhantomWrapper.VC_RES_FILE_READ_ERROR;
                IRPrevHeader = new VC_IRB_IRPREVIEW_HEADER();
                IRPrevData = null;
            }

            return rc;
        }

        /// <summary>
        /// Reads the visible header and RGB bytes. A native failure is not checked directly: a zero
        /// image pointer makes the copy throw, and the catch turns that into
        /// VC_RES_FILE_READ_ERROR.
        /// </summary>
        public static int IRBW_vc_irb_get_vis(string filename, out VC_IRB_VIS_HEADER visHeader, out byte[] visRGBData, UInt32 visRGBDataLen)
        {
            int rc = -1;
            try
            {
                byte[] imgDataBytes = new byte[visRGBDataLen];

                IntPtr hh;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_VIS_HEADER)), out hh);

                IntPtr phVISRGBData = new IntPtr(0);
                // The SDK returns its own image pointer in phVISRGBData, which must be released
                // after the copy.
                rc = INTERNAL_vc_irb_get_vis(filename, hh, ref phVISRGBData);
                // Exactly visRGBDataLen bytes are copied from the native image. The caller must
                // pass the length reported by get_data_length.
                Marshal.Copy(phVISRGBData, imgDataBytes, 0, (int)visRGBDataLen);

                visRGBData = imgDataBytes;

                // Released after the copy into imgDataBytes and before the header conversion.
                vc_release_image(phVISRGBData);

                // Unlike the IR reader, this frees the header buffer after conversion, because
                // true is passed.
                visHeader = (VC_IRB_VIS_HEADER)PhantomWrapper.ConvertBufferToObject(ref hh, typeof(PhantomWrapper.VC_IRB_VIS_HEADER), true);
                rc = PhantomWrapper.VC_RES_OK;
            }
            catch
            {
                rc = PhantomWrapper.VC_RES_FILE_READ_ERROR;
                visHeader = new VC_IRB_VIS_HEADER();
                visRGBData = null;
            }
            return rc;
        }

        /// <summary>
        /// Returns 0 whatever the native call reports. An audioDataLen below 2 makes the buffer
        /// empty, and &amp;retVal[0] then throws IndexOutOfRangeException, which this method does
        /// not catch.
        /// </summary>
        public static int vc_irb_get_audio_data(string fileName, out VC_IRB_WAVE_FMT_HDR audioHeader, out byte[] audioData, UInt32 audioDataLen)
        {
            // The managed buffer holds half of audioDataLen, and its length is passed to the
            // native reader as the capacity.
            byte[] retVal = new byte[audioDataLen / 2]; ;

            IntPtr hh;
            PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_WAVE_FMT_HDR)), out hh);
            unsafe
            {
                fixed (byte* arBytes = &retVal[0])
                {
                    IntPtr ph = new IntPtr(arBytes);
                    INTERNAL_vc_irb_get_audio_data(fileName, hh, ph, (uint)retVal.Length);
                }

                audioData = retVal;

                // The header is read after the data call. Its buffer stays allocated, because
                // false is passed.
                audioHeader = (VC_IRB_WAVE_FMT_HDR)PhantomWrapper.ConvertBufferToObject(ref hh, typeof(VC_IRB_WAVE_FMT_HDR), false);
            }

            // The native result is not returned. Callers get 0 unless an exception escapes.
            return 0;
        }
        
        /// <summary>
        /// Opens a sequence and returns its first frame with the handle, passing NextIRID through
        /// to the native call by ref. Any exception yields a zero handle, a default header and null
        /// data.
        /// </summary>
        public static IntPtr IRBW_vc_irb_sequence_open(string filename, out VC_IRB_IRDATA_HEADER IRHeader, out ushort[] IRData16, UInt32 IRData16Len, ref IntPtr NextIRID)
        {
            IntPtr retVal = new IntPtr(0);
            try
            {
                ushort[] returnVal = null;
                // dataCount is derived from the byte length. For example, 614400 bytes gives
                // 307200 16-bit pixels.
                int dataCount = (int)IRData16Len / sizeof(ushort);

                IntPtr hIRHeader;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out hIRHeader);

                IntPtr phIRData16 = new IntPtr(0);

                // The return code is ignored. A failed open leaves retVal at zero, which is the
                // failure signal to the caller.
                INTERNAL_vc_irb_sequence_open(filename, hIRHeader, ref phIRData16, ref NextIRID, ref retVal);

                // The pixel count comes from the caller's IRData16Len, not from the header, unlike
                // IRBW_vc_irb_get_irdata16.
                returnVal = PhantomWrapper.ConvertBufferToU16Array(ref phIRData16, dataCount);
                vc_release_image(phIRData16);

                IRData16 = returnVal;

                // This header buffer is not freed here, while the getnext wrapper below frees its
                // own.
                IRHeader = (VC_IRB_IRDATA_HEADER)PhantomWrapper.ConvertBufferToObject(ref hIRHeader, typeof(VC_IRB_IRDATA_HEADER_v2), false);

            }
            catch (Exception error)
            {
                retVal = new IntPtr(0);
                IRHeader = new VC_IRB_IRDATA_HEADER_v2();
                IRData16 = null;
            }

            return retVal;
        }

        /// <summary>
        /// Reads the next frame of an open sequence. The native code is replaced by VC_RES_OK after
        /// the copy, and any exception becomes VC_RES_FILE_READ_ERROR with a default header and
        /// null data.
        /// </summary>
        public static int IRBW_vc_irb_sequence_getnext_irdata(IntPtr SequHandle, out VC_IRB_IRDATA_HEADER IRHeader, out ushort[] IRData16, UInt32 IRData16Len, ref IntPtr NextIRID)
        {
            int rc = -1;

            try
            {
                ushort[] returnVal = null;
                int dataCount = (int)IRData16Len / sizeof(ushort);

                // Turn VC_IRB_IRDATA_HEADER into byte[] for out
                IntPtr hIRHeader;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out hIRHeader);

                IntPtr phIRData16 = new IntPtr(0);
                rc = INTERNAL_vc_irb_sequence_getnext_irdata(SequHandle, hIRHeader, ref phIRData16, ref NextIRID);
                // As with open, the caller's byte length sets the pixel count, e.g. 614400 bytes
                // gives 307200 values.
                returnVal = PhantomWrapper.ConvertBufferToU16Array(ref phIRData16, dataCount);

                vc_release_image(phIRData16);

                IRData16 = returnVal;

                // True frees the header buffer once it has been read.
                IRHeader = (VC_IRB_IRDATA_HEADER)PhantomWrapper.ConvertBufferToObject(ref hIRHeader, typeof(VC_IRB_IRDATA_HEADER_v2), true);
                rc = VC_RES_OK;
            }
            catch (Exception error)
            {
                rc = PhantomWrapper.VC_RES_FILE_READ_ERROR;
                IRHeader = new VC_IRB_IRDATA_HEADER_v2();
                IRData16 = null;
            }
            return rc;
        }

        /// <summary>
        /// The native result passes straight through, with no try block around the call.
        /// </summary>
        public static int IRBW_vc_irb_sequence_close(IntPtr SequHandle)
        {
            return INTERNAL_vc_irb_sequence_close(SequHandle);
        }
        #endregion

        #region IRBDLLWrapper methods

        // --- IRBDLL handling
        public static IntPtr IRBW_vc_irb_sequence_open_IRBDLL(string filename, out VC_IRB_IRDATA_HEADER IRHeader, out ushort[] IRData16, UInt32 IRData16Len, ref IntPtr NextIRID)
        {
            // A zero handle is the only failure signal this method returns.
            IntPtr retVal = new IntPtr(0);
            try
            {
                // The IRB.dll variants fill a caller-owned managed array instead of returning a
                // native image pointer, so nothing is released afterwards.
                ushort[] returnVal = new ushort[IRData16Len / sizeof(ushort)];

                IntPtr hIRHeader;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out hIRHeader);
                unsafe
                {
                    // An IRData16Len of 0 or 1 gives an empty array, and &returnVal[0] then throws
                    // into the catch, which returns a zero handle.
                    fixed (ushort* arPixData = &returnVal[0])
                    {
                        IntPtr phpPixData = new IntPtr(arPixData);
                        // The native return code is not captured. retVal is written through the
                        // ref handle argument.
                        INTERNAL_vc_irb_sequence_open_IRBDLL(filename, hIRHeader, phpPixData, IRData16Len, ref NextIRID, ref retVal);
                    }
                }

                IRData16 = returnVal;

                IRHeader = (VC_IRB_IRDATA_HEADER)PhantomWrapper.ConvertBufferToObject(ref hIRHeader, typeof(VC_IRB_IRDATA_HEADER_v2), false);
            }
            catch (Exception error)
            {
                retVal = new IntPtr(0);
                IRHeader = new VC_IRB_IRDATA_HEADER_v2();
                IRData16 = null;
            }

            return retVal;
        }


        /// <summary>
        /// Fills a new managed array in place. As in the other wrappers, the native code is
        /// replaced by VC_RES_OK once the header has been read.
        /// </summary>
        public static int IRBW_vc_irb_sequence_getnext_irdata_IRBDLL(IntPtr SequHandle, out VC_IRB_IRDATA_HEADER IRHeader, out ushort[] IRData16, UInt32 IRData16Len, ref IntPtr NextIRID)
        {
            int rc = -1;
            try
            {
                // A length below 2 gives an empty array, and pinning it throws, so the method
                // returns VC_RES_FILE_READ_ERROR.
                ushort[] returnVal = new ushort[IRData16Len / sizeof(ushort)];

                // Turn VC_IRB_IRDATA_HEADER into byte[] for out
                IntPtr hIRHeader;
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2)), out hIRHeader);

                unsafe
                {
                    fixed (ushort* arPixData = &returnVal[0])
                    {
                        IntPtr phpPixData = new IntPtr(arPixData);
                        rc = INTERNAL_vc_irb_sequence_getnext_irdata_IRBDLL(SequHandle, hIRHeader, phpPixData, IRData16Len, ref NextIRID);
                    }
                }

                IRData16 = returnVal;

                // True frees the header buffer after conversion.
                IRHeader = (VC_IRB_IRDATA_HEADER)PhantomWrapper.ConvertBufferToObject(ref hIRHeader, typeof(VC_IRB_IRDATA_HEADER_v2), true);

                rc = VC_RES_OK;
            }
            catch (Exception error)
            {
                rc = PhantomWrapper.VC_RES_FILE_READ_ERROR;
                IRHeader = new VC_IRB_IRDATA_HEADER_v2();
                IRData16 = null;
            }

            return rc;
        }

        /// <summary>
        /// Passes the handle to the second library's close call with no try, so its result or
        /// exception reaches the caller.
        /// </summary>
        public static int IRBW_vc_irb_sequence_close_IRBDLL(IntPtr SequHandle)
        {
            return INTERNAL_vc_irb_sequence_close_IRBDLL(SequHandle);
        }

        #endregion

        #region extra methods
        /// <summary>
        /// Returns the native code. waveFileData is filled only when that code is 0 and the temp
        /// file can be read.
        /// </summary>
        public static int vc_irb_get_audio_wavefile(string filenameIrb, out byte[] waveFileData)
        {
            // GetTempFileName creates an empty file first. The native call writes the wave data
            // into it, and it is deleted only when rc is 0.
            string tempFilename = System.IO.Path.GetTempFileName();

            waveFileData = null;
            int rc = INTERNAL_vc_irb_get_audio_wavefile(filenameIrb, tempFilename);
            if (rc == 0)
            {
                try
                {
                    // A read failure is swallowed, so rc stays 0 while waveFileData stays null.
                    waveFileData = System.IO.File.ReadAllBytes(tempFilename);
                }
                catch { }
                finally
                {
                    System.IO.File.Delete(tempFilename);
                }
            }
            return rc;
        }
        /// <summary>
        /// Reads the definitions text into a pinned buffer of definitionsLen bytes. A length of 0
        /// makes pinning throw, which gives VC_RES_FILE_READ_ERROR and an empty string.
        /// </summary>
        public static int IRBW_vc_irb_get_definitions(string filename, out string definitions, UInt32 definitionsLen)
        {
            int rc = -1;
            try
            {
                // An sbyte buffer lets new string(sbyte*) read the ANSI text up to its NUL
                // terminator. The native side must terminate within definitionsLen.
                sbyte[] bytes = new sbyte[definitionsLen];
                unsafe
                {
                    fixed (sbyte* arChars = &bytes[0])
                    {
                        IntPtr phpChar = new IntPtr(arChars);
                        // The native code is replaced by VC_RES_OK once the string has been built.
                        rc = INTERNAL_vc_irb_get_definitions(filename, phpChar, definitionsLen);

                        // The string is built inside the fixed block, while the pointer is still
                        // valid.
                        definitions = new string(arChars);
                    }
                }
                rc = VC_RES_OK;
            }
            catch (Exception error)
            {
                rc = PhantomWrapper.VC_RES_FILE_READ_ERROR;
                definitions = string.Empty;
            }
            return rc;
        }
        #endregion

        #region PIXELTEMP IRBWrapper methods
        /// <summary>
        /// Marshals the header's concrete struct, v1 or v2 as given by InternalStructure, into a
        /// new HGlobal block and returns the native algorithm handle. Any exception yields
        /// IntPtr.Zero.
        /// </summary>
        public unsafe static IntPtr IRBW_vc_tempalg_init(ref VC_IRB_IRDATA_HEADER headerParam)
        {
            IntPtr handle = IntPtr.Zero;
            try
            {
                // InternalStructure supplies the runtime type, so ConvertObjectToBuffer lays out
                // the right header version.
                object oo = headerParam.InternalStructure;
                // The marshalled header buffer is handed to the native side and is not freed here.
                void* allocatedStructure = INTERNAL_vc_tempalg_init(PhantomWrapper.ConvertObjectToBuffer(ref oo));
                handle = new IntPtr(allocatedStructure);
            }
            catch
            {
            }

            return handle;
        }

        /// <summary>
        /// The native result passes through. An exception becomes VC_RES_RE_CALCULATION_ERROR.
        /// </summary>
        public unsafe static int IRBW_vc_tempalg_close_handle(/* in */ IntPtr ta)
        {
            int rc;
            try
            {
                rc = INTERNAL_vc_tempalg_close_handle(ta);
            }
            catch { rc = PhantomWrapper.VC_RES_RE_CALCULATION_ERROR; }

            return rc;
        }

        /// <summary>
        /// Converts one raw pixel count into a temperature. The two ref results are written only
        /// when the native call returns without throwing.
        /// </summary>
        public static unsafe int IRBW_vc_tempalg_gettemp_frompixel(/* in */ IntPtr ta, int Pixel, /* out */ ref bool outOfCalRangeParam, /* out */ ref double pixelTemperature)
        {
            int rc;
            try
            {
                // These seeds are what the caller receives if the native call returns without
                // writing through the pointers. Both locals are stack variables, so taking their
                // addresses needs no pinning.
                int rs_outOfCalRange = 0xbeef;
                double rs_pixelTemperature = -273.15;

                IntPtr praw_outOfCalRange = new IntPtr(&rs_outOfCalRange);
                IntPtr praw_pixelTemperature = new IntPtr(&rs_pixelTemperature);
                rc = INTERNAL_vc_tempalg_gettemp_frompixel(ta, Pixel/* pixel value */, praw_outOfCalRange, praw_pixelTemperature);
                // The native call writes 0 into the flag when the pixel lies inside the
                // calibration range, so a zero result maps to false here and anything else maps to
                // true. The flag starts at a non-zero sentinel, so it reads true if the call never
                // writes it.
                outOfCalRangeParam = (rs_outOfCalRange == PhantomWrapper.VC_RES_OK) ? false : true;
                // Copied out whatever rc says, so on a native error the caller sees either the
                // written value or the seed.
                pixelTemperature = rs_pixelTemperature;
            }
            catch { rc = PhantomWrapper.VC_RES_RE_CALCULATION_ERROR; }

            return rc;
        }

        /// <summary>
        /// Object temperatures, in Celsius, of a whole image of counts (row by row), one per pixel
        /// of the image size in the header the algorithm was initialised with.
        /// </summary>
        public static unsafe int IRBW_vc_tempalg_gettemps_fromimage(/* in */ IntPtr ta, /* in */ ref ushort[] pixels16, /* out */ out float[] temperatures)
        {
            // rc is either the native result or VC_RES_RE_CALCULATION_ERROR if the call throws.
            int rc;
            // Allocated before the try, one float per input pixel, so temperatures is non-null
            // even when the call fails. A null pixels16 throws here, outside the try.
            temperatures = new float[pixels16.Length];
            try
            {
                // Both arrays are pinned for the call. An empty array pins to a null pointer.
                fixed (ushort* pPixels = pixels16)
                fixed (float* pTemperatures = temperatures)
                {
                    rc = INTERNAL_vc_tempalg_gettemps_fromimage(ta, new IntPtr(pPixels), new IntPtr(pTemperatures));
                }
            }
            catch { rc = PhantomWrapper.VC_RES_RE_CALCULATION_ERROR; }

            return rc;
        }

        /// <summary>
        /// Converts a temperature back into a raw pixel count. Pixel is left untouched if the call
        /// throws.
        /// </summary>
        public static unsafe int IRBW_vc_tempalg_getpixel_fromtemp(/* in */ IntPtr ta, double Temp, /* out */ ref int Pixel)
        {
            int result = -1;
            try
            {
                int rawPixel = 0;

                IntPtr praw_Pixel = new IntPtr(&rawPixel);

                result = INTERNAL_vc_tempalg_getpixel_fromtemp(ta, Temp, praw_Pixel);

                // rawPixel starts at 0, so Pixel becomes 0 if the native call returns without
                // writing it.
                Pixel = rawPixel;
            }
            catch
            {
                result = PhantomWrapper.VC_RES_RE_CALCULATION_ERROR;
            }

            return result;
        }
        #endregion

        #region Utility classes
        /// <summary>
        /// Returns false with a zero pointer if AllocHGlobal throws. The memory it returns is not
        /// zeroed, and whoever receives it must free it with FreeHGlobal.
        /// </summary>
        public static bool GetDataBuffer(Int32 bufferLen, out IntPtr buffer)
        {
            bool rc = false;
            try
            {
                // AllocHGlobal throws OutOfMemoryException when the block cannot be allocated.
                buffer = Marshal.AllocHGlobal(bufferLen);
                rc = true;
            }
            catch
            {
                buffer = default(IntPtr);
            }
            return rc;
        }

        /// <summary>
        /// PtrToStructure copies into a new boxed object, so the buffer can be freed right after.
        /// Any exception gives null and leaves the buffer as it was. When disposal is requested and
        /// succeeds, the caller's pointer still holds the freed address.
        /// </summary>
        public static object ConvertBufferToObject(ref IntPtr buffer, Type objectType, bool disposeOfBufferAfterConversion)
        {
            object retval = null;
            try
            {
                // A zero buffer gives null here, so nothing is freed.
                retval = Marshal.PtrToStructure(buffer, objectType);
                // The non-short-circuit & still evaluates both operands. The buffer is freed only
                // when the caller asks and the conversion produced an object.
                if ((null != retval) & disposeOfBufferAfterConversion)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch { }

            return retval;
        }

        public static object ConvertBufferToObjectArray(ref IntPtr buffer, Type objectType, int arrayCount, bool disposeOfBufferAfterConversion)
        {
            object retval = null;
            try
            {
                retval = Marshal.PtrToStructure(buffer, objectType);
                if ((null != retval) & disposeOfBufferAfterConversion)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
            }

            return retval;
        }

        /// <summary>
        /// Allocates an HGlobal block of Marshal.SizeOf of the object's runtime type and copies the
        /// object into it. The caller owns the block. A null o throws NullReferenceException at
        /// GetType, outside the try.
        /// </summary>
        public static IntPtr ConvertObjectToBuffer(ref object o)
        {
            IntPtr hBuffer;
            // The runtime type, not the declared object type, sets the native size, so a boxed v1
            // header gets the shorter v1 block.
            Type objType = o.GetType();
            try
            {
                PhantomWrapper.GetDataBuffer(Marshal.SizeOf(objType), out hBuffer);
                // fDeleteOld is true on a freshly allocated, uninitialised buffer, so
                // StructureToPtr first tries to free whatever the garbage bytes point to.
                Marshal.StructureToPtr(o, hBuffer, true);
            }
            catch
            {
                hBuffer = default(IntPtr);
            }
            return hBuffer;
        }

        /// <summary>
        /// Reads a structure and always frees the buffer when the read gives an object.
        /// </summary>
        public static object ConvertBufferToArray(ref IntPtr buffer, Type objectType)
        {
            object retval = null;
            try
            {
                retval = Marshal.PtrToStructure(buffer, objectType);
                if (null != retval)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch { }

            return retval;
        }


        /// <summary>
        /// Copies arrayElementCount 16-bit values from native memory. A zero pointer or negative
        /// count makes the copy or allocation throw, and null is returned. A count of 0 with a
        /// valid pointer gives an empty array.
        /// </summary>
        public static ushort[] ConvertBufferToU16Array(ref IntPtr buffer, int arrayElementCount)
        {
            ushort[] retVal = null;
            try
            {
                // The values are copied as signed shorts, then reinterpreted as unsigned. For
                // example, -1 becomes 65535, and no bits are lost.
                short[] signedValues = new short[arrayElementCount];
                Marshal.Copy(buffer, signedValues, 0, arrayElementCount);
                retVal = Array.ConvertAll(signedValues, p => (ushort)p);
            }
            catch
            {
            }
            return retVal;
        }
        #endregion

        private struct TemperatureWrapper
        {
            private float[] _pixelTemperature;
        }

        /// <summary>
        /// Copies both headers into HGlobal blocks and the pixels into CoTaskMem blocks, calls the
        /// writer, then frees each of the four blocks with the free call that matches its
        /// allocator. Returns the native result.
        /// </summary>
        public static int vc_irbonline_write_irb_file(string filePath, object irDataHeader, UInt16[] irDataPixels, UInt32 irDataCount, object visHeader, byte[] visData, UInt32 visCount)
        {
            int res = -1;
            IntPtr p_ir_Header_send = ConvertObjectToBuffer(ref irDataHeader);
            // The IR data is two bytes per pixel. For example, 307200 pixels needs 614400 bytes of
            // task memory.
            IntPtr ir_buff_send = Marshal.AllocCoTaskMem(Convert.ToInt32(irDataCount * 2));
            // The visible header is marshalled by its runtime type, so a boxed VC_IRB_VIS_HEADER
            // gives a 20-byte block.
            IntPtr p_visbuf_4_rcv_Header = ConvertObjectToBuffer(ref visHeader);
            IntPtr vis_buff_send = Marshal.AllocCoTaskMem(Convert.ToInt32(visCount));
            unsafe
            {
                ushort* p = (ushort*)((long)ir_buff_send);


                // irDataCount and visCount must not exceed the array lengths, or the managed
                // indexing throws before the native buffers are freed.
                for (int i = 0; i < irDataCount; ++i)
                {
                    p[i] = irDataPixels[i];
                }

                byte* v = (byte*)((long)vis_buff_send);

                for (int i = 0; i < visCount; ++i)
                {
                    v[i] = visData[i];
                }

                // The IR length is passed in bytes, twice the pixel count, and the visible length
                // as the byte count.
                res = INTERNAL_vc_irbonline_write_irb_file(filePath, p_ir_Header_send, ir_buff_send, irDataCount * 2, p_visbuf_4_rcv_Header, vis_buff_send, visCount);
                // Freed only after the native writer has returned, so the SDK reads valid memory
                // for the whole call.
                Marshal.FreeHGlobal(p_ir_Header_send);
                Marshal.FreeCoTaskMem(ir_buff_send);
                Marshal.FreeHGlobal(p_visbuf_4_rcv_Header);
                Marshal.FreeCoTaskMem(vis_buff_send);
            }

            return res;
        }

        #region Palette wrapper
        public static BitmapPalette GetPalette(PaletteSchemes p)
        {
            // Every scheme returns the same 256-level gray palette.
            return BitmapPalettes.Gray256;
        }
        #endregion
    }
}
