/*
 * Wraps one frame of streamed image data, held as a nested string-keyed dictionary, behind the
 * full set of thermal-image interfaces. Load builds a source descriptor and calls LoadFrom, which
 * wires up several objects that share that dictionary, in a fixed order:
 * emissivity/background/transmission settings, a palette fed by calibration data, an energy
 * source, a temperature source built on the energy source, a color engine linked back into the
 * palette, and then the marker collection. Markers exist twice: as objects in two in-memory
 * collections and as entries under the dictionary's Markers node, which the create methods and
 * SaveMarkersCollection keep in step. Most bitmap, mapping and per-pixel temperature members
 * return fixed values such as null, -1 sizes or absolute zero instead of reading the frame.
 */
using DictionaryHierarchy = System.Collections.Generic.Dictionary<string, object>;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using System.IO;

using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

using System.Xml.Serialization;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Media;

using Selmetra.Thermography.LibSupport;

using MathCoefficientArray = System.Collections.Generic.List<float>;


namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// The EBT, Markers and ImageInfo views all hand back this same object, so state set through
    /// one view is seen through the others. The palette, calibration data, camera info and the two
    /// data sources are separate objects held in fields.
    /// </summary>
    public class StreamingDataSource_Image : IRImg, IRLoadable, IDisposable,
        IRImageCommonAttributes, IRImageRenderingInfo, EmissivityBGTempTransmission,
        MarkersCollection, ISimpleMarkerCollection, CalibrationInfo, IRImageInfo,
        SensorTemperatureAccess
    {
        #region Constructors

        /// <summary>
        /// Leaves every field at its default, so there is no source data, palette or data source
        /// yet. Members that use them need LoadFrom to have run first, which Load does.
        /// </summary>
        public StreamingDataSource_Image()
        {
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Returns null when sourceData is null; otherwise returns a new instance filled from that
        /// dictionary by LoadFrom. filename and openFlags go only into the ImageSourceDescriptor,
        /// and its FullPath is what LoadFrom later passes to the energy-source factory.
        /// </summary>
        public static StreamingDataSource_Image Load(
            ImageTypes imageType,
            string filename,
            int openFlags,
            DictionaryHierarchy sourceData)
        {
            StreamingDataSource_Image result = null;

            //// Verify our prerequisite is filled in
            if (sourceData != null)
            {
                //// Create the image source descriptor that will access the embedded frame data
                ImageSourceDescriptor sourceDescriptor = new ImageSourceDescriptor(filename, openFlags);
                if (sourceDescriptor != null)
                {
                    result = new StreamingDataSource_Image();
                    // LoadFrom's bool result is discarded. An exception from LoadFrom or from any
                    // factory it calls is not caught here, so it reaches the caller of Load and no
                    // instance is returned.
                    result.LoadFrom(imageType, sourceDescriptor, sourceData);
                }
            }

            return result;
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// Must run before anything reads the fields it sets, and the order of steps matters.
        /// _sourceData must be stored before the CalInfo getter is used for the palette. The
        /// temperature source needs the energy source, the color engine needs both sources plus the
        /// palette, and markers need the temperature source. Reordering these steps would pass a
        /// null to a later factory. Returns true whenever it finishes.
        /// </summary>
        protected bool LoadFrom(
            ImageTypes imageType,
            ImageSourceDescriptor sourceDescriptor,
            DictionaryHierarchy sourceData)
        {
            // save everything
            _imageType = imageType;
            _sourceDescriptor = sourceDescriptor;
            // Because _sourceData is passed by ref to the factories below, each of them can
            // replace the field's reference itself. Each later step sees whatever dictionary the
            // previous call left in the field.
            _sourceData = sourceData;

            //// Set up EBT
            _ebtInfo = EBT_Implementation.New(ref _sourceData);

            //// Set up our palette
            IRPalette_Implementation thePalette = IRPalette_Implementation.New(ref _sourceData, this.CalInfo);

            // thePalette keeps the concrete type because OperatingColorEngine is set on it at the
            // end of setup, while _palette holds it through the IRPalette interface. Reading the
            // CalInfo getter just above loads and caches _calInfo, which the range getters later
            // read directly.
            _palette = thePalette;

            // Create a dummy ImageEnergySource around our one frame of RGBA data.
            ImageEnergySource_Streaming_Realtime.New(ImageTypes.StreamingRealtime, null, ref _sourceData);

            //// Set up our TEMPERATURE data factory
            _imageEnergySource = ImageEnergySource_Factory.New(
                sourceDescriptor.FullPath,
                _imageType,
                ref _sourceData,
                null,
                this);// "source"

            // The temperature source is layered on the energy source just created, so both
            // describe the same frame. The energy factory was given this instance as its last
            // argument.
            _imageTemperatureSource = ImageTemperatureSource_Factory.New(
                imageType,
                _imageEnergySource,
                ref _sourceData);

            //// Set up the RGBA data factory
            _colorEngine = ColorEngine_Implementation.New(_imageEnergySource,
                _imageTemperatureSource,
                this.Palette, ref _sourceData);

            // The color engine was built with the palette, and now the palette gets the engine, so
            // each holds the other. This link can only be made once both exist.
            thePalette.OperatingColorEngine = _colorEngine;

            //// Set up our flavor of image markers
            this.LoadMarkersCollection();

            // With autoscale on, the palette's temperature range is reset to the actual span of
            // frame 0. For example, if GetMinMax reports 18.5 and 42.0, the low boundary becomes
            // 18.5 and the high boundary 42.0, replacing the range loaded with the palette
            // settings.
            if (_palette.Settings.AutoscaleMode == true)
            {
                float minTemp, maxTemp;
                this._imageTemperatureSource.GetMinMax(DEFAULT_SINGLE_FRAME_INDEX, out minTemp, out maxTemp);
                _palette.Settings.TempRange.SetLowBoundaryTemp(minTemp);
                _palette.Settings.TempRange.SetHighBoundaryTemp(maxTemp);
            }

            // The dictionary is passed by value here, unlike in the factory calls above, so this
            // call cannot replace _sourceData.
            _referenceImages = ReferenceImages_Implementation.New(_sourceData);

            return true;
        }

        #endregion

        #region EmissivityBGTempTransmission Members

        /// <summary>
        /// Created in LoadFrom and cleared in Dispose. The EBT getters and setters go straight to
        /// it, so calling them before LoadFrom or after Dispose ends in a NullReferenceException.
        /// </summary>
        private EBT_Implementation _ebtInfo;

        public double GetCalibrationRangeMinTemp(TEMP_UNIT desiredTempUnits)
        {
            // Reads the _calInfo field directly rather than the CalInfo getter, so it relies on
            // LoadFrom having already filled that cache during palette setup. The display-range
            // getters below work the same way.
            return _calInfo.GetCalibrationRangeMinTemp(desiredTempUnits);
        }

        public double GetCalibrationRangeMaxTemp(TEMP_UNIT desiredTempUnits)
        {
            return _calInfo.GetCalibrationRangeMaxTemp(desiredTempUnits);
        }

        public double GetDisplayRangeMinTemp(TEMP_UNIT desiredTempUnits)
        {
            return this._calInfo.GetDisplayRangeMinTemp(desiredTempUnits);
        }

        public double GetDisplayRangeMaxTemp(TEMP_UNIT desiredTempUnits)
        {
            return this._calInfo.GetDisplayRangeMaxTemp(desiredTempUnits);
        }

        /// <summary>
        /// The IRImage-C_API msp_min_bg_temp field does NOT have any meaning under R480.0 64.x and later
        /// We will return the DISPLAY range min temp instead.
        /// </summary>
        public double GetBackgroundTemp_Min(TEMP_UNIT desiredTempUnits)
        {
            return this.GetDisplayRangeMinTemp(desiredTempUnits);
        }

        /// <summary>
        /// The IRImage-C_API msp_max_bg_temp field does NOT have any meaning under R480.0 64.x and later
        /// We will return the DISPLAY range max temp instead.
        /// </summary>
        public double GetBackgroundTemp_Max(TEMP_UNIT desiredTempUnits)
        {
            return this.GetDisplayRangeMaxTemp(desiredTempUnits);
        }

        public double GetEmissivity()
        {
            return _ebtInfo.GetEmissivity();
        }

        public double SetEmissivity(double newEmissivity)
        {
            return _ebtInfo.SetEmissivity(newEmissivity);
        }

        public double GetBackgroundTemp(TEMP_UNIT desiredTempUnits)
        {
            return _ebtInfo.GetBackgroundTemp(desiredTempUnits);
        }

        public double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits)
        {
            return _ebtInfo.SetBackgroundTemp(newBgTemp, newBgTempUnits);
        }

        public float GetTransmissionCorrectionCoefficient()
        {
            return _ebtInfo.GetTransmissionCorrectionCoefficient();
        }

        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff)
        {
            return _ebtInfo.SetTransmissionCorrectionCoefficient(transmissionCorrectionCoeff);
        }

        /// <summary>
        /// Returns temperatureC unchanged, and none of the original or new emissivity, background
        /// or transmission values affect the result. For example, passing 25.0 with emissivity
        /// going from 0.95 to 0.5 still gives 25.0.
        /// </summary>
        public double GetTemperatureValueUnderDifferentAssumptions(
            double temperatureC,
            double origEmiss,
            double origBGTemp,
            double origTransmission,
            double newEmiss,
            double newBGTemp,
            double newTransmission)
        {
            return temperatureC;
        }

        public double ConvertSensorValue2TempC(
            int frameIndex,
            float sensorValue,
            float em,
            float bgTempC,
            float transmissionCoeff)
        {
            // Returns IRMarkerBase.kABSOLUTE_ZERO as it stands, with no unit conversion, for any
            // frame, sensor value or correction values.
            return IRMarkerBase.kABSOLUTE_ZERO;
        }

        public double ConvertTempC2SensorValue(
            int frameIndex,
            float tempC,
            float em,
            float bgTempC,
            float transmissionCoeff)
        {
            // Returns 0 regardless of every argument.
            return 0;
        }

        #endregion

        #region IRImg Members

        /// <summary>
        /// Returns this, so callers reach the forwarding EBT members above through the same object.
        /// </summary>
        public EmissivityBGTempTransmission EBT
        {
            get
            {
                return this;
            }
        }

        public MarkersCollection Markers
        {
            get
            {
                return this;
            }
        }

        public CalibrationInfo CalInfo
        {
            get
            {
                // Lazy load: the first read pulls the calibration entry out of _sourceData and
                // caches it. Later reads return the cached object even if the dictionary has
                // changed, and Dispose does not clear this cache.
                if (_calInfo == null)
                {
                    _calInfo = DictionaryBufferHelpers.GetCalibrationData(_sourceData);
                }
                return _calInfo;
            }
        }

        public IRImageInfo ImageInfo
        {
            get
            {
                return this;
            }
        }

        public IRCameraInfo CameraInfo
        {
            get
            {
                if (_cameraInfo == null)
                {
                    // Also lazy and cached. The wrapper gets the raw camera entry plus this image.
                    // LoadMarkersCollection reads CameraInfo while building the center box, so
                    // when a Standard markers node exists this first runs during LoadFrom.
                    _cameraInfo = IRCameraInfo_Implementation.New(DictionaryBufferHelpers.GetCameraInfo(_sourceData), this);
                }
                return _cameraInfo;
            }
        }

        public IRMovie Movie
        {
            get
            {
                // The as-cast yields this only when the runtime type implements IRMovie. This
                // class does not declare that interface, so a plain instance returns null.
                return this as IRMovie;
            }
        }

        public IRPalette Palette
        {
            get
            {
                return _palette;
            }
        }

        public DateTime Timestamp
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Always reads Celsius, and the setter discards its value. Unit choice is therefore made
        /// per call, through the desiredTempUnits parameters.
        /// </summary>
        public TEMP_UNIT TempUnits
        {
            get
            {
                return TEMP_UNIT.CELSIUS;
            }
            set
            {
                // no op
            }
        }

        /// <summary>
        /// No embedded control image or movie is reported, which agrees with the null
        /// ThumbnailSourceControlImage and the null control-image bitmap getters.
        /// </summary>
        public bool HasEmbeddedControlImage
        {
            get
            {
                return false; 
            }
        }

        public bool HasEmbeddedControlMovie
        {
            get
            {
                return false;
            }
        }

        public System.Drawing.Bitmap ThumbnailSourceControlImage
        {
            get
            {
                return null;
            }
            set
            {
                // no op
            }
        }

        /// <summary>
        /// Always false, and setting it has no effect, matching IsPIPModeSupported and
        /// IsPIPModeRequired.
        /// </summary>
        public bool PIPMode
        {
            get
            {
                return false;
            }
            set
            {
                // no op
            }
        }

        public int BlendingLevel
        {
            get
            {
                //// 64.1 and later images will return 255/255
                return 255;
            }
            set
            {
                // no op
                //// 64.1 and later images will ignore this as they use a modified file format
            }
        }

        public bool IsPIPModeSupported
        {
            get
            {
                return false;
            }
        }

        public bool IsPIPModeRequired
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Full-screen mode is reported as required while picture-in-picture is neither supported
        /// nor required, so full-screen is the only mode this image reports.
        /// </summary>
        public bool IsFSModeRequired
        {
            get
            {
                return true;
            }
        }

        public ISensorFOV IRSensorFOV
        {
            get
            {
                return null;
            }
        }

        public ISensorFOV VLSensorFOV
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Returns (-1, -1), the same size FSModeFOVWindowSize, GetPIPAreaSize and
        /// ModelIRSensorSize return, so comparisons between these sizes find them equal.
        /// </summary>
        public System.Drawing.Size IRBitmapSize
        {
            get
            {
                return new System.Drawing.Size(-1, -1);
            }
        }

        public System.Drawing.Size FSModeFOVWindowSize
        {
            get
            {
                return new System.Drawing.Size(-1, -1);
            }
        }

        /// <summary>
        /// No settings object is exposed, and assignments are discarded.
        /// </summary>
        public IIRBitmapGenerationSettings BitmapGenerationSettings
        {
            get
            {
                return null;
            }
            set
            {
                // no op
            }
        }

        public ReferenceImages ReferenceImagesList
        {
            get
            {
                return null;
            }
        }

        public System.Drawing.Size GetPIPAreaSize()
        {
            return new System.Drawing.Size(-1, -1);
        }

        /// <summary>
        /// Reported as not annotated, and the Annotations getter below returns null to match.
        /// </summary>
        public bool IsAnnotated
        {
            get
            {
                return false;
            }
        }

        public IRAnnotationsBlock Annotations
        {
            get
            {
                return null;
            }
        }

        public string Comments
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        /// <summary>
        /// The out point gets a copy of the input because C# requires every out parameter to be set
        /// before returning. The result is false for any point; the reverse mapping below behaves
        /// the same way.
        /// </summary>
        public bool MapIRBitmapPoint2IRSensorPoint(
            ref System.Drawing.Point ptOnIRBitmap,
            out System.Drawing.Point ptOnIRSensor)
        {
            ptOnIRSensor = ptOnIRBitmap;
            return false;
        }

        public bool MapIRSensorPoint2IRBitmapPoint(
            ref System.Drawing.Point ptOnIRSensor,
            out System.Drawing.Point ptOnIRBitmap)
        {
            ptOnIRBitmap = ptOnIRSensor;
            return false;
        }

        public ISelmetraWirelessMeterData MeterData
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Sharpening is reported as NONE and unsupported. This setter and the
        /// ImageSharpeningModeSettings setter both discard their values.
        /// </summary>
        public IMAGE_SHARPENING_MODE ImageSharpeningMode
        {
            get
            {
                return IMAGE_SHARPENING_MODE.NONE;
            }
            set
            {
                // no op
            }
        }

        public bool IsImageSharpeningModeSupported
        {
            get
            {
                return false;
            }
        }

        public string ImageSharpeningModeSettings
        {
            get
            {
                return string.Empty;
            }
            set
            {
                //no op
            }
        }

        /// <summary>
        /// Exposes the source built in LoadFrom. Each marker receives this same object when it is
        /// created, so the markers and the image share one temperature source.
        /// </summary>
        public ImageTemperatureSource ImageTemperatureSource
        {
            get
            {
                return _imageTemperatureSource;
            }
        }

        public ImageEnergySource ImageEnergySource
        {
            get
            {
                return _imageEnergySource;
            }
        }
        #endregion 

        #region IDisposable Members

        /// <summary>
        /// Drops the references to the collaborators and disposes the file object and the movie
        /// when they are set. A second call finds both null and does nothing more. _calInfo,
        /// _cameraInfo and the marker collections are not cleared, so those getters still return
        /// their objects afterwards.
        /// </summary>
        public void Dispose()
        {
            _colorEngine = null;

            _ebtInfo = null;

            // _fileObject is declared as IRFileEx, so it is cast to IDisposable before Dispose is
            // called.
            if (null != _fileObject)
            {
                ((IDisposable)_fileObject).Dispose();
            }
            _fileObject = null;

            _imageEnergySource = null;
            _imageTemperatureSource = null;

            if (null != _movie)
            {
                _movie.Dispose();
            }
            _movie = null;

            _palette = null;

            _privateProperties = null;

            _referenceImages = null;

            _sourceData = null;
        }

        #endregion


        #region Data
        
                        /// <summary>
                        /// Lazy cache behind CalInfo. It is filled on first access, which LoadFrom
                        /// triggers while creating the palette.
                        /// </summary>
                        private CalibrationInfo                 _calInfo;
        /// <summary>
        /// Lazy cache behind CameraInfo, holding the wrapper around the camera entry of
        /// _sourceData.
        /// </summary>
        private IRCameraInfo_Implementation _cameraInfo;
        		/// <summary>
        		/// Holds the type passed to Load and is what the energy-source factory receives,
        		/// although the ImageType property reports a fixed value.
        		/// </summary>
        		private ImageTypes                      _imageType;
		/// <summary>
		/// Not assigned anywhere in this file, so IRCameraFamily always reports T_IR_CAMERA_FAMILY_UNKNOWN.
		/// </summary>
		private IR_CAMERA_FAMILY                _camFam = IR_CAMERA_FAMILY.T_IR_CAMERA_FAMILY_UNKNOWN;
		private ImageSourceDescriptor           _sourceDescriptor;
        
        
        private IRFileEx _fileObject;
        /// <summary>
        /// The nested dictionary that all collaborators share. Marker creation adds entries under
        /// its Markers node, and SaveMarkersCollection rewrites that node.
        /// </summary>
        private DictionaryHierarchy _sourceData;

        /// <summary>
        /// Both sources are created in LoadFrom and dropped in Dispose. Markers are given the
        /// temperature source, not the energy source.
        /// </summary>
        private ImageEnergySource _imageEnergySource;
        private ImageTemperatureSource _imageTemperatureSource;

        private Movie_Implementation _movie;

        private ColorEngine_Implementation _colorEngine;
        /// <summary>
        /// Public, static and writable, so a change affects every instance. LoadFrom uses it for
        /// the autoscale min/max, and MarkersVisible uses it for the image-info lookup. Several
        /// overloads below use IRImage_Implementation's constant instead of this one.
        /// </summary>
        public static int DEFAULT_SINGLE_FRAME_INDEX = 0;

        /// <summary>
        /// Set to the concrete palette in LoadFrom and read through the Palette property and by the
        /// autoscale check.
        /// </summary>
        private IRPalette _palette;

        private ReferenceImages_Implementation _referenceImages;

        private int currentFrameIndex;

        private Dictionary<string, string> _privateProperties;

        #endregion

        #region IRMarkerStatistics2 Members

        /// <summary>
        /// Returns 0 and leaves the array contents as passed, whatever the zoom or
        /// picture-in-picture flag. The three methods below behave the same way.
        /// </summary>
        public ulong MapIRBitmapPoints2IRSensorPoints(
            ref System.Drawing.Point[] pointsOnIRBitmap,
            float floatZoom,
            bool pipMode)
        {
            return 0;
        }

        public ulong MapIRSensorPoints2IRBitmapPoints(
            ref System.Drawing.Point[] pointsOnIRSensor,
            float floatZoom,
            bool pipMode)
        {
            return 0;
        }

        public ulong MapIRBitmapRects2IRSensorRects(
            ref System.Drawing.Rectangle[] rectsOnIRBitmap,
            float floatZoom,
            bool pipMode)
        {
            return 0;
        }

        public ulong MapIRSensorRects2IRBitmapRects(
            ref System.Drawing.Rectangle[] rectsOnIRSensor,
            float floatZoom,
            bool pipMode)
        {
            return 0;
        }

        #endregion

        #region IRImg legacy Members

        /// <summary>
        /// Every bitmap accessor in this region returns null regardless of size, pixel format or
        /// interpolation, so this class never hands out a rendered image.
        /// </summary>
        public object IRBitmap
        {
            get
            {
                return null;
            }
        }

        public System.Drawing.Bitmap GetIRBitmap(
            int requiredWidth,
            int requiredHeight,
            System.Drawing.Imaging.PixelFormat requiredPixelFormat,
            System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            return null;
        }

        public System.Drawing.Bitmap GetControlImageBitmap(
            int requiredWidth,
            int requiredHeight,
            System.Drawing.Imaging.PixelFormat requiredPixelFormat,
            System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            return null;
        }

        public System.Drawing.Bitmap GetFusedBitmap(
            int requiredWidth,
            int requiredHeight,
            int requiredBlendingLevel,
            bool requiredPIP,
            System.Drawing.Imaging.PixelFormat requiredPixelFormat,
            System.Drawing.Drawing2D.InterpolationMode requiredIRInterpolation,
            System.Drawing.Drawing2D.InterpolationMode requiredVLInterpolation)
        {
            return null;
        }

        /// <summary>
        /// Also returns null; the sharpening, blending and rotation arguments are not examined.
        /// </summary>
        public System.Drawing.Bitmap GetFusedBitmap(
            int requiredWidth,
            int requiredHeight,
            int requiredBlendingLevel,
            bool requiredPIP,
            int useImageSharpening, // 0 - no sharpening, !0 - using sharpening
            string imageSharpeningModeSettings, // "SharpeningMode" | Sharpening settings
            System.Drawing.Imaging.PixelFormat requiredPixelFormat,
            System.Drawing.Drawing2D.InterpolationMode requiredIRInterpolation,
            System.Drawing.Drawing2D.InterpolationMode requiredVLInterpolation,
            float rotationAngle)
        {
            return null;
        }

        /// <summary>
        /// No color map is produced: null comes back for any rectangle and any emissivity or
        /// background value.
        /// </summary>
        public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetColorMapOfIRSensor3Ex(
                bool getPIPScaledData,
                System.Drawing.Rectangle rectOnSensor,
                double emissivity,
                double backgroundTempCelsius)
        {
            return null;
        }
        #endregion

        #region IRImageRenderingInfo Members

        /// <summary>
        /// Minimum, maximum and current zoom are all fixed at 1, and setting ZoomFactor has no
        /// effect, so the only zoom range reported runs from 1 to 1.
        /// </summary>
        public int MinSupportedZoomFactor
        {
            get
            {
                return 1;
            }
        }

        public int MaxSupportedZoomFactor
        {
            get
            {
                return 1;
            }
        }

        public int ZoomFactor
        {
            get
            {
                return 1;
            }
            set
            {
                // no op
            }
        }

        /// <summary>
        /// An empty rectangle at (-1, -1), since its width and height are both 0.
        /// </summary>
        public System.Drawing.Rectangle IRAreaLocationOnIRBitmap
        {
            get
            {
                return new System.Drawing.Rectangle(-1, -1, 0, 0);
            }
        }

        #endregion

        #region IRImg Image with Burned In Markers Members

        /// <summary>
        /// The object-typed bitmap getters return null for every BITMAP_OBJECT_TYPE and requested
        /// size.
        /// </summary>
        public object GetIRBitmap(BITMAP_OBJECT_TYPE bmpType, 
                                  int requiredWidth,
                                  int requiredHeight)
        {
            return null;
        }

        public object GetControlImageBitmap(BITMAP_OBJECT_TYPE bmpType,
                                            int requiredWidth,
                                            int requiredHeight)
        {
            return null;
        }

        public object GetFusedBitmap(BITMAP_OBJECT_TYPE bmpType,
                                     int requiredWidth, 
                                     int requiredHeight,
                                     int requiredBlendingLevel)
        {
            return null;
        }

        public object GetOriginalControlImageBitmap(BITMAP_OBJECT_TYPE bmpType,
                                                    int requiredWidth,
                                                    int requiredHeight)
        {
            return null;
        }

        #endregion

        #region IRImg Temperature Access Members

        /// <summary>
        /// Forwards to the frame overload using IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX,
        /// not this class's field of the same name.
        /// </summary>
        public double GetIRSensorTemp(
            int sensorCol,
            int sensorRow,
            TEMP_UNIT desiredTempUnits)
        {
            return GetIRSensorTemp(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX, 
                                   sensorCol, 
                                   sensorRow,
                                   desiredTempUnits);
        }

        public double GetIRSensorTemp(
            int frameIndex,
            int sensorCol,
            int sensorRow,
            TEMP_UNIT desiredTempUnits)
        {
            // The result does not depend on frame, column or row: it is always kABSOLUTE_ZERO,
            // treated as Celsius and converted to desiredTempUnits. The other per-pixel getters in
            // this region follow the same pattern, including the Ex forms that take emissivity and
            // background temperature.
            return TemperatureMath.ConvertTemperatureUnits(
                        IRMarkerBase.kABSOLUTE_ZERO, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        public double GetIRSensorTempEx(
            int sensorCol,
            int sensorRow,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits)
        {
            return GetIRSensorTempEx(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX,
                                     sensorCol, 
                                     sensorRow,
                                     emissivity,
                                     backgroundTempCelsius,
                                     desiredTempUnits);
        }

        public double GetIRSensorTempEx(
            int frameIndex,
            int sensorCol,
            int sensorRow,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits)
        {
            return TemperatureMath.ConvertTemperatureUnits(
                        IRMarkerBase.kABSOLUTE_ZERO, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        public double GetIRImageBitmapTemp(
            int bitmapCol, 
            int bitmapRow, 
            TEMP_UNIT desiredTempUnits)
        {
            return TemperatureMath.ConvertTemperatureUnits(
                        IRMarkerBase.kABSOLUTE_ZERO, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        public double GetIRImageBitmapTempEx(
            int bitmapCol, 
            int bitmapRow, 
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits)
        {
            return TemperatureMath.ConvertTemperatureUnits(
                        IRMarkerBase.kABSOLUTE_ZERO, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        // with average, minTempArrayIndex, maxTempArrayIndex
        public double[] GetTempMapOfIRSensor(
            System.Drawing.Rectangle rectOnSensor,
            out double average,
            out int minTempArrayIndex,
            out int maxTempArrayIndex,
            TEMP_UNIT desiredTempUnits)
        {
            // No map is built. average is absolute zero in the requested units, both index outputs
            // are 0, and the returned array is null, so callers must handle a null map before
            // indexing into it.
            average = TemperatureMath.ConvertTemperatureUnits(
                        IRMarkerBase.kABSOLUTE_ZERO, TEMP_UNIT.CELSIUS, desiredTempUnits);
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        // with average, minTempArrayIndex, maxTempArrayIndex
        public double[] GetTempMapOfIRSensorEx(
            System.Drawing.Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            out double average,
            out int minTempArrayIndex,
            out int maxTempArrayIndex,
            TEMP_UNIT desiredTempUnits)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS, 
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }
        #endregion

        #region IRImg Sensor Properties Members

        public IR_CAMERA_FAMILY IRCameraFamily
        {
            get
            {
                // See _camFam: always T_IR_CAMERA_FAMILY_UNKNOWN.
                return _camFam;
            }
        }

        public bool IRCameraBehaviorMode
        {
            get
            {
                return false;
            }
            set
            {
                // no op
            }
        }

        public bool IsSupportedIRCameraBehaviorMode
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always Guid.Empty, so every instance reports the same identifier.
        /// </summary>
        public System.Guid ImageDataGuid
        {
            get
            {
                return Guid.Empty;
            }
        }

        #endregion

        #region IRImg GPS, Compass, Etc Members

        /// <summary>
        /// The setter drops its value, so a later get still returns an empty string; Comments
        /// behaves the same way.
        /// </summary>
        public string Title
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        /// <summary>
        /// The compass, GPS, air-temperature and humidity getters all return null, and
        /// GetDistanceMeasurement returns null for any frame index.
        /// </summary>
        public CompassData CompassInfo
        {
            get { return null; }
        }

        public GPSData GPSInfo
        {
            get { return null; }
        }

        public AirTemperatureAdjustmentData AirTemperatureAdjustmentInfo
        {
            get { return null; }
        }

        public HumidityAdjustmentData HumidityAdjustmentInfo
        {
            get { return null; }
        }

        public DistanceMeasurementData GetDistanceMeasurement(int frameIndex)
        {
            return null;
        }
        #endregion

        #region IRImg Sensor Temperature Access Members

        public void GetAutoscaleTemperatureRange(
            TEMP_UNIT desiredTempUnits,
            ref float rangeMin,
            ref float rangeMax)
        {
            // Forwards with IRImage_Implementation's default frame index.
            GetAutoscaleTemperatureRange(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX, desiredTempUnits, ref rangeMin, ref rangeMax);
        }

        public void GetAutoscaleTemperatureRange(
            int frameIndex,
            TEMP_UNIT desiredTempUnits,
            ref float rangeMin,
            ref float rangeMax)
        {
            // Both bounds are set to the same value, absolute zero converted from Celsius into
            // desiredTempUnits, so the range has zero width. The incoming rangeMin and rangeMax
            // are overwritten, not read. This differs from LoadFrom, which takes its autoscale
            // range from the temperature source.
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS,
                                        desiredTempUnits);

            rangeMin = (float)kABSOLUTE_ZERO;
            rangeMax = (float)kABSOLUTE_ZERO;
        }

        #endregion

        #region IRImage Members


        /// <summary>
        /// Reads 0 and ignores writes. FractionalZoom below likewise reads 1 and ignores writes.
        /// </summary>
        public float RotationAngle
        {
            get
            {
                return 0;
            }
            set
            {
                // no op
            }
        }

        /// <summary>
        /// Returns (-1, -1). LoadMarkersCollection copies these values into the lower-right corner
        /// of the full-frame marker.
        /// </summary>
        public System.Drawing.Size ModelIRSensorSize
        {
            get
            {
                return new System.Drawing.Size(-1, -1);
            }
        }

        public float FractionalZoom
        {
            get
            {
                return 1;
            }
            set
            {
            }
        }

        #endregion

        #region IRImg Severity Members

        /// <summary>
        /// Get/Set the severity rating.
        /// </summary>
        public string Severity
        {
            get { return string.Empty; }
            set { /*nop*/ }
        }

        #endregion

        #region IRImg IRImg File Members

        /// <summary>
        /// The file, still-image, multiframe-image and movie-object getters all return null.
        /// </summary>
        public IRFile_Base File
        {
            get
            {
                return null;
            }
        }

        public object StillImage
        {
            get
            {
                return null;
            }
        }

        public object MultiframeImage
        {
            get
            {
                return null;
            }
        }

        public object MovieObject
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region IRImg ImageType Members

        public ImageTypes ImageType
        {
            get
            {
                // Always reports Image2, whatever image type was passed to Load.
                return ImageTypes.Image2;
            }
        }

        #endregion

        #region IRMarkersCollection Members

        /// <summary>
        /// Five fixed slots filled by LoadMarkersCollection: 0 Centerpoint, 1 Centerbox, 2
        /// Hotpoint, 3 Coldpoint, 4 the full-frame rectangle. Slots 0 to 3 stay null if the Markers
        /// or Standard node is missing or if building that marker threw; slot 4 stays null only if
        /// one of those nodes is missing.
        /// </summary>
        private IRMarker_Implementation[] _standardMarkers = 
            new IRMarker_Implementation[5];

        /// <summary>
        /// User-defined markers in load order, followed by those added by the create methods. The
        /// index-based getters and GetUserDefinedMarkerCount read this list, and
        /// SaveMarkersCollection rebuilds the dictionary's user-defined node from it.
        /// </summary>
        private List<IRMarker_Implementation> _userDefinedMarkers =
            new List<IRMarker_Implementation>();

        /// <summary>
        /// Builds marker objects from the Markers node of _sourceData. The Standard child supplies
        /// four named markers, using defaults where an entry is missing, plus a full-frame marker.
        /// Each category under UserDefined yields user markers. A missing node is skipped without
        /// error, leaving the matching collection empty. The camera entry fetched first is used
        /// only for the default center point and center box.
        /// </summary>
        protected bool LoadMarkersCollection()
        {
            bool result = false;

            object obj = null;
            DictionaryHierarchy topNode = null;
            // Get the camera extended data for sensor size
            var cameraInfo = DictionaryBufferHelpers.GetCameraInfo(_sourceData);
            // Keys are mapped through ZipFileLoader.GetKeyFor before lookup, and the
            // marker-creation paths use the same mapping when they add entries.
            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Markers"), out obj);
            topNode = obj as DictionaryHierarchy;
            // Without a Markers node, neither standard nor user markers are created, so
            // GetStdMarker returns null for every type and the user marker count stays 0.
            if (null != topNode)
            {
                // Load the Standard Markers
                DictionaryHierarchy standardMarkersNode = null;
                topNode.TryGetValue(ZipFileLoader.GetKeyFor("Standard"), out obj);
                standardMarkersNode = obj as DictionaryHierarchy;
                // Each of the four named markers sits in its own try block, so a failure while
                // building one leaves only its slot null and the others are still created.
                if (null != standardMarkersNode)
                {
                    // Create a Center Point marker if it does not exist
                    try
                    {
                        var centerPointIdKey = ZipFileLoader.GetKeyFor("Centerpoint");
                        object markerProperties = null;
                        // When a stored entry exists, it is passed to IRMarker_Implementation.New
                        // as it stands. Only a missing entry leads to a default, and that default
                        // is not written back into the dictionary here.
                        if (!standardMarkersNode.TryGetValue(centerPointIdKey, out markerProperties))
                        {
                            // Create a Center Point marker
                            var centerpoint = CreateMarkerPoint();
                            centerpoint.markerPoint.characteristics.markerName = "Centerpoint";
                            centerpoint.markerPoint.characteristics.useImageEBT = true;
                            centerpoint.markerPoint.markerPixelIndex = new PointStructure();
                            // Halving the sensor size puts the point at the center: for a 320 x
                            // 240 sensor it lands at (160, 120).
                            centerpoint.markerPoint.markerPixelIndex.X = cameraInfo.irSensorWidth / 2;
                            centerpoint.markerPoint.markerPixelIndex.Y = cameraInfo.irSensorHeight / 2;
                            markerProperties = centerpoint.markerPoint;
                        }
                        // The standard flag true and the explicit type POINT_UNDEFINED go to the
                        // factory together with either the stored or the default properties.
                        this._standardMarkers[0] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED, markerProperties, this.ImageTemperatureSource);
                    }
                    catch (Exception)
                    {
                        // Any exception from the lookup, the default construction or the factory
                        // is swallowed here, leaving _standardMarkers[0] null.
                        ;
                    }

                    // Create a Center Rectangle marker if it does not exist
                    try
                    {
                        var centerBoxIdKey = ZipFileLoader.GetKeyFor("Centerbox");
                        object markerProperties = null;
                        if (!standardMarkersNode.TryGetValue(centerBoxIdKey, out markerProperties))
                        {
                            // Create Center Rectangle marker
                            var centerbox = CreateMarkerRectangle();
                            centerbox.markerRectangle.characteristics.markerName = "Centerbox";
                            centerbox.markerRectangle.characteristics.useImageEBT = true;
                            centerbox.markerRectangle.markerPixelIndexUL = new PointStructure();
                            centerbox.markerRectangle.markerPixelIndexLR = new PointStructure();
                            // The default box covers the middle half of the sensor in each
                            // direction. For 320 x 240, UL is (320/4, 240/4) = (80, 60) and LR is
                            // (320*3/4, 240*3/4) = (240, 180).
                            centerbox.markerRectangle.markerPixelIndexUL.X = cameraInfo.irSensorWidth / 4;
                            centerbox.markerRectangle.markerPixelIndexUL.Y = cameraInfo.irSensorHeight / 4;
                            centerbox.markerRectangle.markerPixelIndexLR.X = cameraInfo.irSensorWidth * 3 / 4;
                            centerbox.markerRectangle.markerPixelIndexLR.Y = cameraInfo.irSensorHeight * 3 / 4;
                            markerProperties = centerbox.markerRectangle;
                        }
                        var usingCenterBox = true;
                        usingCenterBox = (this.CameraInfo.IRSensorSize != this.ImageInfo.ModelIRSensorSize);
                        // Built as RECT_MIN from either the stored or the default rectangle, with
                        // any exception swallowed below just as for the center point.
                        this._standardMarkers[1] = IRMarker_Implementation.New(
                            this,
                            true,
                            IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN,
                            markerProperties,
                            this.ImageTemperatureSource);
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    // Create a Hot Point marker if it does not exist
                    try
                    {
                        var hotpointIdKey = ZipFileLoader.GetKeyFor("Hotpoint");
                        object markerProperties = null;
                        if (!standardMarkersNode.TryGetValue(hotpointIdKey, out markerProperties))
                        {
                            // Create a Hot Point marker
                            var hotpoint = CreateMarkerPoint();
                            hotpoint.markerPoint.characteristics.markerName = "Hotpoint";
                            hotpoint.markerPoint.characteristics.useImageEBT = true;
                            hotpoint.markerPoint.markerPixelIndex = new PointStructure();
                            // The default hot point starts at (-1, -1), outside every sensor
                            // pixel, rather than at a fixed pixel; the default cold point below
                            // does the same.
                            hotpoint.markerPoint.markerPixelIndex.X = -1;
                            hotpoint.markerPoint.markerPixelIndex.Y = -1;
                            markerProperties = hotpoint.markerPoint;
                        }
                        this._standardMarkers[2] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX, markerProperties, this.ImageTemperatureSource);
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    // Create a Cold Point marker if it does not exist
                    try
                    {
                        var coldpointIdKey = ZipFileLoader.GetKeyFor("Coldpoint");
                        object markerProperties = null;
                        if (!standardMarkersNode.TryGetValue(coldpointIdKey, out markerProperties))
                        {
                            // Create a Cold Point marker
                            var coldpoint = CreateMarkerPoint();
                            coldpoint.markerPoint.characteristics.markerName = "Coldpoint";
                            coldpoint.markerPoint.characteristics.useImageEBT = true;
                            coldpoint.markerPoint.markerPixelIndex = new PointStructure();
                            coldpoint.markerPoint.markerPixelIndex.X = -1;
                            coldpoint.markerPoint.markerPixelIndex.Y = -1;
                            markerProperties = coldpoint.markerPoint;
                        }
                        this._standardMarkers[3] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN, markerProperties, this.ImageTemperatureSource);
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    // Create a Full Frame marker (always created since the properties are static)
                    var fullFrame = new USER_DEFINED_MARKER_RECTANGLE();
                    // Unlike the four named markers, this one is rebuilt on every load from fixed
                    // values and is never read from the dictionary. It is disabled, uses the image
                    // EBT, and carries emissivity 0 and transmission 1.
                    fullFrame.characteristics = new MARKER_COMMON_CHARACTERISTICS();
                    fullFrame.characteristics.markerEnabledFlag = false;
                    fullFrame.characteristics.markerEmissivity = 0.00F;
                    fullFrame.characteristics.useImageEBT = true;
                    fullFrame.characteristics.markerTransmission = 1.00F;
                    fullFrame.markerPixelIndexUL = new PointStructure();
                    fullFrame.markerPixelIndexLR = new PointStructure();
                    fullFrame.markerPixelIndexUL.X = fullFrame.markerPixelIndexUL.Y = 0;
                    // The lower-right corner comes from ModelIRSensorSize, which returns (-1, -1)
                    // here, so the frame rectangle runs from (0, 0) to (-1, -1).
                    fullFrame.markerPixelIndexLR.X = this.ModelIRSensorSize.Width;
                    fullFrame.markerPixelIndexLR.Y = this.ModelIRSensorSize.Height;
                    // This call is not inside a try block, so an exception here ends
                    // LoadMarkersCollection and propagates out of LoadFrom and Load.
                    this._standardMarkers[4] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX, fullFrame, this.ImageTemperatureSource);
                }

                // Load the User-defined Markers
                DictionaryHierarchy userDefinedMarkersNode = null;
                topNode.TryGetValue(ZipFileLoader.GetKeyFor("UserDefined"), out obj);
                userDefinedMarkersNode = obj as DictionaryHierarchy;
                if (null != userDefinedMarkersNode)
                {
                    // Two levels: each key of UserDefined names a category dictionary, and each
                    // key inside a category is a marker id whose value holds that marker's
                    // properties.
                    foreach (string categoryKey in userDefinedMarkersNode.Keys)
                    {
                        DictionaryHierarchy category = userDefinedMarkersNode[categoryKey] as DictionaryHierarchy;
                        foreach (string markerIdKey in category.Keys)
                        {
                            // User markers are created with the standard flag false and the type
                            // -1 instead of a named type, so only the stored properties describe
                            // them.
                            IRMarker_Implementation marker = IRMarker_Implementation.New(this, false, (IR_MARKER_TYPE)(-1), category[markerIdKey], this.ImageTemperatureSource);
                            // A null result from the factory is dropped. The entry then does not
                            // appear in the list, but it remains in the dictionary.
                            if (null != marker) this._userDefinedMarkers.Add(marker);
                        }
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Writes the in-memory markers back into _sourceData. The four named standard markers
        /// replace their entries under Standard, and a fresh dictionary rebuilt from the list
        /// replaces the user-defined node, so markers removed from the list disappear from the
        /// data. The full-frame marker is not written; LoadMarkersCollection recreates it from
        /// fixed values on every load. Nothing happens when the Markers node is absent, and the
        /// result is true either way.
        /// </summary>
        protected bool SaveMarkersCollection()
        {
            bool result = true;
            object obj = null;
            DictionaryHierarchy topNode = null;
            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Markers"), out obj);
            topNode = obj as DictionaryHierarchy;
            if (null != topNode)
            {
                // Save the Standard Markers
                DictionaryHierarchy standardMarkersNode = null;
                topNode.TryGetValue(ZipFileLoader.GetKeyFor("Standard"), out obj);
                standardMarkersNode = obj as DictionaryHierarchy;
                if (null != standardMarkersNode)
                {
                    // PrepareForSerialization runs on each standard marker before its State is
                    // read, including the full-frame marker, which is not stored.
                    foreach (IRMarker_Implementation marker in this._standardMarkers) marker.PrepareForSerialization();
                    standardMarkersNode[ZipFileLoader.GetKeyFor("Centerpoint")] = this._standardMarkers[0].State;
                    standardMarkersNode[ZipFileLoader.GetKeyFor("Centerbox")] = this._standardMarkers[1].State;
                    standardMarkersNode[ZipFileLoader.GetKeyFor("Hotpoint")] = this._standardMarkers[2].State;
                    standardMarkersNode[ZipFileLoader.GetKeyFor("Coldpoint")] = this._standardMarkers[3].State;
                }

                // Save the User-defined Markers
                DictionaryHierarchy userDefinedMarkersNode = new DictionaryHierarchy();
                // Only markers whose State is a USER_DEFINED_MARKER_WRAPPER are written; any other
                // state is skipped.
                foreach (IRMarker_Implementation marker in this._userDefinedMarkers)
                {
                    marker.PrepareForSerialization();
                    USER_DEFINED_MARKER_WRAPPER markerState = marker.State as USER_DEFINED_MARKER_WRAPPER;
                    if (null != markerState)
                    {
                        // Markers are grouped by GetMarkerGroupName, and a category dictionary is
                        // created the first time its group appears. The id key comes from the
                        // marker's characteristics, so two markers with the same id in one group
                        // leave only the later one.
                        string groupKey = GProtoHelpers.GetMarkerGroupName(markerState);
                        DictionaryHierarchy category = null;
                        object obj2 = null;
                        userDefinedMarkersNode.TryGetValue(groupKey, out obj2);
                        if (null == obj2)
                        {
                            category = new DictionaryHierarchy();
                            userDefinedMarkersNode[groupKey] = category;
                        }
                        else
                        {
                            category = obj2 as DictionaryHierarchy;
                        }
                        string idKey = GProtoHelpers.GetMarkerIDKey(GProtoHelpers.GetMarkerCharacteristics(markerState));
                        // The unwrapped marker, not the wrapper, is the value stored under the id
                        // key.
                        category[idKey] = GProtoHelpers.UnwrapMarker(markerState);
                    }
                }
                // Stored under the literal key "UserDefined" rather than a key from
                // ZipFileLoader.GetKeyFor, replacing whatever that entry held.
                topNode["UserDefined"] = userDefinedMarkersNode;
            }

            return result;
        }

        /// <summary>
        /// The enum's integer value indexes the five-slot array directly. Values of 5 or more
        /// return null, as does a slot left empty during loading.
        /// </summary>
        public IRMarker GetStdMarker(IR_MARKER_TYPE stdMarkerType)
        {
            IRMarker result = null;
            if (this._standardMarkers.Length > (int)stdMarkerType)
            {
                result = this._standardMarkers[(int)stdMarkerType];
            }
            return result;
        }

        /// <summary>
        /// The type argument is ignored, and the count of all user-defined markers is returned.
        /// </summary>
        public int GetMarkerCount(IR_MARKER_TYPE userDefinedMarkerType)
        {
            return (this._userDefinedMarkers.Count);
        }

        /// <summary>
        /// The point, rectangle, ellipse, polygon and line getters by index all return null. Stored
        /// markers are reached through GetUserDefinedMarkerByIndex or GetMarkerByIndex.
        /// </summary>
        public IRMarker GetPointMarkerByIndex(int pointMarkerIndex)
        {
            return null;
        }

        public int GetUserDefinedMarkerCount()
        {
            return this._userDefinedMarkers != null ? this._userDefinedMarkers.Count : 0;
        }

        /// <summary>
        /// A negative or too-large index returns null rather than throwing.
        /// </summary>
        public IRMarker GetUserDefinedMarkerByIndex(int markerIndex)
        {
            IRMarker result = null;
            if (this._userDefinedMarkers != null && markerIndex >= 0 && this._userDefinedMarkers.Count > markerIndex)
            {
                result = this._userDefinedMarkers[markerIndex];
            }
            return result;
        }

        public IRMarker GetRectangleMarkerByIndex(int markerIndex)
        {
            return null;
        }

        /// <summary>
        /// This creation entry point creates nothing and returns null. The methods in the next
        /// region are the ones that add markers.
        /// </summary>
        public IRMarker CreateMarker(
            IR_MARKER_TYPE userDefinedMarkerType,
            ref System.Drawing.Rectangle markerLocation,
            String markerName,
            bool visible,
            bool sensorLocation)
        {
            return null;
        }

        /// <summary>
        /// A parameter of any other type casts to null, and List.Remove(null) only returns false,
        /// so nothing is removed. The marker leaves the list only; its dictionary entry stays until
        /// SaveMarkersCollection rebuilds the user-defined node.
        /// </summary>
        public void DeleteMarker(IRMarker markerParam)
        {
            try
            {
                IRMarker_Implementation marker2Del = markerParam as IRMarker_Implementation;

                this._userDefinedMarkers.Remove(marker2Del);
            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// Returns -1 and deletes nothing, for any type.
        /// </summary>
        public int DeleteSpecifiedMarkers(IR_MARKER_TYPE typeOfMarkersToDelete)
        {
            return -1;
        }
        #endregion

        #region IRMarkersCollection2 Members
        /// <summary>
        /// Stored as the showRadiometricAnnotations flag of frame 0's image info in _sourceData
        /// rather than in a field here, so each read reflects whatever the dictionary holds at that
        /// moment.
        /// </summary>
        public bool MarkersVisible
        {
            get
            {
                return DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, this._sourceData).basicPresentationFlags.showRadiometricAnnotations;
            }
            set
            {
                DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, this._sourceData).basicPresentationFlags.showRadiometricAnnotations = value;
            }
        }

        /// <summary>
        /// markerType is ignored. The index addresses the user-defined list, so the same index
        /// returns the same marker whatever type is passed.
        /// </summary>
        public IRMarker2 GetMarkerByIndex(
            IR_MARKER_TYPE markerType,
            int markerIndex)
        {
            if (markerIndex >= 0 && markerIndex < this._userDefinedMarkers.Count)
            {
                return this._userDefinedMarkers[markerIndex];
            }

            return null;
        }

        /// <summary>
        /// Builds the protobuf wrapper for a point, rectangle or ellipse, sets its name and
        /// visibility, and stores it in the UserDefined node of _sourceData. Only if that store
        /// succeeds is it wrapped in a marker object and appended to the list; otherwise null is
        /// returned. The sensorLocation flag is not used.
        /// </summary>
        public IRMarker2 CreatePointRectEllipseMarker(
            IR_MARKER_TYPE markerType,
            System.Drawing.Rectangle markerLocation,
            string markerName,
            bool visible,
            bool sensorLocation)
        {
            IRMarker2 result = null;

            USER_DEFINED_MARKER_WRAPPER markerObject = null;
            MARKER_COMMON_CHARACTERISTICS markerCharacteristics = null;
            switch (markerType)
            {
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_USER:
                    markerObject = CreateMarkerPoint();
                    // A point marker takes the integer center of markerLocation: X=10, Y=20,
                    // Width=5, Height=6 gives (10+5/2, 20+6/2) = (12, 23).
                    markerObject.markerPoint.markerPixelIndex.X = markerLocation.X + markerLocation.Width / 2;
                    markerObject.markerPoint.markerPixelIndex.Y = markerLocation.Y + markerLocation.Height / 2; 
                    markerCharacteristics = markerObject.markerPoint.characteristics;
                    break;

                case IR_MARKER_TYPE.MARKER_TYPE_RECT_USER:
                    markerObject = CreateMarkerRectangle();
                    // Right and Bottom are X+Width and Y+Height, so a rectangle at (10, 20) of
                    // size 5 x 6 stores UL (10, 20) and LR (15, 26). The ellipse case below uses
                    // the same corners.
                    markerObject.markerRectangle.markerPixelIndexUL.X = markerLocation.Left;
                    markerObject.markerRectangle.markerPixelIndexUL.Y = markerLocation.Top;
                    markerObject.markerRectangle.markerPixelIndexLR.X = markerLocation.Right;
                    markerObject.markerRectangle.markerPixelIndexLR.Y = markerLocation.Bottom;
                    markerCharacteristics = markerObject.markerRectangle.characteristics;
                    break;

                case IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER:
                    markerObject = CreateMarkerEllipse();
                    markerObject.markerEllipse.markerPixelIndexUL.X = markerLocation.Left;
                    markerObject.markerEllipse.markerPixelIndexUL.Y = markerLocation.Top;
                    markerObject.markerEllipse.markerPixelIndexLR.X = markerLocation.Right;
                    markerObject.markerEllipse.markerPixelIndexLR.Y = markerLocation.Bottom;
                    markerCharacteristics = markerObject.markerEllipse.characteristics;
                    break;
            }

            // For any other markerType no wrapper is built and both locals stay null, so no name
            // or visibility is applied.
            if (null != markerCharacteristics)
            {
                markerCharacteristics.markerName = markerName;
                markerCharacteristics.markerEnabledFlag = visible;
            }

            // The id key comes from the characteristics just filled in, and it is also the key
            // under which the dictionary entry is stored.
            string idString = GProtoHelpers.GetMarkerIDKey(markerCharacteristics);
            if (this.AddUserDefinedMarkerToImageState(idString, markerObject) == true)
            {
                // The wrapper object stored in the dictionary is the one passed to the factory.
                IRMarker_Implementation newMarker = IRMarker_Implementation.New(this, false, (IR_MARKER_TYPE)(-1), markerObject, this.ImageTemperatureSource);
                this._userDefinedMarkers.Add(newMarker);
                result = newMarker;
            }

            return result;
        }

        /// <summary>
        /// Follows the same steps as CreatePointRectEllipseMarker, but for a line: the start and
        /// finish pixels are copied from the two points, and sensorLocation is not used.
        /// </summary>
        public IRMarker2 CreateLineMarker(
            System.Drawing.Point lineStart,
            System.Drawing.Point lineEnd,
            string markerName,
            bool visible,
            bool sensorLocation)
        {
            IRMarker2 result = null;

            USER_DEFINED_MARKER_WRAPPER markerObject = CreateMarkerLine();
            markerObject.markerLine.characteristics.markerName = markerName;
            markerObject.markerLine.characteristics.markerEnabledFlag = visible;
            markerObject.markerLine.markerPixelIndexStart.X = lineStart.X;
            markerObject.markerLine.markerPixelIndexStart.Y = lineStart.Y;
            markerObject.markerLine.markerPixelIndexFinish.X = lineEnd.X;
            markerObject.markerLine.markerPixelIndexFinish.Y = lineEnd.Y;

            string idString = GProtoHelpers.GetMarkerIDKey(markerObject.markerLine.characteristics);
            if (this.AddUserDefinedMarkerToImageState(idString, markerObject) == true)
            {
                IRMarker_Implementation newMarker = IRMarker_Implementation.New(this, false, (IR_MARKER_TYPE)(-1), markerObject, this.ImageTemperatureSource);
                this._userDefinedMarkers.Add(newMarker);
                result = newMarker;
            }

            return result;
        }

        /// <summary>
        /// Follows the same steps for a polygon, copying the points in order. An empty array gives
        /// a polygon with no vertices, and a null array throws when its Length is read.
        /// </summary>
        public IRMarker2 CreatePolygonMarker(
            System.Drawing.Point[] polygonPoints,
            string markerName,
            bool visible,
            bool sensorLocation)
        {
            IRMarker2 result = null;

            USER_DEFINED_MARKER_WRAPPER markerObject = CreateMarkerPolygon();
            markerObject.markerPolygon.characteristics.markerName = markerName;
            markerObject.markerPolygon.characteristics.markerEnabledFlag = visible;
            // The six seed points that CreateMarkerPolygon adds are replaced by the caller's
            // points.
            markerObject.markerPolygon.markerPixelXIndices.Clear();
            for (int i = 0; i < polygonPoints.Length; i++)
            {
                PointStructure ps = new PointStructure();
                ps.X = polygonPoints[i].X;
                ps.Y = polygonPoints[i].Y;
                markerObject.markerPolygon.markerPixelXIndices.Add(ps);
            }

            string idString = GProtoHelpers.GetMarkerIDKey(markerObject.markerPolygon.characteristics);
            if (this.AddUserDefinedMarkerToImageState(idString, markerObject) == true)
            {
                IRMarker_Implementation newMarker = IRMarker_Implementation.New(this, false, (IR_MARKER_TYPE)(-1), markerObject, this.ImageTemperatureSource);
                this._userDefinedMarkers.Add(newMarker);
                result = newMarker;
            }

            return result;
        }

        /// <summary>
        /// Add a user-defined marker to the _sourceData collection.
        /// </summary>
        private bool AddUserDefinedMarkerToImageState(string idString, object marker)
        {
            // Is it a protocol buffer marker?
            bool result = false;
            // Returns false and changes nothing when marker is not a ProtoBuf.IExtensible, which
            // includes null. A missing Markers entry makes the indexer below throw
            // KeyNotFoundException rather than return false.
            object obj = null;
            ProtoBuf.IExtensible protoType = marker as ProtoBuf.IExtensible;
            if (null != protoType)
            {
                obj = _sourceData[ZipFileLoader.GetKeyFor("Markers")];
                DictionaryHierarchy topNode = obj as DictionaryHierarchy;
                if (null != topNode)
                {
                    topNode.TryGetValue(ZipFileLoader.GetKeyFor("UserDefined"), out obj);
                    // The UserDefined node is created on demand under the mapped key, so the first
                    // user marker can be added even when the data has no such node.
                    if (null == obj)
                    {
                        obj = new DictionaryHierarchy();
                        topNode[ZipFileLoader.GetKeyFor("UserDefined")] = obj;
                    }
                    DictionaryHierarchy userDefinedMarkersNode = obj as DictionaryHierarchy;
                    if (null != userDefinedMarkersNode)
                    {
                        // The marker is cast to USER_DEFINED_MARKER_WRAPPER to get its group name,
                        // and that group's category dictionary is created the first time it is
                        // needed.
                        string categoryKey = GProtoHelpers.GetMarkerGroupName(marker as USER_DEFINED_MARKER_WRAPPER);
                        DictionaryHierarchy category = null;
                        object obj2 = null;
                        userDefinedMarkersNode.TryGetValue(categoryKey, out obj2);
                        if (null == obj2)
                        {
                            category = new DictionaryHierarchy();
                            userDefinedMarkersNode[categoryKey] = category;
                        }
                        else
                        {
                            category = obj2 as DictionaryHierarchy;
                        }
                        // An existing entry with the same id is overwritten; result becomes true
                        // once the marker is in place.
                        category[idString] = marker;
                        result = true;
                    }
                }
            }

            return result;
        }

        public IRMarker GetEllipseMarkerByIndex(int markerIndex)
        {
            return null;
        }

        public IRMarker GetPolygonMarkerByIndex(int markerIndex)
        {
            return null;
        }

        public IRMarker GetLineMarkerByIndex(int markerIndex)
        {
            return null;
        }

        /// <summary>
        /// Computes nothing and returns -1, leaving resultsArray as passed.
        /// </summary>
        public int GetMarkerStatistics(IRMarker[] markerList,
                                       MarkerStatisticType[] statsTypes,
                                       int frameSkipCount,
                                       float[][] resultsArray)
        {
            return -1;
        }

        /// <summary>
        /// Clears the cached statistics of all five standard markers for the given frame and always
        /// returns true.
        /// </summary>
        private bool ClearStandardMarkerStatisticsCache(int frameIndex)
        {
            foreach (var marker in this._standardMarkers)
            {
                marker.ClearMarkerStatisticsCache(frameIndex);
            }
            return true;
        }

        /// <summary>
        /// Defaults shared by every new marker: a fresh GUID string as the unique id, image EBT on,
        /// enabled, and an empty name that the create methods overwrite.
        /// </summary>
        private static MARKER_COMMON_CHARACTERISTICS CreateMarkerCharacteristics()
        {
            return new MARKER_COMMON_CHARACTERISTICS()
            {
                uniqueIDString = System.Guid.NewGuid().ToString(),
                useImageEBT = true,
                markerEnabledFlag = true,
                markerName = ""
            };
        }

        /// <summary>
        /// Each of these factories sets only its own shape on the wrapper and allocates every point
        /// structure, so callers can assign coordinates without null checks.
        /// </summary>
        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerPoint()
        {
            var markerObject = new USER_DEFINED_MARKER_WRAPPER();
            markerObject.markerPoint = new USER_DEFINED_MARKER_POINT();
            markerObject.markerPoint.markerPixelIndex = new PointStructure();
            markerObject.markerPoint.characteristics = CreateMarkerCharacteristics();
            return markerObject;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerRectangle()
        {
            var markerObject = new USER_DEFINED_MARKER_WRAPPER();
            markerObject.markerRectangle = new USER_DEFINED_MARKER_RECTANGLE();
            markerObject.markerRectangle.markerPixelIndexUL = new PointStructure();
            markerObject.markerRectangle.markerPixelIndexLR = new PointStructure();
            markerObject.markerRectangle.characteristics = CreateMarkerCharacteristics();
            return markerObject;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerEllipse()
        {
            var markerObject = new USER_DEFINED_MARKER_WRAPPER();
            markerObject.markerEllipse = new USER_DEFINED_MARKER_POINT_ELLIPSE();
            markerObject.markerEllipse.markerPixelIndexUL = new PointStructure();
            markerObject.markerEllipse.markerPixelIndexLR = new PointStructure();
            markerObject.markerEllipse.characteristics = CreateMarkerCharacteristics();
            return markerObject;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerLine()
        {
            var markerObject = new USER_DEFINED_MARKER_WRAPPER();
            markerObject.markerLine = new USER_DEFINED_MARKER_POINT_LINE();
            markerObject.markerLine.markerPixelIndexStart = new PointStructure();
            markerObject.markerLine.markerPixelIndexFinish = new PointStructure();
            markerObject.markerLine.characteristics = CreateMarkerCharacteristics();
            return markerObject;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerPolygon()
        {
            var markerObject = new USER_DEFINED_MARKER_WRAPPER();
            markerObject.markerPolygon = new USER_DEFINED_MARKER_POINT_POLYGON();
            // Six seed points along a diagonal: (0,0), (10,10) and so on up to (50,50).
            for (int i = 0; i < 6; i++)
            {
                var pt = new PointStructure();
                pt.X = i * 10;
                pt.Y = i * 10;
                markerObject.markerPolygon.markerPixelXIndices.Add(pt);
            }
            markerObject.markerPolygon.characteristics = CreateMarkerCharacteristics();
            return markerObject;
        }
        #endregion
        #region IRImg2 Temperature Access Members

        /// <summary>
        /// Like the other map methods, returns no data block. average is absolute zero in
        /// desiredTempUnits, stdDev and both indexes are 0, and null is returned whether doubles
        /// are requested or not. The overloads below do the same for any frame, EBT values or
        /// picture-in-picture flag.
        /// </summary>
        public IDisposableDataBlock GetTempMapOfIRSensor2(
            bool tempsInDoubles,
            System.Drawing.Rectangle rectOnSensor,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS,
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            stdDev = 0;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        // with average, stdDev, minTempArrayIndex, maxTempArrayIndex
        public IDisposableDataBlock GetTempMapOfIRSensor2Ex(
            bool tempsInDoubles,
            System.Drawing.Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS,
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            stdDev = 0;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        public IDisposableDataBlock GetTempMapOfIRSensor2(
            int frameIndex,
            bool tempsInDoubles,
            System.Drawing.Rectangle rectOnSensor,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS,
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            stdDev = 0;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        // with average, stdDev, minTempArrayIndex, maxTempArrayIndex
        public IDisposableDataBlock GetTempMapOfIRSensor2Ex(
            int frameIndex,
            bool tempsInDoubles,
            System.Drawing.Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS, 
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            stdDev = 0;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        public IDisposableDataBlock GetTempMapOfIRSensor3Ex(
            bool tempsInDoubles,
            bool getPIPScaledData,
            System.Drawing.Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS,
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            stdDev = 0;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        public IDisposableDataBlock GetTempMapOfIRSensor3Ex(
            int frameIndex,
            bool tempsInDoubles,
            bool getPIPScaledData,
            System.Drawing.Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex)
        {
            double kABSOLUTE_ZERO = TemperatureMath.ConvertTemperatureUnits(
                                        IRMarkerBase.kABSOLUTE_ZERO,
                                        TEMP_UNIT.CELSIUS, 
                                        desiredTempUnits);
            average = kABSOLUTE_ZERO;
            stdDev = 0;
            minTempArrayIndex = maxTempArrayIndex = 0;
            return null;
        }

        /// <summary>
        /// Returns null for any frame, rectangle, emissivity or background temperature, just as the
        /// overload without a frame index does.
        /// </summary>
        public IDisposableDataBlock GetColorMapOfIRSensor3Ex(
            int frameIndex,
            bool getPIPScaledData,
            System.Drawing.Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius)
        {
            return null;
        }
        #endregion
    }
}
