using System.Drawing;

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// An IR image: its EBT values, rendering and sensor properties, sensor temperatures and the
    /// mapping between sensor and bitmap coordinates.
    /// </summary>
    public interface IRImg : EmissivityBGTempTransmission, IRImageRenderingInfo, IRImageInfo
    {
        /// <summary>Zoom factor of the IR bitmap.</summary>
        float FractionalZoom { get; }

        /// <summary>
        /// Maps rectangles on the IR sensor to rectangles on the IR bitmap, in place.
        /// </summary>
        ulong MapIRSensorRects2IRBitmapRects(ref Rectangle[] rectsOnIRSensor, float floatZoom, bool pipMode);

        /// <summary>Temperature of one sensor pixel of a frame, in the given unit.</summary>
        double GetIRSensorTemp(int frameIndex, int sensorCol, int sensorRow, TEMP_UNIT desiredTempUnits);
    }
}
