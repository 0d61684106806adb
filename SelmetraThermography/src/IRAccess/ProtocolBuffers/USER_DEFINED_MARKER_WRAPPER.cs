/*
 * Lets one field carry a marker of any shape (point, rectangle, ellipse, line or polygon) at tags
 * 1 to 5, and protobuf-net writes only the shape members that are non-null. The setters do not
 * clear the other shapes, so keeping just one set is left to whoever fills the wrapper. A reader
 * finds the shape by checking each member for null.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Holds one marker of any shape; the other shapes stay null.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="USER_DEFINED_MARKER_WRAPPER")]
    public class USER_DEFINED_MARKER_WRAPPER : IExtensible
    {
        /// <summary>
        /// An empty wrapper, with every shape null, is valid on the wire and reads back as five
        /// nulls.
        /// </summary>
        private USER_DEFINED_MARKER_POINT _markerPoint;
        /// <summary>A point marker, or null.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"markerPoint", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_POINT markerPoint
        {
            get { return _markerPoint; }
            set { _markerPoint = value; }
        }

        private USER_DEFINED_MARKER_RECTANGLE _markerRectangle;
        /// <summary>A rectangle marker, or null.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"markerRectangle", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_RECTANGLE markerRectangle
        {
            get { return _markerRectangle; }
            set { _markerRectangle = value; }
        }

        private USER_DEFINED_MARKER_POINT_ELLIPSE _markerEllipse;
        /// <summary>An ellipse marker, or null.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"markerEllipse", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_POINT_ELLIPSE markerEllipse
        {
            get { return _markerEllipse; }
            set { _markerEllipse = value; }
        }

        private USER_DEFINED_MARKER_POINT_LINE _markerLine;
        /// <summary>A line marker, or null.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"markerLine", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_POINT_LINE markerLine
        {
            get { return _markerLine; }
            set { _markerLine = value; }
        }

        /// <summary>
        /// If more than one shape is set, all of them are written and read back, and nothing here
        /// picks one.
        /// </summary>
        private USER_DEFINED_MARKER_POINT_POLYGON _markerPolygon;
        /// <summary>A polygon marker, or null.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"markerPolygon", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_POINT_POLYGON markerPolygon
        {
            get { return _markerPolygon; }
            set { _markerPolygon = value; }
        }

        /// <summary>
        /// Unknown tags, such as shapes this class has no member for, are kept in the extension
        /// object and written back.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
