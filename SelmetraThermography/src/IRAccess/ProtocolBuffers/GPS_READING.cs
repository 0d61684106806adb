/*
 * Carries a position fix as two protobuf fields: the sentence text as field 1, written
 * length-prefixed in UTF-8, and a validity flag as field 2, written as a varint.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Position where an image was taken.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="GPS_READING")]
    public class GPS_READING : IExtensible
    {
        /// <summary>
        /// A null string is left out on write, and a reading without field 1 keeps null, so callers
        /// must check it before parsing.
        /// </summary>
        private string _gpsReading;
        /// <summary>The position as an NMEA sentence.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"gpsReading", DataFormat = DataFormat.Default)]
        public string gpsReading
        {
            get { return _gpsReading; }
            set { _gpsReading = value; }
        }

        /// <summary>
        /// Held as an int rather than a bool, so a reading that lacks field 2 comes back as 0, the
        /// not-valid value.
        /// </summary>
        private int _readingValid;
        /// <summary>Non-zero when the position is valid.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"readingValid", DataFormat = DataFormat.TwosComplement)]
        public int readingValid
        {
            get { return _readingValid; }
            set { _readingValid = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
