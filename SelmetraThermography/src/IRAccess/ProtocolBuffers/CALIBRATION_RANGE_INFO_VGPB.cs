/*
 * Describes one calibration range as a protobuf-net message. It carries the range's own index and
 * the highest index, calibrated and displayable limits in °C, the smallest manual and automatic
 * palette spans, and a repeated list of curve pieces. Values are stored as received: nothing
 * checks that minimums lie below maximums, or that calRangeIndex stays within maxCalRangeIndex.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Limits and curves of one calibration range.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="CALIBRATION_RANGE_INFO_VGPB")]
    public class CALIBRATION_RANGE_INFO_VGPB : IExtensible
    {
        /// <summary>
        /// Tags 1 and 2 are varints defaulting to 0, so a stream without them yields range 0 of a
        /// camera whose highest index is 0.
        /// </summary>
        private int _calRangeIndex;
        /// <summary>Index of this range.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"calRangeIndex", DataFormat = DataFormat.TwosComplement)]
        public int calRangeIndex
        {
            get { return _calRangeIndex; }
            set { _calRangeIndex = value; }
        }

        private int _maxCalRangeIndex;
        /// <summary>Highest range index of the camera.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"maxCalRangeIndex", DataFormat = DataFormat.TwosComplement)]
        public int maxCalRangeIndex
        {
            get { return _maxCalRangeIndex; }
            set { _maxCalRangeIndex = value; }
        }

        /// <summary>
        /// Tags 3 to 8 are always written as fixed 4-byte floats. A limit of exactly 0 °C is the
        /// implicit default, so it is skipped on write and still reads back as 0.
        /// </summary>
        private float _calRangeMinTempC;
        /// <summary>Lowest calibrated temperature, °C.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"calRangeMinTempC", DataFormat = DataFormat.FixedSize)]
        public float calRangeMinTempC
        {
            get { return _calRangeMinTempC; }
            set { _calRangeMinTempC = value; }
        }

        private float _calRangeMaxTempC;
        /// <summary>Highest calibrated temperature, °C.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"calRangeMaxTempC", DataFormat = DataFormat.FixedSize)]
        public float calRangeMaxTempC
        {
            get { return _calRangeMaxTempC; }
            set { _calRangeMaxTempC = value; }
        }

        /// <summary>
        /// The displayable limits are fields separate from the calibrated limits at tags 3 and 4,
        /// and are not tied to them.
        /// </summary>
        private float _minDisplayableTempC;
        /// <summary>Lowest displayable temperature, °C.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"minDisplayableTempC", DataFormat = DataFormat.FixedSize)]
        public float minDisplayableTempC
        {
            get { return _minDisplayableTempC; }
            set { _minDisplayableTempC = value; }
        }

        private float _maxDisplayableTempC;
        /// <summary>Highest displayable temperature, °C.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"maxDisplayableTempC", DataFormat = DataFormat.FixedSize)]
        public float maxDisplayableTempC
        {
            get { return _maxDisplayableTempC; }
            set { _maxDisplayableTempC = value; }
        }

        /// <summary>
        /// The manual and automatic minimum spans are kept apart at tags 7 and 8, and each reads as
        /// 0 when absent.
        /// </summary>
        private float _minManualPaletteSpanDegreesC;
        /// <summary>Smallest palette span set by hand, °C.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"minManualPaletteSpanDegreesC", DataFormat = DataFormat.FixedSize)]
        public float minManualPaletteSpanDegreesC
        {
            get { return _minManualPaletteSpanDegreesC; }
            set { _minManualPaletteSpanDegreesC = value; }
        }

        private float _minAutoPaletteSpanDegreesC;
        /// <summary>Smallest palette span set by autoscale, °C.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"minAutoPaletteSpanDegreesC", DataFormat = DataFormat.FixedSize)]
        public float minAutoPaletteSpanDegreesC
        {
            get { return _minAutoPaletteSpanDegreesC; }
            set { _minAutoPaletteSpanDegreesC = value; }
        }

        /// <summary>
        /// Readonly, created empty and filled in place. Each repeated tag 9 entry is one nested
        /// curve message appended in stream order, so wire order becomes list order.
        /// </summary>
        private readonly List<GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB> _geminiUInverseCurves = new List<GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB>();
        /// <summary>Pieces of the calibration curve, in rising temperature.</summary>
        [ProtoMember(9, Name=@"geminiUInverseCurves", DataFormat = DataFormat.Default)]
        public List<GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB> geminiUInverseCurves
        {
            get { return _geminiUInverseCurves; }
        }

        /// <summary>
        /// Created on first request when createIfMissing is true; holds undeclared tags so they
        /// survive a read and write.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
