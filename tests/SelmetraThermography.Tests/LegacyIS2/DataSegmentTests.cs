using Selmetra.Thermography.IRAccess.LegacyIS2;
using Xunit;

namespace Selmetra.Thermography.Tests.LegacyIS2
{
    public class DataSegmentTests
    {
        [Fact]
        public void CalibrationStructRoundTripsThroughItsRawBytes()
        {
            var cal = new ROMULUS_CALIBRATION_DATA_V3 { version = 3 };
            cal.overallCalData.minDisplayableTempC = -20.5f;
            cal.overallCalData.highestCalTempC = 350f;

            byte[] raw = DataSegment.RawSerialize(cal);
            Assert.Equal(4 + 6 * 4, raw.Length);

            byte[] atOffset = new byte[raw.Length + 3];
            raw.CopyTo(atOffset, 3);
            var back = (ROMULUS_CALIBRATION_DATA_V3)DataSegment.RawDeserialize(atOffset, 3, typeof(ROMULUS_CALIBRATION_DATA_V3));
            Assert.Equal(cal, back);

            // Too few bytes after the position: no struct.
            Assert.Null(DataSegment.RawDeserialize(atOffset, 4, typeof(ROMULUS_CALIBRATION_DATA_V3)));
        }
    }
}
