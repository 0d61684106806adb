/*
 * Pairs a picture's file name with its raw bytes as two length-prefixed protobuf fields, 1 and 2;
 * IRPHOTONOTE keeps a list of these.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// A named picture file.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="IMAGE_DATA")]
    public class IMAGE_DATA : IExtensible
    {
        private string _imageName;
        /// <summary>File name of the picture.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"imageName", DataFormat = DataFormat.Default)]
        public string imageName
        {
            get { return _imageName; }
            set { _imageName = value; }
        }

        /// <summary>
        /// The getter returns the same array the setter stored, with no copy, so changing that
        /// array after setting it changes the message; null is left out on write.
        /// </summary>
        private byte[] _imageData;
        /// <summary>Bytes of the picture file.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"imageData", DataFormat = DataFormat.Default)]
        public byte[] imageData
        {
            get { return _imageData; }
            set { _imageData = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
