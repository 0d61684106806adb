/*
 * Groups the markers drawn on an image: four fixed slots for the centre point, centre box, hottest
 * point and coldest point, plus a list of markers the user placed. Each entry is a wrapper that
 * can hold any marker shape, so the slot names alone do not fix the shape. protobuf-net writes
 * tags 1 to 4 only when they are set, and tag 5 once per list item.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// The standard markers and the user's markers of an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="USER_DEFINED_MARKER_COLLECTION")]
    public class USER_DEFINED_MARKER_COLLECTION : IExtensible
    {
        /// <summary>
        /// Each fixed slot is null when its tag was absent on read, so check it before use.
        /// </summary>
        private USER_DEFINED_MARKER_WRAPPER _centerPoint;
        /// <summary>Centre point marker.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"centerPoint", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_WRAPPER centerPoint
        {
            get { return _centerPoint; }
            set { _centerPoint = value; }
        }

        private USER_DEFINED_MARKER_WRAPPER _centerBox;
        /// <summary>Centre box marker.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"centerBox", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_WRAPPER centerBox
        {
            get { return _centerBox; }
            set { _centerBox = value; }
        }

        /// <summary>
        /// The hot and cold slots hold wrappers like the others, so the marker's position and shape
        /// come from whichever shape member is set.
        /// </summary>
        private USER_DEFINED_MARKER_WRAPPER _hotPoint;
        /// <summary>Hottest point marker.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"hotPoint", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_WRAPPER hotPoint
        {
            get { return _hotPoint; }
            set { _hotPoint = value; }
        }

        private USER_DEFINED_MARKER_WRAPPER _coldPoint;
        /// <summary>Coldest point marker.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"coldPoint", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public USER_DEFINED_MARKER_WRAPPER coldPoint
        {
            get { return _coldPoint; }
            set { _coldPoint = value; }
        }

        /// <summary>
        /// Readonly and created up front, so never null; deserializing appends items in stored
        /// order, and an empty list adds nothing to the output.
        /// </summary>
        private readonly List<USER_DEFINED_MARKER_WRAPPER> _userDefinedMarkers = new List<USER_DEFINED_MARKER_WRAPPER>();
        /// <summary>Markers the user placed.</summary>
        [ProtoMember(5, Name=@"userDefinedMarkers", DataFormat = DataFormat.Default)]
        public List<USER_DEFINED_MARKER_WRAPPER> userDefinedMarkers
        {
            get { return _userDefinedMarkers; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
