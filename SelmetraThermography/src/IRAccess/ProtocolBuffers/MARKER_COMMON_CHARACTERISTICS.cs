/*
 * Holds the fields that every user-defined marker shape carries in the same form, eight protobuf
 * fields in all: its identity, its name, whether it is on, its own emissivity, background and
 * transmission, and its display settings as XML text. GProtoHelpers.GetMarkerCharacteristics
 * returns this object from whichever shape a wrapper holds, and GetMarkerIDKey turns
 * uniqueIDString into the marker's storage key within its group.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// What all markers share: identity, name, state and their own emissivity settings.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="MARKER_COMMON_CHARACTERISTICS")]
    public class MARKER_COMMON_CHARACTERISTICS : IExtensible
    {
        /// <summary>
        /// GetMarkerIDKey appends .gpbenc to this id, so an id of abc is stored under abc.gpbenc;
        /// two markers in the same group with the same id get the same key.
        /// </summary>
        private string _uniqueIDString;
        /// <summary>Unique id of the marker.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"uniqueIDString", DataFormat = DataFormat.Default)]
        public string uniqueIDString
        {
            get { return _uniqueIDString; }
            set { _uniqueIDString = value; }
        }

        private string _markerName;
        /// <summary>Name shown for the marker.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"markerName", DataFormat = DataFormat.Default)]
        public string markerName
        {
            get { return _markerName; }
            set { _markerName = value; }
        }

        /// <summary>
        /// false, which is also the value when field 3 is absent, is not written, so a marker read
        /// without this field comes back switched off.
        /// </summary>
        private bool _markerEnabledFlag;
        /// <summary>Whether the marker is on.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"markerEnabledFlag", DataFormat = DataFormat.Default)]
        public bool markerEnabledFlag
        {
            get { return _markerEnabledFlag; }
            set { _markerEnabledFlag = value; }
        }

        private bool _useImageEBT;
        /// <summary>Whether the image's emissivity, background and transmission apply instead of the marker's.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"useImageEBT", DataFormat = DataFormat.Default)]
        public bool useImageEBT
        {
            get { return _useImageEBT; }
            set { _useImageEBT = value; }
        }

        /// <summary>
        /// Fields 5 to 7 hold the marker's own values, and any that are absent read back as 0; an
        /// emissivity of 0, for example, comes back when field 5 was never written.
        /// </summary>
        private float _markerEmissivity;
        /// <summary>Marker emissivity.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"markerEmissivity", DataFormat = DataFormat.FixedSize)]
        public float markerEmissivity
        {
            get { return _markerEmissivity; }
            set { _markerEmissivity = value; }
        }

        private float _markerBackgroundTempC;
        /// <summary>Marker background temperature, °C.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"markerBackgroundTempC", DataFormat = DataFormat.FixedSize)]
        public float markerBackgroundTempC
        {
            get { return _markerBackgroundTempC; }
            set { _markerBackgroundTempC = value; }
        }

        private float _markerTransmission;
        /// <summary>Marker transmission.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"markerTransmission", DataFormat = DataFormat.FixedSize)]
        public float markerTransmission
        {
            get { return _markerTransmission; }
            set { _markerTransmission = value; }
        }

        /// <summary>
        /// The XML is kept as plain text that this class never parses; null is left out on write.
        /// </summary>
        private string _presentationSettingsXML;
        /// <summary>Display settings of the marker, as XML.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"presentationSettingsXML", DataFormat = DataFormat.Default)]
        public string presentationSettingsXML
        {
            get { return _presentationSettingsXML; }
            set { _presentationSettingsXML = value; }
        }

        /// <summary>
        /// Keeps marker fields with unknown numbers from the stream in extensionObject, so they are
        /// written back unchanged on save.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
