/*
 * Wraps one loaded thermal image or movie whose data lives as named entries in _sourceData, and
 * answers for many interfaces at once; EBT, Markers, ImageInfo and Movie return the same object.
 * Load creates an instance and LoadFrom builds its parts in order: emissivity, movie, palette,
 * energy source, temperature source, colour engine, markers, reference images, private properties,
 * each later part using earlier ones. Readers fetch records from _sourceData through
 * DictionaryBufferHelpers. Rendering colours the energy grid and lays it over the visible-light
 * image. PrepareForSaving, run by State, writes properties, markers, annotations, a JSON summary
 * and thumbnails back, then closes any IS3 reader.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Xml;
using System.Diagnostics;
using System.Drawing;

using Ionic.Zip;
using ProtoBuf;

using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.LibSupport;
using Selmetra.Thermography.IRAccess.Utilities.Annotations;
using System.Xml.Schema;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// Implementation of IRImg
    public class IRImage_Implementation
         : IRImg
         , IRLoadable
         , IDisposable
         , IRImageCommonAttributes
         , IRImageRenderingInfo
         , EmissivityBGTempTransmission
         , MarkersCollection
         , ISimpleMarkerCollection
         , CalibrationInfo
         , IRImageInfo
         , SensorTemperatureAccess
         , IRFileEx
         , IRFile_Base
         , StateSerialization
         , IRMovie
         , IRMovieObject
         , IPrivatePropertiesContainer
         , IPrivatePropertiesContainer2
    {
        #region Private member variables
        /// Indicates the type of image load
        private ImageTypes _imageType;

        /// <summary>
        /// Holds the path and open flags given to Load. Name, FullPath, IsReadOnly,
        /// IsOnReadOnlyMedia and OpenFlags all read through it, and only LoadFrom sets it, so those
        /// members need a loaded object.
        /// </summary>
        private ImageSourceDescriptor _sourceDescriptor;

        /// Wrapper of the file that we've been loaded from if we've been loaded from a file.
        private IRFileEx _fileObject;

        /// <summary>
        /// The shared tree of named entries that every reader and writer here works on: nested
        /// dictionaries, protobuf records, XML documents and bitmaps. The factories in LoadFrom
        /// receive it by ref and may add entries. State hands out this same dictionary rather than
        /// a copy.
        /// </summary>
        private Dictionary<string, object> _sourceData;

        /// <summary>
        /// Source of raw per-frame energy values, chosen by ImageEnergySource_Factory from the path
        /// and image type. Dispose and CloseIS3Reader test its concrete type to find an IS3 reader
        /// to close.
        /// </summary>
        private ImageEnergySource _imageEnergySource;
        /// <summary>
        /// Turns energy into Celsius values. It is built on top of the energy source and handed to
        /// every marker, so markers measure through it.
        /// </summary>
        private ImageTemperatureSource _imageTemperatureSource;

        /// Wrapper of the movie object we've loaded, if we are a movie.
        private Movie_Implementation _movie;

        /// <summary>
        /// Maps energy grids to ARGB colours using the palette. The palette holds a reference back
        /// to it through OperatingColorEngine.
        /// </summary>
        private ColorEngine_Implementation _colorEngine;

        /// <summary>
        /// Emissivity, background temperature and transmission for the image. While it is null, the
        /// EBT getters and setters fall back to fixed defaults and send no notification.
        /// </summary>
        private EBT_Implementation _ebtInfo;
        /// <summary>
        /// Reference images read from _sourceData at load; ReferenceImagesList exposes this object
        /// unchanged.
        /// </summary>
        private ReferenceImages_Implementation _referenceImages;

        /// <summary>
        /// Known private-property names. Each maps to a fixed Guid in PropertyNameStringToGuid, and
        /// the preferred storage key is the Guid string, not the name. Older stores may still hold
        /// values under the plain name, and the getters fall back to that name.
        /// </summary>
        protected const string _pp_annotationSegKeyName = "UserAnnotations";
        protected const string _pp_annotationOldSegKeyName = "UserAnnotations_Converted";
        protected const string _pp_referenceImagesSegKeyName = "ReferenceImages";
        protected const string _pp_commentsSegKeyName = "Comments";
        protected const string _pp_imageLabelSegKeyName = "ImageHeader";
        protected const string _pp_graphConfigSegKeyName = "GraphConfiguration";

        /// <summary>
        /// Presentation settings hold a JSON object of string pairs. The extended image info holds
        /// a small XML document that the ExtendedImageInfo helpers edit.
        /// </summary>
        protected const string _pp_presentationSettings = "PresentationSettings";
        protected const string _pp_extendedImageInfoKeyName = "ExtendedImageInfo";

        /// Current IR data frame index.
        private int currentFrameIndex;

        /// <summary>
        /// Element names of the persisted private-properties XML: a root element, one property node
        /// per entry, and inside each a key node and a value node. GetPrivatePropertiesState writes
        /// this shape and LoadPrivatePropertiesState reads it with the same names, so both must
        /// change together.
        /// </summary>
        private string
            privatePropertiesRootNodeName = "PrivateProperties",
            privatePropertiesNodeName = "PropertyNode",
            privatePropertiesKeyNodeName = "PropertyKeyNode",
            privatePropertiesValueNodeName = "PropertyValueNode"
            ;

        /// <summary>
        /// Private properties keyed by Guid string or plain name. It stays null until LoadFrom
        /// finds a PrivateProperties.xml document or a setter first runs. While it is null, the
        /// getters return an empty string.
        /// </summary>
        private Dictionary<string, string> _privateProperties;

        /// Convenience name used when calling methods in ImageEnergySource and
        /// ImageTemperatureSource for non-navigatable image types.
        public static int DEFAULT_SINGLE_FRAME_INDEX = 0;

        /// <summary>
        /// Cached answer to whether a super-resolution dataset exists, used by ModelIRSensorSize.
        /// Null means the question has not been asked yet, so the lookup runs at most once per
        /// object.
        /// </summary>
        private bool? _superResFrameExists = null;

        /// <summary>
        /// Filled lazily by CalInfo. The measurement-range getters read this field directly, so
        /// they depend on CalInfo having run; LoadFrom does that when it builds the palette.
        /// </summary>
        private CalibrationInfo _calInfo = null;

        /// <summary>
        /// Built lazily by CameraInfo from the camera record in _sourceData, then reused.
        /// </summary>
        private IRCameraInfo_Implementation _cameraInfo = null;

        /// <summary>
        /// Five slots addressed by casting an IR_MARKER_TYPE value to int, filled by
        /// LoadMarkersCollection. Slots can stay null, for example the centre box, hot point and
        /// cold point for the GEMINI family, so readers test each slot for null.
        /// </summary>
        private IRMarker_Implementation[] _standardMarkers = new IRMarker_Implementation[5];

        /// <summary>
        /// Markers loaded from the UserDefined groups or created by the Create*Marker methods.
        /// SaveMarkersCollection rebuilds the stored groups from this list.
        /// </summary>
        private List<IRMarker_Implementation> _userDefinedMarkers = new List<IRMarker_Implementation>();

        /// <summary>
        /// Set once in LoadFrom. In autoscale mode its temperature range is updated there from
        /// frame 0.
        /// </summary>
        private IRPalette _palette;

        /// <summary>
        /// Field-of-view helpers built on first access from frame 0 records. Each one stays null
        /// while its record is missing and is tried again on the next access.
        /// </summary>
        private Selmetra.Thermography.IRAccess.Utilities.IRSensorFOV_Implementation _irSensorFOV = null;
        private Selmetra.Thermography.IRAccess.Utilities.VLSensorFOV_Implementation _vlSensorFOV = null;
        /// <summary>
        /// Annotations parsed on first access to Annotations. SaveTextAnnotations writes them back
        /// only once they have been created.
        /// </summary>
        private AnnotationsBlock_Impl _annotations = null;
        /// <summary>
        /// Coordinate mapper cached by GetCoordinatesMapper. It is cleared when PIPMode actually
        /// changes, so the next mapping rebuilds it for the new mode.
        /// </summary>
        private CoordinatesMapper _mapper = null;
        /// <summary>
        /// Wireless meter data, built on first access to MeterData.
        /// </summary>
        private SelmetraWirelessMeterData_Implementation _meterData = null;
        /// <summary>
        /// Edge detector kept between SharpenImage calls. It is reused while the matched window
        /// size, offset mark and settings string stay the same. It is dropped when any of them
        /// changes or when sharpening is off.
        /// </summary>
        private Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.EdgeSharpEdgeDetector _ed = null;

        private const int LUMINANCE_MID_R = 64;
        private const int LUMINANCE_MID_G = 248;
        private const int LUMINANCE_MID_B = 56;

        /// <summary>
        /// Last settings string passed to or read from ImageSharpeningModeSettings.
        /// </summary>
        private string _imageSharpeningModeSettings = string.Empty;
        /// <summary>
        /// The offset mark and settings string the cached edge detector was built with;
        /// SharpenImage compares each new call against them.
        /// </summary>
        private Point _offsetMark = new Point(0, 0);
        private string _sharpeningSettings = string.Empty;
        #endregion

        #region Constructors and factories
        /// <summary>
        /// Protected, so outside code gets instances only through Load, which follows construction
        /// with LoadFrom.
        /// </summary>
        protected IRImage_Implementation():base()
        {
        }

        /// <summary>
        /// Releases owned parts in order: the movie, the file wrapper, then the IS3 reader of the
        /// energy source. Each field is cleared before its Dispose call, so a second Dispose finds
        /// null for that part and does nothing.
        /// </summary>
        public void Dispose()
        {
            IDisposable tmp;

            tmp = _movie;
            if (tmp != null)
            {
                _movie = null;
                tmp.Dispose();
            }
            // The explicit cast throws InvalidCastException if the wrapper given to SetFileObject
            // does not implement IDisposable. A null wrapper passes through.
            tmp = (IDisposable)_fileObject;
            if (tmp != null)
            {
                _fileObject = null;
                tmp.Dispose();
            }
            // Only the three IS3 source types are closed and then detached; any other energy
            // source stays attached. Each early return stops after the first match.
            if (ImageEnergySource != null)
            {
                var ies= ImageEnergySource as ImageEnergySource_Gemini_IS3;
                if (null != ies)
                {
                    ies.CloseIS3Reader();
                    ies = null;
                    ImageEnergySource = null;
                    return;
                }
                var iep = ImageEnergySource as ImageEnergySource_Phantom_IS3;
                if (null != iep)
                {
                    iep.CloseIS3Reader();
                    iep = null;
                    ImageEnergySource = null;
                    return;
                }
                var ies3 = ImageEnergySource as global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3;
                if (null != ies3)
                {
                    ies3.CloseIS3Reader();
                    ies3 = null;
                    ImageEnergySource = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Public setter. Dispose and LoadFrom replace the energy source through it, and other
        /// members read _imageEnergySource directly, so both names refer to the same object.
        /// </summary>
        public ImageEnergySource ImageEnergySource
        {
            get { return _imageEnergySource; }
            set { _imageEnergySource = value; }
        }
        internal ImageTemperatureSource ImageTemperatureSource
        {
            get { return _imageTemperatureSource; }
        }

        /// <summary>
        /// Returns null when sourceData is null. Otherwise it wraps the filename and flags in a
        /// descriptor and runs LoadFrom on a new instance. The return value of LoadFrom is not
        /// checked.
        /// </summary>
        public static IRImage_Implementation Load(ImageTypes imageType,
                                                    string filename,
                                                    int openFlags,
                                                    Dictionary<string, object> sourceData)
        {
            IRImage_Implementation ret = null;

            if (sourceData != null)
            {
                ImageSourceDescriptor sourceDescriptor = new ImageSourceDescriptor(filename, openFlags);
                if (sourceDescriptor != null)
                {
                    ret = new IRImage_Implementation();
                    ret.LoadFrom(imageType, sourceDescriptor, sourceData);
                }
            }
            return ret;
        }

        /// Get the method(s) to use to retrieve data for a source file type
        /// 
        /// \return true if the file type is recognized and callbacks were assigned, otherwise false.
        protected bool GetFrameDataCallbacks(out GetIRDataFrame irFrameDataCallback, out GetControlImageMetaData vlFrameDataCallback)
        {
            // Picks the delegates that fetch IR frames and visible-light metadata for the current
            // image type. Image2 reads visible-light metadata from this object's own dictionary.
            // IS2MovieImage reads it from the movie object, so LoadFrom must create the movie
            // first. VideoEmbedded has no visible-light callback. The IR delegate is set only when
            // an energy source already exists; on a fresh object LoadFrom calls this before
            // creating one. Unlisted types get two nulls.
            bool ret = false;

            irFrameDataCallback = null;
            vlFrameDataCallback = null;

            switch (_imageType)
            {
                case ImageTypes.Image2:
                    if (ImageEnergySource != null)
                    {
                        irFrameDataCallback = new GetIRDataFrame(ImageEnergySource.GetIRDataFrameForSingleFrame);
                    }
                    vlFrameDataCallback = new GetControlImageMetaData(GetControlImageMetaDataForSingleFrame);
                    ret = true;
                    break;
                case ImageTypes.IS2MovieImage:
                    if (ImageEnergySource != null)
                    {
                        irFrameDataCallback = new GetIRDataFrame(ImageEnergySource.GetIRDataFrameForSingleFrame);
                    }
                    vlFrameDataCallback = new GetControlImageMetaData(_movie.GetControlImageMetaDataForSingleFrame);
                    break;
                case ImageTypes.VideoEmbedded:
                    if (ImageEnergySource != null)
                    {
                        irFrameDataCallback = new GetIRDataFrame(ImageEnergySource.GetIRDataFrameForSingleFrame);
                    }
                    vlFrameDataCallback = null;
                    ret = true;
                    break;
            }
            return ret;
        }

        protected bool LoadFrom(ImageTypes imageType,
                                ImageSourceDescriptor sourceDescriptor,
                                Dictionary<string, object> sourceData)
        {
            // The type and descriptor are stored first because GetFrameDataCallbacks and later
            // steps switch on them.
            _imageType = imageType;
            _sourceDescriptor = sourceDescriptor;

            _sourceData = sourceData;

            // EBT data is built first so the sources created below can read the image's
            // emissivity, background and transmission.
            _ebtInfo = EBT_Implementation.New(ref _sourceData);

            // IS3 movies load as VideoEmbedded; they have a movie (frame map, frame rate) too.
            if ((_movie == null) && ((ImageTypes.IS2MovieImage == imageType) || (ImageTypes.VideoEmbedded == imageType)))
            {
                _movie = Movie_Implementation.New(sourceDescriptor.FullPath, ref _sourceData, this);
            }

            GetIRDataFrame irFrameDataCallback = null;
            GetControlImageMetaData vlFrameDataCallback = null;
            // Only vlFrameDataCallback is passed on below. The IR delegate is null at this point
            // on a fresh object, because no energy source exists yet.
            GetFrameDataCallbacks(out irFrameDataCallback, out vlFrameDataCallback);

            // Reading CalInfo here also fills _calInfo, which the measurement-range getters rely
            // on.
            IRPalette_Implementation pal = IRPalette_Implementation.New(ref _sourceData, CalInfo);
            _palette = pal;

            // The energy source receives this object and the visible-light delegate, and the
            // temperature source is then layered on it. Both must exist before the colour engine
            // is built.
            ImageEnergySource = ImageEnergySource_Factory.New(sourceDescriptor.FullPath, _imageType, ref _sourceData,
                vlFrameDataCallback, this);
            _imageTemperatureSource = ImageTemperatureSource_Factory.New(imageType, ImageEnergySource, ref _sourceData);

            // The colour engine needs both sources and the palette, and the palette receives the
            // engine only afterwards, so these two lines must stay in this order.
            _colorEngine = ColorEngine_Implementation.New(ImageEnergySource, _imageTemperatureSource, Palette, ref _sourceData);
            pal.OperatingColorEngine = _colorEngine;
            // Markers are created with _imageTemperatureSource, so loading them must follow the
            // source factories.
            LoadMarkersCollection();

            // In autoscale mode the palette range is set to frame 0's extremes. For example, a
            // minimum of 18.2 and a maximum of 35.7 degrees become the low and high boundaries.
            if (_palette.Settings.AutoscaleMode == true)
            {
                float tempTempMin, tempTempMax;

                _imageTemperatureSource.GetMinMax(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX,
                    out tempTempMin, out tempTempMax);
                _palette.Settings.TempRange.SetLowBoundaryTemp(tempTempMin);
                _palette.Settings.TempRange.SetHighBoundaryTemp(tempTempMax);
            }

            _referenceImages = ReferenceImages_Implementation.New(_sourceData);

            XmlDocument doc = null;
            object obj = null;
            // If the entry is missing or is not an XmlDocument, _privateProperties stays null.
            _sourceData.TryGetValue("PrivateProperties.xml", out obj);
            doc = obj as XmlDocument;
            if (doc != null)
            {
                LoadPrivatePropertiesState(doc);
            }

            // When no presentation settings are stored and a visible-light field of view exists,
            // the method seeds a one-entry JSON object recording the current fusion offset as X@Y.
            // An offset of (12, -4) is stored as {"OriginalFusionOffset":"12@-4"}. This also
            // creates the private-properties dictionary if it was missing.
            if ((string.IsNullOrEmpty(GetPrivateProperty(_pp_presentationSettings))) && (VLSensorFOV != null))
            {
                Point vlOffset = this.VLSensorFOV.CurrentOffset;
                var sb2 = new StringBuilder();
                sb2.Append("{\"OriginalFusionOffset\":\"");
                sb2.Append(vlOffset.X.ToString());
                sb2.Append("@");
                sb2.Append(vlOffset.Y.ToString());
                sb2.Append("\"}");
                var json = sb2.ToString();
                this.SetPrivateProperty(_pp_presentationSettings, json);
            }

            return true;
        }

        /// <summary>
        /// Same type test as Dispose, but the energy source stays attached. PrepareForSaving calls
        /// this after rendering thumbnails.
        /// </summary>
        public void CloseIS3Reader()
        {
            if (ImageEnergySource != null)
            {
                var ies = ImageEnergySource as ImageEnergySource_Gemini_IS3;
                if (null != ies)
                {
                    ies.CloseIS3Reader();
                    return;
                }
                var iep = ImageEnergySource as ImageEnergySource_Phantom_IS3;
                if (null != iep)
                {
                    iep.CloseIS3Reader();
                    return;
                }
                var ies3 = ImageEnergySource as global::IRAccess.Streaming.ImageEnergySource_Streaming_IS3;
                if (null != ies3)
                {
                    ies3.CloseIS3Reader();
                    return;
                }
            }
            
        }
        #endregion

        #region Methods used by IRImageFactory
        /// Signal the IRImage object to be atmoic IO type
        /// 
        /// \param IRFileEx fileObject The IRFilEx object loaded with an IRCIF atomic data file.
        /// 
        /// \return true
        public bool SetFileObject(IRFileEx fileObject)
        {
            // This object now owns the wrapper: Dispose disposes it, and File, LoadedObject and
            // ExportIS2 read it.
            _fileObject = fileObject;
            return true;
        }

        /// <summary>
        /// Reading State has side effects. Each read runs PrepareForSaving, which re-renders
        /// thumbnails and closes any IS3 reader, then returns the live dictionary, so later changes
        /// to the image also show in it.
        /// </summary>
        public Dictionary<string, object> State
        {
            get
            {
                PrepareForSaving();
                return (_sourceData);
            }
        }

        public ImageTypes ImageType
        {
            get { return (_imageType); }
        }

        /// <summary>
        /// Brings _sourceData up to date for saving, in this order: private properties (only if any
        /// exist), markers, annotations, the JSON property summary under ImageProperties.json, and
        /// the thumbnails.
        /// </summary>
        protected void PrepareForSaving()
        {
            if (_privateProperties != null)
            {
                // Update the private properties block for persistence.
                XmlDocument doc = GetPrivatePropertiesState();
                _sourceData["PrivateProperties.xml"] = doc;
            }

            SaveMarkersCollection();

            SaveTextAnnotations();
            var json = GetImagePropertiesForPersistence();
            _sourceData["ImageProperties.json"] = json;
            UpdateThumbnails(true);
            CloseIS3Reader(); // NOTE: having written the thumbnails, we should be able to close the IS3 reader
        }

        /// <summary>
        /// Writes the annotations XML only after the Annotations block has been created. Otherwise
        /// the stored annotations entry is left untouched and true is returned.
        /// </summary>
        private bool SaveTextAnnotations()
        {
            bool ret = true;

            if (_annotations != null)
            {
                XmlDocument doc2 = _annotations.ToOriginalXml();

                ret = DictionaryBufferHelpers.PutAnnotationsXmlDoc(_sourceData, doc2);
            }
            return ret;
        }

        /// <summary>
        /// Builds a flat map of names to value texts and serialises it with Json.NET. Text fields
        /// go through StringUtilities.JsonEnquote and numbers are written plain. Temperatures are
        /// in Celsius with the format ".0" and the current culture's decimal separator, so 23.44
        /// becomes "23.4" and a value below one, such as an emissivity of 0.9, becomes ".9".
        /// </summary>
        protected string GetImagePropertiesForPersistence()
        {
            const string IRPROP_THERMAL_IMAGER_MAKE = "IRPROP_THERMAL_IMAGER_MAKE";
            const string IRPROP_THERMAL_IMAGER_MODEL = "IRPROP_THERMAL_IMAGER_MODEL";
            const string IRPROP_THERMAL_IMAGER_SN = "IRPROP_THERMAL_IMAGER_SN";
            const string IRPROP_THERMAL_IMAGER_IR_LENSES = "IRPROP_THERMAL_IMAGER_IR_LENSES";
            const string IRPROP_THERMAL_IMAGER_IR_LENSES_SN = "IRPROP_THERMAL_IMAGER_IR_LENSES_SN";
            const string IRPROP_THERMAL_IMAGER_CALIBRATION_DATE = "IRPROP_THERMAL_IMAGER_CALIBRATION_DATE";
            const string IRPROP_IR_SENSOR_WIDTH = "IRPROP_IR_SENSOR_WIDTH";
            const string IRPROP_IR_SENSOR_HEIGHT = "IRPROP_IR_SENSOR_HEIGHT";
            const string IRPROP_VL_SENSOR_WIDTH = "IRPROP_VL_SENSOR_WIDTH";
            const string IRPROP_VL_SENSOR_HEIGHT = "IRPROP_VL_SENSOR_HEIGHT";
            const string IRPROP_THERMAL_IMAGE_CAPTURE_DATE_TIME = "IRPROP_THERMAL_IMAGE_CAPTURE_DATE_TIME";
            const string IRPROP_THERMAL_IMAGE_MIN_TEMP_C = "IRPROP_THERMAL_IMAGE_MIN_TEMP_C";
            const string IRPROP_THERMAL_IMAGE_MAX_TEMP_C = "IRPROP_THERMAL_IMAGE_MAX_TEMP_C";
            const string IRPROP_THERMAL_IMAGE_CENTER_POINT_TEMP_C = "IRPROP_THERMAL_IMAGE_CENTER_POINT_TEMP_C";
            const string IRPROP_THERMAL_IMAGE_AVG_TEMP_C = "IRPROP_THERMAL_IMAGE_AVG_TEMP_C";
            const string IRPROP_THERMAL_IMAGE_BG_TEMP_C = "IRPROP_THERMAL_IMAGE_BG_TEMP_C";
            const string IRPROP_THERMAL_IMAGE_EMISSIVITY = "IRPROP_THERMAL_IMAGE_EMISSIVITY";
            const string IRPROP_THERMAL_IMAGE_TITLE = "IRPROP_THERMAL_IMAGE_TITLE";
            const string IRPROP_THERMAL_IMAGE_COMMENTS = "IRPROP_THERMAL_IMAGE_COMMENTS";
            const string IRPROP_THERMAL_IMAGE_CONTAINS_ANNOTATIONS = "IRPROP_THERMAL_IMAGE_CONTAINS_ANNOTATIONS";
            const string IRPROP_THERMAL_IMAGE_CONTAINS_CNX_READINGS = "IRPROP_THERMAL_IMAGE_CONTAINS_CNX_READINGS";

            var jsonDict = new Dictionary<string, string>();

            // The make is written as the numeric value of the camera-family enum.
            jsonDict[IRPROP_THERMAL_IMAGER_MAKE] = ((int)IRCameraFamily).ToString();
            jsonDict[IRPROP_THERMAL_IMAGER_MODEL] = StringUtilities.JsonEnquote(CameraInfo.ModelName);
            jsonDict[IRPROP_THERMAL_IMAGER_SN] = StringUtilities.JsonEnquote(CameraInfo.SerialNumber);
            jsonDict[IRPROP_THERMAL_IMAGER_IR_LENSES] = StringUtilities.JsonEnquote(CameraInfo.AddOnIRLensDescription);
            jsonDict[IRPROP_THERMAL_IMAGER_IR_LENSES_SN] = StringUtilities.JsonEnquote(CameraInfo.AddOnIRLensSerialNumber);
            jsonDict[IRPROP_THERMAL_IMAGER_CALIBRATION_DATE] = StringUtilities.JsonEnquote(CameraInfo.CalibrationDate.ToShortDateString());
            jsonDict[IRPROP_IR_SENSOR_WIDTH] = CameraInfo.IRSensorSize.Width.ToString();
            jsonDict[IRPROP_IR_SENSOR_HEIGHT] = CameraInfo.IRSensorSize.Height.ToString();
            jsonDict[IRPROP_VL_SENSOR_WIDTH] = CameraInfo.VLSensorSize.Width.ToString();
            jsonDict[IRPROP_VL_SENSOR_HEIGHT] = CameraInfo.VLSensorSize.Height.ToString();
            jsonDict[IRPROP_THERMAL_IMAGE_CAPTURE_DATE_TIME] = DateTimeUtilities.FormatDateTime(GetImageInfo(IRImage_Implementation.DEFAULT_SINGLE_FRAME_INDEX).imageDateTime);
            // Each marker value sits in its own try block, so a missing standard marker or a
            // failed reading drops only that key. The keys follow the slots LoadMarkersCollection
            // fills: the cold point for the minimum, the hot point for the maximum, the centre
            // point, and the whole-sensor statistics rectangle for the average.
            try { jsonDict[IRPROP_THERMAL_IMAGE_MIN_TEMP_C] = Markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN).GetAvgTemp(TEMP_UNIT.CELSIUS).ToString(".0"); }
            catch { }
            try { jsonDict[IRPROP_THERMAL_IMAGE_MAX_TEMP_C] = Markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX).GetAvgTemp(TEMP_UNIT.CELSIUS).ToString(".0"); }
            catch { }
            try { jsonDict[IRPROP_THERMAL_IMAGE_CENTER_POINT_TEMP_C] = Markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED).GetAvgTemp(TEMP_UNIT.CELSIUS).ToString(".0"); }
            catch { }
            try { jsonDict[IRPROP_THERMAL_IMAGE_AVG_TEMP_C] = Markers.GetStdMarker(IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX).GetAvgTemp(TEMP_UNIT.CELSIUS).ToString(".0"); }
            catch { }
            // Background temperature and emissivity come from the EBT data and use the same
            // one-decimal format.
            try { jsonDict[IRPROP_THERMAL_IMAGE_BG_TEMP_C] = GetBackgroundTemp(TEMP_UNIT.CELSIUS).ToString(".0"); }
            catch { }
            try { jsonDict[IRPROP_THERMAL_IMAGE_EMISSIVITY] = GetEmissivity().ToString(".0"); }
            catch { }
            try { jsonDict[IRPROP_THERMAL_IMAGE_TITLE] = StringUtilities.JsonEnquote(this.Title); }
            catch { }
            try { jsonDict[IRPROP_THERMAL_IMAGE_COMMENTS] = StringUtilities.JsonEnquote(this.Comments); }
            catch { }
            // Boolean flags are written with bool.ToString, giving "True" or "False".
            jsonDict[IRPROP_THERMAL_IMAGE_CONTAINS_ANNOTATIONS] = this.IsAnnotated.ToString();
            // The image counts as having readings only when meter data exists and holds at least
            // one measurement. Reading MeterData builds that data on first use.
            jsonDict[IRPROP_THERMAL_IMAGE_CONTAINS_CNX_READINGS] = ((MeterData != null) && (MeterData.MeasurementCount > 0)).ToString();
            return Newtonsoft.Json.JsonConvert.SerializeObject(jsonDict);
        }

        /// <summary>
        /// These three readers go to _sourceData on every call without caching. CalInfo, CameraInfo
        /// and MeterData add caching on top, while IRCameraFamily and ModelIRSensorSize call
        /// GetCameraInfo each time.
        /// </summary>
        private CalibrationInfo GetCalibrationData()
        {
            return DictionaryBufferHelpers.GetCalibrationData(_sourceData);
        }

        private Selmetra.Thermography.IRAccess.ProtocolBuffers.THERMAL_IMAGER_INFO_DATA_GPB GetCameraInfo()
        {
            return DictionaryBufferHelpers.GetCameraInfo(_sourceData);
        }

        private WIRELESS_FWCS_HEADER_VGPB GetMeterData()
        {
            return DictionaryBufferHelpers.GetMeterData(_sourceData);
        }

        /// RETURN: Thermal image data dictionary that applies to the given frame index.
        /// 
        /// This method handles 'single frame and movies' no problem, as well as
        /// any IR source type that supports N discrete frames.
        private Dictionary<string, object> GetDatasetForSingleFrame(int frameIndex)
        {
            return DictionaryBufferHelpers.GetDatasetForSingleFrame(frameIndex, _sourceData);
        }

        /// RETURN: THERMAL_IMAGE_INFO_DATA_GPB
        /// 
        /// \param frameIndex The video frame whose info is to be returned
        /// 
        /// This method handles 'single frame and movies' no problem, as well as
        /// any IR source type that supports N discrete frames.
        private Selmetra.Thermography.IRAccess.ProtocolBuffers.THERMAL_IMAGE_INFO_DATA_VGPB GetImageInfo(int frameIndex)
        {
            // Returns the image info record for the frame. CompassInfo, GPSInfo and MarkersVisible
            // use the result without a null test, so they need a record for the frame they ask
            // about.
            return DictionaryBufferHelpers.GetImageInfo(frameIndex, _sourceData);
        }

        private Selmetra.Thermography.IRAccess.ProtocolBuffers.VL_IMAGE_METADATA_VGPB GetControlImageMetaDataForSingleFrame(
            int frameIndex)
        {
            // A null result means the frame has no visible-light image. HasEmbeddedControlImage,
            // IsPIPModeSupported and the field-of-view and PIP size helpers all depend on this
            // test.
            return DictionaryBufferHelpers.GetControlImageMetaDataForSingleFrame(frameIndex, _sourceData);
        }

        /// RETURN: A Bitmap built from raw VL pixels (RGB24), or null
        /// if there is no VL image data.
        /// 
        /// \param frameIndex The video frame whose VL image is to be returned
        /// 
        ///  Handles 
        /// - 'single frame and movies' with single VL image with no problem
        /// - Files with N IR images, each with an individual VL image
        /// 
        private Image GetControlImageForSingleFrame(int frameIndex)
        {
            // Default request: the full frame, without PIP.
            return GetControlImageForSingleFrame(frameIndex, true, false);
        }

        /// RETURN: A Bitmap built from raw VL pixels (RGB24), or null
        /// if there is no VL image data.
        /// 
        /// \param frameIndex The video frame whose VL image is to be returned
        /// 
        ///  Handles 
        /// - 'single frame and movies' with single VL image with no problem
        /// - Files with N IR images, each with an individual VL image
        /// 
        private Image GetControlImageForSingleFrame(int frameIndex, bool fullFrame, bool requiredPIPMode)
        {
            // The helper picks the image for the frame and camera family. The stored presentation
            // setting VisualLightBrightnessLevel, 1.0 when absent, is then applied through
            // ImageBrightnessAdjuster.
            Image img = DictionaryBufferHelpers.GetControlImageForSingleFrame(frameIndex, IRCameraFamily, fullFrame, requiredPIPMode, _sourceData);
            double visibleBrightness = 1.000;

            try
            {
                string strVisibleBrightness = GetPresentationSetting("VisualLightBrightnessLevel");
                if (!string.IsNullOrEmpty(strVisibleBrightness))
                {
                    // double.Parse uses the current culture, so the stored text must use its
                    // decimal separator. If parsing the brightness or adjusting the image fails,
                    // the exception is swallowed and img stays as fetched.
                    visibleBrightness = double.Parse(strVisibleBrightness);
                }
                img = Utilities.ImageProcessing.ImageBrightnessAdjuster.AdjustBrightness((Bitmap)img, visibleBrightness);

                string strVisibleSharpness = GetPresentationSetting("VisualLightSharpnessLevel");
                if (!string.IsNullOrEmpty(strVisibleSharpness))
                {
                    double visibleSharpness = double.Parse(strVisibleSharpness);
                }
            }
            catch { }

            return img;
        }
         
        #endregion

        #region -- Measurement --
        /// <summary>
        /// The calibration and display range getters read _calInfo directly, which LoadFrom fills
        /// through CalInfo. The calibration object converts the result to the requested units.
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
        /// The background temperature limits reuse the calibration range, so the allowed background
        /// span equals the calibration span.
        /// </summary>
        public double GetBackgroundTemp_Min(TEMP_UNIT desiredTempUnits)
        {
            return (_calInfo.GetCalibrationRangeMinTemp(desiredTempUnits));
        }

        public double GetBackgroundTemp_Max(TEMP_UNIT desiredTempUnits)
        {
            return (_calInfo.GetCalibrationRangeMaxTemp(desiredTempUnits));
        }
        #endregion

        #region -- Emissivity, background temperature and transmission --
        /// <summary>
        /// Without EBT data, the emissivity is reported as 1.0.
        /// </summary>
        public double GetEmissivity()
        {
            if (_ebtInfo != null)
            {
                return _ebtInfo.GetEmissivity();
            }
            return 1.0;
        }

        /// <summary>
        /// Returns the value the EBT object reports after setting, which may differ from the
        /// request. The energy source is notified and every marker's frame 0 statistics cache is
        /// cleared only when that value differs from the previous emissivity, so setting the same
        /// value again triggers no recalculation. Without EBT data, nothing is stored and 1.0 is
        /// returned.
        /// </summary>
        public double SetEmissivity(double newEmissivity)
        {
            if (_ebtInfo != null)
            {
                double oldEmissivity = GetEmissivity();
                double ret = _ebtInfo.SetEmissivity(newEmissivity);
                if (oldEmissivity != ret)
                {
                    _imageEnergySource.NotifyEBTChanged("Emissivity");
                    ClearStandardMarkerStatisticsCache(DEFAULT_SINGLE_FRAME_INDEX);
                }
                return ret;
            }
            return 1.0;
        }

        /// <summary>
        /// Without EBT data, the background is reported as -273.15 °C converted into the requested
        /// units.
        /// </summary>
        public double GetBackgroundTemp([In] TEMP_UNIT desiredTempUnits)
        {
            if (_ebtInfo != null)
            {
                return _ebtInfo.GetBackgroundTemp(desiredTempUnits);
            }
            return TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        /// <summary>
        /// The old value is read in the caller's units so it can be compared with the returned
        /// value. A change notifies the energy source and clears the marker caches, as
        /// SetEmissivity does.
        /// </summary>
        public double SetBackgroundTemp(double newBgTemp, TEMP_UNIT newBgTempUnits)
        {
            if (_ebtInfo != null)
            {
                double oldBgTemp = GetBackgroundTemp(newBgTempUnits);
                double ret = _ebtInfo.SetBackgroundTemp(newBgTemp, newBgTempUnits);
                if (oldBgTemp != ret)
                {
                    _imageEnergySource.NotifyEBTChanged("BackgroundTemperature");
                    ClearStandardMarkerStatisticsCache(DEFAULT_SINGLE_FRAME_INDEX);
                }
                return ret;
            }
            return TemperatureMath.ConvertTemperatureUnits(-273.15, TEMP_UNIT.CELSIUS, newBgTempUnits);
        }

        /// <summary>
        /// Without EBT data, the transmission coefficient is 1.0.
        /// </summary>
        public float GetTransmissionCorrectionCoefficient()
        {
            if (_ebtInfo != null)
            {
                return _ebtInfo.GetTransmissionCorrectionCoefficient();
            }
            return 1.0F;
        }

        /// <summary>
        /// Same change-detection rule as SetEmissivity; the notification name passed to the energy
        /// source is Transmissivity.
        /// </summary>
        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff)
        {
            if (_ebtInfo != null)
            {
                float oldCoeff = _ebtInfo.GetTransmissionCorrectionCoefficient();
                float ret = _ebtInfo.SetTransmissionCorrectionCoefficient(transmissionCorrectionCoeff);
                if (oldCoeff != ret)
                {
                    _imageEnergySource.NotifyEBTChanged("Transmissivity");
                    ClearStandardMarkerStatisticsCache(DEFAULT_SINGLE_FRAME_INDEX);
                }
                return ret;
            }
            return 1.0F;
        }

        public double GetTemperatureValueUnderDifferentAssumptions(double temperatureC, double origEmiss, double origBGTemp, double origTransmission, double newEmiss, double newBGTemp, double newTransmission)
        {
            return -273.15;
        }

        public double ConvertSensorValue2TempC(int frameIndex, float sensorValue, float em, float bgTempC, float transmissionCoeff)
        {
            return -273.15;
        }

        public double ConvertTempC2SensorValue(int frameIndex, float tempC, float em, float bgTempC, float transmissionCoeff)
        {
            return -273.15;
        }
        #endregion

        #region -- File and loadable --
        /// <summary>
        /// Any exception, including a missing descriptor before loading, yields an empty string
        /// here and in NameWithoutExtension. FullPath, IsReadOnly and the other descriptor
        /// properties do not catch exceptions and need a loaded object.
        /// </summary>
        public string Name
        {
            get
            {
                string ret = string.Empty;
                try
                {
                    ret = _sourceDescriptor.Name;
                }
                catch
                {
                    ret = string.Empty;
                }
                return ret;
            }
        }

        public string NameWithoutExtension
        {
            get
            {
                string ret = string.Empty;
                try
                {
                    ret = _sourceDescriptor.NameWithoutExtension;
                }
                catch
                {
                    ret = string.Empty;
                }
                return ret;
            }
        }

        public string FullPath
        {
            get { return _sourceDescriptor.FullPath; }
        }

        public void Save()
        {
        }

        public void SaveAs(string fileName)
        {
        }

        public bool IsReadOnly
        {
            get { return _sourceDescriptor.IsReadOnly; }
        }

        public bool IsOnReadOnlyMedia
        {
            get { return _sourceDescriptor.IsOnReadOnlyMedia; }
        }

        public int OpenFlags
        {
            get { return _sourceDescriptor.OpenFlags; }
        }

        /// <summary>
        /// Null when no file wrapper is set or when the wrapper is not IRLoadable.
        /// </summary>
        public IRLoadable LoadedObject
        {
            get { return _fileObject as IRLoadable; }
        }

        public IRLoadable Load([In] string fileName)
        {
            return null;
        }

        public IRLoadable Load(string fileName, int openFlags, IIRBitmapGenerationSettings bmpGenerationSettings)
        {
            return null;
        }

        public bool ImportIRBFile(string sourceFileName, ref string destinationFileName)
        {
            return false;
        }

        public IRFile_Base File
        {
            get { return _fileObject; }
        }

        /// <summary>
        /// Only Image2 images present themselves as a still image, and only IS2MovieImage images as
        /// a movie. VideoEmbedded images get null from both properties.
        /// </summary>
        public object StillImage
        {
            get
            {
                if (ImageTypes.Image2 == ImageType)
                {
                    return this;
                }
                return null;
            }
        }

        public object MultiframeImage
        {
            get { return null; }
        }

        public object MovieObject
        {
            get
            {
                if (ImageTypes.IS2MovieImage == ImageType)
                {
                    return this;
                }
                return null;
            }
        }
        #endregion

        #region -- Image properties --
        /// <summary>
        /// EBT, Markers, ImageInfo and Movie each return this object through the matching
        /// interface; no separate objects stand behind them.
        /// </summary>
        public EmissivityBGTempTransmission EBT
        {
            get { return this; }
        }

        public MarkersCollection Markers
        {
            get { return this; }
        }

        /// <summary>
        /// Loaded on first access. If the helper returns null, the next access tries again.
        /// </summary>
        public CalibrationInfo CalInfo
        {
            get
            {
                if (_calInfo == null)
                {
                    _calInfo = GetCalibrationData();
                }
                return _calInfo;
            }
        }

        public IRImageInfo ImageInfo
        {
            get { return this; }
        }

        /// <summary>
        /// Built once from the camera record and then reused.
        /// </summary>
        public IRCameraInfo CameraInfo
        {
            get
            {
                if (_cameraInfo == null)
                {
                    _cameraInfo = IRCameraInfo_Implementation.New(GetCameraInfo(), this);
                }
                return _cameraInfo;
            }
        }

        public IRMovie Movie
        {
            get { return this; }
        }

        public IRPalette Palette
        {
            get { return _palette; }
        }

        /// <summary>
        /// Taken from frame 0's image info and converted with DateTimeUtilities.Convert.
        /// </summary>
        public DateTime Timestamp
        {
            get { return DateTimeUtilities.Convert(GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX).imageDateTime); }
        }

        public TEMP_UNIT TempUnits
        {
            get { return TEMP_UNIT.CELSIUS; }
            set { }
        }

        /// <summary>
        /// True only for the three listed image types, and only when frame 0 has visible-light
        /// metadata.
        /// </summary>
        public bool HasEmbeddedControlImage
        {
            get
            {
                ImageTypes imageType = ImageType;
                if ((imageType == ImageTypes.Image2) || (imageType == ImageTypes.IS2MovieImage) || (imageType == ImageTypes.VideoEmbedded))
                {
                    VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX);
                    if (vlMetaData != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool HasEmbeddedControlMovie
        {
            get { return (ImageType == ImageTypes.IS2MovieImage); }
        }

        /// <summary>
        /// The bitmap lives in frame 0's dataset under CurrentControlImage. The getter returns null
        /// when that dataset or entry is missing or holds something other than a Bitmap. The setter
        /// stores a clone, so the caller keeps ownership of its own bitmap; assigning null throws
        /// NullReferenceException.
        /// </summary>
        public Bitmap ThumbnailSourceControlImage
        {
            get
            {
                Bitmap ret = null;
                Dictionary<string, object> frameData = DictionaryBufferHelpers.GetDatasetForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX, _sourceData);
                if (frameData != null)
                {
                    string key = "CurrentControlImage";
                    object found;
                    frameData.TryGetValue(key, out found);
                    ret = found as Bitmap;
                }
                return ret;
            }
            set
            {
                Dictionary<string, object> frameData = DictionaryBufferHelpers.GetDatasetForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX, _sourceData);
                if (frameData != null)
                {
                    string key = "CurrentControlImage";
                    frameData[key] = value.Clone();
                }
            }
        }

        /// <summary>
        /// Reads and writes the pipMode flag in frame 0's image info; the getter is true for any
        /// positive value. The setter writes 1 or 0 only when the stored value is not negative, so
        /// a negative stored value is never overwritten. An actual change discards the coordinate
        /// mapper so it is rebuilt for the new mode.
        /// </summary>
        public bool PIPMode
        {
            get
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX);
                return (info != null) && (info.basicPresentationFlags.pipMode > 0);
            }
            set
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX);
                if (info != null)
                {
                    bool changed = false;
                    if (info.basicPresentationFlags.pipMode >= 0)
                    {
                        int oldPipMode = info.basicPresentationFlags.pipMode;
                        info.basicPresentationFlags.pipMode = value ? 1 : 0;
                        if (oldPipMode != info.basicPresentationFlags.pipMode)
                        {
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        ResetCoordinatesMapper();
                    }
                }
            }
        }

        /// <summary>
        /// The IR alpha level in frame 0's image info. GetIRBitmap uses it as the alpha byte of
        /// every non-transparent pixel, so 128 lays half-transparent IR over the visible image.
        /// Without image info, the getter returns 0 and the setter does nothing.
        /// </summary>
        public int BlendingLevel
        {
            get
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX);
                if (info != null)
                {
                    return info.basicPresentationFlags.irAlphaLevel;
                }
                return 0;
            }
            set
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX);
                if (info != null)
                {
                    info.basicPresentationFlags.irAlphaLevel = value;
                }
            }
        }

        /// <summary>
        /// Supported only when frame 0 has visible-light metadata and both PIP area dimensions are
        /// non-negative. ExportIS2 sets both to -1 to mark an exported file as full-screen only.
        /// </summary>
        public bool IsPIPModeSupported
        {
            get
            {
                VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX);
                if (vlMetaData == null)
                {
                    return false;
                }
                if ((vlMetaData.pipModeAreaWidth < 0) || (vlMetaData.pipModeAreaHeight < 0))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// An empty size when there is no visible-light metadata.
        /// </summary>
        public Size FSModeFOVWindowSize
        {
            get
            {
                Size ret = new Size();
                VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX);
                if (vlMetaData != null)
                {
                    ret = new Size(vlMetaData.fsModeFOVWindowWidth, vlMetaData.fsModeFOVWindowHeight);
                }
                return ret;
            }
        }

        public bool IsPIPModeRequired
        {
            get { return false; }
        }

        /// <summary>
        /// Full-screen mode is required exactly when PIP mode is not supported.
        /// </summary>
        public bool IsFSModeRequired
        {
            get { return !IsPIPModeSupported; }
        }

        /// <summary>
        /// Built from frame 0's image info on the first successful access and then cached.
        /// </summary>
        public ISensorFOV IRSensorFOV
        {
            get
            {
                if (_irSensorFOV == null)
                {
                    THERMAL_IMAGE_INFO_DATA_VGPB info = GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX);
                    if (info != null)
                    {
                        _irSensorFOV = new Selmetra.Thermography.IRAccess.Utilities.IRSensorFOV_Implementation(info);
                    }
                }
                return _irSensorFOV;
            }
        }

        /// <summary>
        /// Built from frame 0's visible-light metadata and the camera family. LoadFrom reads it to
        /// seed the original fusion offset.
        /// </summary>
        public ISensorFOV VLSensorFOV
        {
            get
            {
                if (_vlSensorFOV == null)
                {
                    VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX);
                    if (vlMetaData != null)
                    {
                        _vlSensorFOV = new Selmetra.Thermography.IRAccess.Utilities.VLSensorFOV_Implementation(this, IRCameraFamily, vlMetaData);
                    }
                }
                return _vlSensorFOV;
            }
        }

        /// <summary>
        /// Bitmap size per camera family. ROMULUS scales an 80-wide sensor by three (80x60 to
        /// 240x180), a 60-wide one by four (60x80 to 240x320) and other widths by two. VEGA keeps
        /// the sensor size. VULCAN doubles sensors narrower than 640, so 320x240 becomes 640x480,
        /// and leaves wider ones alone. Every other family doubles.
        /// </summary>
        public Size IRBitmapSize
        {
            get
            {
                switch (IRCameraFamily)
                {
                    case IR_CAMERA_FAMILY.ROMULUS:
                        {
                            Size sensorSize = CameraInfo.IRSensorSize;
                            if (sensorSize.Width == 80)
                            {
                                return new Size(sensorSize.Width * 3, sensorSize.Height * 3);
                            }
                            if (sensorSize.Width == 60)
                            {
                                return new Size(sensorSize.Width * 4, sensorSize.Height * 4);
                            }
                            return new Size(sensorSize.Width * 2, sensorSize.Height * 2);
                        }
                    case IR_CAMERA_FAMILY.VEGA:
                        return CameraInfo.IRSensorSize;
                    case IR_CAMERA_FAMILY.VULCAN:
                        {
                            Size sensorSize = CameraInfo.IRSensorSize;
                            if (sensorSize.Width < 640)
                            {
                                sensorSize = new Size(CameraInfo.IRSensorSize.Width * 2, CameraInfo.IRSensorSize.Height * 2);
                            }
                            return sensorSize;
                        }
                    default:
                        {
                            Size sensorSize = CameraInfo.IRSensorSize;
                            return new Size(sensorSize.Width * 2, sensorSize.Height * 2);
                        }
                }
            }
        }

        public IIRBitmapGenerationSettings BitmapGenerationSettings
        {
            get { return null; }
            set { }
        }

        public ReferenceImages ReferenceImagesList
        {
            get { return _referenceImages; }
        }

        /// <summary>
        /// Uses the current frame's visible-light metadata. PHANTOM movies double the stored area,
        /// so 160x120 becomes 320x240; (-1, -1) means there is no visible-light metadata.
        /// </summary>
        public Size GetPIPAreaSize()
        {
            VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(currentFrameIndex);
            if (vlMetaData != null)
            {
                if ((IR_CAMERA_FAMILY.PHANTOM == CameraInfo.IRCameraFamily) && (ImageType == ImageTypes.IS2MovieImage))
                {
                    return new Size(vlMetaData.pipModeAreaWidth * 2, vlMetaData.pipModeAreaHeight * 2);
                }
                return new Size(vlMetaData.pipModeAreaWidth, vlMetaData.pipModeAreaHeight);
            }
            return new Size(-1, -1);
        }

        public bool IsAnnotated
        {
            get { return (Annotations != null); }
        }

        /// <summary>
        /// Parsed from the annotations XML in _sourceData on first access and then kept.
        /// SaveTextAnnotations writes the block back only after this getter has run.
        /// </summary>
        public IRAnnotationsBlock Annotations
        {
            get
            {
                if (_annotations == null)
                {
                    XmlDocument doc = DictionaryBufferHelpers.GetAnnotationsXmlDoc(_sourceData);
                    _annotations = new AnnotationsBlock_Impl(this, IR_OBJECT_TYPE.IRIMAGE, doc);
                }
                return _annotations;
            }
        }

        /// <summary>
        /// Comments and Title are stored as private properties under their Guid-mapped keys, so
        /// PrepareForSaving carries them into the saved state.
        /// </summary>
        public string Comments
        {
            get { return GetPrivateProperty(_pp_commentsSegKeyName); }
            set { SetPrivateProperty(_pp_commentsSegKeyName, value); }
        }

        /// <summary>
        /// Built once from the meter record in _sourceData.
        /// </summary>
        public ISelmetraWirelessMeterData MeterData
        {
            get
            {
                if (_meterData == null)
                {
                    _meterData = SelmetraWirelessMeterData_Implementation.New(GetMeterData());
                }
                return _meterData;
            }
        }

        /// <summary>
        /// Read from the camera record on every call. VULCAN is assumed when there is no record.
        /// </summary>
        public IR_CAMERA_FAMILY IRCameraFamily
        {
            get
            {
                THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = GetCameraInfo();
                if (cameraInfo != null)
                {
                    return (IR_CAMERA_FAMILY)cameraInfo.cameraFamily;
                }
                return IR_CAMERA_FAMILY.VULCAN;
            }
        }

        public bool IsSupportedIRCameraBehaviorMode
        {
            get { return false; }
        }

        public Guid ImageDataGuid
        {
            get { return new Guid(); }
        }

        public string Title
        {
            get { return GetPrivateProperty(_pp_imageLabelSegKeyName); }
            set { SetPrivateProperty(_pp_imageLabelSegKeyName, value); }
        }

        /// <summary>
        /// Returns data only when the showCompass flag is set. The compass reading in the image
        /// info wins; otherwise the legacy header in the IRData.Romulus dataset is used. Null when
        /// neither is present.
        /// </summary>
        public CompassData CompassInfo
        {
            get
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = GetImageInfo(currentFrameIndex);
                if (info.basicPresentationFlags.showCompass)
                {
                    COMPASS_READING reading = info.compassReading;
                    if (reading != null)
                    {
                        return CompassData_SingleFrameImplementation.New(reading);
                    }
                    LegacyIS2.T_DATA_HEADER_V2? header = DictionaryBufferHelpers.GetDatasetForSingleFrame_Romulus(currentFrameIndex, "IRData.Romulus", _sourceData);
                    if (header.HasValue)
                    {
                        return CompassData_SingleFrameImplementation.New(header.Value);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// GPS, air temperature and humidity data come from the current frame's image info. Each is
        /// null when that record has no matching reading.
        /// </summary>
        public GPSData GPSInfo
        {
            get
            {
                GPS_READING reading = GetImageInfo(currentFrameIndex).gpsReading;
                if (reading != null)
                {
                    return GPSData_SingleFrameImplementation.New(reading);
                }
                return null;
            }
        }

        public AirTemperatureAdjustmentData AirTemperatureAdjustmentInfo
        {
            get
            {
                AIR_TEMPERATURE_ADJUSTMENT adjustment = GetImageInfo(currentFrameIndex).airTemperatureAdjustment;
                if (adjustment != null)
                {
                    return AirTemperatureAdjustmentData_SingleFrameImplementation.New(adjustment);
                }
                return null;
            }
        }

        public HumidityAdjustmentData HumidityAdjustmentInfo
        {
            get
            {
                HUMIDITY_ADJUSTMENT adjustment = GetImageInfo(currentFrameIndex).humidityAdjustment;
                if (adjustment != null)
                {
                    return HumidityAdjustmentData_SingleFrameImplementation.New(adjustment);
                }
                return null;
            }
        }

        /// <summary>
        /// Prefers the reading attached to the IR frame itself and falls back to the one in the
        /// frame's image info. Null when neither exists.
        /// </summary>
        public DistanceMeasurementData GetDistanceMeasurement(int frameIndex)
        {
            DistanceMeasurementData ret = null;
            IRDataFrame irFrame = _imageEnergySource.GetIRDataFrameForSingleFrame(frameIndex);
            if (irFrame != null)
            {
                DISTANCE_READING frameReading = irFrame.DistanceReading;
                if (frameReading != null)
                {
                    ret = DistanceMeasurement_SingleFrameImplementation.New(frameReading);
                }
            }
            if (ret == null)
            {
                DISTANCE_READING infoReading = GetImageInfo(frameIndex).distanceReading;
                if (infoReading != null)
                {
                    ret = DistanceMeasurement_SingleFrameImplementation.New(infoReading);
                }
            }
            return ret;
        }

        public void GetAutoscaleTemperatureRange(TEMP_UNIT desiredTempUnits, ref float rangeMin, ref float rangeMax)
        {
        }

        public void GetAutoscaleTemperatureRange(int frameIndex, TEMP_UNIT desiredTempUnits, ref float rangeMin, ref float rangeMax)
        {
        }

        public float RotationAngle
        {
            get { return 0.0F; }
            set { }
        }

        /// <summary>
        /// Returns the sensor size the model measures with, in order of preference. First comes the
        /// effective resolution in the camera record, when neither value is -1. Next is a fixed
        /// size for a recognised serial-number prefix. Last is the stored sensor size, doubled when
        /// a super-resolution dataset exists, so a 160x120 sensor reports 320x240.
        /// </summary>
        public Size ModelIRSensorSize
        {
            get
            {
                THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = GetCameraInfo();
                if ((cameraInfo.effectiveIRResolutionHeight != -1) && (cameraInfo.effectiveIRResolutionWidth != -1))
                {
                    return new Size(cameraInfo.effectiveIRResolutionWidth, cameraInfo.effectiveIRResolutionHeight);
                }

                // The model prefix is taken only from a serial with exactly one '-', such as
                // "tis20-xxxx"; matching ignores case. A camera without a serial has no prefix.
                string[] serialParts = (cameraInfo.cameraSerialNumber32Chars ?? string.Empty).Split(new char[] { '-' });
                // A serial with no dash, or with two or more dashes, skips the prefix table and
                // falls through to the stored sensor size.
                if (2 == serialParts.Length)
                {
                    string model = serialParts[0].ToLower();
                    if (model.CompareTo("ti200") == 0)
                    {
                        return new Size(200, 150);
                    }
                    if (model.CompareTo("ti300") == 0)
                    {
                        return new Size(240, 180);
                    }
                    if (model.CompareTo("tis10") == 0)
                    {
                        return new Size(80, 60);
                    }
                    if (model.CompareTo("tis20") == 0)
                    {
                        return new Size(120, 90);
                    }
                    if ((model.CompareTo("tis40") == 0) || (model.CompareTo("tis45") == 0))
                    {
                        return new Size(160, 120);
                    }
                    if ((model.CompareTo("tis50") == 0) || (model.CompareTo("tis55") == 0))
                    {
                        return new Size(220, 165);
                    }
                    if ((model.CompareTo("tis60") == 0) || (model.CompareTo("tis65") == 0))
                    {
                        return new Size(260, 195);
                    }
                    if (model.CompareTo("tis75") == 0)
                    {
                        return new Size(320, 240);
                    }
                }

                Size ret = new Size(cameraInfo.irSensorWidth, cameraInfo.irSensorHeight);
                if (!_superResFrameExists.HasValue)
                {
                    // Looked up once and cached in _superResFrameExists.
                    _superResFrameExists = DictionaryBufferHelpers.SuperResDatasetForSingleFrameExists_Gemini(-1, _sourceData);
                }
                try
                {
                    if (_superResFrameExists.Value)
                    {
                        ret.Width *= 2;
                        ret.Height *= 2;
                    }
                }
                catch { }
                return ret;
            }
        }

        /// <summary>
        /// Stored as an element in the extended-image-info XML private property.
        /// </summary>
        public string Severity
        {
            get { return GetExtendedImageInfoProperty("Severity"); }
            set { SetExtendedImageInfoProperty("Severity", value); }
        }

        /// <summary>
        /// With no XML stored yet, a new document is created whose root element is named after the
        /// property. With XML present, the node is found by "/" plus the name, so only a root
        /// element of that name matches. A document rooted at another name, or one that fails to
        /// parse, is left unchanged. A document has one root, so the stored XML carries one
        /// property. Always returns true.
        /// </summary>
        private bool SetExtendedImageInfoProperty(string propertyName, string propertyValue)
        {
            string xml = GetPrivateProperty(_pp_extendedImageInfoKeyName);
            XmlDocument doc = new XmlDocument();
            XmlNode propertyNode = null;
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    doc.LoadXml(xml);
                    XmlNodeList nodes = doc.SelectNodes("/" + propertyName);
                    if (nodes != null && nodes.Count > 0)
                    {
                        propertyNode = nodes[0];
                    }
                }
                catch { }
            }
            else
            {
                propertyNode = doc.CreateNode(XmlNodeType.Element, propertyName, string.Empty);
                doc.AppendChild(propertyNode);
            }
            if (propertyNode != null)
            {
                propertyNode.InnerText = propertyValue;
                SetPrivateProperty(_pp_extendedImageInfoKeyName, doc.InnerXml);
            }
            return true;
        }

        /// <summary>
        /// Returns the root element's text when its name matches. Otherwise it returns an empty
        /// string, as it also does when nothing is stored or the XML does not parse.
        /// </summary>
        private string GetExtendedImageInfoProperty(string propertyName)
        {
            string xml = GetPrivateProperty(_pp_extendedImageInfoKeyName);
            XmlDocument doc = new XmlDocument();
            XmlNode propertyNode = null;
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    doc.LoadXml(xml);
                    XmlNodeList nodes = doc.SelectNodes("/" + propertyName);
                    if (nodes != null && nodes.Count > 0)
                    {
                        propertyNode = nodes[0];
                    }
                }
                catch { }
            }
            if (propertyNode != null)
            {
                return propertyNode.InnerText;
            }
            return string.Empty;
        }
        #endregion

        #region -- Audio annotation --
        /// <summary>
        /// Stores WAV bytes under Audio.wav in the Main image dataset. Data is accepted only when
        /// its header gives one of the mono PCM formats getAudioDataFormat recognises; other data
        /// is dropped silently. Null is always written through, setting the entry to null. Nothing
        /// happens when the Images or Main entries are missing.
        /// </summary>
        public void setAudioAnnotation(byte[] waveFileData)
        {
            int audioDataFormat = 0;
            if (waveFileData != null)
            {
                uint samplingFreq = 0;
                uint numChannels = 0;
                uint bitsPerSample = 0;
                getWaveFileProperties(waveFileData, ref samplingFreq, ref numChannels, ref bitsPerSample);
                // Only the sample rate, channel count and bit depth come from the header; the
                // format code passed is the constant 1. Data shorter than the header leaves all
                // three at 0, which maps to 0 and is refused.
                audioDataFormat = getAudioDataFormat(1, (ushort)numChannels, (ushort)bitsPerSample, samplingFreq);
            }
            if ((audioDataFormat != 0) || (waveFileData == null))
            {
                if (_sourceData.ContainsKey("Images"))
                {
                    var images = (Dictionary<string, object>)_sourceData["Images"];
                    if (images.ContainsKey("Main"))
                    {
                        var mainFrame = (Dictionary<string, object>)images["Main"];
                        mainFrame["Audio.wav"] = waveFileData;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the header from offset 0. When the data is too short, the ref values keep whatever
        /// the caller passed.
        /// </summary>
        public void getWaveFileProperties(byte[] waveFileData, ref uint samplingFreq, ref uint numChannels, ref uint bitsPerSample)
        {
            object header = RawDeserialize(waveFileData, 0, typeof(WaveFileHeader));
            if (header != null)
            {
                WaveFileHeader waveHeader = (WaveFileHeader)header;
                samplingFreq = waveHeader.SampleRate;
                numChannels = waveHeader.NumChannels;
                bitsPerSample = waveHeader.BitsPerSample;
            }
        }

        /// <summary>
        /// Copies Marshal.SizeOf(anyType) bytes, starting at position, into unmanaged memory and
        /// marshals them into an instance of anyType. Returns null when the array is shorter than
        /// the struct; for WaveFileHeader that size is 44 bytes. A null array throws.
        /// </summary>
        public static object RawDeserialize(byte[] rawData, int position, Type anyType)
        {
            int rawSize = Marshal.SizeOf(anyType);
            if (rawSize > rawData.Length)
            {
                return null;
            }
            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            Marshal.Copy(rawData, position, buffer, rawSize);
            object ret = Marshal.PtrToStructure(buffer, anyType);
            Marshal.FreeHGlobal(buffer);
            return ret;
        }

        /// <summary>
        /// Maps mono PCM at 8000 or 16000 Hz with 16 or 8 bits to codes 1 to 4; for example, 16-bit
        /// at 16000 Hz gives 3. Anything else gives 0, which callers treat as unsupported.
        /// </summary>
        private int getAudioDataFormat(ushort audioFormat, ushort numChannels, ushort bitsPerSample, uint sampleRate)
        {
            int ret = 0;
            if (audioFormat == 1 && numChannels == 1 && bitsPerSample == 16 && sampleRate == 8000)
            {
                ret = 1;
            }
            else if (audioFormat == 1 && numChannels == 1 && bitsPerSample == 8 && sampleRate == 8000)
            {
                ret = 2;
            }
            else if (audioFormat == 1 && numChannels == 1 && bitsPerSample == 16 && sampleRate == 16000)
            {
                ret = 3;
            }
            else if (audioFormat == 1 && numChannels == 1 && bitsPerSample == 8 && sampleRate == 16000)
            {
                ret = 4;
            }
            return ret;
        }

        /// <summary>
        /// Layout of a canonical WAV header, in file order. Pack = 1 and the four-byte ByValArray
        /// fields make it exactly 44 bytes with no padding. Multi-byte fields are read in host byte
        /// order, which matches the little-endian WAV format on little-endian hosts.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WaveFileHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] ChunkID;
            public uint Chunksize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Format;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] SubchunkID;
            public uint Subchunk1Size;
            public ushort AudioFormat;
            public ushort NumChannels;
            public uint SampleRate;
            public uint ByteRate;
            public ushort BlockAllign;
            public ushort BitsPerSample;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Subchunk2ID;
            public uint Subchunk2Size;
        }
        #endregion

        #region -- PrivateProperties --
        /// Generate an internal, unique, well known Guid type identifier
        /// for the given constant/name.
        /// 
        public static System.Guid PropertyNameStringToGuid(string name)
        {
            // Names outside the fixed set return Guid.Empty. Each known name has one fixed Guid
            // whose string is the storage key, so these values must not change or stored
            // properties become unreachable. Guid.ToString gives lower-case digits without braces,
            // so stored keys are lower case whatever case the literals use.
            System.Guid ret = System.Guid.Empty;

            // Annotation property set.
            if (name.CompareTo(_pp_annotationSegKeyName) == 0)
            {
                ret = new System.Guid("{1B020FBC-437C-42C2-A1A7-33D0FBA9BFB2}");
            }

            // Reference image property set
            if (name.CompareTo(_pp_referenceImagesSegKeyName) == 0)
            {
                ret = new System.Guid("{C3847FA3-8A36-4E24-BF4F-AC4F70A0F1AC}");
            }

            // Comments property set
            if (name.CompareTo(_pp_commentsSegKeyName) == 0)
            {
                ret = new System.Guid("{A1A8F6E9-7F79-4463-85E7-E957A19662F8}");
            }

            // Image header name
            if (name.CompareTo(_pp_imageLabelSegKeyName) == 0)
            {
                ret = new System.Guid("{4F0A615D-D113-460F-8F0F-15E86AD808B9}");
            }

            // GRAPH_CONFIG/grc property
            if (name.CompareTo(_pp_graphConfigSegKeyName) == 0)
            {
                ret = new System.Guid("{0A7A7980-2B57-4d91-82D2-584EB2A8BD0F}");
            }
            if (name.CompareTo(_pp_presentationSettings) == 0)
            {
                ret = new System.Guid("{FA74C14D-1763-41d7-B0F8-F38B015CF398}");
            }
            if (name.CompareTo(_pp_annotationOldSegKeyName) == 0)
            {
                ret = new System.Guid("{937D797C-95D5-4D03-AB41-0057B6E54C29}");
            }
            if (name.CompareTo(_pp_extendedImageInfoKeyName) == 0)
            {
                ret = new System.Guid("{E48A84D2-C163-4C33-91CC-1D0A1E20DE33}");
            }
            return (ret);
        }
        /// <summary>
        /// This method fetches proprietary information from an IR file, and organizes it into an XML structure.
        /// </summary>
        /// <param name="propertyIdentifier">Identifier for the type of private data to retrieve.  For a list of possible
        /// values, see PropertyNameStringToGuid.</param>
        /// <returns>An XML document.  Note: this is the same string that comes out of SetPrivateProperty.</returns>
        public string GetPrivateProperty(string propertyIdentifier)
        {
            // Lookup order: a known name is tried under its Guid key first, then under the plain
            // name that older stores used; any other identifier, including a Guid string from the
            // Guid overload, is tried as given. A failed TryGetValue sets propVal to null. So a
            // missing property yields null when the dictionary exists and an empty string when it
            // does not, and callers test with IsNullOrEmpty.
            string propVal = string.Empty;
            if (_privateProperties != null)
            {
                string propertyKeyString = propertyIdentifier;

                Guid invariantGuid = IRImage_Implementation.PropertyNameStringToGuid(propertyIdentifier);
                if (invariantGuid != Guid.Empty)
                {
                    propertyKeyString = invariantGuid.ToString();
                    if (_privateProperties.TryGetValue(propertyKeyString, out propVal) == false)
                    {
                        propertyKeyString = propertyIdentifier; // try the old legacy approach
                    }
                }
                if (string.IsNullOrEmpty(propVal))
                {
                    _privateProperties.TryGetValue(propertyKeyString, out propVal);
                }
            }
            return propVal;
        }

        /// <summary>
        /// This method fetches proprietary information from an IR file, and organizes it into an XML structure.
        /// </summary>
        /// <param name="propertyIdentifier">Identifier for the type of private data to retrieve.  For a list of possible
        /// values, see PropertyNameStringToGuid.</param>
        /// <returns>An XML document.  Note: this is the same string that comes out of SetPrivateProperty.</returns>
        public string GetPrivateProperty(Guid propertyGuid)
        {
            // Converts the Guid to its lower-case string and looks that up as a plain key.
            string propVal = string.Empty;
            if (_privateProperties != null)
            {
                string propertyKeyString = propertyGuid.ToString();

                propVal = GetPrivateProperty(propertyKeyString);
            }
            return propVal;
        }

        /// <summary>
        /// This method stores proprietary information to an IR file, which has been organized as a string containing Xml.
        /// </summary>
        /// <param name="propertyName">Name of private data to save. For a list of possible values, see PropertyNameStringToGuid.</param>
        /// <param name="propertyValue">A string containing Xml.  Same as the output of GetPrivateProperty.</param>
        public void SetPrivateProperty(string propertyName, string propertyValue)
        {
            // Creates the dictionary on first use and registers it in _sourceData. If a value
            // already exists under the plain name, that key is kept, which keeps older stores
            // consistent. Otherwise a known name is stored under its Guid key and any other name
            // as given. For example, Comments overwrites an existing Comments entry, but in a new
            // store goes under the Comments Guid.
            if (_privateProperties == null)
            {
                _privateProperties = new Dictionary<string, string>();
                _sourceData[ZipFileLoader.GetKeyFor("PrivateProperties")] = _privateProperties;
            }

            string propertyKeyString = propertyName;
            string tempValue = string.Empty;
            if (_privateProperties.TryGetValue(propertyKeyString, out tempValue) == false)
            {
                System.Guid invariantGuid = IRImage_Implementation.PropertyNameStringToGuid(propertyName);
                if (invariantGuid != Guid.Empty)
                {
                    propertyKeyString = invariantGuid.ToString();
                    _privateProperties.TryGetValue(propertyKeyString, out tempValue);
                }
            }
            if (_privateProperties != null)
            {
                _privateProperties[propertyKeyString] = propertyValue;
            }
        }

        /// <summary>
        /// This method stores proprietary information to an IR file, which has been organized as a string containing Xml.
        /// </summary>
        /// <param name="propertyName">Name of private data to save. For a list of possible values, see PropertyNameStringToGuid.</param>
        /// <param name="propertyValue">A string containing Xml.  Same as the output of GetPrivateProperty.</param>
        public void SetPrivateProperty(Guid propertyGuid, string propertyValue)
        {
            // Always stores under the Guid's string, creating and registering the dictionary on
            // first use as the string overload does.
            if (_privateProperties == null)
            {
                _privateProperties = new Dictionary<string, string>();
                _sourceData[ZipFileLoader.GetKeyFor("PrivateProperties")] = _privateProperties;
            }
            if (_privateProperties != null)
            {
                string propertyKeyString = propertyGuid.ToString();

                _privateProperties[propertyKeyString] = propertyValue;
            }
        }

        /// <summary>
        /// Removes at most one entry, trying the plain key first and then the Guid-mapped key. Does
        /// nothing while no private properties exist.
        /// </summary>
        public void DeletePrivateProperty(string propertyIdentifier)
        {
            if (_privateProperties != null)  //Ensure privateProperties has been fetched from existing datafile
            {
                string propertyKeyString = propertyIdentifier;
                string str;
                bool exists = _privateProperties.TryGetValue(propertyIdentifier, out str);
                if (!exists)
                {
                    propertyKeyString = IRImage_Implementation.PropertyNameStringToGuid(propertyIdentifier).ToString();
                    exists = _privateProperties.TryGetValue(propertyKeyString, out str);
                }
                if (exists)
                {
                    _privateProperties.Remove(propertyKeyString);
                }
            }
        }

        /// <summary>
        /// Passes the Guid string on. That string is not a known name, so only that exact key can
        /// be removed.
        /// </summary>
        public void DeletePrivateProperty(Guid propertyGuid)
        {
            if (_privateProperties != null)  //Ensure privateProperties has been fetched from existing datafile
            {
                string propertyKeyString = propertyGuid.ToString();

                DeletePrivateProperty(propertyKeyString);
            }
        }

        #region -- Persistence of Presentation Settings --
        /// <summary>
        /// Null when the key is absent. Reading can still write: GetPresentationSettings stores an
        /// empty JSON object when none exists.
        /// </summary>
        public string GetPresentationSetting(string key)
        {
            Dictionary<string, string> presentationSettings = GetPresentationSettings();
            if (presentationSettings != null && presentationSettings.ContainsKey(key))
            {
                return presentationSettings[key];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the whole settings object, changes one key, then re-serialises and stores it, on
        /// every single change.
        /// </summary>
        public void SetPresentationSetting(string key, string value)
        {
            Dictionary<string, string> presentationSettings = GetPresentationSettings();
            presentationSettings[key] = value;
            SaveFileProperties_PresentationSettings(presentationSettings);
        }

        /// <summary>
        /// Returns the stored JSON object as a dictionary. If none is stored, it creates, stores
        /// and returns an empty one.
        /// </summary>
        private Dictionary<string, string> GetPresentationSettings()
        {
            Dictionary<string, string> presentationSettings = null;
            string json = GetNamedTextSegment(_pp_presentationSettings);
            if (string.IsNullOrEmpty(json))
            {
                //create new
                presentationSettings = new Dictionary<string, string>();
                json = JSONSerialization.Serialize(presentationSettings);
                SetNamedTextSegment(_pp_presentationSettings, json);
            }
            else
            {
                //deserialize
                presentationSettings = JSONSerialization.Deserialize(json);
            }
            return presentationSettings;
        }
        #endregion

        /// <summary>
        /// Goes through GetPrivateProperty, so both the Guid and the legacy-name lookups apply.
        /// </summary>
        protected string GetNamedTextSegment(string name)
        {
            string v = string.Empty;
            return GetPrivateProperty(name);
        }

        /// <summary>
        /// Always writes through the Guid overload, so a known name lands under its Guid key even
        /// where an older store holds it under the plain name. Reads prefer the Guid key, so they
        /// see the new value. Returns the value written.
        /// </summary>
        protected string SetNamedTextSegment(string name, string value)
        {
            string returnedXml = string.Empty;

            System.Guid guidOfProperty = PropertyNameStringToGuid(name);
            SetPrivateProperty(guidOfProperty, value);
            returnedXml = value;

            return returnedXml;
        }

        private void SaveFileProperties_PresentationSettings(Dictionary<string, string> presentationSettings)
        {
            string json = JSONSerialization.Serialize(presentationSettings);
            SetNamedTextSegment(_pp_presentationSettings, json);
        }

        /// <summary>
        /// Builds the XML shape that LoadPrivatePropertiesState reads. Keys are set through
        /// InnerXml, so they must be valid XML text, which Guid strings and the known names are.
        /// Values go through InnerText and are escaped, so a value of &lt;a/&gt; is written as
        /// &amp;lt;a/&amp;gt;. With no properties, the document is empty and has no root.
        /// </summary>
        protected System.Xml.XmlDocument GetPrivatePropertiesState()
        {
            System.Xml.XmlDocument retDoc = new System.Xml.XmlDocument();

            if (_privateProperties != null)
            {
                System.Xml.XmlNode rootNode = retDoc.CreateNode(System.Xml.XmlNodeType.Element, privatePropertiesRootNodeName, string.Empty);
                retDoc.AppendChild(rootNode);
                foreach (string key in _privateProperties.Keys)
                {
                    System.Xml.XmlNode propertyNode = retDoc.CreateNode(System.Xml.XmlNodeType.Element, privatePropertiesNodeName, string.Empty);
                    rootNode.AppendChild(propertyNode);

                    System.Xml.XmlNode propertyKeyNode = retDoc.CreateNode(System.Xml.XmlNodeType.Element, privatePropertiesKeyNodeName, string.Empty);
                    propertyKeyNode.InnerXml = key; // Guid;
                    propertyNode.AppendChild(propertyKeyNode);

                    System.Xml.XmlNode propertyValueNode = retDoc.CreateNode(System.Xml.XmlNodeType.Element, privatePropertiesValueNodeName, string.Empty);
                    propertyValueNode.InnerText = _privateProperties[key];
                    propertyNode.AppendChild(propertyValueNode);
                }
            }
            return retDoc;
        }


        /// <summary>
        /// Replaces the whole dictionary with the entries found under the root and property
        /// elements. Nodes without a key element are skipped, and a later duplicate key overwrites
        /// an earlier one. For the plain ReferenceImages key, a value whose markup starts with an
        /// escaped angle bracket was stored as text and is unescaped through InnerText. Otherwise
        /// its child elements are taken as raw markup through InnerXml. All other values are read
        /// as text. Always returns true.
        /// </summary>
        protected bool LoadPrivatePropertiesState(System.Xml.XmlDocument doc)
        {
            bool ret = true;

            _privateProperties = new Dictionary<string, string>();

            string test = string.Format("/{0}/{1}", privatePropertiesRootNodeName, privatePropertiesNodeName);
            XmlNodeList nodes = doc.SelectNodes(test);
            if (nodes != null && nodes.Count > 0)
            {
                foreach (System.Xml.XmlNode node in nodes)
                {
                    string key = string.Empty;
                    string val = string.Empty;

                    System.Xml.XmlNode keyNode = node.SelectSingleNode(privatePropertiesKeyNodeName);
                    if (keyNode != null)
                    {
                        key = keyNode.InnerText;

                        System.Xml.XmlNode valNode = node.SelectSingleNode(privatePropertiesValueNodeName);
                        if (key == _pp_referenceImagesSegKeyName)
                        {
                            if (valNode.InnerXml.StartsWith("&lt;"))
                            {
                                val = valNode.InnerText;
                            }
                            else
                            {
                                val = valNode.InnerXml;
                            }
                        }
                        else
                        {
                            val = valNode.InnerText;
                        }

                        _privateProperties[key] = val;
                    }
                }
            }
            return ret;
        }
        #endregion

        #region Movie_Implementation Accesssors
        /// <summary>
        /// Get a PNG(Sitting in an in-memory blob) for the movie.
        /// </summary>
        /// <param name="nativeMovieDimensions">[out] The native width of the movie</param>
        /// <returns>A byte[] ref'ing IO.MemoryStream containing PNG data for the movie.</returns>
        public byte[] GetMovieBlob(ref Size nativeMovieDimensions)
        {
            // The movie accessors forward to the movie object and return neutral values for
            // non-movies: null for the blob, overlays and frame map, false, zero frames per
            // second, FILE_TYPE_NOTVALID, and an empty file name.
            if (_movie != null)
            {
                return _movie.GetMovieBlob(ref nativeMovieDimensions);
            }

            return (null);
        }

        /// <summary>
        /// Check if there are overlays for the designated requested frame.
        /// </summary>
        /// <param name="frameIndex">Index of the movie frame.</param>
        /// <returns>
        /// yes - if there are overlays for the current frame.
        /// no - if no overlays exist for the current frame.
        /// </returns>
        /// <remarks>
        /// For an overlaid movie, getting the control when - no overlays exist is
        /// a costly, noticeable perf hit.
        /// </remarks>
        public IImageFrame[] GetOverlays(int frameIndex, OverlayFrameChoice frameChoice, Rectangle displayRect, TEMP_UNIT units)
        {
            if (_movie != null)
            {
                return _movie.GetOverlays(frameIndex, frameChoice, displayRect, units);
            }

            return (null);
        }

        public bool GetOverlays(int frameIndex, OverlayFrameChoice frameChoice, Rectangle displayRect, ref IImageFrame[] frameArray, TEMP_UNIT units)
        {
            return (_movie != null ? _movie.GetOverlays(frameIndex, frameChoice, displayRect, ref frameArray, units) : false);
        }

        /// <summary>
        /// Get a frame map for the movie.
        /// </summary>
        /// <returns>
        /// 1. Array of FrameTimeEntry type that has timestamp and logical frame for each frame in the movie, or null if no movie.
        /// 2. null if this is an html doc movie( which they appear to be in fact, not video )
        ///    It appears that movies are stored differently when the WriteMovieFileFormat == wfHtml
        ///    and graphs will be present in the case of RAW processed files arriving in IRIS 2.3
        ///    In such a case, we do not yet know anything about the frame map... and I don't see
        ///    how we could, since the IR frames are std JPEG's in a Zip file.
        /// </returns>
        public FrameMapEntry[] GetFrameMap()
        {
            if (_movie != null)
            {
                return (_movie.GetFrameMap());
            }

            return (null);
        }

        public int GetFramesPerSecond()
        {
            if (_movie != null)
            {
                return (_movie.GetFramesPerSecond());
            }

            return (0);
        }

        public FILE_TYPE GetFileType()
        {
            if (_movie != null)
            {
                return (_movie.GetFileType());
            }

            return (FILE_TYPE.FILE_TYPE_NOTVALID);
        }

        public string GetMovieFileName()
        {
            if (_movie != null)
            {
                return (_movie.GetMovieFileName());
            }

            return (string.Empty);
        }

        public int Zoom
        {
            get { return 0; }
            set { }
        }

        #endregion Movie_Implementation Accesssors
        #region Interactive Click Support
        /// <summary>
        /// .NET Designation Original parameters ( const [ IN ] mask, variable len )
        /// </summary>
        /// <param name="frameIndex"></param>
        /// <param name="sensorCol"></param>
        /// <param name="sensorRow"></param>
        /// <param name="desiredTempUnits"></param>
        /// <returns></returns>
        public string GetIRSensorTempString([In] int frameIndex,
                                                   [In] int sensorCol,
                                                   [In] int sensorRow,
                                                   [In] TEMP_UNIT desiredTempUnits)
        {
            return string.Empty;
        }

        /// <summary>
        /// .NET Designation Original parameters ( const [ IN ] mask, variable len )
        /// </summary>
        /// <param name="frameIndex"></param>
        /// <param name="sensorCol"></param>
        /// <param name="sensorRow"></param>
        /// <param name="emissivity"></param>
        /// <param name="backgroundTempCelsius"></param>
        /// <param name="transmissionCorrection"></param>
        /// <param name="desiredTempUnits"></param>
        /// <returns></returns>
        public double GetIRSensorTempEx([In] int frameIndex,
                                                 [In] int sensorCol,
                                                 [In] int sensorRow,
                                                 [In] double emissivity,
                                                 [In] double backgroundTempCelsius,
                                                 [In] double transmissionCorrection,
                                                 [In] TEMP_UNIT desiredTempUnits)
        {
            return (0.0);
        }

        /// <summary>
        /// Shortcut for frame 0.
        /// </summary>
        public double GetIRSensorTemp(int sensorCol, int sensorRow, TEMP_UNIT desiredTempUnits)
        {
            return GetIRSensorTemp(0, sensorCol, sensorRow, desiredTempUnits);
        }

        /// <summary>
        /// -274.0, below absolute zero, is returned when there is no temperature source. Passing
        /// this object as the EBT provider applies the image's current emissivity, background and
        /// transmission. The Celsius result is then converted to the requested units.
        /// </summary>
        public double GetIRSensorTemp(int frameIndex, int sensorCol, int sensorRow, TEMP_UNIT desiredTempUnits)
        {
            double ret = -274.0;
            if (_imageTemperatureSource != null)
            {
                ret = _imageTemperatureSource.GetTemperatureValueCelsius(frameIndex, new Point(sensorCol, sensorRow), this);
                ret = TemperatureMath.ConvertTemperatureUnits(ret, TEMP_UNIT.CELSIUS, desiredTempUnits);
            }
            return ret;
        }

        /// <summary>
        /// Resolves to the six-argument overload below, with frame 0.
        /// </summary>
        public double GetIRSensorTempEx(int sensorCol, int sensorRow, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits)
        {
            return GetIRSensorTempEx(0, sensorCol, sensorRow, emissivity, backgroundTempCelsius, desiredTempUnits);
        }

        /// <summary>
        /// Same as GetIRSensorTemp, but with the caller's emissivity and background; the shim fixes
        /// transmission at 1.0.
        /// </summary>
        public double GetIRSensorTempEx(int frameIndex, int sensorCol, int sensorRow, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits)
        {
            double ret = -274.0;
            if (_imageTemperatureSource != null)
            {
                ret = _imageTemperatureSource.GetTemperatureValueCelsius(frameIndex, new Point(sensorCol, sensorRow), Utilities.EBTShim.New(emissivity, backgroundTempCelsius, 1.0D));
                ret = TemperatureMath.ConvertTemperatureUnits(ret, TEMP_UNIT.CELSIUS, desiredTempUnits);
            }
            return ret;
        }

        public double GetIRImageBitmapTemp(int bitmapCol, int bitmapRow, TEMP_UNIT desiredTempUnits)
        {
            return GetIRSensorTemp(DEFAULT_SINGLE_FRAME_INDEX, bitmapCol, bitmapRow, desiredTempUnits);
        }

        public double GetIRImageBitmapTempEx(int bitmapCol, int bitmapRow, double emissivity, double backgroundTempCelsius, TEMP_UNIT desiredTempUnits)
        {
            return -274.0;
        }

        public double[] GetTempMapOfIRSensor(Rectangle rectOnSensor, out double average, out int minTempArrayIndex, out int maxTempArrayIndex, TEMP_UNIT desiredTempUnits)
        {
            average = -274.0;
            minTempArrayIndex = maxTempArrayIndex = -1;
            return null;
        }

        public double[] GetTempMapOfIRSensorEx(Rectangle rectOnSensor, double emissivity, double backgroundTempCelsius, out double average, out int minTempArrayIndex, out int maxTempArrayIndex, TEMP_UNIT desiredTempUnits)
        {
            average = -274.0;
            minTempArrayIndex = maxTempArrayIndex = -1;
            return null;
        }
        #endregion

        #region Coordinate mapping
        public float FractionalZoom
        {
            get { return 1.0F; }
            set { }
        }

        public object IRBitmap
        {
            get { return null; }
        }

        public bool IRCameraBehaviorMode
        {
            get { return false; }
            set { }
        }

        public int MinSupportedZoomFactor
        {
            get { return 0; }
        }

        public int MaxSupportedZoomFactor
        {
            get { return 0; }
        }

        public int ZoomFactor
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// The IR area's rectangle on the bitmap, as the cached mapper computes it for its current
        /// mode.
        /// </summary>
        public Rectangle IRAreaLocationOnIRBitmap
        {
            get
            {
                Rectangle ret = new Rectangle(-1, -1, 0, 0);
                CoordinatesMapper mapper = GetCoordinatesMapper();
                if (mapper != null)
                {
                    ret = mapper.GetIRAreaLocationOnBitmap();
                }
                return ret;
            }
        }

        /// <summary>
        /// Maps through the mapper in its current mode, with no zoom or PIP change. On failure, the
        /// output is the input point unchanged.
        /// </summary>
        public bool MapIRBitmapPoint2IRSensorPoint(ref Point ptOnIRBitmap, out Point ptOnIRSensor)
        {
            Point[] points = new Point[1];
            points[0] = ptOnIRBitmap;
            if (GetCoordinatesMapper().MapIRImageBitmapPointsIntoIRSensorPoints(points) != 0)
            {
                ptOnIRSensor = points[0];
                return true;
            }
            ptOnIRSensor = ptOnIRBitmap;
            return false;
        }

        /// <summary>
        /// Uses the full mapping path with FractionalZoom and the image's PIPMode. On failure, the
        /// output is (-1, -1).
        /// </summary>
        public bool MapIRSensorPoint2IRBitmapPoint(ref Point ptOnIRSensor, out Point ptOnIRBitmap)
        {
            Point[] points = new Point[1];
            points[0] = ptOnIRSensor;
            if (MapIRSensorPoints2IRBitmapPoints(ref points, FractionalZoom, PIPMode) != 0)
            {
                ptOnIRBitmap = points[0];
                return true;
            }
            ptOnIRBitmap = new Point(-1, -1);
            return false;
        }

        private void ResetCoordinatesMapper()
        {
            _mapper = null;
        }

        /// <summary>
        /// Built from the sensor size, the standard target and PIP sizes, the current PIP mode, and
        /// the visible-to-IR size ratio (1.0 when there is no control image). It is kept until
        /// ResetCoordinatesMapper clears it.
        /// </summary>
        private CoordinatesMapper GetCoordinatesMapper()
        {
            if (_mapper == null)
            {
                Size targetSize = GetStandardTargetImageSize();
                Size pipSize = GetStandardPIPImageSize();
                _mapper = new CoordinatesMapper(CameraInfo.IRSensorSize, targetSize, PIPMode, pipSize,
                    HasEmbeddedControlImage ? GetVLAreaSizeToIRAreaSizeRatioInPIPMode() : 1.0F);
            }
            return _mapper;
        }

        /// <summary>
        /// Returns 0 when the mapper rejects the zoom for its base bitmap size, and ignores a PIP
        /// request unless PIP is supported. If the requested mode or zoom differs, the shared
        /// mapper is switched, used, then switched back, so later callers find it in its original
        /// mode. The points are mapped in place in the array, and the mapped count is returned.
        /// </summary>
        [CLSCompliant(false)]
        public ulong MapIRBitmapPoints2IRSensorPoints(ref Point[] pointsOnIRBitmap, float floatZoom, bool pipMode)
        {
            CoordinatesMapper mapper = GetCoordinatesMapper();
            if (!mapper.IsValidBitmapSizeAndZoomCombination(mapper.GetBaseBitmapSize(), floatZoom, true))
            {
                return 0;
            }
            bool requestedPipMode = IsPIPModeSupported ? pipMode : false;
            float originalZoom = mapper.GetFractionalZoom();
            bool originalPipMode = mapper.GetPIPMode();
            bool modeChanged = false;
            if ((requestedPipMode != originalPipMode) || (floatZoom != originalZoom))
            {
                mapper.ChangeMode(requestedPipMode, floatZoom);
                modeChanged = true;
            }
            long mapped = mapper.MapIRImageBitmapPointsIntoIRSensorPoints(pointsOnIRBitmap);
            if (modeChanged)
            {
                mapper.ChangeMode(originalPipMode, originalZoom);
            }
            return (ulong)mapped;
        }

        /// <summary>
        /// Same switch-map-restore pattern as the bitmap-to-sensor direction, mapping sensor points
        /// onto the bitmap in place.
        /// </summary>
        [CLSCompliant(false)]
        public ulong MapIRSensorPoints2IRBitmapPoints(ref Point[] pointsOnIRSensor, float floatZoom, bool pipMode)
        {
            CoordinatesMapper mapper = GetCoordinatesMapper();
            if (!mapper.IsValidBitmapSizeAndZoomCombination(mapper.GetBaseBitmapSize(), floatZoom, true))
            {
                return 0;
            }
            bool requestedPipMode = IsPIPModeSupported ? pipMode : false;
            float originalZoom = mapper.GetFractionalZoom();
            bool originalPipMode = mapper.GetPIPMode();
            bool modeChanged = false;
            if ((requestedPipMode != originalPipMode) || (floatZoom != originalZoom))
            {
                mapper.ChangeMode(requestedPipMode, floatZoom);
                modeChanged = true;
            }
            long mapped = mapper.MapIRSensorPointsIntoIRImageBitmapPoints(pointsOnIRSensor);
            if (modeChanged)
            {
                mapper.ChangeMode(originalPipMode, originalZoom);
            }
            return (ulong)mapped;
        }

        [CLSCompliant(false)]
        public ulong MapIRBitmapRects2IRSensorRects(ref Rectangle[] rectsOnIRBitmap, float floatZoom, bool pipMode)
        {
            return 0;
        }

        [CLSCompliant(false)]
        public ulong MapIRSensorRects2IRBitmapRects(ref Rectangle[] rectsOnIRSensor, float floatZoom, bool pipMode)
        {
            return MapIRSensorRectsIntoIRImageBitmapRects(rectsOnIRSensor, floatZoom, pipMode);
        }

        /// <summary>
        /// Rectangles take the same steps as points: the zoom is validated, a PIP request is
        /// honoured only when supported, the mapper mode is restored afterwards, and the mapped
        /// count is returned.
        /// </summary>
        private ulong MapIRSensorRectsIntoIRImageBitmapRects(Rectangle[] rectsOnIRSensor, float floatZoom, bool pipMode)
        {
            CoordinatesMapper mapper = GetCoordinatesMapper();
            if (!mapper.IsValidBitmapSizeAndZoomCombination(mapper.GetBaseBitmapSize(), floatZoom, true))
            {
                return 0;
            }
            bool requestedPipMode = IsPIPModeSupported ? pipMode : false;
            float originalZoom = mapper.GetFractionalZoom();
            bool originalPipMode = mapper.GetPIPMode();
            bool modeChanged = false;
            if ((requestedPipMode != originalPipMode) || (floatZoom != originalZoom))
            {
                mapper.ChangeMode(requestedPipMode, floatZoom);
                modeChanged = true;
            }
            long mapped = mapper.MapIRSensorRectsIntoIRImageBitmapRects(rectsOnIRSensor);
            if (modeChanged)
            {
                mapper.ChangeMode(originalPipMode, originalZoom);
            }
            return (ulong)mapped;
        }

        /// <summary>
        /// PHANTOM targets 640x480 and GEMINI 320x240. Other families go by sensor width: 60 or 120
        /// gives a portrait 240x320, 80 gives 240x240 and 320 gives 640x480, while the listed large
        /// widths keep the sensor size. Any other width gives (0, 0).
        /// </summary>
        public Size GetStandardTargetImageSize()
        {
            if (IR_CAMERA_FAMILY.PHANTOM == CameraInfo.IRCameraFamily)
            {
                return new Size(640, 480);
            }
            if (IR_CAMERA_FAMILY.GEMINI == CameraInfo.IRCameraFamily)
            {
                return new Size(320, 240);
            }
            Size sensorSize = CameraInfo.IRSensorSize;
            switch (sensorSize.Width)
            {
                case 60:
                    return new Size(240, 320);
                case 80:
                    return new Size(240, 240);
                case 120:
                    return new Size(240, 320);
                case 320:
                    return new Size(640, 480);
                case 384:
                case 640:
                case 1024:
                case 1280:
                case 2048:
                    return CameraInfo.IRSensorSize;
                default:
                    return new Size(0, 0);
            }
        }

        /// <summary>
        /// (-1, -1) unless frame 0 has a control image. PHANTOM movies, and PHANTOM stills whose
        /// visible data is 320 wide, double the stored PIP area; other images use it as stored. An
        /// 80-wide sensor always gets 160x160, overriding the stored area.
        /// </summary>
        public Size GetStandardPIPImageSize()
        {
            Size ret = new Size(-1, -1);
            if (HasEmbeddedControlImage)
            {
                VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX);
                if (vlMetaData != null)
                {
                    if ((IR_CAMERA_FAMILY.PHANTOM == CameraInfo.IRCameraFamily) && (ImageTypes.IS2MovieImage == ImageType))
                    {
                        ret = new Size(vlMetaData.pipModeAreaWidth * 2, vlMetaData.pipModeAreaHeight * 2);
                    }
                    else if ((IR_CAMERA_FAMILY.PHANTOM == CameraInfo.IRCameraFamily) && (ImageTypes.Image2 == ImageType) && (320 == vlMetaData.vlDataWidth))
                    {
                        ret = new Size(vlMetaData.pipModeAreaWidth * 2, vlMetaData.pipModeAreaHeight * 2);
                    }
                    else
                    {
                        ret = new Size(vlMetaData.pipModeAreaWidth, vlMetaData.pipModeAreaHeight);
                    }
                    if (CameraInfo.IRSensorSize.Width == 80)
                    {
                        ret = new Size(160, 160);
                    }
                }
                else
                {
                    switch (CameraInfo.IRSensorSize.Width)
                    {
                        case 60:
                            ret = new Size(120, 120);
                            break;
                        case 80:
                            ret = new Size(160, 160);
                            break;
                        case 120:
                            ret = new Size(120, 160);
                            break;
                        case 320:
                            ret = new Size(320, 240);
                            break;
                        case 640:
                        case 1280:
                            ret = new Size(320, 240);
                            break;
                        case 1024:
                        case 2048:
                            ret = new Size(512, 384);
                            break;
                        default:
                            break;
                    }
                }
            }
            return ret;
        }

        private float GetVLAreaSizeToIRAreaSizeRatioInPIPMode()
        {
            // 2.0 when there is no visible-light metadata. PHANTOM movies divide the visible
            // sensor width by the PIP area width, for example 640 / 320 = 2.0. Other images divide
            // by the PIP field-of-view window width, so 640 / 240 gives about 2.667. The division
            // is in float, so a zero width gives infinity rather than an exception.
            float ret = 2.0F;
            VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(currentFrameIndex);
            if (vlMetaData != null)
            {
                if ((IR_CAMERA_FAMILY.PHANTOM == CameraInfo.IRCameraFamily) && (ImageType == ImageTypes.IS2MovieImage))
                {
                    ret = (float)CameraInfo.VLSensorSize.Width / (float)vlMetaData.pipModeAreaWidth;
                }
                else
                {
                    ret = (float)CameraInfo.VLSensorSize.Width / (float)vlMetaData.pipModeFOVWindowWidth;
                }
            }
            return ret;
        }
        #endregion

        #region Bitmap generation methods
        /// <summary>
        /// .NET Designation Original parameters ( const [ IN ] mask, variable len )
        /// </summary>
        /// <param name="frameIndex"></param>
        /// <param name="requiredWidth"></param>
        /// <param name="requiredHeight"></param>
        /// <param name="requiredBlendingLevel"></param>
        /// <param name="requiredPIP"></param>
        /// <param name="requiredPixelFormat"></param>
        /// <param name="requiredIRInterpolation"></param>
        /// <param name="requiredVLInterpolation"></param>
        /// <returns></returns>
        public Bitmap GetFusedBitmap([In] int frameIndex,
                                            [In] int requiredWidth,
                                            [In] int requiredHeight,
                                            [In] int requiredBlendingLevel,
                                            [In] bool requiredPIP,
                                            [In] System.Drawing.Imaging.PixelFormat requiredPixelFormat,
                                            [In] System.Drawing.Drawing2D.InterpolationMode requiredIRInterpolation,
                                            [In] System.Drawing.Drawing2D.InterpolationMode requiredVLInterpolation)
        {          
            return null;
        }

        public Bitmap GetFusedBitmap([In] int frameIndex,
                                            [In] int requiredWidth,
                                            [In] int requiredHeight,
                                            [In] int requiredBlendingLevel,
                                            [In] bool requiredPIP,
                                            [In] System.Drawing.Imaging.PixelFormat requiredPixelFormat,
                                            [In] System.Drawing.Drawing2D.InterpolationMode requiredIRInterpolation,
                                            [In] System.Drawing.Drawing2D.InterpolationMode requiredVLInterpolation,
                                            [In] float rotationAngle)
        {
            return null;
        }

        /// <summary>
        /// No blending - just VL. Use in your paint handler when in control state.
        /// </summary>
        /// <param name="frameIndex"></param>
        /// <param name="requiredWidth"></param>
        /// <param name="requiredHeight"></param>
        /// <param name="requiredPixelFormat"></param>
        /// <param name="requiredInterpolation"></param>
        /// <returns></returns>
        /// Generate a Bitmap object storing the VL image bitmap only
        public Bitmap GetControlImageBitmap([In] int frameIndex,
                                                   [In] int requiredWidth,
                                                   [In] int requiredHeight,
                                                   [In] System.Drawing.Imaging.PixelFormat requiredPixelFormat,
                                                   [In] System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            return null;
        }

        /// <summary>
        /// Renders the fused image with blending 255 and no PIP; bmpType does not change the
        /// result.
        /// </summary>
        public object GetIRBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
        {
            return GetFusedBitmap(requiredWidth, requiredHeight, 255, false,
                                  System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                  System.Drawing.Drawing2D.InterpolationMode.Default,
                                  System.Drawing.Drawing2D.InterpolationMode.Default);
        }

        public object GetControlImageBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
        {
            return this.GetControlImageBitmap(true, false, bmpType, requiredWidth, requiredHeight);
        }

        /// <summary>
        /// Returns the brightness-adjusted control image at its stored size; the size arguments are
        /// not applied here.
        /// </summary>
        public object GetControlImageBitmap(bool fullFrame, bool requiredPIPMode, BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
        {
            Image controlImage = GetControlImageForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX, fullFrame, requiredPIPMode);
            if (controlImage != null)
            {
                return controlImage;
            }
            return null;
        }

        public object GetOriginalControlImageBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
        {
            return GetOriginalControlImageBitmap(true, false, bmpType, requiredWidth, requiredHeight);
        }

        /// <summary>
        /// Like GetControlImageBitmap, but fetched straight from the dictionary for frame 0, so the
        /// brightness setting is not applied.
        /// </summary>
        public object GetOriginalControlImageBitmap(bool fullFrame, bool requiredPIPMode, BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight)
        {
            Image controlImage = DictionaryBufferHelpers.GetControlImageForSingleFrame(0, IRCameraFamily, fullFrame, requiredPIPMode, _sourceData);
            if (controlImage != null)
            {
                return controlImage;
            }
            return null;
        }

        public object GetFusedBitmap(BITMAP_OBJECT_TYPE bmpType, int requiredWidth, int requiredHeight, int requiredBlendingLevel)
        {
            return GetFusedBitmap(requiredWidth, requiredHeight, requiredBlendingLevel, false,
                                  System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                                  System.Drawing.Drawing2D.InterpolationMode.Default,
                                  System.Drawing.Drawing2D.InterpolationMode.Default);
        }

        public Bitmap GetIRBitmap(int requiredWidth, int requiredHeight, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            return GetIRBitmap(DEFAULT_SINGLE_FRAME_INDEX, requiredWidth, requiredHeight, requiredPixelFormat, requiredInterpolation);
        }

        /// <summary>
        /// Uses the image's stored BlendingLevel as the alpha.
        /// </summary>
        public Bitmap GetIRBitmap(int frameIndex, int requiredWidth, int requiredHeight, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            return GetIRBitmap(frameIndex, requiredWidth, requiredHeight, requiredPixelFormat, requiredInterpolation, BlendingLevel);
        }

        /// <summary>
        /// Renders one frame's IR image. The frame's colour map recolours the energy grid for the
        /// frame and PIP mode in place. The colours are packed into a 32-bit ARGB bitmap, which is
        /// then scaled to the requested size. The grid is indexed [x, y], so its first dimension is
        /// the width.
        /// </summary>
        public unsafe Bitmap GetIRBitmap(int frameIndex, int requiredWidth, int requiredHeight, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredInterpolation, int blendingLevel)
        {
            Bitmap ret = null;
            bool rendered = false;
            // The blending level is truncated to a byte and shifted into the alpha position: 128
            // gives alpha 0x80, and 300 wraps to 44.
            uint alphaBits = (uint)(byte)blendingLevel << 24;
            int xScale;
            int yScale = 0;

            int[,] energyGrid = _imageEnergySource.GetEnergyValues(frameIndex, PIPMode, out xScale, out yScale);
            if (energyGrid != null)
            {
                ColorMapper colorMapper = _colorEngine.GetColorMap(frameIndex);
                if (colorMapper != null)
                {
                    int[,] colorGrid = colorMapper.MapEnergyGridInPlace(ref energyGrid);
                    int transparentArgb = Color.FromArgb(0, 0, 0, 0).ToArgb();
                    if (colorGrid != null)
                    {
                        Rectangle gridRect = new Rectangle(0, 0, colorGrid.GetLength(0), colorGrid.GetLength(1));
                        Bitmap gridBmp = new Bitmap(gridRect.Width, gridRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        System.Drawing.Imaging.BitmapData bmd = gridBmp.LockBits(gridRect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        for (int y = 0; y < gridRect.Height; y++)
                        {
                            // Each row starts at Scan0 plus y times Stride, so row padding is
                            // skipped.
                            uint* ptr = (uint*)((byte*)bmd.Scan0.ToPointer() + (bmd.Stride * y));
                            for (int x = 0; x < gridRect.Width; x++)
                            {
                                uint pixel = (uint)colorGrid[x, y];
                                uint alpha = alphaBits;
                                // A fully transparent colour keeps alpha 0, so masked pixels stay
                                // see-through. Every other pixel gets the blending alpha over its
                                // RGB bits.
                                if (transparentArgb == pixel)
                                {
                                    alpha = pixel & 0xFF000000;
                                }
                                pixel &= 0x00FFFFFF;
                                pixel |= alpha;
                                *ptr = pixel;
                                ptr++;
                            }
                        }
                        gridBmp.UnlockBits(bmd);

                        // -1 in either dimension keeps the grid's size there, so a 160x120 grid
                        // asked for 320 by -1 becomes 320x120. The aspect ratio is not preserved.
                        if ((gridRect.Width != requiredWidth) || (gridRect.Height != requiredHeight))
                        {
                            if (-1 == requiredWidth)
                            {
                                requiredWidth = gridRect.Width;
                            }
                            if (-1 == requiredHeight)
                            {
                                requiredHeight = gridRect.Height;
                            }
                            ret = new Bitmap(requiredWidth, requiredHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            using (var g = Graphics.FromImage(ret))
                            {
                                g.DrawImage(gridBmp, new Rectangle(0, 0, requiredWidth, requiredHeight));
                            }
                        }
                        else
                        {
                            // When the sizes already match, the grid bitmap itself is returned
                            // without a copy.
                            ret = gridBmp;
                            gridBmp = null;
                        }
                        rendered = true;
                    }
                }
            }
            // Without an energy grid, colour map or colour grid, the method returns a bitmap of
            // the requested size partly filled with light yellow.
            if (!rendered)
            {
                ret = new Bitmap(requiredWidth, requiredHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(ret))
                {
                    g.FillRectangle(Brushes.LightYellow, new Rectangle(requiredWidth / 10, requiredHeight / 10, requiredWidth * 10 / 9, requiredHeight * 10 / 9));
                }
            }
            return ret;
        }

        public Bitmap GetControlImageBitmap(int requiredWidth, int requiredHeight, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            return this.GetControlImageBitmap(false, false, requiredWidth, requiredHeight, requiredPixelFormat, requiredInterpolation);
        }

        /// <summary>
        /// Scales the control image to fit while keeping its aspect ratio: portrait images are
        /// fitted to requiredHeight and others to requiredWidth. A 640x480 image with width 320
        /// becomes 320x240, and a 480x640 image with height 400 becomes 300x400. Null when there is
        /// no control image.
        /// </summary>
        public Bitmap GetControlImageBitmap(bool fullFrame, bool requiredPIPMode, int requiredWidth, int requiredHeight, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredInterpolation)
        {
            Bitmap ret = null;
            Image controlImage = GetControlImageForSingleFrame(DEFAULT_SINGLE_FRAME_INDEX, fullFrame, requiredPIPMode);
            if (controlImage != null)
            {
                int width = 0;
                int height = 0;
                if (controlImage.Height > controlImage.Width)
                {
                    height = requiredHeight;
                    width = (int)((double)height * (double)controlImage.Width / controlImage.Height);
                }
                else
                {
                    width = requiredWidth;
                    height = (int)((double)width * (double)controlImage.Height / controlImage.Width);
                }
                ret = new Bitmap(width, height, requiredPixelFormat);
                using (var g = Graphics.FromImage(ret))
                {
                    g.DrawImage(controlImage, new Rectangle(0, 0, width, height));
                }
            }
            return ret;
        }

        public Bitmap GetFusedBitmap(int requiredWidth, int requiredHeight, int requiredBlendingLevel, bool requiredPIP, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredIRInterpolation, System.Drawing.Drawing2D.InterpolationMode requiredVLInterpolation)
        {
            // No sharpening and no rotation.
            return GetFusedBitmap(requiredWidth, requiredHeight, requiredBlendingLevel, requiredPIP, 0, string.Empty, requiredPixelFormat, requiredIRInterpolation, requiredVLInterpolation, 0.0F);
        }

        /// <summary>
        /// Composes the fused image: the visible-light image is drawn first, and the IR bitmap,
        /// whose alpha is the blending level, is drawn over it. -1 in either size means the visible
        /// field-of-view image size, or 640x480 without metadata. After the visible image is
        /// fitted, its actual size becomes the canvas size.
        /// </summary>
        public Bitmap GetFusedBitmap(int requiredWidth, int requiredHeight, int requiredBlendingLevel, bool requiredPIP, int useImageSharpening, string imageSharpeningModeSettings, System.Drawing.Imaging.PixelFormat requiredPixelFormat, System.Drawing.Drawing2D.InterpolationMode requiredIRInterpolation, System.Drawing.Drawing2D.InterpolationMode requiredVLInterpolation, float rotationAngle)
        {
            VL_IMAGE_METADATA_VGPB vlMetaData = GetControlImageMetaDataForSingleFrame(currentFrameIndex);
            if ((-1 == requiredWidth) || (-1 == requiredHeight))
            {
                if (vlMetaData != null)
                {
                    requiredWidth = vlMetaData.fovImageWidth;
                    requiredHeight = vlMetaData.fovImageHeight;
                }
                else
                {
                    requiredWidth = 640;
                    requiredHeight = 480;
                }
            }

            Bitmap vlBitmap = this.GetControlImageBitmap(false, requiredPIP, requiredWidth, requiredHeight, requiredPixelFormat, requiredVLInterpolation);
            if (vlBitmap != null)
            {
                requiredWidth = vlBitmap.Width;
                requiredHeight = vlBitmap.Height;
            }

            // The canvas uses the requested pixel format. Both images are drawn with GDI+, so the
            // IR alpha blends over the visible pixels below.
            Bitmap fusedBmp = new Bitmap(requiredWidth, requiredHeight, requiredPixelFormat);
            using (var g = Graphics.FromImage(fusedBmp))
            {
                if (vlBitmap != null)
                {
                    g.DrawImage(vlBitmap, new Point(0, 0));
                }
                Bitmap irBitmap = GetIRBitmap(currentFrameIndex, requiredWidth, requiredHeight, requiredPixelFormat, requiredIRInterpolation, requiredBlendingLevel);

                // In PIP mode, the IR image goes into a rectangle the size of the stored PIP area,
                // centred on the canvas; a 320x240 area on a 640x480 canvas sits at (160, 120).
                // Sharpening is tried first. When SharpenImage returns null, as it does for NONE,
                // the plain IR bitmap is drawn instead.
                if (requiredPIP && (vlBitmap != null))
                {
                    Rectangle pipRect;
                    if (vlMetaData != null)
                    {
                        pipRect = new Rectangle(0, 0, vlMetaData.pipModeAreaWidth, vlMetaData.pipModeAreaHeight);
                        pipRect.Offset(requiredWidth / 2 - pipRect.Width / 2, requiredHeight / 2 - pipRect.Height / 2);
                    }
                    else
                    {
                        pipRect = new Rectangle(0, 0, requiredWidth, requiredHeight);
                    }

                    bool drawn = false;
                    Bitmap sharpened = SharpenImage((IMAGE_SHARPENING_MODE)useImageSharpening, imageSharpeningModeSettings, irBitmap, vlBitmap,
                                                    new Point(vlMetaData.fsModeFOVWindowX, vlMetaData.fsModeFOVWindowY), pipRect);
                    if (sharpened != null)
                    {
                        g.DrawImage(sharpened, pipRect, new Rectangle(0, 0, sharpened.Width, sharpened.Height), GraphicsUnit.Pixel);
                        drawn = true;
                    }
                    if (!drawn)
                    {
                        g.DrawImage(irBitmap, pipRect, new Rectangle(0, 0, irBitmap.Width, irBitmap.Height), GraphicsUnit.Pixel);
                    }
                }
                else
                {
                    // Outside PIP mode, the IR image covers the whole canvas. It is sharpened only
                    // when a visible image exists and sharpening produces a result.
                    bool drawn = false;
                    if (vlBitmap != null)
                    {
                        Bitmap sharpened = SharpenImage((IMAGE_SHARPENING_MODE)useImageSharpening, imageSharpeningModeSettings, irBitmap, vlBitmap,
                                                        new Point(vlMetaData.fsModeFOVWindowX, vlMetaData.fsModeFOVWindowHeight),
                                                        new Rectangle(0, 0, vlBitmap.Width, vlBitmap.Height));
                        if (sharpened != null)
                        {
                            g.DrawImage(sharpened, new Rectangle(0, 0, sharpened.Width, sharpened.Height), new Rectangle(0, 0, irBitmap.Width, irBitmap.Height), GraphicsUnit.Pixel);
                            drawn = true;
                        }
                    }
                    if (!drawn)
                    {
                        g.DrawImage(irBitmap, new Rectangle(0, 0, fusedBmp.Width, fusedBmp.Height), new Rectangle(0, 0, irBitmap.Width, irBitmap.Height), GraphicsUnit.Pixel);
                    }
                }
            }

            if (fusedBmp != null)
            {
                // Only exactly 90, 180 or 270 rotates the image, and 90 and 270 swap its width and
                // height. Any other angle leaves the image as drawn.
                if (rotationAngle == 90.0F)
                {
                    fusedBmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }
                else if (rotationAngle == 180.0F)
                {
                    fusedBmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (rotationAngle == 270.0F)
                {
                    fusedBmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }
            }
            return fusedBmp;
        }
        #endregion

        #region Image sharpening
        /// <summary>
        /// Derived from frame 0's edge-sharpening intensity: any positive value reads as EDGESHARP.
        /// Setting NONE writes 0 to frame 0's image info, and any other mode writes 4.
        /// </summary>
        public IMAGE_SHARPENING_MODE ImageSharpeningMode
        {
            get
            {
                if (DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, _sourceData).basicPresentationFlags.edgeSharpIntensity > 0)
                {
                    return IMAGE_SHARPENING_MODE.EDGESHARP;
                }
                return IMAGE_SHARPENING_MODE.NONE;
            }
            set
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, _sourceData);
                if (value == IMAGE_SHARPENING_MODE.NONE)
                {
                    info.basicPresentationFlags.edgeSharpIntensity = 0;
                    return;
                }
                info.basicPresentationFlags.edgeSharpIntensity = 4;
            }
        }

        public bool IsImageSharpeningModeSupported
        {
            get { return false; }
        }

        /// <summary>
        /// The getter reports the stored intensity as text. The setter takes the first
        /// comma-separated field as the new intensity, so "6,x" gives 6. A field that does not
        /// parse keeps the current intensity, and null or empty text changes nothing.
        /// </summary>
        public string ImageSharpeningModeSettings
        {
            get
            {
                THERMAL_IMAGE_INFO_DATA_VGPB info = DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, _sourceData);
                _imageSharpeningModeSettings = info.basicPresentationFlags.edgeSharpIntensity.ToString();
                return _imageSharpeningModeSettings;
            }
            set
            {
                _imageSharpeningModeSettings = value;
                THERMAL_IMAGE_INFO_DATA_VGPB info = DictionaryBufferHelpers.GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX, _sourceData);
                int intensity = info.basicPresentationFlags.edgeSharpIntensity;
                if (!string.IsNullOrEmpty(_imageSharpeningModeSettings))
                {
                    string[] settings = _imageSharpeningModeSettings.Split(new char[] { ',' });
                    if (settings != null && settings.Length != 0)
                    {
                        try
                        {
                            intensity = int.Parse(settings[0]);
                        }
                        catch { }
                    }
                    if (info.basicPresentationFlags.edgeSharpIntensity != intensity)
                    {
                        info.basicPresentationFlags.edgeSharpIntensity = intensity;
                    }
                }
            }
        }

        /// <summary>
        /// Overlays edges found in the visible image onto a copy of the IR image. NONE returns null
        /// and drops the cached detector. A cached detector is reused unless the matched area size,
        /// offset mark or settings text has changed. When the matched area is not the whole visible
        /// image, that area is cut out and scaled to the IR image size before edge detection, so
        /// the edge grid lines up with the IR pixels.
        /// </summary>
        public unsafe Bitmap SharpenImage(IMAGE_SHARPENING_MODE sharpenMode, string imageSharpeningModeSettings, Bitmap irImage, Bitmap visLightImage, Point offsetMark, Rectangle visLightMatchedArea)
        {
            Bitmap ret = null;
            switch (sharpenMode)
            {
                case IMAGE_SHARPENING_MODE.NONE:
                    _ed = null;
                    return ret;
                default:
                    break;
            }

            if (_ed != null)
            {
                if ((visLightMatchedArea.Width != _ed.SourceImageWindow.Width) ||
                    (visLightMatchedArea.Height != _ed.SourceImageWindow.Height) ||
                    !_offsetMark.Equals(offsetMark))
                {
                    _ed = null;
                }
                if (string.Compare(_sharpeningSettings, imageSharpeningModeSettings) != 0)
                {
                    _ed = null;
                }
            }

            if (_ed == null)
            {
                if (sharpenMode == IMAGE_SHARPENING_MODE.EDGESHARP)
                {
                    _ed = new Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.EdgeSharpEdgeDetector(imageSharpeningModeSettings);
                    _sharpeningSettings = imageSharpeningModeSettings;
                }
                _offsetMark = offsetMark;
                Bitmap sourceImage = visLightImage;
                Rectangle sourceWindow = visLightMatchedArea;
                if ((visLightMatchedArea.Width != visLightImage.Width) || (visLightMatchedArea.Height != visLightImage.Height))
                {
                    sourceWindow = new Rectangle(0, 0, irImage.Width, irImage.Height);
                    sourceImage = new Bitmap(sourceWindow.Width, sourceWindow.Height, visLightImage.PixelFormat);
                    using (var g = Graphics.FromImage(sourceImage))
                    {
                        g.DrawImage(visLightImage, sourceWindow, visLightMatchedArea, GraphicsUnit.Pixel);
                    }
                }
                _ed.SourceImage = sourceImage;
                _ed.SourceImageWindow = sourceWindow;
                _ed.Process();
            }

            ret = new Bitmap(irImage);
            int[,] edges = _ed.Edges;
            using (var g = Graphics.FromImage(ret))
            {
                g.DrawImage(irImage, new Point(0, 0));
            }

            System.Drawing.Imaging.BitmapData bmd = ret.LockBits(new Rectangle(0, 0, ret.Width, ret.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, ret.PixelFormat);
            try
            {
                // Each pixel's edge value is added to blue, green and red, clamped to 0–255, with
                // alpha kept; an edge of -30 on (200, 100, 20) gives (170, 70, 0). The four-byte
                // step assumes a 32-bit format, and the edge grid, indexed [x, y], must cover the
                // whole bitmap.
                for (int y = 0; y < ret.Height; y++)
                {
                    byte* ptr = (byte*)bmd.Scan0.ToPointer() + (y * bmd.Stride);
                    for (int x = 0; x < ret.Width; x++)
                    {
                        int edge = edges[x, y];
                        byte alpha = ptr[3];
                        int blue = Math.Min(Math.Max(ptr[0] + edge, 0), 255);
                        int green = Math.Min(Math.Max(ptr[1] + edge, 0), 255);
                        int red = Math.Min(Math.Max(ptr[2] + edge, 0), 255);
                        ptr[0] = (byte)blue;
                        ptr[1] = (byte)green;
                        ptr[2] = (byte)red;
                        ptr[3] = alpha;
                        ptr += 4;
                    }
                }
            }
            catch { }
            finally
            {
                // Any exception inside the loop is swallowed, and the finally block still unlocks
                // the bits.
                ret.UnlockBits(bmd);
            }
            return ret;
        }
        #endregion

        #region AudioVideo methods
        /// <summary>
        /// Writes one frame as a still-image zip. It works only when the file wrapper is an
        /// IRFileExObject with a Matroska loader; otherwise it returns false. The loader copies the
        /// state and the movie frame data is removed. The frame's IR payload and the visible frame
        /// are added to the Main dataset, the capture time is set to now, and
        /// ZipFileLoader.SaveToZip saves the result.
        /// </summary>
        public bool ExportIS2
        ([In] int frameIndex,
        [In] Bitmap visibleFrame,
        [In] string filename)
        {
            bool ret = false;
            Dictionary<string, object> sourceDataToExport = null;
            byte[] theIrData = null;
            MatroskaFileLoader matroskaLoader = null;
            IRFileExObject irImp = _fileObject as IRFileExObject;
            if (null != irImp)
            {
                matroskaLoader = irImp.MatroskaFileLoader;
            }

            if (null != matroskaLoader)
            {
                sourceDataToExport = matroskaLoader.CopyStateInfo(_sourceData);
                TemporaryFileProxy tempPhantomIRB = null;
                string strIrDataKey = "IR.data";
                if (sourceDataToExport.ContainsKey("MovieFrameData"))
                {
                    // Pad-out the IRB data object to make the data storage compliant with a full .IRB file format
                    var gim3 = _imageEnergySource as ImageEnergySource_Gemini_IS3;
                    // Gemini IS3 sources give the frame's IR bytes directly, which are stored
                    // under IR.data.
                    if (null != gim3)
                    {
                        theIrData = gim3.GetIRData(frameIndex);
                    }
                    var pim3 = _imageEnergySource as ImageEnergySource_Phantom_IS3;
                    // Phantom IS3 sources instead write a temporary IRB file from the frame's
                    // 16-bit pixels and header. Its visible block is a blank 640x480 image, three
                    // bytes per pixel, 921,600 zero bytes. The temporary-file proxy is stored
                    // under SourceIRBFileName.
                    if (null != pim3)
                    {
                        var irFrame = PhantomSingleFrameDataProvider.New(pim3.GetIRData(frameIndex), (byte[])null).GetIRDataFrameForSingleFrame(0) as IRDataFrame_Phantom;
                        var rawIrData = irFrame.PixelData16;
                        tempPhantomIRB = TemporaryFileProxy.New(null);
                        string tempFile = tempPhantomIRB.Filename;
                        var visLightBlock = new PhantomWrapper.VC_IRB_VIS_HEADER();
                        visLightBlock.length = (UInt32)Marshal.SizeOf(visLightBlock);
                        visLightBlock.version = 1;
                        visLightBlock.pixelFmt = 1;
                        visLightBlock.visWidth = 640;
                        visLightBlock.visHeight = 480;
                        var visLightBitmap = new byte[3 * (int)visLightBlock.visHeight * (int)visLightBlock.visWidth];
                        PhantomWrapper.vc_irbonline_write_irb_file(tempFile, irFrame.IrbIRHeader, rawIrData, (uint)rawIrData.Length, visLightBlock, visLightBitmap, (uint)visLightBitmap.Length);
                        strIrDataKey = "SourceIRBFileName";
                    }
                    // remove the video data from the movie file
                    sourceDataToExport.Remove("MovieFrameData");
                }
                if (sourceDataToExport.ContainsKey("Images"))
                {
                    var frames = sourceDataToExport["Images"] as Dictionary<string, object>;
                    if (frames.ContainsKey("Main"))
                    {
                        var mainFrame = frames["Main"] as Dictionary<string, object>;
                        if (mainFrame.ContainsKey("IRImageInfo.gpbenc"))
                        {
                            var info = mainFrame["IRImageInfo.gpbenc"] as THERMAL_IMAGE_INFO_DATA_VGPB;
                            // A missing date record is created before it is filled. The time of
                            // day is stored in milliseconds, so 13:30:15.250 becomes 48,615,250.
                            if (info.imageDateTime == null)
                            {
                                info.imageDateTime = new THERMAL_IMAGE_DATE_TIME
                                {                                   
                                };
                            }
                            var dtNow = DateTime.Now;
                            info.imageDateTime.year4Digits = dtNow.Year;
                            info.imageDateTime.month = dtNow.Month;
                            info.imageDateTime.day = dtNow.Day;
                            info.imageDateTime.millisecondsSinceStartOfTheDay = (int)dtNow.TimeOfDay.TotalMilliseconds;
                        }
                        // Use this information to ensure we write the image in it's native format
                        // - sizes and aspect ratios will have been known at the source, but maybe
                        //   not to the Java or Flash UI which has scaled down the image before
                        //   requesting it be exported.
                        Size visLightSize = new Size(visibleFrame.Width, visibleFrame.Height);
                        // The indexer throws KeyNotFoundException when the Main dataset has no
                        // visible-light metadata entry, so an export needs one.
                        VL_IMAGE_METADATA_VGPB visLightMetaData = mainFrame["VLImageInfo.gpbenc"] as VL_IMAGE_METADATA_VGPB;
                        if (visLightMetaData != null)
                        {
                            visLightSize = new Size(visLightMetaData.vlDataWidth, visLightMetaData.vlDataHeight);
                            // Special case - T10bx looks like 320x240 but it's really 640x480
                            if (IR_CAMERA_FAMILY.PHANTOM == this.IRCameraFamily)
                            {
                                // For PHANTOM cameras, the visible frame is redrawn at 320x240.
                                // When PIP is off, the metadata is also rewritten to a 320x240
                                // full-screen window at the origin with the PIP fields set to -1,
                                // so IsPIPModeSupported is false when the export is read back.
                                var bitmap320x240 = new Bitmap(320, 240, visibleFrame.PixelFormat);
                                using (var g = Graphics.FromImage(bitmap320x240))
                                {
                                    g.DrawImage(visibleFrame, new Rectangle(0, 0, 320, 240));
                                }
                                visibleFrame = bitmap320x240;
                                // slam the pip mode data - In 'this' mode, the ISL performs a bit of a convaluted
                                // nop that is unnecessary in FS mode. IRView has to stay in it's native mode (PIP)
                                // when playing R2 files by 'defining' reading/writing metadata like that
                                // below as "in PIP Mode" even when it NOT fusion mode. It picks out the video image
                                // from the center of the visible image file. Legacy support....
                                if (false == this.PIPMode)
                                {
                                    visLightMetaData.pipModeAreaHeight = visLightMetaData.pipModeAreaWidth = -1;
                                    visLightMetaData.pipModeFOVWindowHeight = visLightMetaData.pipModeFOVWindowWidth = -1;
                                    visLightMetaData.fsModeFOVWindowWidth = 320;
                                    visLightMetaData.fsModeFOVWindowHeight = 240;
                                    visLightMetaData.fsModeFOVWindowX = visLightMetaData.fsModeFOVWindowY = 0;
                                }
                            }
                        }

                        // If the file has an optical jpeg export it
                        string strVLImageKey = StringUtilities.EncodingSizeIntoFilename(visLightSize, ".jpg");
                        // Add throws ArgumentException if the Main dataset already has an entry
                        // under this size-encoded name or under the IR key. When neither IS3
                        // branch produced a payload, the IR entry is added with a null value.
                        mainFrame.Add(strVLImageKey, visibleFrame);
                        if (null != theIrData)
                        {
                            mainFrame.Add(strIrDataKey, theIrData);
                        }
                        else
                        {
                            mainFrame.Add(strIrDataKey, tempPhantomIRB);
                        }
                    }
                }
                ret = ZipFileLoader.SaveToZip(filename, sourceDataToExport);
            }
            return ret;
        }

        #endregion
        /// Update the in-memory thumbnail images, and optionally ensure they are written to disk
        /// 
        /// \params true to force write the state of this object to disk.
        protected bool UpdateThumbnails(bool persistingToDisk)
        {
            // Chooses the thumbnail routine by camera family; unlisted families leave the
            // thumbnails as they are.
            bool ret = false;
            switch (this.IRCameraFamily)
            {
                case IR_CAMERA_FAMILY.NEMESIS:
                    ret = UpdateThumbnails_Nemesis(persistingToDisk);
                    break;
                case IR_CAMERA_FAMILY.ROMULUS:
                    ret = UpdateThumbnails_Romulus(persistingToDisk);
                    break;
                case IR_CAMERA_FAMILY.VULCAN:
                case IR_CAMERA_FAMILY.VEGA:
                case IR_CAMERA_FAMILY.PHANTOM:
                case IR_CAMERA_FAMILY.GEMINI:
                    UpdateThumbnails_Gemini(persistingToDisk);
                    break;
                default:
                    // do nothing
                    break;

            }
            return ret;
        }

        /// <summary>
        /// Runs only when persisting. With no thumbnails entry, it seeds one key encoding 80x60
        /// with a one-byte value, so at least one size is rendered. For each key, the base name is
        /// parsed for a size, a new key is encoded with the same extension, and a fresh thumbnail
        /// of that size is rendered. The rebuilt dictionary replaces the old one, so stale bitmaps
        /// and seed bytes are dropped.
        /// </summary>
        protected bool UpdateThumbnails_Nemesis(bool persistingToDisk)
        {
            if (persistingToDisk == false)
            {
                return (false);
            }
            object tmp;

            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Thumbnails"), out tmp);
            Dictionary<String, object> dict = null;
            if (tmp == null)
            {
                dict = new Dictionary<String, object>();
                _sourceData[ZipFileLoader.GetKeyFor("Thumbnails")] = dict;
                string key = StringUtilities.EncodingSizeIntoFilename(new System.Drawing.Size(80, 60), ".jpg");
                dict[key] = new byte[1];
            }
            else
            {
                dict = tmp as Dictionary<String, object>;
            }

            if (dict != null)
            {
                Dictionary<String, object> newDict = new Dictionary<String, object>();
                foreach (String keyEnc in dict.Keys)
                {
                    System.Drawing.Size sz;

                    String basePart = System.IO.Path.GetFileNameWithoutExtension(keyEnc);
                    String extPart = System.IO.Path.GetExtension(keyEnc);
                    StringUtilities.ParseSizeEncodingFilename(basePart, out sz);

                    String newKey = StringUtilities.EncodingSizeIntoFilename(sz, extPart);

                    System.Drawing.Bitmap thumbnailBmp = GetThumbnail_Nemesis(sz);

                    newDict[newKey] = thumbnailBmp;
                }
                dict = newDict;
            }
            _sourceData[ZipFileLoader.GetKeyFor("Thumbnails")] = dict;

            return true;
        }

        /// <summary>
        /// Renders the fused image at its natural size with nearest-neighbour sampling in RGB565.
        /// When the size or format differs from the request, a white canvas of the requested size
        /// is made. The whole fused image is drawn into a rectangle capped at the smaller of the
        /// two sizes. So 640x480 into 80x60 is scaled down to fill it, while 320x240 into 640x480
        /// is drawn unscaled at the top left with white around it.
        /// </summary>
        protected System.Drawing.Bitmap GetThumbnail_Nemesis(System.Drawing.Size sz)
        {
            System.Drawing.Bitmap bmpReturn = null;

            int reqWidth = sz.Width;
            int reqHeight = sz.Height;
            System.Drawing.Imaging.PixelFormat reqPixelFormat = System.Drawing.Imaging.PixelFormat.Format16bppRgb565;
            int w, h;
            bmpReturn = GetFusedBitmap(-1, -1, this.BlendingLevel,
                                        this.PIPMode,
                                        0,
                                        string.Empty,
                                        reqPixelFormat,
                                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
                                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
                                        0.0F);
            w = bmpReturn.Width;
            h = bmpReturn.Height;

            if ((reqWidth != w) || (reqHeight != h) || (bmpReturn.PixelFormat != System.Drawing.Imaging.PixelFormat.Format16bppRgb565))
            {
                System.Drawing.Bitmap bmp2 = new System.Drawing.Bitmap(reqWidth, reqHeight, reqPixelFormat);
                using (var g = System.Drawing.Graphics.FromImage(bmp2))
                {
                    double aspectRatio = (double)reqWidth / (double)reqHeight;
                    int copyWidth = Math.Min(reqWidth, w);
                    int copyHeight = Math.Min(reqHeight, h);
                    int copyX = 0;
                    int copyY = 0;
                    System.Drawing.Rectangle rectDst = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(0, 0, reqWidth, reqHeight);
                    System.Drawing.Rectangle rectSrc = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(0, 0, w, h);
                    System.Drawing.Rectangle rectCopy = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(copyX, copyY, copyWidth, copyHeight);

                    using (var brushWhite = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    {
                        g.FillRectangle(brushWhite, rectDst);
                    }
                    g.DrawImage(bmpReturn, rectCopy, rectSrc, System.Drawing.GraphicsUnit.Pixel);
                }
                bmpReturn = bmp2;
                bmp2 = null;
            }

            w = bmpReturn.Width;
            h = bmpReturn.Height;

            return bmpReturn;
        }

        /// <summary>
        /// Same rebuild as the Nemesis routine, seeded with a 240x320 key when no thumbnails exist.
        /// </summary>
        protected bool UpdateThumbnails_Romulus(bool persistingToDisk)
        {
            if (persistingToDisk == false)
            {
                return (false);
            }
            object tmp;

            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Thumbnails"), out tmp);
            Dictionary<String, object> dict = null;
            if (tmp == null)
            {
                dict = new Dictionary<String, object>();
                _sourceData[ZipFileLoader.GetKeyFor("Thumbnails")] = dict;
                string key = StringUtilities.EncodingSizeIntoFilename(new System.Drawing.Size(240, 320), ".jpg");
                dict[key] = new byte[1];
            }
            else
            {
                dict = tmp as Dictionary<String, object>;
            }

            if (dict != null)
            {
                Dictionary<String, object> newDict = new Dictionary<String, object>();
                foreach (String keyEnc in dict.Keys)
                {
                    System.Drawing.Size sz;

                    String basePart = System.IO.Path.GetFileNameWithoutExtension(keyEnc);
                    String extPart = System.IO.Path.GetExtension(keyEnc);
                    StringUtilities.ParseSizeEncodingFilename(basePart, out sz);

                    String newKey = StringUtilities.EncodingSizeIntoFilename(sz, extPart);

                    System.Drawing.Bitmap thumbnailBmp = GetThumbnail_Romulus(sz);

                    newDict[newKey] = thumbnailBmp;
                }
                dict = newDict;
            }
            _sourceData[ZipFileLoader.GetKeyFor("Thumbnails")] = dict;

            return true;
        }

        /// <summary>
        /// Same rendering and fitting as the Nemesis thumbnail, followed by a pass over every
        /// pixel. Each pixel is treated as 16 bits, which holds because any bitmap not already in
        /// RGB565 was redrawn into that format above.
        /// </summary>
        protected System.Drawing.Bitmap GetThumbnail_Romulus(System.Drawing.Size sz)
        {
            System.Drawing.Bitmap bmpReturn = null;
            System.Drawing.Imaging.BitmapData bmd = null;

            int reqWidth = sz.Width;
            int reqHeight = sz.Height;
            System.Drawing.Imaging.PixelFormat reqPixelFormat = System.Drawing.Imaging.PixelFormat.Format16bppRgb565;
            int w, h;
            bmpReturn = GetFusedBitmap(-1, -1, this.BlendingLevel,
                                        this.PIPMode,
                                        0,
                                        string.Empty,
                                        reqPixelFormat,
                                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
                                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
                                        0.0F);
            w = bmpReturn.Width;
            h = bmpReturn.Height;

            if ((reqWidth != w) || (reqHeight != h) || (bmpReturn.PixelFormat != System.Drawing.Imaging.PixelFormat.Format16bppRgb565))
            {
                System.Drawing.Bitmap bmp2 = new System.Drawing.Bitmap(reqWidth, reqHeight, reqPixelFormat);
                using (var g = System.Drawing.Graphics.FromImage(bmp2))
                {
                    double aspectRatio = (double)reqWidth / (double)reqHeight;
                    int copyWidth = Math.Min(reqWidth, w);
                    int copyHeight = Math.Min(reqHeight, h);
                    int copyX = 0;
                    int copyY = 0;
                    System.Drawing.Rectangle rectDst = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(0, 0, reqWidth, reqHeight);
                    System.Drawing.Rectangle rectSrc = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(0, 0, w, h);
                    System.Drawing.Rectangle rectCopy = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(copyX, copyY, copyWidth, copyHeight);

                    using ( var brushWhite = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    {
                        g.FillRectangle(brushWhite, rectDst);
                    }
                    g.DrawImage(bmpReturn, rectCopy, rectSrc, System.Drawing.GraphicsUnit.Pixel);
                }
                bmpReturn = bmp2;
                bmp2 = null;
            }

            w = bmpReturn.Width;
            h = bmpReturn.Height;

            bmd = bmpReturn.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmpReturn.PixelFormat);
            unsafe
            {
                for (int y = 0; y < bmd.Height; y++)
                {
                    UInt16* ptr = (UInt16*)(((Byte*)bmd.Scan0.ToPointer()) + (y * bmd.Stride));
                    for (int x = 0; x < bmd.Width; x++)
                    {
                        if (*ptr == 0x0000) // Romulus can produce black pixels, which interfere with test automation
                        {
                            *ptr = 0x0080;
                        }
                        ptr++;
                    }
                }
            }
            bmpReturn.UnlockBits(bmd);

            return bmpReturn;
        }

        /// <summary>
        /// Same rebuild as the Nemesis routine, seeded with a 320x240 key when no thumbnails exist.
        /// </summary>
        protected bool UpdateThumbnails_Gemini(bool persistingToDisk)
        {
            if (persistingToDisk == false)
            {
                return (false);
            }
            object tmp;

            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Thumbnails"), out tmp);
            Dictionary<String, object> dict = null;
            if (tmp == null)
            {
                dict = new Dictionary<String, object>();
                _sourceData[ZipFileLoader.GetKeyFor("Thumbnails")] = dict;
                string key = StringUtilities.EncodingSizeIntoFilename(new System.Drawing.Size(320, 240), ".jpg");
                dict[key] = new byte[1];
            }
            else
            {
                dict = tmp as Dictionary<String, object>;
            }

            if (dict != null)
            {
                Dictionary<String, object> newDict = new Dictionary<String, object>();
                foreach (String keyEnc in dict.Keys)
                {
                    System.Drawing.Size sz;
                    String basePart = System.IO.Path.GetFileNameWithoutExtension(keyEnc);
                    String extPart = System.IO.Path.GetExtension(keyEnc);
                    StringUtilities.ParseSizeEncodingFilename(basePart, out sz);

                    String newKey = StringUtilities.EncodingSizeIntoFilename(sz, extPart);

                    System.Drawing.Bitmap thumbnailBmp = GetThumbnail_Gemini(sz);

                    newDict[newKey] = thumbnailBmp;
                }
                dict = newDict;
            }
            _sourceData[ZipFileLoader.GetKeyFor("Thumbnails")] = dict;

            return true;
        }

        /// <summary>
        /// Same fitting as the other thumbnails, but in 32-bit RGB.
        /// </summary>
        protected System.Drawing.Bitmap GetThumbnail_Gemini(System.Drawing.Size sz)
        {
            System.Drawing.Bitmap bmpReturn = null;

            int reqWidth = sz.Width;
            int reqHeight = sz.Height;
            System.Drawing.Imaging.PixelFormat reqPixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppRgb;
            int w, h;
            bmpReturn = GetFusedBitmap(-1,
                                        -1,
                                        this.BlendingLevel,
                                        this.PIPMode,
                                        0,
                                        string.Empty,
                                        reqPixelFormat,
                                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
                                        System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
                                        0.0F);
            w = bmpReturn.Width;
            h = bmpReturn.Height;

            if ((reqWidth != w) || (reqHeight != h) || (bmpReturn.PixelFormat != reqPixelFormat))
            {
                System.Drawing.Bitmap bmp2 = new System.Drawing.Bitmap(reqWidth, reqHeight, reqPixelFormat);
                using (var g = System.Drawing.Graphics.FromImage(bmp2))
                {
                    double aspectRatio = (double)reqWidth / (double)reqHeight;
                    int copyWidth = Math.Min(reqWidth, w);
                    int copyHeight = Math.Min(reqHeight, h);
                    int copyX = 0;
                    int copyY = 0;
                    System.Drawing.Rectangle rectDst = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(0, 0, reqWidth, reqHeight);
                    System.Drawing.Rectangle rectSrc = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(0, 0, w, h);
                    System.Drawing.Rectangle rectCopy = GeometryHelpers.RECT_INIT_WIDTH_HEIGHT(copyX, copyY, copyWidth, copyHeight);

                    using (var brushWhite = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    {
                        g.FillRectangle(brushWhite, rectDst);
                    }
                    g.DrawImage(bmpReturn, rectCopy, rectSrc, System.Drawing.GraphicsUnit.Pixel);
                }
                bmpReturn = bmp2;
                bmp2 = null;
            }

            w = bmpReturn.Width;
            h = bmpReturn.Height;

            return bmpReturn;
        }

        /// <summary>
        /// Writes markers back only when a Markers entry exists. If it has a Standard group, slots
        /// 0 to 3 are stored under the Centerpoint, Centerbox, Hotpoint and Coldpoint keys: slot 0
        /// always, the others when present. The UserDefined group is rebuilt from the in-memory
        /// list, grouped by marker group name and keyed by marker ID, so deleted markers drop out
        /// of the saved state.
        /// </summary>
        protected bool SaveMarkersCollection()
        {
            bool ret = true;
            object tmp = null;

            Dictionary<string, object> markers = null;
            _sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Markers"), out tmp);
            markers = tmp as Dictionary<string, object>;
            if (markers != null)
            {
                Dictionary<string, object> standard = null;
                markers.TryGetValue(ZipFileLoader.GetKeyFor("Standard"), out tmp);
                standard = tmp as Dictionary<string, object>;
                if (standard != null)
                {
                    foreach (var marker in _standardMarkers)
                    {
                        if (marker != null)
                        {
                            // Each marker refreshes its State before that State is read below.
                            marker.PrepareForSerialization();
                        }
                    }
                    standard[ZipFileLoader.GetKeyFor("Centerpoint")] = _standardMarkers[0].State;
                    if (_standardMarkers[1] != null)
                    {
                        standard[ZipFileLoader.GetKeyFor("Centerbox")] = _standardMarkers[1].State;
                    }
                    if (_standardMarkers[2] != null)
                    {
                        standard[ZipFileLoader.GetKeyFor("Hotpoint")] = _standardMarkers[2].State;
                    }
                    if (_standardMarkers[3] != null)
                    {
                        standard[ZipFileLoader.GetKeyFor("Coldpoint")] = _standardMarkers[3].State;
                    }
                }

                Dictionary<string, object> userDefined = new Dictionary<string, object>();
                foreach (var um in _userDefinedMarkers)
                {
                    um.PrepareForSerialization();
                    USER_DEFINED_MARKER_WRAPPER stateInfo = um.State as USER_DEFINED_MARKER_WRAPPER;
                    if (stateInfo != null)
                    {
                        var groupName = GProtoHelpers.GetMarkerGroupName(stateInfo);
                        Dictionary<string, object> groupInfo = null;
                        object foundGroup = null;
                        userDefined.TryGetValue(groupName, out foundGroup);
                        if (foundGroup == null)
                        {
                            groupInfo = new Dictionary<string, object>();
                            userDefined[groupName] = groupInfo;
                        }
                        else
                        {
                            groupInfo = foundGroup as Dictionary<string, object>;
                        }
                        var idString = GProtoHelpers.GetMarkerIDKey(GProtoHelpers.GetMarkerCharacteristics(stateInfo));
                        groupInfo[idString] = GProtoHelpers.UnwrapMarker(stateInfo);
                    }
                }
                markers["UserDefined"] = userDefined;
            }
            return ret;
        }

        /// <summary>
        /// Fills the standard slots and the user list from the Markers entry. Each standard marker
        /// is built in its own try block, so a failure leaves only that slot null. Stored markers
        /// are used when present, and defaults are created otherwise.
        /// </summary>
        protected bool LoadMarkersCollection()
        {
            bool ret = false;
            object tmp = null;
            Dictionary<string, object> markers = null;
            THERMAL_IMAGER_INFO_DATA_GPB icd = GetCameraInfo();

            // Without a Markers entry, a Centerpoint-only entry is created when the JSON image
            // info has a CenterpointTempC value. The point goes at the sensor centre, (160, 120)
            // on a 320x240 sensor. double.Parse throws on a value that is not a number, and that
            // exception is not caught here.
            if (_sourceData.TryGetValue(ZipFileLoader.GetKeyFor("Markers"), out tmp) == false)
            {
                // Make provision so that navigation of a file that was created by IRPro without 
                // membership in Markers succeeds
                Dictionary<string, string> info2 = DictionaryBufferHelpers.GetImageInfo_Json(0, _sourceData);
                if (info2 != null)
                {
                    string s = string.Empty;
                    info2.TryGetValue("CenterpointTempC", out s);
                    if (string.IsNullOrEmpty(s) == false)
                    {
                        double centerTempC = double.Parse(s);
                        string idString = ZipFileLoader.GetKeyFor("Centerpoint");
                        object marker = null;
                        USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerPoint();
                        wrapper.markerPoint.characteristics.markerName = "Centerpoint";
                        wrapper.markerPoint.characteristics.useImageEBT = true;
                        wrapper.markerPoint.characteristics.markerEnabledFlag = true;
                        wrapper.markerPoint.markerPixelIndex = new PointStructure();
                        wrapper.markerPoint.markerPixelIndex.X = icd.irSensorWidth / 2;
                        wrapper.markerPoint.markerPixelIndex.Y = icd.irSensorHeight / 2;
                        marker = wrapper.markerPoint;
                        Dictionary<string, object> stdMarkers = new Dictionary<string, object>();
                        Dictionary<string, object> pointMarkers = new Dictionary<string, object>();
                        pointMarkers.Add(idString, marker);
                        stdMarkers.Add(ZipFileLoader.GetKeyFor("Standard"), pointMarkers);
                        _sourceData.Add(ZipFileLoader.GetKeyFor("Markers"),
                                                 stdMarkers);
                        tmp = stdMarkers;
                    }
                }
            }
            markers = tmp as Dictionary<string, object>;
            if (markers != null)
            {
                Dictionary<string, object> stdMarkers = null;
                markers.TryGetValue(ZipFileLoader.GetKeyFor("Standard"), out tmp);
                stdMarkers = tmp as Dictionary<string, object>;
                if (stdMarkers != null)
                {
                    try
                    {
                        string s = ZipFileLoader.GetKeyFor("Centerpoint");
                        object o = null;
                        if (!stdMarkers.TryGetValue(s, out o))
                        {
                            USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerPoint();
                            wrapper.markerPoint.characteristics.markerName = "Centerpoint";
                            wrapper.markerPoint.characteristics.useImageEBT = true;
                            wrapper.markerPoint.markerPixelIndex = new PointStructure();
                            wrapper.markerPoint.markerPixelIndex.X = icd.irSensorWidth / 2;
                            wrapper.markerPoint.markerPixelIndex.Y = icd.irSensorHeight / 2;
                            o = wrapper.markerPoint;
                        }
                        // The centre point is created for every camera family.
                        _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED, o, _imageTemperatureSource);
                    }
                    catch { };
                    ///GEMINI's don't do "Centroid"markers
                    // Some cameras only have one "Std Centroid" - no "Std Centerbox"
                    // SDK Apps and automation confusion is a problem
                    try
                    {
                        // GEMINI cameras get no centre box, hot point or cold point.
                        IR_CAMERA_FAMILY irCameraFamily = this.IRCameraFamily;
                        if (irCameraFamily != IR_CAMERA_FAMILY.GEMINI)
                        {
                            string s = ZipFileLoader.GetKeyFor("Centerbox");
                            object o = null;
                            // The default centre box runs from one quarter to three quarters of
                            // the sensor: (80, 60) to (240, 180) on a 320x240 sensor.
                            var fullSensorBounds = new Rectangle(new Point(0, 0), ImageInfo.ModelIRSensorSize);
                            var defaultCentroidTopLeft = new Point(icd.irSensorWidth / 4, icd.irSensorHeight / 4);
                            var defaultCentroidBotRight = new Point(icd.irSensorWidth * 3 / 4, icd.irSensorHeight * 3 / 4);
                            var ulWithinBounds = true;
                            var lrWithinBounds = true;
                            if (!stdMarkers.TryGetValue(s, out o))
                            {
                                USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerRectangle();
                                wrapper.markerRectangle.characteristics.markerName = "Centerbox";
                                wrapper.markerRectangle.characteristics.useImageEBT = true;
                                wrapper.markerRectangle.markerPixelIndexUL = new PointStructure();
                                wrapper.markerRectangle.markerPixelIndexLR = new PointStructure();
                                wrapper.markerRectangle.markerPixelIndexUL.X = icd.irSensorWidth / 4;
                                wrapper.markerRectangle.markerPixelIndexUL.Y = icd.irSensorHeight / 4;
                                wrapper.markerRectangle.markerPixelIndexLR.X = icd.irSensorWidth * 3 / 4;
                                wrapper.markerRectangle.markerPixelIndexLR.Y = icd.irSensorHeight * 3 / 4;
                                o = wrapper.markerRectangle;
                            }
                            else
                            {
                                var fetchedCentroid = o as USER_DEFINED_MARKER_RECTANGLE;
                                var ulTemp = new Point(fetchedCentroid.markerPixelIndexUL.X, fetchedCentroid.markerPixelIndexUL.Y);
                                var lrTemp = new Point(fetchedCentroid.markerPixelIndexLR.X, fetchedCentroid.markerPixelIndexLR.Y);
                                // A stored box is reset to the default when either corner lies
                                // outside the model sensor, or when the camera sensor size differs
                                // from the model size. Rectangle.Contains excludes the right and
                                // bottom edges, so a corner at exactly (320, 240) on a 320x240
                                // model counts as outside. The reset edits the record held in the
                                // Standard dictionary, since the cast returns the same reference.
                                ulWithinBounds = fullSensorBounds.Contains(ulTemp);
                                lrWithinBounds = fullSensorBounds.Contains(lrTemp);
                                if ((this.CameraInfo.IRSensorSize != ImageInfo.ModelIRSensorSize) || (!ulWithinBounds) || (!lrWithinBounds))
                                {
                                    fetchedCentroid.markerPixelIndexUL.X = defaultCentroidTopLeft.X;
                                    fetchedCentroid.markerPixelIndexUL.Y = defaultCentroidTopLeft.Y;
                                    fetchedCentroid.markerPixelIndexLR.X = defaultCentroidBotRight.X;
                                    fetchedCentroid.markerPixelIndexLR.Y = defaultCentroidBotRight.Y;
                                }
                            }
                            _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN, o, _imageTemperatureSource);
                        }
                    }
                    catch { };
                    try
                    {
                        IR_CAMERA_FAMILY irCameraFamily = this.IRCameraFamily;
                        if (irCameraFamily != IR_CAMERA_FAMILY.GEMINI)
                        {
                            string s = ZipFileLoader.GetKeyFor("Hotpoint");
                            object o = null; 
                            if (!stdMarkers.TryGetValue(s, out o))
                            {
                                USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerPoint();
                                wrapper.markerPoint.characteristics.markerName = "Hotpoint";
                                wrapper.markerPoint.characteristics.useImageEBT = true;
                                wrapper.markerPoint.markerPixelIndex = new PointStructure();
                                // Hot and cold points default to (-1, -1), a location off the
                                // sensor.
                                wrapper.markerPoint.markerPixelIndex.X = -1;
                                wrapper.markerPoint.markerPixelIndex.Y = -1;
                                o = wrapper.markerPoint;
                            }
                            _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX, o, _imageTemperatureSource);
                        }
                    }
                    catch { };
                    try
                    {
                        IR_CAMERA_FAMILY irCameraFamily = this.IRCameraFamily;
                        if (irCameraFamily != IR_CAMERA_FAMILY.GEMINI)
                        {
                            string s = ZipFileLoader.GetKeyFor("Coldpoint");
                            object o = null;
                            if (!stdMarkers.TryGetValue(s, out o))
                            {
                                USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerPoint();
                                wrapper.markerPoint.characteristics.markerName = "Coldpoint";
                                wrapper.markerPoint.characteristics.useImageEBT = true;
                                wrapper.markerPoint.markerPixelIndex = new PointStructure();
                                wrapper.markerPoint.markerPixelIndex.X = -1;
                                wrapper.markerPoint.markerPixelIndex.Y = -1;
                                o = wrapper.markerPoint;
                            }
                            _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN, o, _imageTemperatureSource);
                        }
                    }
                    catch { };

                    // A disabled rectangle over the whole sensor is built fresh on every load and
                    // fills the RECT_MAX slot. GetImagePropertiesForPersistence takes the image
                    // average from it.
                    var statistics = new USER_DEFINED_MARKER_RECTANGLE();
                    statistics.characteristics = new MARKER_COMMON_CHARACTERISTICS();
                    statistics.characteristics.markerEnabledFlag = false;
                    statistics.characteristics.markerEmissivity = 0f;
                    statistics.characteristics.useImageEBT = true;
                    statistics.characteristics.markerTransmission = 1f;
                    statistics.markerPixelIndexUL = new PointStructure();
                    statistics.markerPixelIndexLR = new PointStructure();
                    statistics.markerPixelIndexUL.X = 0;
                    statistics.markerPixelIndexUL.Y = 0;
                    statistics.markerPixelIndexLR.X = CameraInfo.IRSensorSize.Width;
                    statistics.markerPixelIndexLR.Y = CameraInfo.IRSensorSize.Height;
                    _standardMarkers[(int)IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX] = IRMarker_Implementation.New(this, true, IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX, statistics, _imageTemperatureSource);
                }
                Dictionary<string, object> userDefined = null;
                markers.TryGetValue(ZipFileLoader.GetKeyFor("UserDefined"), out tmp);
                userDefined = tmp as Dictionary<string, object>;
                if (userDefined != null)
                {
                    foreach (string k in userDefined.Keys)
                    {
                        Dictionary<string, object> group = userDefined[k] as Dictionary<string, object>;
                        foreach (string markerKey in group.Keys)
                        {
                            // User markers get the type value -1 through an unchecked cast. Any
                            // that IRMarker_Implementation.New returns as null are skipped.
                            IRMarker_Implementation m2 = IRMarker_Implementation.New(this, false, unchecked( (IR_MARKER_TYPE)(-1)), group[markerKey], _imageTemperatureSource);
                            if (m2 != null)
                            {
                                _userDefinedMarkers.Add(m2);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        #region -- Classic Marker Routines --
        #region Standard markers
        /// <summary>
        /// Null when the type's index is beyond the array or the slot is empty.
        /// </summary>
        public IRMarker GetStdMarker(IR_MARKER_TYPE stdMarkerType)
        {
            IRMarker ret = null;
            if (this._standardMarkers.Length > (int)stdMarkerType)
            {
                ret = this._standardMarkers[(int)stdMarkerType];
            }
            return ret;
        }
        #endregion

        #region Point Marker manipulation

        public int GetMarkerCount(IR_MARKER_TYPE userDefinedMarkerType)
        {
            return _userDefinedMarkers.Count;
        }

        public IRMarker GetPointMarkerByIndex(int pointMarkerIndex)
        {
            return null;
        }

        /// <summary>
        /// Get the number of user defined annotations OF ANY TYPE for this the image
        /// </summary>
        public int GetUserDefinedMarkerCount()
        {
            // Counts user-defined markers of every type; 0 when the list is missing.
            if (_userDefinedMarkers != null)
            {
                return _userDefinedMarkers.Count;
            }
            return 0;
        }

        /// <summary>
        /// Get a user defined marker OF ANY TYPE for this the image by its index
        /// </summary>
        public IRMarker GetUserDefinedMarkerByIndex(int markerIndex)
        {
            // Null unless the index is below the count.
            IRMarker ret = null;
            if (_userDefinedMarkers != null)
            {
                if (_userDefinedMarkers.Count > 0)
                {
                    if (_userDefinedMarkers.Count > markerIndex)
                    {
                        ret = _userDefinedMarkers[markerIndex];
                    }
                }
            }
            return ret;
        }

        public IRMarker GetRectangleMarkerByIndex(int markerIndex)
        {
            return null;
        }

        public IRMarker CreateMarker(IR_MARKER_TYPE userDefinedMarkerType, ref Rectangle markerLocation,
                                     string markerName, bool visible, bool sensorLocation)
        {
            return null;
        }

        /// <summary>
        /// Removes the marker from the user list only. The stored groups are rebuilt without it at
        /// the next SaveMarkersCollection. Any exception is swallowed.
        /// </summary>
        public void DeleteMarker(IRMarker markerParam)
        {
            try
            {
                var imi = markerParam as IRMarker_Implementation;
                foreach (var stm in _standardMarkers)
                {
                }
                _userDefinedMarkers.Remove(imi);
            }
            catch
            {
            }
        }

        public int DeleteSpecifiedMarkers(IR_MARKER_TYPE typeOfMarkersToDelete)
        {
            return -1;
        }

        /// <summary>
        /// Reads and writes frame 0's showRadiometricAnnotations flag.
        /// </summary>
        public bool MarkersVisible
        {
            get
            {
                return (GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX).basicPresentationFlags.showRadiometricAnnotations);
            }
            set
            {
                (GetImageInfo(DEFAULT_SINGLE_FRAME_INDEX).basicPresentationFlags.showRadiometricAnnotations) = value;
            }
        }
        #endregion
        #region ISimpleMarkerCollection member methods
        /// <summary>
        /// Indexes the single list of user markers, whatever their type. Null unless the index is
        /// below the count.
        /// </summary>
        public IRMarker2 GetMarkerByIndex(IR_MARKER_TYPE markerType, int markerIndex)
        {
            if (markerIndex < _userDefinedMarkers.Count)
            {
                return _userDefinedMarkers[markerIndex];
            }
            return null;
        }

        /// <summary>
        /// A point marker sits at the centre of the given rectangle, so (10, 20, 6, 4) gives (13,
        /// 22). Rectangles and ellipses store Left/Top and Right/Bottom, giving (10, 20) to (16,
        /// 24) for the same input. The marker is registered in _sourceData first and added to the
        /// list only when registration succeeds.
        /// </summary>
        public IRMarker2 CreatePointRectEllipseMarker(IR_MARKER_TYPE markerType, Rectangle markerLocation, string markerName, bool visible, bool sensorLocation)
        {
            IRMarker2 ret = null;
            USER_DEFINED_MARKER_WRAPPER wrapper = null;
            MARKER_COMMON_CHARACTERISTICS characteristics = null;
            switch (markerType)
            {
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_USER:
                    wrapper = CreateMarkerPoint();
                    wrapper.markerPoint.markerPixelIndex.X = markerLocation.X + (markerLocation.Width / 2);
                    wrapper.markerPoint.markerPixelIndex.Y = markerLocation.Y + (markerLocation.Height / 2);
                    characteristics = wrapper.markerPoint.characteristics;
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_USER:
                    wrapper = CreateMarkerRectangle();
                    wrapper.markerRectangle.markerPixelIndexUL.X = markerLocation.Left;
                    wrapper.markerRectangle.markerPixelIndexUL.Y = markerLocation.Top;
                    wrapper.markerRectangle.markerPixelIndexLR.X = markerLocation.Right;
                    wrapper.markerRectangle.markerPixelIndexLR.Y = markerLocation.Bottom;
                    characteristics = wrapper.markerRectangle.characteristics;
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER:
                    wrapper = CreateMarkerEllipse();
                    wrapper.markerEllipse.markerPixelIndexUL.X = markerLocation.Left;
                    wrapper.markerEllipse.markerPixelIndexUL.Y = markerLocation.Top;
                    wrapper.markerEllipse.markerPixelIndexLR.X = markerLocation.Right;
                    wrapper.markerEllipse.markerPixelIndexLR.Y = markerLocation.Bottom;
                    characteristics = wrapper.markerEllipse.characteristics;
                    break;
                default:
                    break;
            }
            if (characteristics != null)
            {
                characteristics.markerName = markerName;
                characteristics.markerEnabledFlag = visible;
            }
            if (AddUserDefinedMarkerToImageState(GProtoHelpers.GetMarkerIDKey(characteristics), wrapper))
            {
                var m2 = IRMarker_Implementation.New(this, false, unchecked((IR_MARKER_TYPE)(-1)), wrapper, _imageTemperatureSource);
                _userDefinedMarkers.Add(m2);
                ret = m2;
            }
            return (ret);
        }

        /// <summary>
        /// Line markers store the two end points as given and follow the same register-then-add
        /// order.
        /// </summary>
        public IRMarker2 CreateLineMarker(Point lineStart, Point lineEnd, string markerName, bool visible, bool sensorLocation)
        {
            IRMarker2 ret = null;
            USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerLine();
            wrapper.markerLine.characteristics.markerName = markerName;
            wrapper.markerLine.characteristics.markerEnabledFlag = visible;
            wrapper.markerLine.markerPixelIndexStart.X = lineStart.X;
            wrapper.markerLine.markerPixelIndexStart.Y = lineStart.Y;
            wrapper.markerLine.markerPixelIndexFinish.X = lineEnd.X;
            wrapper.markerLine.markerPixelIndexFinish.Y = lineEnd.Y;
            if (AddUserDefinedMarkerToImageState(GProtoHelpers.GetMarkerIDKey(wrapper.markerLine.characteristics), wrapper))
            {
                var m2 = IRMarker_Implementation.New(this, false, unchecked((IR_MARKER_TYPE)(-1)), wrapper, _imageTemperatureSource);
                _userDefinedMarkers.Add(m2);
                ret = m2;
            }
            return (ret);
        }

        /// <summary>
        /// Each polygon point is copied, in order, into a new PointStructure.
        /// </summary>
        public IRMarker2 CreatePolygonMarker(System.Drawing.Point[] polygonPoints, string markerName, bool visible, bool sensorLocation)
        {
            IRMarker2 ret = null;
            USER_DEFINED_MARKER_WRAPPER wrapper = CreateMarkerPolygon();
            wrapper.markerPolygon.characteristics.markerName = markerName;
            wrapper.markerPolygon.characteristics.markerEnabledFlag = visible;
            for (int coord = 0; coord < polygonPoints.Length; coord++)
            {
                PointStructure tempCoord = new PointStructure();
                tempCoord.X = polygonPoints[coord].X;
                tempCoord.Y = polygonPoints[coord].Y;
                wrapper.markerPolygon.markerPixelXIndices.Add(tempCoord);
            }
            if (AddUserDefinedMarkerToImageState(GProtoHelpers.GetMarkerIDKey(wrapper.markerPolygon.characteristics), wrapper))
            {
                var m2 = IRMarker_Implementation.New(this, false, unchecked((IR_MARKER_TYPE)(-1)), wrapper, _imageTemperatureSource);
                _userDefinedMarkers.Add(m2);
                ret = m2;
            }
            return (ret);
        }

        /// <summary>
        /// Places the marker record in the UserDefined group of the Markers entry, creating that
        /// group and the per-name subgroup as needed. An existing record with the same ID is
        /// replaced. Only protobuf IExtensible records are accepted. The Markers entry itself must
        /// already exist, because the indexer throws KeyNotFoundException otherwise.
        /// </summary>
        private bool AddUserDefinedMarkerToImageState(string idString, object marker)
        {
            bool ret = false;
            object tmp;
            if (marker as IExtensible != null)
            {
                tmp = _sourceData[ZipFileLoader.GetKeyFor("Markers")];
                Dictionary<string, object> dict = tmp as Dictionary<string, object>;
                if (dict != null)
                {
                    dict.TryGetValue(ZipFileLoader.GetKeyFor("UserDefined"), out tmp);
                    if (tmp == null)
                    {
                         tmp = new Dictionary<string, object>();
                        dict[ZipFileLoader.GetKeyFor("UserDefined")] = tmp;
                    }
                    Dictionary<string, object> typeGroup = tmp as Dictionary<string, object>;
                    if (typeGroup != null)
                    {
                        var groupName = GProtoHelpers.GetMarkerGroupName(marker as USER_DEFINED_MARKER_WRAPPER);
                        Dictionary<string, object> groupInfo = null;
                        object foundGroup = null;
                        typeGroup.TryGetValue(groupName, out foundGroup);
                        if (foundGroup == null)
                        {
                            groupInfo = new Dictionary<string, object>();
                            typeGroup[groupName] = groupInfo;
                        }
                        else
                        {
                            groupInfo = foundGroup as Dictionary<string, object>;
                        }

                        groupInfo[idString] = marker;
                        ret = true;
                    }
                }
            }
            return ret;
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
        #endregion
        #region Misc marker methods
        public int GetMarkerStatistics(IRMarker[] markerList, MarkerStatisticType[] statsTypes,
                 int frameSkipCount, [In, Out] float[][] resultsArray)
        {
            return (-1);
        }
        #endregion
        #region Marker Color Change Blanking, etc
        /// <summary>
        /// Called after an EBT value changes, so standard markers drop their cached statistics for
        /// the frame and measure again.
        /// </summary>
        private bool ClearStandardMarkerStatisticsCache(int frameIndex)
        {
            foreach (var stdMarker in _standardMarkers)
            {
                if (stdMarker != null)
                {
                    stdMarker.ClearMarkerStatisticsCache(frameIndex);
                }
            }
            // User markers that follow the image's values are measured anew as well.
            _userDefinedMarkers.ForEach(userMarker => userMarker.ClearMarkerStatisticsCache(frameIndex));
            return true;
        }
        #endregion
        #region Contained Functions
        /// <summary>
        /// Every new marker gets a fresh Guid as its unique ID, so markers with the same name still
        /// have different ID keys. By default a marker is enabled, uses the image EBT and has an
        /// empty name.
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
        /// The factory methods create every nested record that callers later set coordinates on, so
        /// those fields can be assigned without null checks.
        /// </summary>
        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerPoint()
        {
            USER_DEFINED_MARKER_WRAPPER ret = new USER_DEFINED_MARKER_WRAPPER();
            ret.markerPoint = new USER_DEFINED_MARKER_POINT();
            ret.markerPoint.markerPixelIndex = new PointStructure();
            ret.markerPoint.characteristics = CreateMarkerCharacteristics();
            return ret;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerRectangle()
        {
            USER_DEFINED_MARKER_WRAPPER ret = new USER_DEFINED_MARKER_WRAPPER();
            ret.markerRectangle = new USER_DEFINED_MARKER_RECTANGLE();
            ret.markerRectangle.markerPixelIndexUL = new PointStructure();
            ret.markerRectangle.markerPixelIndexLR = new PointStructure();
            ret.markerRectangle.characteristics = CreateMarkerCharacteristics();
            return ret;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerEllipse()
        {
            USER_DEFINED_MARKER_WRAPPER ret = new USER_DEFINED_MARKER_WRAPPER();
            ret.markerEllipse = new USER_DEFINED_MARKER_POINT_ELLIPSE();
            ret.markerEllipse.markerPixelIndexUL = new PointStructure();
            ret.markerEllipse.markerPixelIndexLR = new PointStructure();
            ret.markerEllipse.characteristics = CreateMarkerCharacteristics();
            return ret;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerLine()
        {
            USER_DEFINED_MARKER_WRAPPER ret = new USER_DEFINED_MARKER_WRAPPER();
            ret.markerLine = new USER_DEFINED_MARKER_POINT_LINE();
            ret.markerLine.markerPixelIndexStart = new PointStructure();
            ret.markerLine.markerPixelIndexFinish = new PointStructure();
            ret.markerLine.characteristics = CreateMarkerCharacteristics();
            return ret;
        }

        private static USER_DEFINED_MARKER_WRAPPER CreateMarkerPolygon()
        {
            USER_DEFINED_MARKER_WRAPPER ret = new USER_DEFINED_MARKER_WRAPPER();
            ret.markerPolygon = new USER_DEFINED_MARKER_POINT_POLYGON();
            ret.markerPolygon.characteristics = CreateMarkerCharacteristics();
            return ret;
        }

        #endregion

        #endregion

        #region Temperature Matrix Acquisition
        /// <summary>
        /// Get a temperature matrix from the estimated calibrated temperatures of an IR sensor.
        /// </summary>
        public IDisposableDataBlock GetTempMapOfIRSensor2
        (
            bool tempsInDoubles,
            Rectangle rectOnSensor,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex
        )
        {
            // Uses the image's current emissivity and its background in Celsius.
            return (GetTempMapOfIRSensor2Ex(tempsInDoubles, rectOnSensor,
                                            this.GetEmissivity(),
                                            this.GetBackgroundTemp(TEMP_UNIT.CELSIUS),
                                            desiredTempUnits,
                                            out average, out stdDev, out minTempArrayIndex, out maxTempArrayIndex));
        }

        /// <summary>
        /// Get a temperature matrix from the estimated calibrated temperatures of an IR sensor(Width, Height).
        /// </summary>
        public IDisposableDataBlock GetTempMapOfIRSensor2Ex
        (
            bool tempsInDoubles,
            Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex
        )
        {
            // Frame 0, without PIP scaling.
            return (GetTempMapOfIRSensor3Ex(DEFAULT_SINGLE_FRAME_INDEX, tempsInDoubles, false, rectOnSensor, emissivity, backgroundTempCelsius, desiredTempUnits,
                                            out average, out stdDev, out minTempArrayIndex, out maxTempArrayIndex));
        }

        public IDisposableDataBlock GetTempMapOfIRSensor2
        (
            [In] int frameIndex,
            bool tempsInDoubles,
            Rectangle rectOnSensor,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex
        )
        {
            return (GetTempMapOfIRSensor3Ex(frameIndex, tempsInDoubles, false, rectOnSensor,
                                            this.GetEmissivity(),
                                            this.GetBackgroundTemp(TEMP_UNIT.CELSIUS),
                                            desiredTempUnits,
                                            out average, out stdDev, out minTempArrayIndex, out maxTempArrayIndex));
        }

        public IDisposableDataBlock GetTempMapOfIRSensor2Ex
        (
            [In] int frameIndex,
            bool tempsInDoubles,
            Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex
        )
        {
            return (GetTempMapOfIRSensor3Ex(frameIndex, tempsInDoubles, false, rectOnSensor, emissivity, backgroundTempCelsius, desiredTempUnits,
                                            out average, out stdDev, out minTempArrayIndex, out maxTempArrayIndex));
        }

        public IDisposableDataBlock GetTempMapOfIRSensor3Ex
        (
            bool tempsInDoubles,
            bool getPIPScaledData,
            Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex
        )
        {
            return (GetTempMapOfIRSensor3Ex(DEFAULT_SINGLE_FRAME_INDEX, tempsInDoubles, getPIPScaledData, rectOnSensor, emissivity, backgroundTempCelsius, desiredTempUnits,
                                            out average, out stdDev, out minTempArrayIndex, out maxTempArrayIndex));
        }

        /// <summary>
        /// Get a temperature matrix from the estimated calibrated temperatures of an IR sensor(Width, Height).
        /// </summary>
        public IDisposableDataBlock GetTempMapOfIRSensor3Ex
        (
            [In] int frameIndex,
            bool tempsInDoubles,
            bool getPIPScaledData,      // determines offset only - doesn't have any effect on detection of use of PIP mode
            Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius,
            TEMP_UNIT desiredTempUnits,
            out double average,
            out double stdDev,
            out int minTempArrayIndex,
            out int maxTempArrayIndex
        )
        {
            // Until the matrix is read, the statistics hold the -274 sentinel and the indices -1.
            // The rectangle becomes the full camera sensor when it is empty or its size differs
            // from ModelIRSensorSize. With a 320x240 model, a request for (10, 10, 50, 40) reads
            // the whole sensor, computes statistics over it, then rescales the matrix to 50x40.
            average = stdDev = -274D;
            minTempArrayIndex = maxTempArrayIndex = -1;
            Rectangle rect = rectOnSensor;
            Rectangle thresholdingRect = new Rectangle(0, 0, 0, 0);

            // correct the input 'parameters' 
            if (
                (rect.Width == 0) || (rect.Height == 0) ||  // invalid size
                ((rectOnSensor.Width != ModelIRSensorSize.Width) || (rectOnSensor.Height != ModelIRSensorSize.Height)))
            {
                // unspecified and specified offset w/in model width
                var tempSensize2 = GetCameraInfo();
                rect = new Rectangle(new Point(0, 0), this.CameraInfo.IRSensorSize);
            }

            // Get the temperature in degrees C of every pixel in a range.
            float[,] tempMatrix = _imageTemperatureSource.GetTemperatureValuesCelsius(frameIndex, rect, Utilities.EBTShim.New(emissivity, backgroundTempCelsius, 1.0D));

            // Communicate back the desired temp units
            if (desiredTempUnits != TEMP_UNIT.CELSIUS)
            {
                // Each cell is converted from Celsius in place before the statistics run, so the
                // average, deviation and extremes are all in the requested units.
                for (int i1 = 0; i1 < tempMatrix.GetLength(0); i1++)
                {
                    for (int i2 = 0; i2 < tempMatrix.GetLength(1); i2++)
                    {
                        tempMatrix[i1, i2] = (float)(TemperatureMath.ConvertTemperatureUnits((double)(tempMatrix[i1, i2]), TEMP_UNIT.CELSIUS, desiredTempUnits));
                    }
                }
            }

            Utilities.Mathematics.StatisticsAccumulator sa = new Utilities.Mathematics.StatisticsAccumulator();

            double temp, min, max;
            int index;
            int w, h;

            min = double.MaxValue;
            max = double.MinValue;
            index = 0;
            w = tempMatrix.GetLength(0);
            h = tempMatrix.GetLength(1);
            // Cells are scanned row by row, so an index is y times the width plus x; with width
            // 320, a minimum at (5, 2) gives 645. Strict comparisons keep the first cell on ties.
            // The indices refer to the matrix before any rescaling.
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    temp = tempMatrix[x, y];
                    if (min > temp)
                    {
                        min = temp;
                        minTempArrayIndex = index;
                    }
                    if (max < temp)
                    {
                        max = temp;
                        maxTempArrayIndex = index;
                    }
                    sa.AppendValue(temp);
                    index++;
                }
            }
            average = sa.Average;
            stdDev = sa.StdDeviation;

            // If a rect was provided, rescale the temperature data to its size
            if ((rectOnSensor.Width != 0) || (rectOnSensor.Height != 0))
            {
                // Rescaling happens only when a rectangle was given and its size differs from the
                // measured matrix, using nearest-neighbour sampling.
                if ((rectOnSensor.Width != w) || (rectOnSensor.Height != h))
                {
                    tempMatrix = PixelUtilities.RescaleUsingNearestNeighbor<float>(tempMatrix, rectOnSensor.Width, rectOnSensor.Height);
                }
            }

            return (DisposableDataBlock.New(tempsInDoubles, tempMatrix));
        }

        public IDisposableDataBlock GetColorMapOfIRSensor3Ex
        (
            bool getPIPScaledData,
            Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius
        )
        {
            return GetColorMapOfIRSensor3Ex(DEFAULT_SINGLE_FRAME_INDEX, getPIPScaledData, rectOnSensor, emissivity, backgroundTempCelsius);
        }

        /// <summary>
        /// Get a color map from the energy values of an IR sensor(Width, Height).
        /// </summary>
        public IDisposableDataBlock GetColorMapOfIRSensor3Ex
        (
            [In] int frameIndex,
            bool getPIPScaledData,      // determines offset only - doesn't have any effect on detection of use of PIP mode
            Rectangle rectOnSensor,
            double emissivity,
            double backgroundTempCelsius
        )
        {
            // An empty rectangle means the whole model sensor. Energy values for the area are
            // computed with the given emissivity and background and a transmission fixed at 1.0,
            // then mapped to colours with the frame's colour map.
            Rectangle rect = rectOnSensor;

            if ((rect.Width == 0) || (rect.Height == 0))
            {
                rect = new Rectangle(new Point(0, 0), this.ModelIRSensorSize);
            }

            var colorMapper = _colorEngine.GetColorMap(frameIndex);
            var ebtInfo = Utilities.EBTShim.New(emissivity, backgroundTempCelsius, 1.0D);
            int xScale = 1, yScale = 0;
            int[,] energyGrid = _imageEnergySource.GetEnergyValues(frameIndex, rect, ebtInfo, out xScale, out yScale);
            return DisposableDataBlock.New(colorMapper.MapEnergyGrid(energyGrid));
        }
        #endregion
    }
}
