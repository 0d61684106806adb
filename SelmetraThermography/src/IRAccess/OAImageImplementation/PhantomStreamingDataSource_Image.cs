/*
 * Exposes a dictionary of already loaded source data through the full set of IR image interfaces
 * for a streaming real-time source. Load creates the object, and LoadFrom builds the palette, EBT
 * block, energy source, temperature source and color engine from the shared _sourceData
 * dictionary. LoadFrom then builds the marker objects and, when the palette is in autoscale mode,
 * sets its range from frame 0. Many rendering, point-mapping and per-pixel temperature members
 * return fixed placeholders: null, (-1,-1) sizes, or absolute zero converted into the requested
 * unit. Markers live in two places: as IRMarker_Implementation objects in _standardMarkers and
 * _userDefinedMarkers, and as protocol-buffer entries under the "Markers" key of _sourceData. The
 * Create*Marker methods write into that dictionary directly, and SaveMarkersCollection rewrites it
 * from the live objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
	//
	// This class is a direct binding to the overall IR Image Object.
	//

	//
	// Derived from IRLoadable, IRImg
	//
	public class PhantomStreamingDataSource_Image : IRImg, IRLoadable, IDisposable, IRImageCommonAttributes, IRImageRenderingInfo, EmissivityBGTempTransmission, MarkersCollection, ISimpleMarkerCollection, CalibrationInfo, IRImageInfo, SensorTemperatureAccess
	{
		// Internal members
		private CalibrationInfo					_calInfo = null;
		/// <summary>
		/// Built on first read of CameraInfo from the camera-info block in _sourceData, then
		/// cached.
		/// </summary>
		private IRCameraInfo_Implementation		_cameraInfo = null;
		/// <summary>
		/// Set by LoadFrom and passed to the energy and temperature source factories; the ImageType
		/// property does not report it.
		/// </summary>
		private ImageTypes						_imageType;
		private ImageSourceDescriptor			_sourceDescriptor = null;
		/// <summary>
		/// Dispose disposes this through IDisposable when it is non-null.
		/// </summary>
		private IRFileEx						_fileObject = null;				// Contains a handle of the open file
		/// <summary>
		/// Shared state for the whole object. LoadFrom passes it by ref to several factories, so a
		/// factory may replace the dictionary this field refers to. Every later lookup of
		/// calibration, camera info, markers and presentation flags reads the current reference.
		/// </summary>
		private Dictionary<string, object>		_sourceData = null;
		private ImageEnergySource				_imageEnergySource = null;
		private ImageTemperatureSource			_imageTemperatureSource = null;
		private Movie_Implementation			_movie = null;
		private ColorEngine_Implementation		_colorEngine = null;
        private IRPalette						_palette = null;
        private EBT_Implementation				_ebtInfo = null;
		private ReferenceImages_Implementation	_referenceImages = null;
		/// <summary>
		/// Indexed by (int)IR_MARKER_TYPE. LoadMarkersCollection fills the POINT_UNDEFINED,
		/// RECT_MIN, POINT_MAX, POINT_MIN and RECT_MAX slots. A slot stays null when the "Markers"
		/// or "Standard" dictionary is absent or when that slot's try block throws.
		/// </summary>
		private IRMarker_Implementation[]		_standardMarkers = new IRMarker_Implementation[5];
		/// <summary>
		/// Live user-defined markers, in creation or load order; the index-based getters read
		/// positions in this list.
		/// </summary>
		private List<IRMarker_Implementation>	_userDefinedMarkers = new List<IRMarker_Implementation>();

		int					currentFrameIndex = 0;
		private Dictionary<string, string> _privateProperties = null;

		/// <summary>
		/// Frame used by LoadFrom for the autoscale min/max and by MarkersVisible for the
		/// image-info lookup. Some overloads below use
		/// IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX instead.
		/// </summary>
		public static int DEFAULT_SINGLE_FRAME_INDEX = 0;	// This will not change...
		
		// Constructors
		public PhantomStreamingDataSource_Image()
			: base()
		{
		}

		/// <summary>
		/// Returns null when sourceData is null; otherwise it builds a descriptor from filename and
		/// openFlags and loads a new object from it. The bool from LoadFrom is not checked, so a
		/// failure there reaches the caller as an exception rather than as a null result.
		/// </summary>
		static public PhantomStreamingDataSource_Image Load(ImageTypes imageType, string filename, int openFlags, Dictionary<string, object> sourceData)
		{
			PhantomStreamingDataSource_Image					irImage = null;

			if (sourceData != null)
			{
				ImageSourceDescriptor							sourceDescriptor;
			
				if ((sourceDescriptor = new ImageSourceDescriptor(filename, openFlags)) != null)
				{
					irImage = new PhantomStreamingDataSource_Image();
					irImage.LoadFrom(imageType, sourceDescriptor, sourceData);
				}
			}
			return irImage;
		}
		
        /// <summary>
        /// The order of steps matters. _sourceData must be set before the palette is built, because
        /// reading CalInfo loads calibration lazily from it. The color engine needs the energy
        /// source, the temperature source and the palette, so it comes after all three. Markers are
        /// loaded after the temperature source because every marker is constructed with it. The
        /// method returns true on every path that completes.
        /// </summary>
        protected bool LoadFrom(ImageTypes imageType, ImageSourceDescriptor sourceDescriptor, Dictionary<string, object> sourceData)
		{
			// First, cache information obtained from the parameters
			_imageType = imageType;
			_sourceDescriptor = sourceDescriptor;			
			_sourceData = sourceData;
			
			// Then, read more complex underlying objects
			_ebtInfo = EBT_Implementation.New(ref _sourceData);
			// Reading this.CalInfo here is also what fills _calInfo, which the calibration getters
			// below read directly.
			IRPalette_Implementation irPalette = IRPalette_Implementation.New(ref _sourceData, this.CalInfo);
			_palette = irPalette;

			// Get the Energy Source object
			ImageEnergySource_Phantom_Realtime.New(ImageTypes.StreamingRealtime, null, ref _sourceData);
			// This object is passed to the factory, and the result becomes the energy source that
			// the temperature source and color engine wrap.
			_imageEnergySource = ImageEnergySource_Factory.New(sourceDescriptor.FullPath, _imageType, ref _sourceData, null, this);

			// Get the Temperature-Source for the EnergySource object
			_imageTemperatureSource = ImageTemperatureSource_Factory.New(imageType, _imageEnergySource, ref _sourceData);
			// Get the Color-Engine for the EnergySource object
			_colorEngine = ColorEngine_Implementation.New(_imageEnergySource, _imageTemperatureSource, this.Palette, ref _sourceData);
            // Operating CE is provided to the palette as well (mostly for Autoscaling functionality)
            irPalette.OperatingColorEngine = _colorEngine;

			// Get markers in the image...
			LoadMarkersCollection();

			// Autoscale copies frame 0's measured extremes into the palette range. For example, a
			// GetMinMax result of 21.5 and 38.0 sets the low boundary to 21.5 and the high
			// boundary to 38.0 before any rendering happens.
			if (_palette.Settings.AutoscaleMode)
			{
				float		minTemp, maxTemp;
				_imageTemperatureSource.GetMinMax(DEFAULT_SINGLE_FRAME_INDEX, out minTemp, out maxTemp);
				_palette.Settings.TempRange.SetLowBoundaryTemp(minTemp);
				_palette.Settings.TempRange.SetHighBoundaryTemp(maxTemp);
			}

			// Get the reference images list
			_referenceImages = ReferenceImages_Implementation.New(_sourceData);

			// All done, life belongs to this object now
			return true;
		}

		#region IRLoadable accessors

		/// <summary>
		/// The four calibration getters read the _calInfo field, not the lazy CalInfo property.
		/// They rely on LoadFrom having read CalInfo while building the palette; on an object never
		/// loaded they throw NullReferenceException.
		/// </summary>
		public double GetCalibrationRangeMinTemp(TEMP_UNIT desiredTempUnits)
		{
			return _calInfo.GetCalibrationRangeMinTemp(desiredTempUnits);
		}

		public double GetCalibrationRangeMaxTemp(TEMP_UNIT desiredTempUnits)
		{
			return _calInfo.GetCalibrationRangeMaxTemp(desiredTempUnits);
		}

		public double GetDisplayRangeMinTemp(TEMP_UNIT desiredTempUnits)
		{
			return _calInfo.GetDisplayRangeMinTemp(desiredTempUnits);
		}

		public double GetDisplayRangeMaxTemp(TEMP_UNIT desiredTempUnits)
		{
			return _calInfo.GetDisplayRangeMaxTemp(desiredTempUnits);
		}
			
		/// <summary>
		/// Background extremes are answered with the display range. For example,
		/// GetBackgroundTemp_Max(unit) returns the same value as GetDisplayRangeMaxTemp(unit).
		/// </summary>
		public double GetBackgroundTemp_Min(TEMP_UNIT desiredTempUnits)
		{
			return GetDisplayRangeMinTemp(desiredTempUnits);
		}

		public double GetBackgroundTemp_Max(TEMP_UNIT desiredTempUnits)
		{
			return GetDisplayRangeMaxTemp(desiredTempUnits);
		}

		// From IRImageCommonAttributes
		public EmissivityBGTempTransmission EBT
		{
			// This class implements the EBT interface itself, so the property returns the object
			// as that interface; the calls forward to _ebtInfo.
			get
			{
				return (EmissivityBGTempTransmission)this;
			}
		}

		// From IRImageCommonAttributes
		public MarkersCollection Markers
		{
			// Returns this object viewed as its own marker collection.
			get
			{
				return (MarkersCollection)this;
			}
		}


		/// <summary>
		/// Lazy: the first read pulls the calibration block out of _sourceData, and later reads
		/// return the cached object. When GetCalibrationData yields null, each read tries again.
		/// </summary>
		public CalibrationInfo CalInfo
		{
			get
			{
				if (_calInfo == null)
				{
					_calInfo = DictionaryBufferHelpers.GetCalibrationData(_sourceData);
				}
				return this._calInfo;
			}
		}


		/// <summary>
		/// Returns this object viewed as its own IRImageInfo.
		/// </summary>
		public IRImageInfo ImageInfo
		{
			get
			{
				return (IRImageInfo)this;
			}
		}

		// From IRImageCommonAttributes
		public IRCameraInfo CameraInfo
		{
			get
			{
				if (_cameraInfo == null)
				{
					// The wrapper receives this object as its owner, together with the camera-info
					// block from the dictionary.
					_cameraInfo = IRCameraInfo_Implementation.New(DictionaryBufferHelpers.GetCameraInfo(_sourceData), this);
				}
				return _cameraInfo;
			}
		}


		/// <summary>
		/// The `as` cast yields this object when its type implements IRMovie, and null otherwise;
		/// it never returns _movie.
		/// </summary>
		public IRMovie Movie
		{
			get
			{
				return this as IRMovie;
			}
		}
		
		public IRPalette Palette
		{
			get
			{
				return this._palette;
			}
		}

		public DateTime Timestamp
		{
			// DateTime.MinValue stands for no timestamp on this source.
			get 
			{
				return DateTime.MinValue;
			}
		}
		
		/// <summary>
		/// Temperature unit used as the default when getting/setting temperature info without giving explicit unit spec
		/// </summary>
		public TEMP_UNIT TempUnits
		{
			// The unit is fixed at Celsius; the setter accepts a value and discards it.
			get 
			{
				return TEMP_UNIT.CELSIUS;
			}
			set
			{
			}
		}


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

		/// <summary>
		/// Always null, and assignments are ignored.
		/// </summary>
		public Bitmap ThumbnailSourceControlImage
		{
			get
			{
				return null;
			}
			
			set
			{
			}
		}


		// From IRImageRenderingInfo
		public bool PIPMode
		{
			// Fixed non-PIP rendering; assignments are ignored. This is consistent with
			// IsPIPModeSupported being false and IsFSModeRequired being true.
			get
			{
				return false;
			}

			set
			{
			}
		}

		// From IRImageRenderingInfo
		public int BlendingLevel
		{
			// Reports a fixed level of 255; assignments are ignored.
			get
			{
				return 255;
			}
			set
			{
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

		public bool IsFSModeRequired
		{
			get
			{
				return true;
			}
		}

        /// <summary>
        /// Neither sensor field-of-view is available, so both getters return null.
        /// </summary>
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
		/// A size of (-1,-1) marks a dimension this object cannot report. GetPIPAreaSize,
		/// FSModeFOVWindowSize and ModelIRSensorSize use the same value, so callers should check
		/// for negatives before using these as pixel counts.
		/// </summary>
		public Size IRBitmapSize
		{
			get
			{
				return new Size(-1, -1);
			}
		}

		public Size FSModeFOVWindowSize
		{
			get
			{
                return new Size(-1, -1);
			}
		}

		// From IRImageTopLevel
		public IIRBitmapGenerationSettings BitmapGenerationSettings
		{
			// Always null; the setter stores nothing.
			get
			{
				return null;
			}

			set
			{
				
			}
		}


		public ReferenceImages ReferenceImagesList
		{
			get
			{
				return null;
			}
		}


		public Size GetPIPAreaSize()
		{
			return new Size(-1, -1);
		}


		// From IRImageTopLevel
		public bool IsAnnotated
		{
			// No annotation block exists, so Annotations returns null and this returns false.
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


		/// <summary>
		/// Comments, Title, Severity and the sharpening settings are empty strings whose setters
		/// store nothing.
		/// </summary>
		public string Comments
		{
			get
			{
                return String.Empty;
			}
			set
			{
			}
		}

		// From IRImageTopLevel
		public bool MapIRBitmapPoint2IRSensorPoint(ref Point ptOnIRBitmap, out Point ptOnIRSensor)
		{
			// The output point is a copy of the input and the result is false, telling the caller
			// that no mapping took place. The reverse mapping below behaves the same way.
			ptOnIRSensor = ptOnIRBitmap;
			return false;
		}

		// From IRImageTopLevel
		public bool MapIRSensorPoint2IRBitmapPoint(ref Point ptOnIRSensor, out Point ptOnIRBitmap)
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
		/// Sharpening is fixed at NONE, and IsImageSharpeningModeSupported reports false.
		/// </summary>
		public IMAGE_SHARPENING_MODE ImageSharpeningMode
		{
			get
			{
				return IMAGE_SHARPENING_MODE.NONE;
			}
			set
			{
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
				return String.Empty;
			}
			set
			{
			}
		}


		/// <summary>
		/// Only _fileObject and _movie are disposed; the other members just lose their references.
		/// Because the disposed members are nulled, a second call skips them.
		/// </summary>
		public void Dispose()
		{
			_calInfo = null;
			_cameraInfo = null;
			
			_colorEngine = null;
			_ebtInfo = null;
			if (_fileObject != null)
			{
				((IDisposable)_fileObject).Dispose();
			}
			_fileObject = null;
			_imageEnergySource = null;
			_imageTemperatureSource = null;
			if (_movie != null)
			{
				_movie.Dispose();
				_movie = null;
			}
			_palette = null;
			_privateProperties = null;
			_referenceImages = null;
			_sourceData = null;
		}

		/// <summary>
		/// Returns the temperature source built in LoadFrom; markers are constructed with this same
		/// instance.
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


		public object IRBitmap
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Fixed at false, matching IsSupportedIRCameraBehaviorMode; assignments are ignored.
		/// </summary>
		public bool IRCameraBehaviorMode
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		/// <summary>
		/// The zoom range is fixed at 1..1, and ZoomFactor and FractionalZoom always report 1.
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
			}
		}

		/// <summary>
		/// A position of (-1,-1) with zero size means no IR area is placed on a bitmap.
		/// </summary>
		public Rectangle IRAreaLocationOnIRBitmap
		{
			get
			{
				return new Rectangle(-1, -1, 0, 0);
			}
		}

		/// <summary>
		/// No bitmaps are produced by this object; every bitmap getter returns null whatever size
		/// or format is asked for.
		/// </summary>
		public object GetIRBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
		{
			return null;
		}

		public object GetControlImageBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
		{
			return null;
		}

		public object GetFusedBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight, int requiredBlendingLevel)
		{
			return null;
		}

		/// <summary>
		/// Forwards to the frame-indexed overload using IRImage_Implementation's default frame
		/// index.
		/// </summary>
		public double GetIRSensorTemp(int sensorCol, int sensorRow, TEMP_UNIT desiredTempUnits)
		{
			return GetIRSensorTemp(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX, sensorCol, sensorRow, desiredTempUnits);
		}

		/// <summary>
		/// The column, row and frame are ignored. The result is -273.15 °C converted into
		/// desiredTempUnits, so a caller asking for Celsius gets -273.15.
		/// </summary>
		public double GetIRSensorTemp(int frameIndex, int sensorCol, int sensorRow, TEMP_UNIT desiredTempUnits)
		{
			// No sensor data available, report absolute zero
			return TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
		}

		/// <summary>
		/// Forwards to the frame-indexed Ex overload; the emissivity and background values are
		/// passed along but not used there.
		/// </summary>
		public double GetIRSensorTempEx(int sensorCol, int sensorRow, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits)
		{
			return GetIRSensorTempEx(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX, sensorCol, sensorRow, emissivity, backgroundTempCelsius, desiredTempUnits);
		}

		public double GetIRSensorTempEx(int frameIndex, int sensorCol, int sensorRow, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits)
		{
			return TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
		}

		/// <summary>
		/// Bitmap-coordinate reads return absolute zero in the requested unit, like the sensor
		/// reads.
		/// </summary>
		public double GetIRImageBitmapTemp(int bitmapCol, int bitmapRow, TEMP_UNIT desiredTempUnits)
		{
			return TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
		}

		public double GetIRImageBitmapTempEx(int bitmapCol, int bitmapRow, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits)
		{
			return TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
		}

		/// <summary>
		/// No map is built. The result is null, average is absolute zero in the requested unit, and
		/// both index outputs are 0.
		/// </summary>
		public double[] GetTempMapOfIRSensor(Rectangle rectOnSensor, out double average, out int minTempArrayIndex, out int maxTempArrayIndex, TEMP_UNIT desiredTempUnits)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			minTempArrayIndex = maxTempArrayIndex = 0;
			return null;
		}

		public double[] GetTempMapOfIRSensorEx(Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius, out double average, out int minTempArrayIndex, out int maxTempArrayIndex, TEMP_UNIT desiredTempUnits)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			minTempArrayIndex = maxTempArrayIndex = 0;
			return null;
		}

		public float FractionalZoom
		{
			get
			{
				return 1.0F;
			}
			set
			{
			}
		}

		/// <summary>
		/// The point and rectangle arrays are left untouched and 0 is returned.
		/// </summary>
		public ulong MapIRBitmapPoints2IRSensorPoints(ref Point[] pointsOnIRBitmap, float floatZoom, bool pipMode)
		{
			return 0;
		}

		public ulong MapIRSensorPoints2IRBitmapPoints(ref Point[] pointsOnIRSensor, float floatZoom, bool pipMode)
		{
			return 0;
		}

		public ulong MapIRBitmapRects2IRSensorRects(ref Rectangle[] rectsOnIRBitmap, float floatZoom, bool pipMode)
		{
			return 0;
		}

		public ulong MapIRSensorRects2IRBitmapRects(ref Rectangle[] rectsOnIRSensor, float floatZoom, bool pipMode)
		{
			return 0;
		}

		public Bitmap GetIRBitmap(int requiredWidth, int requiredHeight, PixelFormat requiredPixelFormat, InterpolationMode requiredInterpolation)
		{
			return null;
		}

		public Bitmap GetControlImageBitmap(int requiredWidth, int requiredHeight, PixelFormat requiredPixelFormat, InterpolationMode requiredInterpolation)
		{
			return null;
		}

		public Bitmap GetFusedBitmap(int requiredWidth, int requiredHeight, int requiredBlendingLevel, bool requiredPIP, PixelFormat requiredPixelFormat, InterpolationMode requiredIRInterpolation, InterpolationMode requiredVLInterpolation)
		{
			return null;
		}

		public Bitmap GetFusedBitmap(int requiredWidth, int requiredHeight, int requiredBlendingLevel, bool requiredPIP, int useImageSharpening, string imageSharpeningModeSettings, PixelFormat requiredPixelFormat, InterpolationMode requiredIRInterpolation, InterpolationMode requiredVLInterpolation, float rotationAngle)
		{
			return null;
		}

		/// <summary>
		/// Color maps are not produced, so this returns null.
		/// </summary>
		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetColorMapOfIRSensor3Ex(bool getPIPScaledData, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius)
		{
			return null;
		}

		public object GetOriginalControlImageBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
		{
			return null;
		}

		// From EmissivityBGTempTransmission
		public double GetEmissivity()
		{
			// The EBT getters and setters forward to _ebtInfo, which LoadFrom creates from
			// _sourceData. Each setter returns whatever the EBT object returns.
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

		public double GetTemperatureValueUnderDifferentAssumptions(double temperatureC, double origEmiss, double origBGTemp, double origTransmission, double newEmiss, double newBGTemp, double newTransmission)
		{
			// Returns temperatureC unchanged, whatever the original and new emissivity, background
			// and transmission values are.
			return temperatureC;
		}

		public double ConvertSensorValue2TempC(int frameIndex, float sensorValue, float em, float bgTempC, float transmissionCoeff)
		{
			// Sensor-value conversion returns absolute zero in Celsius, and the reverse conversion
			// returns 0, whatever the inputs.
			return -273.15;
		}

		public double ConvertTempC2SensorValue(int frameIndex, float tempC, float em, float bgTempC, float transmissionCoeff)
		{
			return 0;
		}

		// From IRImageInfo
		public IR_CAMERA_FAMILY IRCameraFamily
		{
			get
			{
				// The camera family is fixed at PHANTOM for this source.
				return IR_CAMERA_FAMILY.PHANTOM;
			}
		}

		public bool IsSupportedIRCameraBehaviorMode
		{
			get
			{
				return false;
			}
		}

		public Guid ImageDataGuid
		{
			get
			{
				// Guid.Empty stands for no image data identifier.
				return Guid.Empty;
			}
		}

		public string Title
		{
			get
			{
				return String.Empty;
			}
			set
			{
			}
		}

		public CompassData CompassInfo
		{
			// Compass, GPS, air-temperature, humidity and distance data are not available, so
			// these getters return null.
			get
			{
				return null;
			}
		}

		public GPSData GPSInfo
		{
			get
			{
				return null;
			}
		}

		public AirTemperatureAdjustmentData AirTemperatureAdjustmentInfo
		{
			get
			{
				return null;
			}
		}

		public HumidityAdjustmentData HumidityAdjustmentInfo
		{
			get
			{
				return null;
			}
		}

		public DistanceMeasurementData GetDistanceMeasurement(int frameIndex)
		{
			return null;
		}

		/// <summary>
		/// Forwards to the frame-indexed overload using IRImage_Implementation's default frame
		/// index.
		/// </summary>
		public void GetAutoscaleTemperatureRange(TEMP_UNIT desiredTempUnits, ref float rangeMin, ref float rangeMax)
		{
			GetAutoscaleTemperatureRange(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX, desiredTempUnits, ref rangeMin, ref rangeMax);
		}

		/// <summary>
		/// Both ends are set to absolute zero in the requested unit. The range is not taken from
		/// the palette that LoadFrom autoscaled.
		/// </summary>
		public void GetAutoscaleTemperatureRange(int frameIndex, TEMP_UNIT desiredTempUnits, ref float rangeMin, ref float rangeMax)
		{
			double absoluteZero = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			rangeMin = (float)absoluteZero;
			rangeMax = (float)absoluteZero;
		}

		public float RotationAngle
		{
			get
			{
				return 0.0F;
			}
			set
			{
			}
		}

		public Size ModelIRSensorSize
		{
			get
			{
				return new Size(-1, -1);
			}
		}

		public string Severity
		{
			get
			{
				return String.Empty;
			}
			set
			{
			}
		}

		/// <summary>
		/// No file, still image, multiframe image or movie object is exposed; each getter returns
		/// null.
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

		public ImageTypes ImageType
		{
			get
			{
				// This reports Image2, not the _imageType passed to LoadFrom.
				return ImageTypes.Image2;
			}
		}

		/// <summary>
		/// Turns the "Markers" part of _sourceData into live marker objects. Each standard marker
		/// is loaded in its own try block, so a throw leaves that slot null and the next marker is
		/// still tried. User markers are read from a two-level dictionary of type group, then
		/// marker ID, then marker object. The method returns false on every path, and LoadFrom does
		/// not use the result.
		/// </summary>
		protected bool LoadMarkersCollection()
		{
            bool result = false;

            object o = null;
            Dictionary<string, object> markers = null;
            // The sensor size from this block is used only to place default standard markers.
            THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = DictionaryBufferHelpers.GetCameraInfo(_sourceData);

            // When there is no "Markers" entry, o stays null and nothing is loaded.
            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Markers"), out o);
            markers = o as Dictionary<string, object>;

			//
			// Load markers
			//
			if (markers != null)
			{
                Dictionary<string, object> standardMarkersList = null;
                
				//
				// Standard Markers
				//
                markers.TryGetValue(ZipFileLoader.GetKeyFor("Standard"), out o);
                standardMarkersList = o as Dictionary<string, object>;

                if (standardMarkersList != null)
                {
                    try
                    {
                        String markerKey = ZipFileLoader.GetKeyFor("Centerpoint");
                        object markerObject = null;
                        // A stored Centerpoint is used as is. Otherwise a default point is placed
                        // at the sensor centre using integer division: a 320x240 sensor gives
                        // (160,120).
                        if (!standardMarkersList.TryGetValue(markerKey, out markerObject))
                        {
                            // Create a default centerpoint...
                            USER_DEFINED_MARKER_WRAPPER markerWrapper = CreateMarkerPoint();
                            markerWrapper.markerPoint.characteristics.markerName = "Centerpoint";
                            markerWrapper.markerPoint.characteristics.useImageEBT = true;
                            markerWrapper.markerPoint.markerPixelIndex = new PointStructure();
                            markerWrapper.markerPoint.markerPixelIndex.X = cameraInfo.irSensorWidth / 2;
                            markerWrapper.markerPoint.markerPixelIndex.Y = cameraInfo.irSensorHeight / 2;
                            markerObject = markerWrapper.markerPoint;
                        }
                        // The `true` argument creates a standard marker in the POINT_UNDEFINED
                        // slot, which holds the centre point.
                        _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED, markerObject, this.ImageTemperatureSource);
                    }
                    catch { }

                    try
                    {
                        String markerKey = ZipFileLoader.GetKeyFor("Centerbox");
                        object markerObject = null;
                        // Without a stored Centerbox, the default spans the middle half of the
                        // sensor. For a 320x240 sensor, upper-left is (80,60) and lower-right is
                        // (240,180).
                        if (!standardMarkersList.TryGetValue(markerKey, out markerObject))
                        { 
                            // Create a default centerbox...
                            USER_DEFINED_MARKER_WRAPPER boxMarkerWrapper = CreateMarkerRectangle();
                            boxMarkerWrapper.markerRectangle.characteristics.markerName = "Centerbox";
                            boxMarkerWrapper.markerRectangle.characteristics.useImageEBT = true;
                            boxMarkerWrapper.markerRectangle.markerPixelIndexUL = new PointStructure();
                            boxMarkerWrapper.markerRectangle.markerPixelIndexLR = new PointStructure();
                            boxMarkerWrapper.markerRectangle.markerPixelIndexUL.X = cameraInfo.irSensorWidth / 4;
                            boxMarkerWrapper.markerRectangle.markerPixelIndexUL.Y = cameraInfo.irSensorHeight / 4;
                            boxMarkerWrapper.markerRectangle.markerPixelIndexLR.X = cameraInfo.irSensorWidth * 3 / 4;
                            boxMarkerWrapper.markerRectangle.markerPixelIndexLR.Y = cameraInfo.irSensorHeight * 3 / 4;
                            markerObject = boxMarkerWrapper.markerRectangle;
                        }
                        bool of_a_3_2_aspect = (this.CameraInfo.IRSensorSize != this.ImageInfo.ModelIRSensorSize);
                        // The centre box goes into the RECT_MIN slot.
                        _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN, markerObject, this.ImageTemperatureSource);
                    }
                    catch { }

                    try
                    {
                        String markerKey = ZipFileLoader.GetKeyFor("Hotpoint");
                        object markerObject = null;
                        // The default hot point starts at (-1,-1), which lies outside the sensor
                        // area.
                        if (!standardMarkersList.TryGetValue(markerKey, out markerObject))
                        {
                            // Create a default hotpoint...
                            USER_DEFINED_MARKER_WRAPPER markerWrapper = CreateMarkerPoint();
                            markerWrapper.markerPoint.characteristics.markerName = "Hotpoint";
                            markerWrapper.markerPoint.characteristics.useImageEBT = true;
                            markerWrapper.markerPoint.markerPixelIndex = new PointStructure();
                            markerWrapper.markerPoint.markerPixelIndex.X = -1;
                            markerWrapper.markerPoint.markerPixelIndex.Y = -1;
                            markerObject = markerWrapper.markerPoint;
                        }
                        // The hot point goes into the POINT_MAX slot and the cold point below into
                        // POINT_MIN.
                        _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX, markerObject, this.ImageTemperatureSource);

                    }
                    catch { }

                    try
                    {
                        String markerKey = ZipFileLoader.GetKeyFor("Coldpoint");
                        object markerObject = null;
                        // Uses the same default as the hot point: (-1,-1) with image EBT.
                        if (!standardMarkersList.TryGetValue(markerKey, out markerObject))
                        {
                            // Create a default coldpoint...
                            USER_DEFINED_MARKER_WRAPPER markerWrapper = CreateMarkerPoint();
                            markerWrapper.markerPoint.characteristics.markerName = "Coldpoint";
                            markerWrapper.markerPoint.characteristics.useImageEBT = true;
                            markerWrapper.markerPoint.markerPixelIndex = new PointStructure();
                            markerWrapper.markerPoint.markerPixelIndex.X = -1;
                            markerWrapper.markerPoint.markerPixelIndex.Y = -1;
                            markerObject = markerWrapper.markerPoint;
                        }
                        _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN, markerObject, this.ImageTemperatureSource);
                    }
                    catch { }


					//
					// Temporary Spotmeter
					//

                    USER_DEFINED_MARKER_RECTANGLE markerRect = new USER_DEFINED_MARKER_RECTANGLE();
					
					// The spotmeter is rebuilt on every load, disabled, with emissivity 0, image
					// EBT and transmission 1.0. Unlike the four markers above it is never read
					// from the stored data and sits outside any try block, so an exception here
					// leaves LoadFrom.
					markerRect.characteristics							= new MARKER_COMMON_CHARACTERISTICS();
					markerRect.characteristics.markerEnabledFlag		= false;
					markerRect.characteristics.markerEmissivity			= 0;
					markerRect.characteristics.useImageEBT				= true;
					markerRect.characteristics.markerTransmission		= 1.0F;

                    markerRect.markerPixelIndexUL                       = new PointStructure();
                    markerRect.markerPixelIndexLR                       = new PointStructure();
					markerRect.markerPixelIndexUL.X = markerRect.markerPixelIndexUL.Y	= 0;
					// ModelIRSensorSize is (-1,-1) on this object, so the lower-right corner
					// becomes (-1,-1).
					markerRect.markerPixelIndexLR.X			= this.ModelIRSensorSize.Width;
					markerRect.markerPixelIndexLR.Y			= this.ModelIRSensorSize.Height;

					// The spotmeter goes into the RECT_MAX slot.
					_standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX, markerRect, this.ImageTemperatureSource);
				}

				//
				// User-defined markers
				//
                Dictionary<string, object> userMarkersList = null;
                markers.TryGetValue(ZipFileLoader.GetKeyFor("UserDefined"), out o);
                userMarkersList = o as Dictionary<string, object>;
                if (userMarkersList != null)
                {
                    // The outer keys name marker groups and the inner keys are marker IDs.
                    foreach (String markerTypeKey in userMarkersList.Keys)
                    {
                        Dictionary<string, object> markerTypeGroup = userMarkersList[markerTypeKey] as Dictionary<string, object>;
                        foreach (String markerIDKey in markerTypeGroup.Keys) 
                        {
                            IRMarker_Implementation newMarker;
                            // User markers are created with `false` and the DUMMY type. A null
                            // result is skipped rather than added.
                            newMarker = IRMarker_Implementation.New(this, false, IR_MARKER_TYPE.DUMMY, markerTypeGroup[markerIDKey], this.ImageTemperatureSource);
					        if (newMarker != null)
					        {
                                _userDefinedMarkers.Add(newMarker);
					        }
                        }
                    }
                }
            }

			return result;
		}

		/// <summary>
		/// Writes the live marker objects back into _sourceData. Each standard slot is asked to
		/// prepare its State first, and then the four standard markers that came from storage are
		/// stored under their keys; the spotmeter slot is not written back. The user-defined part
		/// is rebuilt from _userDefinedMarkers into a new dictionary, so markers removed with
		/// DeleteMarker drop out of the data here. The method returns true when it finishes.
		/// </summary>
		protected bool SaveMarkersCollection()
		{
            bool result = true;

            object o = null;
            Dictionary<string, object> markers = null;
            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Markers"), out o);
            markers = o as Dictionary<string, object>;


            if (markers != null)
            {
                Dictionary<string, object> standardMarkersList = null;
                markers.TryGetValue(ZipFileLoader.GetKeyFor("Standard"), out o);
                standardMarkersList = o as Dictionary<string, object>;
                if (standardMarkersList != null)
                {
                    foreach (IRMarker_Implementation marker in _standardMarkers)
                    {
                        marker.PrepareForSerialization();
                    }
                    // Each key is paired with the same slot that LoadMarkersCollection filled from
                    // it, so a load followed by a save round-trips these four markers.
                    standardMarkersList[ZipFileLoader.GetKeyFor("Centerpoint")] = _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED].State;
                    standardMarkersList[ZipFileLoader.GetKeyFor("Centerbox")] = _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN].State;
                    standardMarkersList[ZipFileLoader.GetKeyFor("Hotpoint")] = _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX].State;
                    standardMarkersList[ZipFileLoader.GetKeyFor("Coldpoint")] = _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN].State;
                }

                Dictionary<string, object> userMarkersList = new Dictionary<string,object>();

                foreach (IRMarker_Implementation marker in _userDefinedMarkers)
                {
                    USER_DEFINED_MARKER_WRAPPER markerWrapper;
                    marker.PrepareForSerialization();
                    // A marker whose State is not a wrapper is left out of the rebuilt collection.
                    markerWrapper = marker.State as USER_DEFINED_MARKER_WRAPPER;
                    if (markerWrapper != null)
                    {
                        // Markers are grouped by GetMarkerGroupName. The first marker of a group
                        // creates its dictionary, and later markers of that group join it.
                        String markerGroupKey = GProtoHelpers.GetMarkerGroupName(markerWrapper);
                        Dictionary<string, object> markerGroup = null;
                        object o2 = null;
                        userMarkersList.TryGetValue(markerGroupKey, out o2);
                        if (o2 == null)
                        {
                            // no group yet, create one!
                            markerGroup = new Dictionary<string,object>();
                            userMarkersList[markerGroupKey] = (object)markerGroup;
                        }
                        else
                        {
                            markerGroup = o2 as Dictionary<string, object>;
                        }

                        // A later marker with the same ID key replaces an earlier one within its
                        // group.
                        String markerIDKey = GProtoHelpers.GetMarkerIDKey(GProtoHelpers.GetMarkerCharacteristics(markerWrapper));

                        // The unwrapped marker is stored, replacing any wrapper that
                        // AddUserDefinedMarkerToImageState placed in the data.
                        markerGroup[markerIDKey] = GProtoHelpers.UnwrapMarker(markerWrapper);   // remove wrapper for on-disk persistent storage
                    }
                }
                markers["UserDefined"] = (object)userMarkersList;
            }            
			return result;
		}

		/// <summary>
		/// Enum values at or beyond the five-slot array give null, and so does a slot that loading
		/// left empty.
		/// </summary>
		public IRMarker GetStdMarker(IR_MARKER_TYPE stdMarkerType)
		{
			IRMarker result = null;

			if (_standardMarkers.Length > (int)stdMarkerType)
			{
				result = _standardMarkers[(int)stdMarkerType];
			}

			return result;
		}

		/// <summary>
		/// The type argument is not used; the result is the count of all user-defined markers.
		/// </summary>
		public int GetMarkerCount(IR_MARKER_TYPE userDefinedMarkerType)
		{
			return _userDefinedMarkers.Count;
		}

		public IRMarker GetPointMarkerByIndex(int pointMarkerIndex)
		{
			return null;
		}
		
		public int GetUserDefinedMarkerCount()
		{
            if (_userDefinedMarkers != null)
            {
                return _userDefinedMarkers.Count;
            }
            return 0;
		}

		/// <summary>
		/// Returns null for a negative index, an index past the end, or when there is no list.
		/// </summary>
		public IRMarker GetUserDefinedMarkerByIndex(int markerIndex)
		{
            IRMarker result = null;
            if ((_userDefinedMarkers != null)
                && (markerIndex >= 0)
                && (_userDefinedMarkers.Count > markerIndex))
            {
                result = _userDefinedMarkers[markerIndex];
            }
            return result;
        }

		public IRMarker GetRectangleMarkerByIndex(int markerIndex)
		{
			return null;
		}
		
		public IRMarker CreateMarker(IR_MARKER_TYPE userDefinedMarkerType, ref Rectangle markerLocation, string markerName, bool visible, bool sensorLocation)
		{
			return null;
		}

		/// <summary>
		/// Standard markers are found by reference and silently kept. Anything that is not an
		/// IRMarker_Implementation becomes null, and List.Remove of null removes nothing. Only the
		/// in-memory list changes; the entry in _sourceData stays until SaveMarkersCollection
		/// rebuilds the user collection. Exceptions are swallowed.
		/// </summary>
		public void DeleteMarker(IRMarker markerParam)
		{
            try
            {
                IRMarker_Implementation marker = markerParam as IRMarker_Implementation;
                // Do not allow to delete standard markers
                foreach (IRMarker_Implementation standardMarker in _standardMarkers)
                {
                    if (standardMarker == marker)
                    {
                        // Standard marker, don't delete it
                        return;
                    }
                }

                _userDefinedMarkers.Remove(marker);
            }
            catch { }
		}

		
		public int DeleteSpecifiedMarkers(IR_MARKER_TYPE typeOfMarkersToDelete)
		{
			return -1;
		}


		/// <summary>
		/// The flag lives in frame 0's image-info block inside _sourceData, so a change is carried
		/// by the data, not by a field of this object.
		/// </summary>
		public bool MarkersVisible 
		{ 
			get 
			{
				return DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, _sourceData).basicPresentationFlags.showRadiometricAnnotations;
			} 
			set
			{
				DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, _sourceData).basicPresentationFlags.showRadiometricAnnotations = value;
			}
		}

		/// <summary>
		/// The type argument is not used; the index addresses the combined user-marker list, with
		/// null outside 0..Count-1.
		/// </summary>
		public IRMarker2 GetMarkerByIndex(IR_MARKER_TYPE markerType, int markerIndex)
		{
            if (markerIndex >= 0 && markerIndex < _userDefinedMarkers.Count)
            {
                return _userDefinedMarkers[markerIndex];
            }
            return null;
        }

		/// <summary>
		/// Builds a marker for the given type, records it in _sourceData, and only if that succeeds
		/// wraps it in a live marker and appends it to _userDefinedMarkers, so the two views change
		/// together. For any other type no wrapper is built and nothing is added to the list.
		/// </summary>
		public IRMarker2 CreatePointRectEllipseMarker(IR_MARKER_TYPE markerType, Rectangle markerLocation, string markerName, bool visible, bool sensorLocation)
		{
			IRMarker2			newMarker = null;
			USER_DEFINED_MARKER_WRAPPER markerWrapper = null;
			MARKER_COMMON_CHARACTERISTICS markerCharacteristic = null;
			
			switch (markerType)
			{
				case IR_MARKER_TYPE.MARKER_TYPE_POINT_USER:
                    markerWrapper = CreateMarkerPoint();
					// A point marker goes to the rectangle's centre, using integer division. For
					// example, X=10 and Width=20 give 20, and Y=5 and Height=11 give 10.
					markerWrapper.markerPoint.markerPixelIndex.X = markerLocation.X + markerLocation.Width/2;
					markerWrapper.markerPoint.markerPixelIndex.Y = markerLocation.Y + markerLocation.Height/2;
                    markerCharacteristic = markerWrapper.markerPoint.characteristics;
					break;

				case IR_MARKER_TYPE.MARKER_TYPE_RECT_USER:
                    markerWrapper = CreateMarkerRectangle();
					// Rectangle and ellipse corners come from Left/Top/Right/Bottom, so Right is
					// X+Width. For X=10 and Width=20 the lower-right X is 30.
					markerWrapper.markerRectangle.markerPixelIndexUL.X = markerLocation.Left;
					markerWrapper.markerRectangle.markerPixelIndexUL.Y = markerLocation.Top;
					markerWrapper.markerRectangle.markerPixelIndexLR.X = markerLocation.Right;
					markerWrapper.markerRectangle.markerPixelIndexLR.Y = markerLocation.Bottom;
					markerCharacteristic = markerWrapper.markerRectangle.characteristics;
					break;

				case IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER:
                    markerWrapper = CreateMarkerEllipse();
					markerWrapper.markerEllipse.markerPixelIndexUL.X = markerLocation.Left;
					markerWrapper.markerEllipse.markerPixelIndexUL.Y = markerLocation.Top;
					markerWrapper.markerEllipse.markerPixelIndexLR.X = markerLocation.Right;
					markerWrapper.markerEllipse.markerPixelIndexLR.Y = markerLocation.Bottom;
					markerCharacteristic = markerWrapper.markerEllipse.characteristics;
					break;
			}

            
            if (markerCharacteristic != null)
            {
				// These overwrite the default empty name and enabled flag from
				// CreateMarkerCharacteristics.
				markerCharacteristic.markerName = markerName;
                markerCharacteristic.markerEnabledFlag = visible;
            }

            // Serialize it
            if (AddUserDefinedMarkerToImageState(GProtoHelpers.GetMarkerIDKey(markerCharacteristic), (object)markerWrapper))
            {
                IRMarker_Implementation marker = IRMarker_Implementation.New(this, false, IR_MARKER_TYPE.DUMMY, markerWrapper, this.ImageTemperatureSource);
                _userDefinedMarkers.Add(marker);
				newMarker = marker;
            }
			return newMarker;
		}

		public IRMarker2 CreateLineMarker(Point lineStart, Point lineEnd, string markerName, bool visible, bool sensorLocation)
		{
			IRMarker2			newMarker = null;
            // Follows the same steps as CreatePointRectEllipseMarker: fill the wrapper, add it to
            // _sourceData, then create and list the live marker.
            USER_DEFINED_MARKER_WRAPPER markerWrapper = CreateMarkerLine();
			
            markerWrapper.markerLine.characteristics.markerName = markerName;
            markerWrapper.markerLine.characteristics.markerEnabledFlag = visible;
            markerWrapper.markerLine.markerPixelIndexStart.X = lineStart.X;
            markerWrapper.markerLine.markerPixelIndexStart.Y = lineStart.Y;
            markerWrapper.markerLine.markerPixelIndexFinish.X = lineEnd.X;
            markerWrapper.markerLine.markerPixelIndexFinish.Y = lineEnd.Y;

            // Serialize it
            if (AddUserDefinedMarkerToImageState(GProtoHelpers.GetMarkerIDKey(markerWrapper.markerLine.characteristics), (object)markerWrapper))
            {
                IRMarker_Implementation marker = IRMarker_Implementation.New(this, false, IR_MARKER_TYPE.DUMMY, markerWrapper, this.ImageTemperatureSource);
                _userDefinedMarkers.Add(marker);
				newMarker = marker;
            }

			return newMarker;
		}

		public IRMarker2 CreatePolygonMarker(Point[] polygonPoints, string markerName, bool visible, bool sensorLocation)
		{
			IRMarker2			newMarker = null;
			
			USER_DEFINED_MARKER_WRAPPER markerWrapper = CreateMarkerPolygon();

            markerWrapper.markerPolygon.characteristics.markerName = markerName;
            markerWrapper.markerPolygon.characteristics.markerEnabledFlag = visible;


            // The six starter points from CreateMarkerPolygon are cleared before the supplied
            // points are added. A null array throws here.
            markerWrapper.markerPolygon.markerPixelXIndices.Clear();
            // The supplied points are copied into new PointStructure objects in their given order;
            // an empty array yields a polygon with no points.
            for (int i = 0; i < polygonPoints.Length; i++)
            {
                PointStructure polyPoint = new PointStructure();
                polyPoint.X = polygonPoints[i].X;
                polyPoint.Y = polygonPoints[i].Y;
                markerWrapper.markerPolygon.markerPixelXIndices.Add(polyPoint);
            }

            // Serialize it
            if (AddUserDefinedMarkerToImageState(GProtoHelpers.GetMarkerIDKey(markerWrapper.markerPolygon.characteristics), (object)markerWrapper))
            {
                IRMarker_Implementation marker = IRMarker_Implementation.New(this, false, IR_MARKER_TYPE.DUMMY, markerWrapper, this.ImageTemperatureSource);
				this._userDefinedMarkers.Add(marker);
				newMarker = marker;
            }

			return newMarker;
		}


        // WARNING - This makes direct changes to the datasource image state and IS NOT the preferred way for editing annotations!!!!
        private bool AddUserDefinedMarkerToImageState(string idString, object marker)
        {
			bool		modified = false;
            object o;

            if (marker is ProtoBuf.IExtensible)
            {
                o = _sourceData[ZipFileLoader.GetKeyFor("Markers")];
                Dictionary<string, object> markers = o as Dictionary<string, object>;
                if (markers != null)
                {
                    markers.TryGetValue(ZipFileLoader.GetKeyFor("UserDefined"), out o);
                    if (o == null)
                    {
                        o = new Dictionary<string, object>();
                        markers[ZipFileLoader.GetKeyFor("UserDefined")] = o;
                    }
                    Dictionary<string, object> userMarkersList = o as Dictionary<string, object>;
                    if (userMarkersList != null)
                    {
                        String markerGroupKey = Selmetra.Thermography.IRAccess.ProtocolBuffers.GProtoHelpers.GetMarkerGroupName(marker as USER_DEFINED_MARKER_WRAPPER);
                        Dictionary<string, object> markerGroup = null;
                        object o2 = null;
                        userMarkersList.TryGetValue(markerGroupKey, out o2);
                        if (o2 == null)
                        {
                            // no group yet, create one!
                            markerGroup = new Dictionary<string, object>();
                            userMarkersList[markerGroupKey] = (object)markerGroup;
                        }
                        else
                        {
                            markerGroup = o2 as Dictionary<string, object>;
                        }

                        // modified becomes true only after the marker has been stored in its
                        // group.
                        markerGroup[idString] = marker;
						modified = true;
                    }
                }
            }
			return modified;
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
		/// Statistics are not computed here; -1 is returned and resultsArray is left untouched.
		/// </summary>
		public int GetMarkerStatistics(IRMarker[] markerList, MarkerStatisticType[] statsTypes, int frameSkipCount, float[][] resultsArray)
		{
			return -1;
		}


        /// <summary>
        /// Asks every standard slot to drop its cached statistics for the given frame, then returns
        /// true.
        /// </summary>
        private bool ClearStandardMarkerStatisticsCache(int frameIndex)
        {
            foreach (IRMarker_Implementation marker in this._standardMarkers)
            {
                marker.ClearMarkerStatisticsCache(frameIndex);
            }
            return true;
        }
		#endregion

		/// <summary>
		/// Create a new marker characteristics block for a single marker.
		/// </summary>
		private static MARKER_COMMON_CHARACTERISTICS CreateMarkerCharacteristics()
		{
			// Each call makes a fresh GUID string for uniqueIDString. The marker starts enabled,
			// uses image EBT, and has an empty name.
			return new MARKER_COMMON_CHARACTERISTICS() {
				uniqueIDString = System.Guid.NewGuid().ToString(),
				useImageEBT = true,
				markerEnabledFlag = true,
				markerName = "" };
		}

		/// <summary>
		/// Create a new marker point structure.
		/// </summary>
		private static USER_DEFINED_MARKER_WRAPPER CreateMarkerPoint()
		{
            // The point structure is allocated up front so callers can set X and Y straight away.
            // The other Create* helpers below allocate their corner or end points the same way.
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();

			wrapper.markerPoint = new USER_DEFINED_MARKER_POINT();

            wrapper.markerPoint.markerPixelIndex = new PointStructure();

			wrapper.markerPoint.characteristics = CreateMarkerCharacteristics();

            return wrapper;
		}

		/// <summary>
		/// Create a new marker rectangle structure.
		/// </summary>
		private static USER_DEFINED_MARKER_WRAPPER CreateMarkerRectangle()
		{
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();

			wrapper.markerRectangle = new USER_DEFINED_MARKER_RECTANGLE();

            wrapper.markerRectangle.markerPixelIndexUL = new PointStructure();
            wrapper.markerRectangle.markerPixelIndexLR = new PointStructure();

			wrapper.markerRectangle.characteristics = CreateMarkerCharacteristics();

            return wrapper;
		}

		/// <summary>
		/// Create a new marker ellipse structure.
		/// </summary>
		private static USER_DEFINED_MARKER_WRAPPER CreateMarkerEllipse()
		{
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();

			wrapper.markerEllipse = new USER_DEFINED_MARKER_POINT_ELLIPSE();

            wrapper.markerEllipse.markerPixelIndexUL = new PointStructure();
            wrapper.markerEllipse.markerPixelIndexLR = new PointStructure();

			wrapper.markerEllipse.characteristics = CreateMarkerCharacteristics();

            return wrapper;
        }

		/// <summary>
		/// Create a new marker line structure.
		/// </summary>
		private static USER_DEFINED_MARKER_WRAPPER CreateMarkerLine()
		{
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
    
			wrapper.markerLine = new USER_DEFINED_MARKER_POINT_LINE();

            wrapper.markerLine.markerPixelIndexStart = new PointStructure();
            wrapper.markerLine.markerPixelIndexFinish = new PointStructure();

            wrapper.markerLine.characteristics = CreateMarkerCharacteristics();

			return wrapper;
		}

		/// <summary>
		/// Create a new marker polygon structure.
		/// </summary>
		private static USER_DEFINED_MARKER_WRAPPER CreateMarkerPolygon()
		{
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();

			wrapper.markerPolygon = new USER_DEFINED_MARKER_POINT_POLYGON();

			// Init the polygon points.
			for (int i = 0; i < 6; i++)
			{
                PointStructure point = new PointStructure();
                point.X = i * 10;
                point.Y = i * 10;
				wrapper.markerPolygon.markerPixelXIndices.Add(point);
			}

			wrapper.markerPolygon.characteristics = CreateMarkerCharacteristics();

            return wrapper;
		}


		#region IRImageMethods

		/// <summary>
		/// No temperature map is built: average is absolute zero in the requested unit, stdDev and
		/// both indices are 0, and the result is null. The overloads below do the same whatever
		/// frame or emissivity they are given.
		/// </summary>
		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetTempMapOfIRSensor2(bool tempsInDoubles, Rectangle rectOnSensor, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			stdDev = 0;
			minTempArrayIndex = maxTempArrayIndex = 0;
			return null;	// Always fails on the nonImage derived object
		}

		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetTempMapOfIRSensor2Ex(bool tempsInDoubles, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			stdDev = 0;
			minTempArrayIndex = maxTempArrayIndex = 0;
            return null;	// Always fails on the nonImage derived object
		}

		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetTempMapOfIRSensor2(int frameIndex, bool tempsInDoubles, Rectangle rectOnSensor, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			stdDev = 0;
			minTempArrayIndex = maxTempArrayIndex = 0;
			return null;	// Always fails on the nonImage derived object
		}

		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetTempMapOfIRSensor2Ex(int frameIndex, bool tempsInDoubles, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			stdDev = 0;
			minTempArrayIndex = maxTempArrayIndex = 0;
            return null;	// Always fails on the nonImage derived object
		}

		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetTempMapOfIRSensor3Ex(bool tempsInDoubles, bool getPIPScaledData, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			stdDev = 0;
			minTempArrayIndex = maxTempArrayIndex = 0;
			return null;	// Always fails on the nonImage derived object
		}

		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetTempMapOfIRSensor3Ex(int frameIndex, bool tempsInDoubles, bool getPIPScaledData, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits, out double average, out double stdDev, out int minTempArrayIndex, out int maxTempArrayIndex)
		{
			average = TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
			stdDev = 0;
			minTempArrayIndex = maxTempArrayIndex = 0;
			return null;	// Always fails on the nonImage derived object
		}

		/// <summary>
		/// Returns null for any frame or rectangle.
		/// </summary>
		public Selmetra.Thermography.LibSupport.IDisposableDataBlock GetColorMapOfIRSensor3Ex(int frameIndex, bool getPIPScaledData, Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius)
		{
			return null;	// Always fails on the nonImage derived object
		}

		#endregion

	}
}
