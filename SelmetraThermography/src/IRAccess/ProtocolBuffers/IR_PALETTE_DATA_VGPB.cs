/*
 * Bundles the display settings of one thermal image into a single protobuf message of 17 fields.
 * Fields 1 to 7, 11 and 12 set how temperatures map onto palette colours, fields 8 to 10 set the
 * colours for values outside that range, and fields 13 to 17 set the alarm or isotherm band and
 * its colour. Enums and colours are written as varints, temperatures as fixed four-byte floats,
 * and the UltraContrast tuning as a nested message. Each field is a value stored on its own;
 * nothing here checks one field against another.
 */
using System;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess.ProtocolBuffers
{
    /// <summary>
    /// Palette, scaling, saturation, colour alarm and isotherm settings of an image.
    /// </summary>
    [Serializable]
    [ProtoContract(Name="IR_PALETTE_DATA_VGPB")]
    public class IR_PALETTE_DATA_VGPB : IExtensible
    {
        /// <summary>
        /// The enum is written as its numeric value; when field 1 is absent it reads back as the
        /// member whose value is 0.
        /// </summary>
        private PaletteSchemes _paletteScheme;
        /// <summary>Palette.</summary>
        [ProtoMember(1, IsRequired = false, Name=@"paletteScheme", DataFormat = DataFormat.TwosComplement)]
        public PaletteSchemes paletteScheme
        {
            get { return _paletteScheme; }
            set { _paletteScheme = value; }
        }

        /// <summary>
        /// Stored as given, with no link to the palette chosen in paletteScheme; 0 is left out on
        /// write and reads back as 0.
        /// </summary>
        private int _paletteSize;
        /// <summary>Number of palette colours.</summary>
        [ProtoMember(2, IsRequired = false, Name=@"paletteSize", DataFormat = DataFormat.TwosComplement)]
        public int paletteSize
        {
            get { return _paletteSize; }
            set { _paletteSize = value; }
        }

        private PaletteScaleMode _paletteScaleMode;
        /// <summary>Which palette limits are fixed.</summary>
        [ProtoMember(3, IsRequired = false, Name=@"paletteScaleMode", DataFormat = DataFormat.TwosComplement)]
        public PaletteScaleMode paletteScaleMode
        {
            get { return _paletteScaleMode; }
            set { _paletteScaleMode = value; }
        }

        /// <summary>
        /// With the high limit this gives the span the palette covers: a low limit of 20 °C and a
        /// high limit of 35 °C give a 15 °C span, the quantity that the two minimum-span fields
        /// bound.
        /// </summary>
        private float _paletteRangeMinTempC;
        /// <summary>Palette low limit, °C.</summary>
        [ProtoMember(4, IsRequired = false, Name=@"paletteRangeMinTempC", DataFormat = DataFormat.FixedSize)]
        public float paletteRangeMinTempC
        {
            get { return _paletteRangeMinTempC; }
            set { _paletteRangeMinTempC = value; }
        }

        /// <summary>
        /// Floats here are always four fixed bytes, so each of fields 4 to 7, 14 and 15 costs five
        /// bytes with its one-byte tag when written.
        /// </summary>
        private float _paletteRangeMaxTempC;
        /// <summary>Palette high limit, °C.</summary>
        [ProtoMember(5, IsRequired = false, Name=@"paletteRangeMaxTempC", DataFormat = DataFormat.FixedSize)]
        public float paletteRangeMaxTempC
        {
            get { return _paletteRangeMaxTempC; }
            set { _paletteRangeMaxTempC = value; }
        }

        private float _minAutoPaletteSpanTempC;
        /// <summary>Smallest span autoscale may set, °C.</summary>
        [ProtoMember(6, IsRequired = false, Name=@"minAutoPaletteSpanTempC", DataFormat = DataFormat.FixedSize)]
        public float minAutoPaletteSpanTempC
        {
            get { return _minAutoPaletteSpanTempC; }
            set { _minAutoPaletteSpanTempC = value; }
        }

        private float _minManualPaletteSpanTempC;
        /// <summary>Smallest span set by hand, °C.</summary>
        [ProtoMember(7, IsRequired = false, Name=@"minManualPaletteSpanTempC", DataFormat = DataFormat.FixedSize)]
        public float minManualPaletteSpanTempC
        {
            get { return _minManualPaletteSpanTempC; }
            set { _minManualPaletteSpanTempC = value; }
        }

        /// <summary>
        /// Field 8 holds only the choice; the low-side and high-side colours themselves are the
        /// separate ints in fields 9 and 10.
        /// </summary>
        private PaletteSaturationColorChoice _paletteSaturationColorsChoice;
        /// <summary>Colours for values outside the palette range.</summary>
        [ProtoMember(8, IsRequired = false, Name=@"paletteSaturationColorsChoice", DataFormat = DataFormat.TwosComplement)]
        public PaletteSaturationColorChoice paletteSaturationColorsChoice
        {
            get { return _paletteSaturationColorsChoice; }
            set { _paletteSaturationColorsChoice = value; }
        }

        /// <summary>
        /// A colour whose top byte is set, such as 0xFF0000FF cast to int, is stored as a negative
        /// int; as a TwosComplement varint it takes ten bytes but reads back bit for bit.
        /// </summary>
        private int _paletteMinSaturationColorRGB32;
        /// <summary>Colour below the range, 32-bit RGB.</summary>
        [ProtoMember(9, IsRequired = false, Name=@"paletteMinSaturationColorRGB32", DataFormat = DataFormat.TwosComplement)]
        public int paletteMinSaturationColorRGB32
        {
            get { return _paletteMinSaturationColorRGB32; }
            set { _paletteMinSaturationColorRGB32 = value; }
        }

        /// <summary>
        /// Uses the same encoding as the low colour; 0, which is also the value when field 10 is
        /// absent, is not written.
        /// </summary>
        private int _paletteMaxSaturationColorRGB32;
        /// <summary>Colour above the range, 32-bit RGB.</summary>
        [ProtoMember(10, IsRequired = false, Name=@"paletteMaxSaturationColorRGB32", DataFormat = DataFormat.TwosComplement)]
        public int paletteMaxSaturationColorRGB32
        {
            get { return _paletteMaxSaturationColorRGB32; }
            set { _paletteMaxSaturationColorRGB32 = value; }
        }

        private PaletteModeType _ultraContrastMode;
        /// <summary>Linear or UltraContrast mapping.</summary>
        [ProtoMember(11, IsRequired = false, Name=@"ultraContrastMode", DataFormat = DataFormat.TwosComplement)]
        public PaletteModeType ultraContrastMode
        {
            get { return _ultraContrastMode; }
            set { _ultraContrastMode = value; }
        }

        /// <summary>
        /// Null unless it is set or read from the stream; DefaultValue(null) matches that starting
        /// value, so the writer skips a null and an image without field 12 reads back null, which
        /// callers must check for.
        /// </summary>
        private ULTRACONTRAST_ROMULUS_VGPB _ultracontrastRomulus;
        /// <summary>UltraContrast tuning for Romulus cameras, or null.</summary>
        [ProtoMember(12, IsRequired = false, Name=@"ultracontrastRomulus", DataFormat = DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(null)]
        public ULTRACONTRAST_ROMULUS_VGPB ultracontrastRomulus
        {
            get { return _ultracontrastRomulus; }
            set { _ultracontrastRomulus = value; }
        }

        /// <summary>
        /// The two thresholds for this mode follow as fixed floats in fields 14 and 15, and the
        /// isotherm colour follows in fields 16 and 17.
        /// </summary>
        private TEMP_ALARM_MODE _tempAlarmMode;
        /// <summary>Colour alarm or isotherm mode.</summary>
        [ProtoMember(13, IsRequired = false, Name=@"tempAlarmMode", DataFormat = DataFormat.TwosComplement)]
        public TEMP_ALARM_MODE tempAlarmMode
        {
            get { return _tempAlarmMode; }
            set { _tempAlarmMode = value; }
        }

        /// <summary>
        /// For a band of 30 to 40 °C, this field holds 30 and the next holds 40.
        /// </summary>
        private float _tempAlarmRangeMinTempC;
        /// <summary>Alarm low threshold, °C.</summary>
        [ProtoMember(14, IsRequired = false, Name=@"tempAlarmRangeMinTempC", DataFormat = DataFormat.FixedSize)]
        public float tempAlarmRangeMinTempC
        {
            get { return _tempAlarmRangeMinTempC; }
            set { _tempAlarmRangeMinTempC = value; }
        }

        private float _tempAlarmRangeMaxTempC;
        /// <summary>Alarm high threshold, °C.</summary>
        [ProtoMember(15, IsRequired = false, Name=@"tempAlarmRangeMaxTempC", DataFormat = DataFormat.FixedSize)]
        public float tempAlarmRangeMaxTempC
        {
            get { return _tempAlarmRangeMaxTempC; }
            set { _tempAlarmRangeMaxTempC = value; }
        }

        private IsothermColorChoice _isothermColorChoice;
        /// <summary>Isotherm colour.</summary>
        [ProtoMember(16, IsRequired = false, Name=@"isothermColorChoice", DataFormat = DataFormat.TwosComplement)]
        public IsothermColorChoice isothermColorChoice
        {
            get { return _isothermColorChoice; }
            set { _isothermColorChoice = value; }
        }

        /// <summary>
        /// Uses the same varint encoding as the saturation colours, so a value with its top bit set
        /// costs ten bytes but round-trips exactly.
        /// </summary>
        private int _isothermColorRGB;
        /// <summary>Custom isotherm colour, RGB.</summary>
        [ProtoMember(17, IsRequired = false, Name=@"isothermColorRGB", DataFormat = DataFormat.TwosComplement)]
        public int isothermColorRGB
        {
            get { return _isothermColorRGB; }
            set { _isothermColorRGB = value; }
        }

        /// <summary>
        /// An explicit IExtensible member: fields with unknown numbers that turn up while reading
        /// are kept in extensionObject and written back on save, so they survive a round trip; the
        /// store is created only when createIfMissing is true.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);}
        private IExtension extensionObject;
    }
}
