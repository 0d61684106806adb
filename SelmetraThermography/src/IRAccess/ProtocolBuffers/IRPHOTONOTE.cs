/*
 * Groups the pictures of one photo note as repeated field 1 of IMAGE_DATA messages; IRPHOTONOTES
 * in turn lists these notes.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// The pictures of one photo note.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="IRPHOTONOTE")]
    public class IRPHOTONOTE : IExtensible
    {
        /// <summary>
        /// Readonly with only a getter, so protobuf-net fills this existing list, adding one item
        /// per stored picture in stored order; the list is never null.
        /// </summary>
        private readonly List<IMAGE_DATA> _images = new List<IMAGE_DATA>();
        /// <summary>Pictures of the note.</summary>
        [ProtoMember(1, Name=@"images", DataFormat = DataFormat.Default)]
        public List<IMAGE_DATA> images
        {
            get { return _images; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
