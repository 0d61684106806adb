/*
 * Groups a calibration date, a method and a repeated list of per-range records into one
 * protobuf-net message. The date and method are optional. The ranges arrive as repeated tag 3
 * entries, each a nested CALIBRATION_RANGE_INFO_VGPB message appended to the list.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Calibration of the camera: its date, method and ranges.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="CALIBRATION_DATA_VGPB")]
    public class CALIBRATION_DATA_VGPB : IExtensible
    {
        /// <summary>
        /// A nested message. DefaultValue null means a null date is not written, and a stream
        /// without tag 1 leaves it null.
        /// </summary>
        private CALIBRATION_DATE _cameraCalibrationDate;
        /// <summary>Date of the calibration.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"cameraCalibrationDate", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public CALIBRATION_DATE cameraCalibrationDate
        {
            get { return _cameraCalibrationDate; }
            set { _cameraCalibrationDate = value; }
        }

        private TI_CALIBRATION_METHOD _cameraCalibrationMethod;
        /// <summary>Calibration method.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"cameraCalibrationMethod", DataFormat = DataFormat.TwosComplement)]
        public TI_CALIBRATION_METHOD cameraCalibrationMethod
        {
            get { return _cameraCalibrationMethod; }
            set { _cameraCalibrationMethod = value; }
        }

        /// <summary>
        /// Readonly and never null. With no setter, the serializer fills this same list, so
        /// deserializing into an existing object appends ranges rather than replacing them.
        /// </summary>
        private readonly List<CALIBRATION_RANGE_INFO_VGPB> _calRangesInfo = new List<CALIBRATION_RANGE_INFO_VGPB>();
        /// <summary>The calibration ranges, by range index.</summary>
        [ProtoMember(3, Name=@"calRangesInfo", DataFormat = DataFormat.Default)]
        public List<CALIBRATION_RANGE_INFO_VGPB> calRangesInfo
        {
            get { return _calRangesInfo; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
