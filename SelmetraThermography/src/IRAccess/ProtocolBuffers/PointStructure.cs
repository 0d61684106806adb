/*
 * Stores one pixel position as two varint fields, X as field 1 and Y as field 2.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A pixel position.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="PointStructure")]
    public class PointStructure : IExtensible
    {
        /// <summary>
        /// Zero is not written, so the point (0,0) carries no fields and still reads back as (0,0);
        /// a negative coordinate takes ten varint bytes.
        /// </summary>
        private int _X;
        /// <summary>Column.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"X", DataFormat = DataFormat.TwosComplement)]
        public int X
        {
            get { return _X; }
            set { _X = value; }
        }

        private int _Y;
        /// <summary>Row.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"Y", DataFormat = DataFormat.TwosComplement)]
        public int Y
        {
            get { return _Y; }
            set { _Y = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
