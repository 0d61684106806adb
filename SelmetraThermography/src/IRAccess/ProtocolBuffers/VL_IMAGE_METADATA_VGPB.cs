/*
 * Describes the visible-light picture that goes with an IR image and where the IR picture sits
 * over it, as a protobuf-net message of eighteen optional fields tagged 1 to 18. Tags 1-4 give the
 * visible picture's size, format and orientation, and 5-8 give an optional field-of-view picture.
 * Tags 9-14 give a picture-in-picture area and the IR window inside it, and 15-18 give the IR
 * window in full-screen mode. Every field is a plain property over a private field, so values are
 * stored as given and nothing relates one field to another.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Size, format and placement of the visible-light picture of an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="VL_IMAGE_METADATA_VGPB")]
    public class VL_IMAGE_METADATA_VGPB : IExtensible
    {
        /// <summary>
        /// Integers here use DataFormat.TwosComplement, the plain varint, so values 0 to 127 take
        /// one byte but any negative value takes ten. An absent tag leaves the default 0.
        /// </summary>
        private int _vlDataWidth;
        /// <summary>Width of the visible picture.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"vlDataWidth", DataFormat = DataFormat.TwosComplement)]
        public int vlDataWidth
        {
            get { return _vlDataWidth; }
            set { _vlDataWidth = value; }
        }

        private int _vlDataHeight;
        /// <summary>Height of the visible picture.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"vlDataHeight", DataFormat = DataFormat.TwosComplement)]
        public int vlDataHeight
        {
            get { return _vlDataHeight; }
            set { _vlDataHeight = value; }
        }

        /// <summary>
        /// The enum is written as its underlying integer under tag 3. When the tag is absent, the
        /// field keeps the enum value 0.
        /// </summary>
        private VL_DATA_FORMAT _vlDataFormat;
        /// <summary>Format of the visible picture.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"vlDataFormat", DataFormat = DataFormat.TwosComplement)]
        public VL_DATA_FORMAT vlDataFormat
        {
            get { return _vlDataFormat; }
            set { _vlDataFormat = value; }
        }

        /// <summary>
        /// Like vlDataFormat, DATA_ORIENT is stored as its integer value, so renumbering the enum's
        /// members would change how stored files read back.
        /// </summary>
        private DATA_ORIENT _vlOrientation;
        /// <summary>Orientation of the visible picture.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"vlOrientation", DataFormat = DataFormat.TwosComplement)]
        public DATA_ORIENT vlOrientation
        {
            get { return _vlOrientation; }
            set { _vlOrientation = value; }
        }

        /// <summary>
        /// Kept as an int, not a bool, so any stored value survives a read and write unchanged.
        /// Test it against 0, not against 1.
        /// </summary>
        private int _fovDataRequired;
        /// <summary>Non-zero when a field-of-view picture is kept.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"fovDataRequired", DataFormat = DataFormat.TwosComplement)]
        public int fovDataRequired
        {
            get { return _fovDataRequired; }
            set { _fovDataRequired = value; }
        }

        /// <summary>
        /// Tags 6-8 describe the field-of-view picture. Their values are stored whether or not
        /// fovDataRequired is set, and nothing here clears them when it is 0.
        /// </summary>
        private VL_DATA_FORMAT _fovDataFormat;
        /// <summary>Format of the field-of-view picture.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"fovDataFormat", DataFormat = DataFormat.TwosComplement)]
        public VL_DATA_FORMAT fovDataFormat
        {
            get { return _fovDataFormat; }
            set { _fovDataFormat = value; }
        }

        /// <summary>
        /// The field-of-view size is independent of vlDataWidth and vlDataHeight, and nothing here
        /// scales one to the other.
        /// </summary>
        private int _fovImageWidth;
        /// <summary>Width of the field-of-view picture.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"fovImageWidth", DataFormat = DataFormat.TwosComplement)]
        public int fovImageWidth
        {
            get { return _fovImageWidth; }
            set { _fovImageWidth = value; }
        }

        private int _fovImageHeight;
        /// <summary>Height of the field-of-view picture.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"fovImageHeight", DataFormat = DataFormat.TwosComplement)]
        public int fovImageHeight
        {
            get { return _fovImageHeight; }
            set { _fovImageHeight = value; }
        }

        /// <summary>
        /// Tags 9-14 describe picture-in-picture mode: first the area's size, then the IR window's
        /// left, top, width and height. No check keeps the window inside the area.
        /// </summary>
        private int _pipModeAreaWidth;
        /// <summary>Picture-in-picture area width.</summary>
        [ProtoMember(9, IsRequired = false, Name=@"pipModeAreaWidth", DataFormat = DataFormat.TwosComplement)]
        public int pipModeAreaWidth
        {
            get { return _pipModeAreaWidth; }
            set { _pipModeAreaWidth = value; }
        }

        private int _pipModeAreaHeight;
        /// <summary>Picture-in-picture area height.</summary>
        [ProtoMember(10, IsRequired = false, Name=@"pipModeAreaHeight", DataFormat = DataFormat.TwosComplement)]
        public int pipModeAreaHeight
        {
            get { return _pipModeAreaHeight; }
            set { _pipModeAreaHeight = value; }
        }

        /// <summary>
        /// Window offsets are stored as given. A negative offset is legal for the type and, as a
        /// plain varint, takes ten bytes when written.
        /// </summary>
        private int _pipModeFOVWindowX;
        /// <summary>Left of the IR window in picture-in-picture mode.</summary>
        [ProtoMember(11, IsRequired = false, Name=@"pipModeFOVWindowX", DataFormat = DataFormat.TwosComplement)]
        public int pipModeFOVWindowX
        {
            get { return _pipModeFOVWindowX; }
            set { _pipModeFOVWindowX = value; }
        }

        private int _pipModeFOVWindowY;
        /// <summary>Top of the IR window in picture-in-picture mode.</summary>
        [ProtoMember(12, IsRequired = false, Name=@"pipModeFOVWindowY", DataFormat = DataFormat.TwosComplement)]
        public int pipModeFOVWindowY
        {
            get { return _pipModeFOVWindowY; }
            set { _pipModeFOVWindowY = value; }
        }

        private int _pipModeFOVWindowWidth;
        /// <summary>Width of the IR window in picture-in-picture mode.</summary>
        [ProtoMember(13, IsRequired = false, Name=@"pipModeFOVWindowWidth", DataFormat = DataFormat.TwosComplement)]
        public int pipModeFOVWindowWidth
        {
            get { return _pipModeFOVWindowWidth; }
            set { _pipModeFOVWindowWidth = value; }
        }

        private int _pipModeFOVWindowHeight;
        /// <summary>Height of the IR window in picture-in-picture mode.</summary>
        [ProtoMember(14, IsRequired = false, Name=@"pipModeFOVWindowHeight", DataFormat = DataFormat.TwosComplement)]
        public int pipModeFOVWindowHeight
        {
            get { return _pipModeFOVWindowHeight; }
            set { _pipModeFOVWindowHeight = value; }
        }

        /// <summary>
        /// Tags 15-18 repeat the window layout for full-screen mode, independent of the
        /// picture-in-picture values above.
        /// </summary>
        private int _fsModeFOVWindowX;
        /// <summary>Left of the IR window in full-screen mode.</summary>
        [ProtoMember(15, IsRequired = false, Name=@"fsModeFOVWindowX", DataFormat = DataFormat.TwosComplement)]
        public int fsModeFOVWindowX
        {
            get { return _fsModeFOVWindowX; }
            set { _fsModeFOVWindowX = value; }
        }

        private int _fsModeFOVWindowY;
        /// <summary>Top of the IR window in full-screen mode.</summary>
        [ProtoMember(16, IsRequired = false, Name=@"fsModeFOVWindowY", DataFormat = DataFormat.TwosComplement)]
        public int fsModeFOVWindowY
        {
            get { return _fsModeFOVWindowY; }
            set { _fsModeFOVWindowY = value; }
        }

        private int _fsModeFOVWindowWidth;
        /// <summary>Width of the IR window in full-screen mode.</summary>
        [ProtoMember(17, IsRequired = false, Name=@"fsModeFOVWindowWidth", DataFormat = DataFormat.TwosComplement)]
        public int fsModeFOVWindowWidth
        {
            get { return _fsModeFOVWindowWidth; }
            set { _fsModeFOVWindowWidth = value; }
        }

        private int _fsModeFOVWindowHeight;
        /// <summary>Height of the IR window in full-screen mode.</summary>
        [ProtoMember(18, IsRequired = false, Name=@"fsModeFOVWindowHeight", DataFormat = DataFormat.TwosComplement)]
        public int fsModeFOVWindowHeight
        {
            get { return _fsModeFOVWindowHeight; }
            set { _fsModeFOVWindowHeight = value; }
        }

        /// <summary>
        /// Unknown tags met while reading are kept in extensionObject and written back on the next
        /// serialization, so a read-modify-write round trip keeps them.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        /// <summary>
        /// Stays null until protobuf-net asks for it with createIfMissing set, which it does when
        /// it meets an unknown field.
        /// </summary>
        private IExtension extensionObject;
    }
}
