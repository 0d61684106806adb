using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Selmetra.Thermography.LibSupport;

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

        /// <summary>The image's standard and user markers.</summary>
        MarkersCollection Markers { get; }

        /// <summary>Calibration and display ranges of the camera that took the image.</summary>
        CalibrationInfo CalInfo { get; }

        /// <summary>Palette the image is drawn with, with its isotherm and colour alarm.</summary>
        IRPalette Palette { get; }

        /// <summary>True when the image holds a visible-light picture.</summary>
        bool HasEmbeddedControlImage { get; }

        /// <summary>Frame 0 drawn with the palette, at BlendingLevel alpha; colour-alarm pixels are transparent.</summary>
        Bitmap GetIRBitmap(int requiredWidth, int requiredHeight, PixelFormat requiredPixelFormat, InterpolationMode requiredInterpolation);

        /// <summary>The visible picture with the IR bitmap drawn over it at the given blending level (0..255).</summary>
        Bitmap GetFusedBitmap(int requiredWidth, int requiredHeight, int requiredBlendingLevel, bool requiredPIP, PixelFormat requiredPixelFormat,
            InterpolationMode requiredIRInterpolation, InterpolationMode requiredVLInterpolation);

        /// <summary>ARGB palette colours of a frame's sensor pixels, seen with the given emissivity and background.</summary>
        IDisposableDataBlock GetColorMapOfIRSensor3Ex(int frameIndex, bool getPIPScaledData, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius);

        /// <summary>
        /// Temperatures of the sensor's pixels in a frame, with the image's emissivity and background,
        /// with their average, standard deviation and the row-major indices of the coldest and hottest.
        /// </summary>
        IDisposableDataBlock GetTempMapOfIRSensor2(int frameIndex, bool tempsInDoubles, Rectangle rectOnSensor, TEMP_UNIT desiredTempUnits,
            out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex);

        /// <summary>As GetTempMapOfIRSensor2, with the given emissivity and background temperature.</summary>
        IDisposableDataBlock GetTempMapOfIRSensor2Ex(int frameIndex, bool tempsInDoubles, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex);

        /// <summary>As GetTempMapOfIRSensor2Ex; getPIPScaledData is passed for the picture-in-picture offset.</summary>
        IDisposableDataBlock GetTempMapOfIRSensor3Ex(int frameIndex, bool tempsInDoubles, bool getPIPScaledData, Rectangle rectOnSensor, double emissivity,
            double backgroundTempCelsius, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex);

        /// <summary>Title of the image.</summary>
        string Title { get; set; }

        /// <summary>Comments on the image.</summary>
        string Comments { get; set; }

        /// <summary>The compass reading stored with the image, or null.</summary>
        CompassData CompassInfo { get; }

        /// <summary>The GPS position stored with the image, or null.</summary>
        GPSData GPSInfo { get; }

        /// <summary>The air temperature adjustment stored with the image, or null.</summary>
        AirTemperatureAdjustmentData AirTemperatureAdjustmentInfo { get; }

        /// <summary>The humidity adjustment stored with the image, or null.</summary>
        HumidityAdjustmentData HumidityAdjustmentInfo { get; }

        /// <summary>The distance to the target stored with a frame, or null.</summary>
        DistanceMeasurementData GetDistanceMeasurement(int frameIndex);

        /// <summary>Readings of wireless meters stored with the image, or null.</summary>
        ISelmetraWirelessMeterData MeterData { get; }
    }
}
