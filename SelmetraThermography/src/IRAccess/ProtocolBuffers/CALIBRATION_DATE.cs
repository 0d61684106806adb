/*
 * Stores a calibration date as four separate optional integers (year, month, day and run) in one
 * protobuf-net message. The fields are not checked against each other, so values such as month 0
 * or day 31 of February are accepted as read.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Date and run number of a camera calibration.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="CALIBRATION_DATE")]
    public class CALIBRATION_DATE : IExtensible
    {
        /// <summary>
        /// Every field here is a plain varint. A zero value is the implicit default and is not
        /// written, so an unset date reads back as year 0, month 0, day 0 and run 0.
        /// </summary>
        private int _calibrationYear4Digits;
        /// <summary>Year, four digits.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"calibrationYear4Digits", DataFormat = DataFormat.TwosComplement)]
        public int calibrationYear4Digits
        {
            get { return _calibrationYear4Digits; }
            set { _calibrationYear4Digits = value; }
        }

        private int _calibrationMonth;
        /// <summary>Month, 1 to 12.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"calibrationMonth", DataFormat = DataFormat.TwosComplement)]
        public int calibrationMonth
        {
            get { return _calibrationMonth; }
            set { _calibrationMonth = value; }
        }

        private int _calibrationDay;
        /// <summary>Day of the month.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"calibrationDay", DataFormat = DataFormat.TwosComplement)]
        public int calibrationDay
        {
            get { return _calibrationDay; }
            set { _calibrationDay = value; }
        }

        /// <summary>
        /// Tag 4. Because TwosComplement writes ints as plain varints, a negative run number would
        /// take ten bytes on the wire.
        /// </summary>
        private int _calibrationRun;
        /// <summary>Calibration run of that day.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"calibrationRun", DataFormat = DataFormat.TwosComplement)]
        public int calibrationRun
        {
            get { return _calibrationRun; }
            set { _calibrationRun = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
