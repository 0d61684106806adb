/*
 * Stores the moment an image was taken as separate calendar numbers plus a millisecond offset
 * within the day, serialized by protobuf-net under tags 1 to 4. No value is checked, so an unset
 * message reads as year, month and day all 0.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Date and time of day an image was taken.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="THERMAL_IMAGE_DATE_TIME")]
    public class THERMAL_IMAGE_DATE_TIME : IExtensible
    {
        private int _year4Digits;
        /// <summary>Year, four digits.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"year4Digits", DataFormat = DataFormat.TwosComplement)]
        public int year4Digits
        {
            get { return _year4Digits; }
            set { _year4Digits = value; }
        }

        /// <summary>
        /// The setter accepts any int, including 0 or 13, so anything building a DateTime from
        /// these fields has to validate them first.
        /// </summary>
        private int _month;
        /// <summary>Month, 1 to 12.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"month", DataFormat = DataFormat.TwosComplement)]
        public int month
        {
            get { return _month; }
            set { _month = value; }
        }

        private int _day;
        /// <summary>Day of the month.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"day", DataFormat = DataFormat.TwosComplement)]
        public int day
        {
            get { return _day; }
            set { _day = value; }
        }

        /// <summary>
        /// For 13:45:30.250 the value is 13×3,600,000 + 45×60,000 + 30×1,000 + 250 = 49,530,250; a
        /// full day stays below 86,400,000, well inside int.
        /// </summary>
        private int _millisecondsSinceStartOfTheDay;
        /// <summary>Time of day in milliseconds.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"millisecondsSinceStartOfTheDay", DataFormat = DataFormat.TwosComplement)]
        public int millisecondsSinceStartOfTheDay
        {
            get { return _millisecondsSinceStartOfTheDay; }
            set { _millisecondsSinceStartOfTheDay = value; }
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
