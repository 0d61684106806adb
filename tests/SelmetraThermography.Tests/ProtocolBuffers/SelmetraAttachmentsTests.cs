/*
 * Round-trips a filled-in attachments message through protobuf-net's non-generic Serializer via a
 * memory stream. It checks that camera info, the calibration date, calibration ranges with their
 * curve descriptors, and a polygon marker all read back with the same values. Nested objects are
 * set in initializers, while repeated fields are filled with Add after construction.
 */
using System.IO;
using ProtoBuf;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Xunit;

namespace Selmetra.Thermography.Tests.ProtocolBuffers
{
    public class SelmetraAttachmentsTests
    {
        [Fact]
        public void AttachmentKeepsCameraCalibrationAndMarkers()
        {
            // The range uses a nonzero index, a negative minimum and a fractional maximum, so
            // defaults and sign handling cannot pass by accident.
            var range = new CALIBRATION_RANGE_INFO_VGPB { calRangeIndex = 1, calRangeMinTempC = -20f, maxDisplayableTempC = 650.5f };
            range.geminiUInverseCurves.Add(new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB { startTempC = -20f, endTempC = 120f, U0 = 812.25f, U1 = 3.5f, U2 = 0.0125f });
            // The second curve starts at 120 °C, where the first one ends, so the two cover
            // adjacent intervals in list order.
            range.geminiUInverseCurves.Add(new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB { startTempC = 120f, endTempC = 650.5f, U0 = -40f, U1 = 7f, U2 = 0.002f });
            var polygon = new USER_DEFINED_MARKER_POINT_POLYGON
            {
                characteristics = new MARKER_COMMON_CHARACTERISTICS { uniqueIDString = "P1", markerEnabledFlag = true, markerEmissivity = 0.9f }
            };
            // Despite the list's name, each entry holds both X and Y. The second point's Y of zero
            // checks that a default value reads back as zero.
            polygon.markerPixelXIndices.Add(new PointStructure { X = 3, Y = 4 });
            polygon.markerPixelXIndices.Add(new PointStructure { X = 10, Y = 0 });
            var source = new SELMETRA_ATTACHMENTS_GPB
            {
                cameraInfo = new THERMAL_IMAGER_INFO_DATA_GPB
                {
                    cameraSerialNumber32Chars = "SN-0042", cameraFamily = TI_FAMILY.TI_FAMILY_GEMINI, irSensorWidth = 640, irSensorHeight = 480,
                    softwareVersion = new VERSION_DATA_VGPB { versionMajor = 2, versionMin = 7 }
                },
                calibrationData = new CALIBRATION_DATA_VGPB { cameraCalibrationDate = new CALIBRATION_DATE { calibrationYear4Digits = 2021 } },
                markers = new USER_DEFINED_MARKER_COLLECTION()
            };
            // An all-default range goes first, so the filled one sits at index 1. This tests both
            // list order and that an empty element is kept as an entry.
            source.calibrationData.calRangesInfo.Add(new CALIBRATION_RANGE_INFO_VGPB());
            source.calibrationData.calRangesInfo.Add(range);
            source.markers.userDefinedMarkers.Add(new USER_DEFINED_MARKER_WRAPPER { markerPolygon = polygon });

            var stream = new MemoryStream();
            Serializer.NonGeneric.Serialize(stream, source);
            // Serialize leaves the stream at its end. Without rewinding, Deserialize would start
            // with no bytes left to read.
            stream.Position = 0;
            // The non-generic Deserialize returns object, so the result is cast to the message
            // type.
            var copy = (SELMETRA_ATTACHMENTS_GPB)Serializer.NonGeneric.Deserialize(typeof(SELMETRA_ATTACHMENTS_GPB), stream);

            Assert.Equal("SN-0042", copy.cameraInfo.cameraSerialNumber32Chars);
            Assert.Equal(TI_FAMILY.TI_FAMILY_GEMINI, copy.cameraInfo.cameraFamily);
            Assert.Equal(640, copy.cameraInfo.irSensorWidth);
            Assert.Equal(480, copy.cameraInfo.irSensorHeight);
            Assert.Equal(7, copy.cameraInfo.softwareVersion.versionMin);
            Assert.Equal(2021, copy.calibrationData.cameraCalibrationDate.calibrationYear4Digits);
            // The count of 2 includes the empty first range.
            Assert.Equal(2, copy.calibrationData.calRangesInfo.Count);
            CALIBRATION_RANGE_INFO_VGPB readRange = copy.calibrationData.calRangesInfo[1];
            Assert.Equal(1, readRange.calRangeIndex);
            Assert.Equal(-20f, readRange.calRangeMinTempC);
            Assert.Equal(650.5f, readRange.maxDisplayableTempC);
            Assert.Equal(2, readRange.geminiUInverseCurves.Count);
            GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB curve = readRange.geminiUInverseCurves[0];
            // All five curve fields are compared at once, in declaration order.
            Assert.Equal(new[] { -20f, 120f, 812.25f, 3.5f, 0.0125f }, new[] { curve.startTempC, curve.endTempC, curve.U0, curve.U1, curve.U2 });
            Assert.Equal(650.5f, readRange.geminiUInverseCurves[1].endTempC);
            USER_DEFINED_MARKER_WRAPPER wrapper = Assert.Single(copy.markers.userDefinedMarkers);
            // Only the polygon was set on the wrapper, so the point marker must still be null
            // after reading.
            Assert.Null(wrapper.markerPoint);
            Assert.Equal("P1", wrapper.markerPolygon.characteristics.uniqueIDString);
            Assert.True(wrapper.markerPolygon.characteristics.markerEnabledFlag);
            Assert.Equal(0.9f, wrapper.markerPolygon.characteristics.markerEmissivity);
            // X and Y of both points are flattened into one array, in order.
            Assert.Equal(new[] { 3, 4, 10, 0 }, new[] { wrapper.markerPolygon.markerPixelXIndices[0].X, wrapper.markerPolygon.markerPixelXIndices[0].Y,
                wrapper.markerPolygon.markerPixelXIndices[1].X, wrapper.markerPolygon.markerPixelXIndices[1].Y });
        }
    }
}
