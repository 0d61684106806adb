/*
 * Declares no fields of its own, so every tag read from the stream goes into the extension object
 * and is written back unchanged.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Compass heading stored with an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="COMPASS_READING")]
    public class COMPASS_READING : IExtensible
    {
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
