/*
 * Holds an image's photo notes as repeated field 1, each an IRPHOTONOTE, which gives a two-level
 * list: notes first, then the pictures of each note.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// The photo notes of an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="IRPHOTONOTES")]
    public class IRPHOTONOTES : IExtensible
    {
        /// <summary>
        /// Created empty together with the object, so an image with no notes reads back as an empty
        /// list rather than null; reading into an object that already exists adds to what it holds.
        /// </summary>
        private readonly List<IRPHOTONOTE> _irPhotoNotes = new List<IRPHOTONOTE>();
        /// <summary>The notes.</summary>
        [ProtoMember(1, Name=@"irPhotoNotes", DataFormat = DataFormat.Default)]
        public List<IRPHOTONOTE> irPhotoNotes
        {
            get { return _irPhotoNotes; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
