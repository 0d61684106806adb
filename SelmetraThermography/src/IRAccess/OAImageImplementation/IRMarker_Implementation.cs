using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Selmetra.Thermography.IRAccess.Interfaces;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.Utilities.Mathematics;
namespace Selmetra.Thermography.IRAccess.OAImageImplementation {
    /// <summary>
    /// Represents an IRMarker within an IR image.
    /// </summary>
    public class IRMarker_Implementation : IRMarker, IRMarker2, EmissivityBGTempTransmission {
        /// <summary>
        /// IR Supports Four Different types of markers at this time
        /// A point marker, for quick and tempoerary investigation.
        /// An ellipse marker, allowing temporary investigation of multiple pixels.
        /// A rectangle marker, allowing investigation of multiple pixels. These support display of Max, Min,
        ///     and Avg temperature lines.
        /// A line marker is a way to draw a trend in an IR image.
        /// </summary>
        IR_MARKER_TYPE _markerType = (IR_MARKER_TYPE)(-1);

        private IRImg _parent;

        /// <summary>
        /// Standard marker types are things that are expected to persist throughout the program's use.
        /// User Markers, on the other hand, may be temporary.
        /// </summary>
        bool _standardType;

        /// <summary>
        /// This is where the marker configuration object receives the protocol buffer data for the standard markers.
        /// </summary>
        USER_DEFINED_MARKER_WRAPPER _bufferData;

        ImageTemperatureSource _temperatureSource;

        MARKER_COMMON_CHARACTERISTICS _commonCharacteristics;

        ConfigData_Implementation _configData;

        public static IRMarker_Implementation New(IRImg parent, bool isStandardType, IR_MARKER_TYPE standardMarkerType, object srcData,
            ImageTemperatureSource temperatureSource) {
            IRMarker_Implementation ret = null;
            // Returns null for null source data or when nothing was loaded, though a failed
            // LoadFrom still returns the object.
            if (null != srcData) {
                ret = new IRMarker_Implementation();
                ret.LoadFrom(parent, isStandardType, standardMarkerType, srcData, temperatureSource);
            }
            return ret;
        }

        private bool LoadFrom(IRImg parent, bool isStandardType, IR_MARKER_TYPE standardMarkerType, object marker,
            ImageTemperatureSource temperatureSource) {
            bool ok = false;
            if (isStandardType) {
                _bufferData = new USER_DEFINED_MARKER_WRAPPER();
                switch (standardMarkerType) {
                    case IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN:
                    case IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX: {
                            _markerType = standardMarkerType;
                            _bufferData.markerRectangle = marker as USER_DEFINED_MARKER_RECTANGLE;
                            _commonCharacteristics = _bufferData.markerRectangle.characteristics;
                            ok = true;
                        }
                        break;
                    case IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN:
                    case IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX:
                    case IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED: {
                            _markerType = standardMarkerType;
                            _bufferData.markerPoint = marker as USER_DEFINED_MARKER_POINT;
                            _commonCharacteristics = _bufferData.markerPoint.characteristics;
                            ok = true;
                        }
                        break;
                    default:
                        break;
                }
            } else {
                if (null != marker) {
                    _markerType = (IR_MARKER_TYPE)(-1);

                    // Catch user-defined markers that were written with the new protobuf code
                    if (marker is USER_DEFINED_MARKER_WRAPPER) {
                        _bufferData = marker as USER_DEFINED_MARKER_WRAPPER;
                    } else {
                        _bufferData = new USER_DEFINED_MARKER_WRAPPER();
                        _bufferData.markerPoint = marker as USER_DEFINED_MARKER_POINT;
                        _bufferData.markerRectangle = marker as USER_DEFINED_MARKER_RECTANGLE;
                        _bufferData.markerEllipse = marker as USER_DEFINED_MARKER_POINT_ELLIPSE;
                        _bufferData.markerPolygon = marker as USER_DEFINED_MARKER_POINT_POLYGON;
                        _bufferData.markerLine = marker as USER_DEFINED_MARKER_POINT_LINE;
                    }
                    // The checks run in a fixed order and the last non-null shape wins, so a
                    // wrapper holding several shapes is typed as the latest one here.
                    if (null != _bufferData.markerPoint) {
                        _markerType = IR_MARKER_TYPE.MARKER_TYPE_POINT_USER;
                        _commonCharacteristics = _bufferData.markerPoint.characteristics;
                    }
                    if (null != _bufferData.markerRectangle) {
                        _markerType = IR_MARKER_TYPE.MARKER_TYPE_RECT_USER;
                        _commonCharacteristics = _bufferData.markerRectangle.characteristics;
                    }
                    if (null != _bufferData.markerEllipse) {
                        _markerType = IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER;
                        _commonCharacteristics = _bufferData.markerEllipse.characteristics;
                    }
                    if (null != _bufferData.markerLine) {
                        _markerType = IR_MARKER_TYPE.MARKER_TYPE_LINE_USER;
                        _commonCharacteristics = _bufferData.markerLine.characteristics;
                    }
                    if (null != _bufferData.markerPolygon) {
                        _markerType = IR_MARKER_TYPE.MARKER_TYPE_POLYGON_USER;
                        _commonCharacteristics = _bufferData.markerPolygon.characteristics;
                    }
                    // Fails when no known shape was found, leaving _parent unset.
                    ok = ((int)_markerType != -1);
                }
            }
            if (ok) {
                _parent = parent;
                _temperatureSource = temperatureSource;
                _standardType = isStandardType;
                if (_standardType) {
                    // Restores the caller's standard type, which replaces any user type inferred
                    // above.
                    _markerType = standardMarkerType;
                    // Standard markers always follow the image's emissivity and background, even
                    // if the stored data said otherwise.
                    _commonCharacteristics.useImageEBT = true;
                }
            }
            return ok;
        }

        public void PrepareForSerialization() {
            if (null != _configData) {
                // Copies the presentation settings into the shared characteristics so they are
                // written with the marker data.
                _commonCharacteristics.presentationSettingsXML = _configData.GetSerializedState();
            }
        }

        /// <summary>
        /// Retrieve the current internal state of the IRMarker.
        /// </summary>
        /// <returns>The internal state of the IRMarker.</returns>
        public object State {
            get {
                object ret = null;
                // Standard markers hand back their own shape object; user markers hand back the
                // whole wrapper.
                switch (_markerType) {
                    case IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN:
                    case IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX:
                        ret = _bufferData.markerRectangle;
                        break;

                    case IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN:
                    case IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX:
                    case IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED:
                        ret = _bufferData.markerPoint;
                        break;

                    default:
                        ret = _bufferData;
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        /// Determine the marker type.
        /// Provides access to the IR_MARKER_TYPE value assigned to the IRMarker.
        /// This property is read-only and the value is provided when the IRMarker object is created by the owning IRImage.
        /// </summary>
        /// <returns>The IRMarker type.</returns>
        public IR_MARKER_TYPE Type {
            get {
                return _markerType;
            }
        }

        /// <summary>
        /// Provides access to the IRImage assigned to the IRMarker.
        /// </summary>
        /// <returns>The IRImage owning the IRMarker.</returns>
        public IRImg IRImage {
            get {
                return _parent;
            }
        }

        /// <summary>
        /// Determine if the IRMarker is a designated as 'standard.' 
        /// There are a set of 'standard' marker types supported by IR that are expected to be persistently configured in an IR-presentation context.  Such standard-types of IRMarker are anticipated to survive distant transmission or accessiblity via another process.  Conversely, those IRMarker instances which are not standard-types are expected to survive only within the context of the IR image having those markers.  Those not-standard-type markers may possibly be persisted as image art work (things like selection boxes, etc.)
        /// </summary>
        /// <returns>If true, the marker is a pre-configured standard type marker and survives independent of the IR image</returns>
        public bool IsStandard {
            get {
                return _standardType;
            }
        }

        /// <summary>
        /// Determines whether the object holds connection to the Parent object (IRImg)
        /// </summary>
        public bool IsOrphan {
            get { return false; }
        }

        /// <summary>
        /// The marker's  name, possibly default or programmatically set.
        /// </summary>
        public string Name {
            get {
                return _commonCharacteristics.markerName;
            }
            set {
                _commonCharacteristics.markerName = value;
            }
        }

        /// <summary>
        /// Whether or not the marker is visible in the current display presentation.
        /// By default, markers are visible.
        /// </summary>
        public bool Visible {
            get {
                return _commonCharacteristics.markerEnabledFlag;
            }
            set {
                _commonCharacteristics.markerEnabledFlag = value;
            }
        }


        /// <summary>
        /// Retrieve the Emissivity factor (EM) set for the marker in the the [0.0 - 1.0] range.
        /// </summary>
        public double GetEmissivity() {
            // A stored emissivity of zero counts as unset, so the image's values are used; the
            // background temperature below follows the same emissivity test, not its own.
            if (_commonCharacteristics.useImageEBT || 0.0 == _commonCharacteristics.markerEmissivity) {
                return ((EmissivityBGTempTransmission)_parent).GetEmissivity();
            }
            return _commonCharacteristics.markerEmissivity;
        }

        /// <summary>
        /// Change the Emissivity factor (EM) set for the marker in the the [0.0 - 1.0] range.
        /// </summary>
        /// <param name="newEmissivity">The new [0.0 - 1.0] Emissivity factor of the object per the marker.</param>
        /// <returns>Returns the Emissivity value now set for the marker.</returns>
        public double SetEmissivity(double newEmissivity) {
            // Setting any marker-level value switches the marker off image-wide EBT for all
            // parameters at once; the background it reads now becomes its own.
            _commonCharacteristics.markerBackgroundTempC = (float)GetBackgroundTemp(TEMP_UNIT.CELSIUS);
            _commonCharacteristics.markerEmissivity = (float)GetEmissivity();
            _commonCharacteristics.useImageEBT = false;
            // The compare is done after the float cast, so a change smaller than float precision
            // does not clear the cache.
            if (_commonCharacteristics.markerEmissivity != (float)newEmissivity) {
                _commonCharacteristics.markerEmissivity = (float)newEmissivity;
                // A new emissivity invalidates every frame's cached stats, since all were computed
                // with the old value.
                _markerStats.ClearCachedStats(-1);
            }
            return _commonCharacteristics.markerEmissivity;
        }

        /// <summary>
        /// Retrieve the Background Temperature (BGTEMP) of the object per the marker in the requested units.
        /// BGTemp is what the object assumes the heat was reflected off of, so that that heat can be subtracted from the heat discharged by the object.
        /// </summary>
        public double GetBackgroundTemp([In] TEMP_UNIT desiredTempUnits) {
            // Falls back on the image's background temperature whenever emissivity is unset, even
            // if a marker background was stored.
            if (_commonCharacteristics.useImageEBT || 0.0 == _commonCharacteristics.markerEmissivity) {
                return ((EmissivityBGTempTransmission)_parent).GetBackgroundTemp(desiredTempUnits);
            }
            return TemperatureMath.ConvertTemperatureUnits(_commonCharacteristics.markerBackgroundTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        /// <summary>
        /// Change the Background Temperature(BGTEMP) of the object per the marker.
        /// BGTemp is what the object assumes the heat was reflected off of, so that that heat can be subtracted from the heat discharged by the object.
        /// </summary>
        /// <param name="newBgTemp">The new Background Temperature of the object per the marker.</param>
        /// <param name="newBgTempUnits">The [TEMP_UNIT] to be used when interpreting the value the user has supplied.</param>
        /// <returns>The Background Temperature now set, in the indicated newBgTempUnits units.</returns>
        public double SetBackgroundTemp([In] double newBgTemp, [In] TEMP_UNIT newBgTempUnits) {
            // The emissivity it reads now becomes its own, as in SetEmissivity.
            _commonCharacteristics.markerBackgroundTempC = (float)GetBackgroundTemp(TEMP_UNIT.CELSIUS);
            _commonCharacteristics.markerEmissivity = (float)GetEmissivity();
            _commonCharacteristics.useImageEBT = false;
            // The marker stores its background in Celsius.
            float newBgTempC = (float)TemperatureMath.ConvertTemperatureUnits(newBgTemp, newBgTempUnits, TEMP_UNIT.CELSIUS);
            if (_commonCharacteristics.markerBackgroundTempC != newBgTempC) {
                _commonCharacteristics.markerBackgroundTempC = newBgTempC;
                // All frames are invalidated because each cached result used the old background
                // temperature.
                _markerStats.ClearCachedStats(-1);
            }
            // Convert the Celsius result to the caller's requested units...
            return TemperatureMath.ConvertTemperatureUnits(_commonCharacteristics.markerBackgroundTempC, TEMP_UNIT.CELSIUS, newBgTempUnits);
        }


        /// <summary>
        /// Return the geometric extents in IR Sensor Pixel Space of the marker.
        /// </summary>
        /// <returns>Rectangle indicating the geometric extents of the marker.</returns>
        [Obsolete("SensorLocation is deprecated because it doesn't account for IR data files with multiple frames. Use GetSensorLocation() instead.")]
        public Rectangle SensorLocation {
            get {
                return GetSensorLocation(0);
            }
            set {
                // this is just a placeholder. no one calls this since we can't set via this deprecated member function
                // to set it, use SetSensorLocation
            }
        }

        public Rectangle GetSensorLocation(int frameIndex) {
            Rectangle ret = Rectangle.Empty;
            switch (_markerType) {
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED:
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN:
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX:
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_USER:
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_USER:
                case IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER:
                    ret = GetPointRectEllipseCoordinates(frameIndex, true);
                    break;

                case IR_MARKER_TYPE.MARKER_TYPE_LINE_USER: {
                        Point startPoint, endPoint;
                        GetLineCoordinates(true, out startPoint, out endPoint);
                        // The rectangle width and height may be negative when the line runs left
                        // or up.
                        ret = new Rectangle(startPoint.X, startPoint.Y, endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
                    }
                    break;

                case IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX:
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN:
                    ret = GetBoundingBox(frameIndex);
                    break;

                // Polygon markers report an empty rectangle here; their extents come from
                // GetBoundingBox.
                case IR_MARKER_TYPE.MARKER_TYPE_POLYGON_USER:
                    break;
            }
            return ret;
        }

        public void SetSensorLocation(int frameIndex, Rectangle newSensorLocation) {
            // Deliberate NOP since this object's GEOMETRY is what defines the marker's location...
        }

        /// <summary>
        /// Return the geometric extents in Image Bitmap Pixel Space of the marker.
        /// </summary>
        /// <returns>Rectangle indicating the geometric extents of the marker.</returns>
        [DispId(11)]
        public Rectangle GetLocationOnIRImageBitmap() {
            return new Rectangle(-1, -1, -1, -1);
        }

        public Rectangle GetLocationOnIRImageBitmap(int frameIndex) {
            return new Rectangle(-1, -1, -1, -1);
        }

        /// <summary>
        /// Set the geometric extents in Image Bitmap Pixel Space of the marker.
        /// </summary>
        /// <returns>Always false; the location cannot be set this way.</returns>
        public bool SetLocationOnIRImageBitmap([In] Rectangle IRImgBitmapLocation) {
            return false;
        }

        /// <summary>
        /// Whether or not the marker is owned by an allocated annotation.
        /// If the IRMarker is attacted to an allocated Annotation, 
        /// annotation-specific processing must be carried out when the Annotation is removed from the IR image.
        /// </summary>
        [DispId(17)]
        public bool IsAnnotated {
            get {
                return false;
            }
        }

        /// <summary>
        /// Retrieve any annotations which might be attachted to this Marker.
        /// </summary>
        /// <returns>The Annotations if any (null if none).</returns>
        [DispId(18)]
        public IRAnnotationsBlock Annotations {
            get {
                return null;
            }
        }

        /// <summary>
        /// Retrieve the config data container.
        /// </summary>
        /// <returns>The config data container.</returns>
        [DispId(19)]
        public IConfigDataContainer ConfigData {
            get {
                // Created on first use from the stored XML so unused markers pay no parse cost.
                if (null == _configData) {
                    _configData = ConfigData_Implementation.New(_commonCharacteristics.presentationSettingsXML);
                }
                return _configData;
            }
        }

        /// <summary>
        /// Set the coordinates of the point-OR-rectangle/ellipse marker.
        /// </summary>
        /// <param name="irSensorCoordinates">If true the coordinates are expressed in terms of the IR sensor pixel space, else they are expressed in terms of the IR image bitmap pixel space.</param>
        /// <param name="markerBoundary">Rectangle containing the mark's 'bounding box'. For the point-marker type, the mark's width and height should be zero which is why a Rectangle instead of a Point are used.</param>
        public bool SetPointRectEllipseCoordinates(bool irSensorCoordinates, Rectangle markerBoundary) {
            // DO NO  ADJUST THE RECTANGLE TO ENCOMPASS THE IR "PIXELS" RATHER THAN JUST THEIR INTERSECTION POINTS. 
            // THIS AUTOMATIC COMPENSATION HAPPENS LATER WHEN WE MAP THE COORDINATES FROM SENSOR SPACE TO BITMAP SPACE.
            // IF YOU START ADDING ONE HERE TO COMPENSATE FOR USING INTERSECTION VERSUS INSIDES HERE
            // WE WILL START HAVING TO MAKE THOSE THERMAL2BMP CONVERSION FUNCTIONS SMARTER THAT THEY ARE TODAY,
            // THIS IS NOT DESIRED...

            // Handle type-specific processing of the coordinate data.
            if (null != _bufferData.markerPoint) {
                // Point markers keep only the upper-left corner; any width and height passed in
                // are ignored.
                PointStructure psPointMarkerCoordinates = _bufferData.markerPoint.markerPixelIndex;
                psPointMarkerCoordinates.X = markerBoundary.Left;
                psPointMarkerCoordinates.Y = markerBoundary.Top;
                // Every geometry change clears all frames' stats and the cached raster.
                ClearMarkerStatisticsCache(-1);
                return true;
            }
            // Corners are made canonical first so UL is always the top-left and LR the
            // bottom-right.
            markerBoundary = GeometryHelpers.MakeCanonical(markerBoundary);
            if (null != _bufferData.markerRectangle) {
                _bufferData.markerRectangle.markerPixelIndexUL.X = markerBoundary.Left;
                _bufferData.markerRectangle.markerPixelIndexUL.Y = markerBoundary.Top;

                _bufferData.markerRectangle.markerPixelIndexLR.X = markerBoundary.Right;
                _bufferData.markerRectangle.markerPixelIndexLR.Y = markerBoundary.Bottom;
                ClearMarkerStatisticsCache(-1);
                return true;
            }
            if (null != _bufferData.markerEllipse) {
                _bufferData.markerEllipse.markerPixelIndexUL.X = markerBoundary.Left;
                _bufferData.markerEllipse.markerPixelIndexUL.Y = markerBoundary.Top;

                _bufferData.markerEllipse.markerPixelIndexLR.X = markerBoundary.Right;
                _bufferData.markerEllipse.markerPixelIndexLR.Y = markerBoundary.Bottom;
                ClearMarkerStatisticsCache(-1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retrieve the coordinates of the point-OR-rectangle/ellipse  marker.
        /// </summary>
        /// <param name="irSensorCoordinates">If true the coordinates are expressed in terms of the IR thermal sensor pixel space,
        /// else they are expressed in terms of the IR image bitmap pixel space.</param>
        /// <param name="frameIndex">The zero-based index of the frame within the IR sequence.</param>
        /// <returns>Rectangle containing the mark's 'bounding box'. For the point marker type, the mark's width and height will be one.</returns>
        public Rectangle GetPointRectEllipseCoordinates(int frameIndex, bool irSensorCoordinates) {
            Rectangle[] mappedRects = null;
            // Handle type-specific processing of the coordinate data for point markers
            if (null != _bufferData.markerPoint) {
                PointStructure psPointMarkerCoords = _bufferData.markerPoint.markerPixelIndex;
                mappedRects = new Rectangle[1];
                // Points report a 1x1 box while rectangles and ellipses use corner differences, so
                // a 3-wide rectangle box from x=2 to x=5 has width 3.
                mappedRects[0] = new Rectangle(psPointMarkerCoords.X, psPointMarkerCoords.Y, 1, 1);

            } else if (null != _bufferData.markerRectangle) {
                // Handle type-specific processing of the coordinate data for Rect markers
                PointStructure psRectMarkerCoordsUL = _bufferData.markerRectangle.markerPixelIndexUL;
                PointStructure psRectMarkerCoordsLR = _bufferData.markerRectangle.markerPixelIndexLR;
                mappedRects = new Rectangle[1];
                mappedRects[0] = new Rectangle(psRectMarkerCoordsUL.X, psRectMarkerCoordsUL.Y, psRectMarkerCoordsLR.X - psRectMarkerCoordsUL.X, psRectMarkerCoordsLR.Y - psRectMarkerCoordsUL.Y);

            } else if (null != _bufferData.markerEllipse) {
                // Handle type-specific processing of the coordinate data for Ellipse markers
                PointStructure psEllipseCorner1 = _bufferData.markerEllipse.markerPixelIndexUL;
                PointStructure psEllipseCorner2 = _bufferData.markerEllipse.markerPixelIndexLR;
                mappedRects = new Rectangle[1];
                mappedRects[0] = new Rectangle(psEllipseCorner1.X, psEllipseCorner1.Y, psEllipseCorner2.X - psEllipseCorner1.X, psEllipseCorner2.Y - psEllipseCorner1.Y);
            }
            // Skipped when the marker has no point, rectangle or ellipse shape, because mappedRects
            // is still null.
            if (null != mappedRects) {
                mappedRects[0] = GeometryHelpers.MakeCanonical(mappedRects[0]);
            }

            // If the user has requested the IRBitmap pixel space rather than the (default) IR Sensor pixel space then squeeze the rect
            // through IRAccess's coordinate space conversion.
            if (!irSensorCoordinates && null != mappedRects && (null != (object)_parent)) {
                _parent.MapIRSensorRects2IRBitmapRects(ref mappedRects, _parent.FractionalZoom, ((IRImageRenderingInfo)_parent).PIPMode);
            }
            if (null != mappedRects) {
                return mappedRects[0];
            }
            return new Rectangle(-1, -1, -1, -1);
        }

        /// <summary>
        /// Set the coordinates of the marker.
        /// </summary>
        public bool SetLineCoordinates(bool irSensorCoordinates, Point starPoint, Point endPoint) {
            // IR sensor pixel space is specified as intersections-of-the-grid, rather than inside of the grid squares. 
            // Conversion of the data from intersection space to pixel space is done later during conversion to indicate the marker to the renderer code (Thermal2BitmapCoordinateTranslator).
            _bufferData.markerLine.markerPixelIndexStart.X = starPoint.X;
            _bufferData.markerLine.markerPixelIndexStart.Y = starPoint.Y;
            _bufferData.markerLine.markerPixelIndexFinish.X = endPoint.X;
            _bufferData.markerLine.markerPixelIndexFinish.Y = endPoint.Y;
            ClearMarkerStatisticsCache(-1);
            return true;
        }

        /// <summary>
        /// Retrieve the coordinates of the marker.
        /// </summary>
        /// <param name="irSensorCoordinates">If true the coordinates are expressed in terms of the IR sensor pixel space, else they are expressed in terms of the IR image bitmap pixel space.</param>
        /// <param name="startPoint">The line segment's start point.</param>
        /// <param name="endPoint">The line segment's finish point.</param>
        public void GetLineCoordinates(bool irSensorCoordinates, out Point startPoint, out Point endPoint) {
            PointStructure psLineMarkerCoordsStart = _bufferData.markerLine.markerPixelIndexStart;
            PointStructure psLineMarkerCoordsEnd = _bufferData.markerLine.markerPixelIndexFinish;
            Rectangle[] mappedRects = new Rectangle[1];
            // Packing the line into a rectangle lets the shared rectangle mapper convert both end
            // points at once.
            mappedRects[0] = new Rectangle(psLineMarkerCoordsStart.X, psLineMarkerCoordsStart.Y, psLineMarkerCoordsEnd.X - psLineMarkerCoordsStart.X, psLineMarkerCoordsEnd.Y - psLineMarkerCoordsStart.Y);
            if (!irSensorCoordinates) {
                _parent.MapIRSensorRects2IRBitmapRects(ref mappedRects, _parent.FractionalZoom, ((IRImageRenderingInfo)_parent).PIPMode);
            }
            startPoint = new Point(mappedRects[0].Left, mappedRects[0].Top);
            endPoint = new Point(mappedRects[0].Right, mappedRects[0].Bottom);
        }

        /// <summary>
        /// Retrieve the sensor coordinates of all of the points in the marker.
        /// </summary>
        public virtual IEnumerable<Point> GetAllSensorPoints() {
            List<Point> allPts = new List<Point>();
            int[] rasterLine;
            // Always rasterizes frame 0.
            IRasterizedIRMarkerIterator iter = GetMarkerRaster(0);
            if (null != iter) {
                bool done = false;
                int lineY = 0;
                rasterLine = iter.GetFirstRasterLine(out lineY);
                while (!done) {
                    // Every x value on a raster line becomes one point at that line's y.
                    for (int i = 0; i < rasterLine.Length; ++i) {
                        allPts.Add(new Point(rasterLine[i], lineY));
                    }

                    done = !iter.MoveNext();
                    rasterLine = iter.GetNextRasterLine(out lineY);
                    if (null == rasterLine) {
                        done = true;
                    }
                }
            }
            return allPts;
        }

        /// <summary>
        /// Set the coordinates of the polygon marker.
        /// </summary>
        public bool SetPolygonCoordinates(bool irSensorCoordinates, Point[] polygonPoints) {
            // An empty array is rejected and the stored polygon is left unchanged.
            if (0 < polygonPoints.Length) {
                // Existing points are cleared first so the new list replaces rather than extends
                // the polygon.
                _bufferData.markerPolygon.markerPixelXIndices.RemoveRange(0, _bufferData.markerPolygon.markerPixelXIndices.Count);
                for (int i = 0; i < (int)polygonPoints.Length; ++i) {
                    PointStructure mps = new PointStructure();
                    mps.X = polygonPoints[i].X;
                    mps.Y = polygonPoints[i].Y;
                    _bufferData.markerPolygon.markerPixelXIndices.Add(mps);
                }
                ClearMarkerStatisticsCache(-1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retrieve the coordinates of the polygon marker.
        /// </summary>
        /// <param name="irSensorCoordinates">If true the coordinates are expressed in terms of the IR sensor pixel space, else they are expressed in terms of the IR image pixel space.</param>
        public Point[] GetPolygonCoordinates(bool irSensorCoordinates) {
            // Coordinates are returned as stored in sensor space; the flag does not change them.
            Point[] pts = new Point[_bufferData.markerPolygon.markerPixelXIndices.Count];
            for (int i = 0; i < pts.Length; ++i) {
                PointStructure psXCoord2 = _bufferData.markerPolygon.markerPixelXIndices[i];
                pts[i] = new Point(psXCoord2.X, psXCoord2.Y);
            }
            return pts;
        }

        public float GetTransmissionCorrectionCoefficient() {
            return ((EmissivityBGTempTransmission)_parent).GetTransmissionCorrectionCoefficient();
        }

        public float SetTransmissionCorrectionCoefficient(float transmissionCorrectionCoeff) {
            return ((EmissivityBGTempTransmission)_parent).SetTransmissionCorrectionCoefficient(transmissionCorrectionCoeff);
        }

        public double GetTemperatureValueUnderDifferentAssumptions(double temperatureC, double origEmiss, double origBGTemp, double origTransmission, double newEmiss, double newBGTemp, double newTransmission) {
            return -274.15;
        }

        public double ConvertSensorValue2TempC(int frameIndex, float sensorValue, float em, float bgTempC, float transmissionCoeff) {
            return -274.15;
        }

        public double ConvertTempC2SensorValue(int frameIndex, float tempC, float em, float bgTempC, float transmissionCoeff) {
            return -274.15;
        }

        public IRasterizedIRMarkerIterator GetMarkerRaster(int frameIndex) {
            System.Drawing.Size ss;
            return GetMarkerRaster(frameIndex, out ss);
        }

        public IRasterizedIRMarkerIterator GetMarkerRaster(int frameIndex, out System.Drawing.Size sensorSize) {
            sensorSize = new Size(-1, -1);
            RasterizedIRMarkerIterator_Implementation ret = null;
            switch (_markerType) {
                case IR_MARKER_TYPE.MARKER_TYPE_POLYGON_USER:
                    ret = GetRasterizedPolygonMarkerCoordinates(out sensorSize);
                    break;

                case IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER:
                    ret = GetRasterizedEllipseMarkerCoordinates(out sensorSize);
                    break;

                case IR_MARKER_TYPE.MARKER_TYPE_LINE_USER:
                    ret = GetRasterizedLineMarkerCoordinates(out sensorSize);
                    break;

                default:
                    ret = GetRasterizedPointOrRectMarkerCoordinates(frameIndex, out sensorSize);
                    break;
            }
            if (null != ret) {
                return ret;
            }
            return null;
        }

        private bool GetSensorSize(int frameIndex, out System.Drawing.Size sensorSize) {
            sensorSize = ((IRImageRenderingInfo)_parent).CameraInfo.IRSensorSize;
            return true;
        }


        private RasterizedIRMarkerIterator_Implementation GetRasterizedPointOrRectMarkerCoordinates(int frameIndex, out System.Drawing.Size sensorSize) {
            RasterizedIRMarkerIterator_Implementation ret = new RasterizedIRMarkerIterator_Implementation();

            Rectangle rect = GetPointRectEllipseCoordinates(frameIndex, true);
            // The raster takes the box's corners as covered pixels, so a point's 1x1 box shrinks
            // to its one pixel.
            if (null != _bufferData.markerPoint) {
                rect.Size = Size.Empty;
            }
            sensorSize = ((IRImageRenderingInfo)_parent).CameraInfo.IRSensorSize;
            // Intersecting with a box one pixel smaller than the sensor keeps indexes within
            // 0..size-1.
            rect.Intersect(new Rectangle(0, 0, sensorSize.Width - 1, sensorSize.Height - 1));
            ret.Init(rect);
            return ret;
        }


        private RasterizedIRMarkerIterator_Implementation GetRasterizedLineMarkerCoordinates(out System.Drawing.Size sensorSize) {
            RasterizedIRMarkerIterator_Implementation ret = new RasterizedIRMarkerIterator_Implementation();

            sensorSize = ((IRImageRenderingInfo)_parent).CameraInfo.IRSensorSize;
            Point startPoint, endPoint;
            GetLineCoordinates(true, out startPoint, out endPoint);

            // Lines, ellipses and polygons are drawn white on black at sensor size, and the white
            // pixels form the raster.
            Bitmap bmp = new Bitmap(sensorSize.Width, sensorSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = Graphics.FromImage(bmp)) {
                g.FillRectangle(System.Drawing.Brushes.Black, new System.Drawing.Rectangle(new Point(0, 0), sensorSize));
                g.DrawLine(System.Drawing.Pens.White, startPoint, endPoint);
            }
            ret.Init(bmp, System.Drawing.Color.White.ToArgb());
            return ret;
        }


        private RasterizedIRMarkerIterator_Implementation GetRasterizedEllipseMarkerCoordinates(out System.Drawing.Size sensorSize) {
            RasterizedIRMarkerIterator_Implementation ret = new RasterizedIRMarkerIterator_Implementation();

            sensorSize = ((IRImageRenderingInfo)_parent).CameraInfo.IRSensorSize;
            // Ellipses always take frame 0 geometry.
            Rectangle rect = GetPointRectEllipseCoordinates(0, true);

            GraphicsPath ellipsePath = new GraphicsPath();
            ellipsePath.AddEllipse(rect);

            Bitmap bmp = new Bitmap(sensorSize.Width, sensorSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = Graphics.FromImage(bmp)) {
                g.FillRectangle(System.Drawing.Brushes.Black, new System.Drawing.Rectangle(new Point(0, 0), sensorSize));
                g.DrawPath(System.Drawing.Pens.White, ellipsePath);
                // Drawing the outline before filling keeps the border pixels that a fill alone can
                // leave out.
                g.FillPath(Brushes.White, ellipsePath);
            }
            ret.Init(bmp, System.Drawing.Color.White.ToArgb());
            return ret;
        }


        private RasterizedIRMarkerIterator_Implementation GetRasterizedPolygonMarkerCoordinates(out System.Drawing.Size sensorSize) {
            RasterizedIRMarkerIterator_Implementation ret = new RasterizedIRMarkerIterator_Implementation();

            sensorSize = ((IRImageRenderingInfo)_parent).CameraInfo.IRSensorSize;
            Point[] polyPointsIRSensor = GetPolygonCoordinates(true);

            GraphicsPath polyPath = new GraphicsPath();
            polyPath.AddPolygon(polyPointsIRSensor);

            Bitmap bmp = new Bitmap(sensorSize.Width, sensorSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = Graphics.FromImage(bmp)) {
                g.FillRectangle(System.Drawing.Brushes.Black, new System.Drawing.Rectangle(new Point(0, 0), sensorSize));
                g.DrawPath(System.Drawing.Pens.White, polyPath);
                g.FillPath(Brushes.White, polyPath);
            }
            ret.Init(bmp, System.Drawing.Color.White.ToArgb());
            return ret;
        }

        #region Temperature calculations and queries
        /// <summary>
        /// Retrieve the minimum temperature from within the marker.
        /// </summary>
        [DispId(14)]
        public double GetMinTemp([In] TEMP_UNIT desiredTempUnits) {
            return GetMinTemp(0, desiredTempUnits);
        }

        public double GetMinTemp(int frameIndex, [In] TEMP_UNIT desiredTempUnits) {
            // Each stat getter recomputes its frame on demand only when no valid entry is cached.
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            double minTempC = _markerStats.Stat_MinTempC(frameIndex);

            // Convert the Celsius result to the caller's requested desiredTempUnits...
            return TemperatureMath.ConvertTemperatureUnits(minTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        public bool ClearMarkerStatisticsCache(int frameIndex) {
            if (null != _markerStats) {
                _markerStats.ClearCachedStats(frameIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retrieve the maximum temperature from within the marker.
        /// </summary>
        [DispId(15)]
        public double GetMaxTemp([In] TEMP_UNIT desiredTempUnits) {
            return GetMaxTemp(0, desiredTempUnits);
        }

        public double GetMaxTemp(int frameIndex, [In] TEMP_UNIT desiredTempUnits) {
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            double maxTempC = _markerStats.Stat_MaxTempC(frameIndex);

            // Convert the Celsius result to the caller's requested desiredTempUnits...
            return TemperatureMath.ConvertTemperatureUnits(maxTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        /// <summary>
        /// Retrieve the average temperature from within the marker.
        /// </summary>
        [DispId(16)]
        public double GetAvgTemp([In] TEMP_UNIT desiredTempUnits) {
            return GetAvgTemp(0, desiredTempUnits);
        }

        public double GetAvgTemp(int frameIndex, [In] TEMP_UNIT desiredTempUnits) {
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            double avgTempC = _markerStats.Stat_AvgTempC(frameIndex);

            // Convert the Celsius result to the caller's requested desiredTempUnits...
            return TemperatureMath.ConvertTemperatureUnits(avgTempC, TEMP_UNIT.CELSIUS, desiredTempUnits);
        }

        protected Rectangle GetBoundingBox(int frameIndex) {
            Rectangle boundingRect = Rectangle.Empty;
            switch (_markerType) {
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN:
                    if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                        RecomputeStatistics(frameIndex);
                    }
                    Point minTempLocation = _markerStats.Stat_MinTempLocation(frameIndex);
                    boundingRect = new Rectangle(minTempLocation, new Size(1, 1));
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX:
                    if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                        RecomputeStatistics(frameIndex);
                    }
                    Point maxTempLocation = _markerStats.Stat_MaxTempLocation(frameIndex);
                    boundingRect = new Rectangle(maxTempLocation, new Size(1, 1));
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_UNDEFINED:
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_MIN:
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX:
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_USER:
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_USER:
                case IR_MARKER_TYPE.MARKER_TYPE_ELLIPSE_USER:
                    boundingRect = GetPointRectEllipseCoordinates(frameIndex, true);
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_LINE_USER:
                    Point startPoint = Point.Empty, endPoint = Point.Empty;
                    GetLineCoordinates(true, out startPoint, out endPoint);
                    boundingRect = new Rectangle(startPoint, new Size(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y));
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_POLYGON_USER: {
                        Point[] polyKeyPoints = GetPolygonCoordinates(true);
                        int top, left;
                        // Start values of 10000 and -1 let the first point set both bounds; an
                        // empty polygon gives a box at (10000,10000) with width and height -10001.
                        top = left = 10000;
                        int right, bottom;
                        right = bottom = -1;
                        foreach (Point pt in polyKeyPoints) {
                            left = Math.Min(left, pt.X);
                            right = Math.Max(right, pt.X);
                            top = Math.Min(top, pt.Y);
                            bottom = Math.Max(bottom, pt.Y);
                        }
                        boundingRect = new Rectangle(left, top, right - left, bottom - top);
                    }
                    break;
            }
            // Negative widths or heights are flipped so the rectangle always starts at its
            // top-left; width -3 at x=5 becomes x=2, width 3.
            if (boundingRect.Width < 0) {
                boundingRect.X -= Math.Abs(boundingRect.Width);
                boundingRect.Width = -boundingRect.Width;
            }
            if (boundingRect.Height < 0) {
                boundingRect.Y -= Math.Abs(boundingRect.Height);
                boundingRect.Height = -boundingRect.Height;
            }
            return boundingRect;
        }

        /// <summary>
        /// Recompute the maximum/minumin/average/stddev temperature data from within/at the marker.
        /// </summary>
        protected bool RecomputeStatistics_StandardMarker(int frameIndex, out double avgTempC, out double minTempC, out double maxTempC, out double stdDeviationK, out int pixelCount, out Point maxTempLocation, out Point minTempLocation) {
            avgTempC = 0.0;
            // Start values of 10000 and -274.15 sit outside any real reading so the first pixel
            // always replaces both.
            minTempC = 10000.0;
            maxTempC = -274.15;
            stdDeviationK = 0.0;
            pixelCount = 0;
            maxTempLocation = new Point(-1, -1);
            minTempLocation = new Point(-1, -1);

            // Standard markers scan the full frame using the image's own emissivity and background
            // settings, not the marker's.
            float[,] temperatureValuesC = _temperatureSource.GetTemperatureValuesCelsius(frameIndex, false, ((IRImageRenderingInfo)_parent).EBT);
            if (null == temperatureValuesC) {
                return false;
            }
            // The array is indexed [x, y], so dimension 0 is the width and dimension 1 the height.
            Rectangle bbox = new Rectangle(0, 0, temperatureValuesC.GetLength(0), temperatureValuesC.GetLength(1));
            StatisticsAccumulator sa = StatisticsAccumulator.GetEmpty();
            for (int y = 0; y < bbox.Height; ++y) {
                for (int x = 0; x < bbox.Width; ++x) {
                    // Temperatures are in Celsius despite the K suffix on the array name.
                    double tempTempC = temperatureValuesC[x, y];
                    if (tempTempC < minTempC) {
                        minTempC = tempTempC;
                        minTempLocation.X = x;
                        minTempLocation.Y = y;
                    }
                    if (tempTempC > maxTempC) {
                        maxTempC = tempTempC;
                        maxTempLocation.X = x;
                        maxTempLocation.Y = y;
                    }
                    sa.AppendValue(tempTempC);
                }
            }
            pixelCount = sa.SampleCount;

            // Business rule: If there were no pixels inside the rect then there is nothing worth reporting
            if (pixelCount == 0) {
                // The -274.15 value is also the cache's "no data" value, so callers cannot tell an
                // empty marker from a missing cache entry.
                avgTempC = -274.15;
            } else {
                avgTempC = sa.Average;
            }
            stdDeviationK = sa.StdDeviation;

            // Point min/max markers are moved onto the hottest or coldest sensor pixel just found,
            // and their stats collapse to that one pixel's value.
            switch (_markerType) {
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN:
                    Rectangle alteredBoundsPoint = new Rectangle(minTempLocation, new Size(1, 1));
                    // This call clears the whole stats cache before RecomputeStatistics stores the
                    // new entry, so the order of those two steps must stay as it is.
                    this.SetPointRectEllipseCoordinates(true, alteredBoundsPoint);
                    avgTempC = maxTempC = minTempC;
                    pixelCount = 1;
                    stdDeviationK = 0.0;
                    break;
                case IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX:
                    Rectangle alteredBoundsPoint2 = new Rectangle(maxTempLocation, new Size(1, 1));
                    this.SetPointRectEllipseCoordinates(true,alteredBoundsPoint2);
                    avgTempC = minTempC = maxTempC;
                    pixelCount = 1;
                    stdDeviationK = 0.0;
                    break;
                // RECT_MAX spans the whole sensor, so its geometry is reset to the full
                // temperature array size on every recompute.
                case IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX:
                    // the marker is the full size of the image sensor
                    this.SetPointRectEllipseCoordinates(true, bbox); // setting the bounding box to be the size of the entire image
                    break;
            }
            return true;
        }

        protected bool RecomputeStatistics_General(int frameIndex, out double avgTempC, out double minTempC, out double maxTempC, out double stdDeviationK, out int pixelCount, out Point maxTempLocation, out Point minTempLocation, ref IRasterizedIRMarkerIterator rasterizedIterator) {
            // NOTE: All temperature values until late in the function body are in Celsius...
            // A marker with no pixel on the sensor has nothing worth reporting, as below.
            avgTempC = -274.15;
            minTempC = 10000.0;
            maxTempC = -274.15;
            stdDeviationK = 0.0;
            pixelCount = 0;
            maxTempLocation = new Point(-1, -1);
            minTempLocation = new Point(-1, -1);

            StatisticsAccumulator sa = StatisticsAccumulator.GetEmpty();
            System.Drawing.Size sensorSize = new Size(0, 0);
            IRasterizedIRMarkerIterator iter = rasterizedIterator;
            Rectangle markerBoundingBox = GetBoundingBox(frameIndex);
            GetSensorSize(frameIndex, out sensorSize);
            if (null != iter) {
                Rectangle iterOverlap = iter.IRSensorAreaOverlap;
                // A cached raster is reused only while its overlap still lies inside the current
                // bounding box; a moved or shrunk marker forces a fresh rasterization.
                if (!markerBoundingBox.Contains(iterOverlap)) {
                    iter = null;
                }
            }
            if (null == iter) {
                iter = GetMarkerRaster(frameIndex, out sensorSize);
            }
            if (null != iter && iter.RasterLineCount > 0) {
                // The stored extents count grid intersections, so one is added to turn a max index
                // into a length; for corners (2,3) and (5,7) the box grows from 3x4 to 4x5 pixels.
                ++markerBoundingBox.Width; // Increment one pixel more than rightmost pixel such that this is a tempmarker length rather than a max pixel index
                ++markerBoundingBox.Height; // Increment one pixel more than bottomMost pixel such that this is a tempmarker length rather than a max pixel index
                // Cut to the sensor: a box of the sensor's size or larger would fetch the whole frame,
                // or a rescaled one, instead of the pixels under it.
                markerBoundingBox.Intersect(new Rectangle(0, 0, sensorSize.Width, sensorSize.Height));
                Point bboxUpperLeftCorner = new Point(markerBoundingBox.Left, markerBoundingBox.Top);
                // The temperature block is indexed relative to this corner, so it is clamped into
                // the sensor just as the block fetched for the box is assumed to start inside it.
                bboxUpperLeftCorner = GeometryHelpers.MakeSurePointIsWithinRect(bboxUpperLeftCorner, new Rectangle(0, 0, sensorSize.Width, sensorSize.Height));
                EmissivityBGTempTransmission sourceForParameters = this;
                if (_commonCharacteristics.useImageEBT) {
                    sourceForParameters = _parent;
                }
                float[,] temperatureValuesC = _temperatureSource.GetTemperatureValuesCelsius(frameIndex, markerBoundingBox, sourceForParameters);
                int currentLineNumber;

                int[] rasterLine = iter.GetFirstRasterLine(out currentLineNumber);
                bool done = (null == rasterLine);
                // A null temperature block ends the loop at once, leaving the count at zero and
                // the average at -274.15, yet the method still reports true.
                while (!done && null != temperatureValuesC) {
                    double currentSensorValue;
                    for (int rasterLineIndex = 0; rasterLineIndex < rasterLine.Length; ++rasterLineIndex) {
                        int currentXCoordinate = rasterLine[rasterLineIndex];
                        // Any failing lookup for a pixel drops only that pixel from the
                        // statistics; the remaining pixels are still accumulated.
                        try {
                            // Raster pixels outside the grown bounding box are skipped so the
                            // relative indexes below stay within the fetched temperature block.
                            if (!markerBoundingBox.Contains(currentXCoordinate, currentLineNumber)) {
                                continue;
                            }

                            int relativeIndexX = currentXCoordinate - bboxUpperLeftCorner.X;
                            int relativeIndexY = currentLineNumber - bboxUpperLeftCorner.Y;
                            currentSensorValue = temperatureValuesC[relativeIndexX, relativeIndexY];

                            if (currentSensorValue < minTempC) {
                                minTempC = currentSensorValue;
                                minTempLocation.X = currentXCoordinate;
                                minTempLocation.Y = currentLineNumber;
                            }
                            if (currentSensorValue > maxTempC) {
                                maxTempC = currentSensorValue;
                                maxTempLocation.X = currentXCoordinate;
                                maxTempLocation.Y = currentLineNumber;
                            }
                            sa.AppendValue(currentSensorValue);
                        } catch (Exception) {
                        }
                    }
                    // MoveNext is checked before fetching the next line; the loop also ends when
                    // the next line is null through the checks above only on the first line, so
                    // the iterator must return false on its last line.
                    done = !iter.MoveNext();
                    rasterLine = iter.GetNextRasterLine(out currentLineNumber);
                }

                pixelCount = sa.SampleCount;
                // Business rule: If there were no pixels inside the rect then there is nothing worth reporting
                if (pixelCount == 0) {
                    avgTempC = -274.15;
                } else {
                    avgTempC = sa.Average;
                }
                stdDeviationK = sa.StdDeviation;
                rasterizedIterator = iter;
                return true;
            }
            return false;
        }

        protected bool RecomputeStatistics(int frameIndex) {
            bool ok = false;
            double avgTempC, minTempC, maxTempC, stdDeviationK;
            int pixelCount;
            System.Drawing.Point maxTempLocation, minTempLocation;

            maxTempC = minTempC = avgTempC = -274.15;
            stdDeviationK = 0.0;
            pixelCount = -1;
            maxTempLocation = new Point(-1, -1);
            minTempLocation = new Point(-1, -1);

            IRasterizedIRMarkerIterator iter = null;
            IR_CAMERA_FAMILY cameraFamily = ((IRImageInfo)_parent).IRCameraFamily;
            // For these two camera families only the single sensor temperature at the marker's
            // upper-left corner is cached, with pixel count 1, zero spread and (-1,-1) locations,
            // whatever the marker's shape.
            if (cameraFamily == IR_CAMERA_FAMILY.IRCAMERAFAMILY_THERMOVIEWERGEN3 || cameraFamily == IR_CAMERA_FAMILY.IRCAMERAFAMILY_9205) {
                Rectangle markerRect = GetPointRectEllipseCoordinates(0, true);
                double oneTemp = _parent.GetIRSensorTemp(frameIndex, markerRect.X, markerRect.Y, TEMP_UNIT.CELSIUS);
                ok = _markerStats.CacheStatistics(frameIndex, oneTemp, oneTemp, oneTemp, 0f, 1, minTempLocation, maxTempLocation, iter);
            } else {
                // Stats are computed and cached inside one lock so a concurrent reader never sees
                // the rasterized iterator swapped between the compute and the cache store; the
                // short camera-family path above takes no lock.
                lock (this) {
                    switch (_markerType) {
                        case IR_MARKER_TYPE.MARKER_TYPE_POINT_MAX:
                        case IR_MARKER_TYPE.MARKER_TYPE_POINT_MIN:
                        case IR_MARKER_TYPE.MARKER_TYPE_RECT_MAX:
                            RecomputeStatistics_StandardMarker(frameIndex, out avgTempC, out minTempC, out maxTempC, out stdDeviationK, out pixelCount, out maxTempLocation, out minTempLocation);
                            break;
                        default:
                            iter = _markerStats.RasterizedIterator;
                            RecomputeStatistics_General(frameIndex, out avgTempC, out minTempC, out maxTempC, out stdDeviationK, out pixelCount, out maxTempLocation, out minTempLocation, ref iter);
                            _markerStats.RasterizedIterator = iter;
                            break;
                    }
                    ok = _markerStats.CacheStatistics(frameIndex, avgTempC, minTempC, maxTempC, stdDeviationK, pixelCount, minTempLocation, maxTempLocation, iter);
                }
            }
            return ok;
        }



        /// <summary>
        /// Retrieve the sensor coordinates of the minimum temperature found within the marker.
        /// Provides the coordinates, in terms of the IR sensor pixel space, to where the marker's temperature calculations determined the minimum temperature to be.
        /// </summary>
        [DispId(20)]
        public Point GetMinTempLocation() {
            return GetMinTempLocation(0);
        }

        public Point GetMinTempLocation(int frameIndex) {
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            return _markerStats.Stat_MinTempLocation(frameIndex);
        }

        /// <summary>
        /// Retrieve the sensor coordinates of the maximum temperature found within the marker.
        /// Provides the coordinates, in terms of the IR sensor pixel space, to where the marker's temperature calculations determined the maximum temperature to be.
        /// </summary>
        [DispId(21)]
        public Point GetMaxTempLocation() {
            return GetMaxTempLocation(0);
        }

        public Point GetMaxTempLocation(int frameIndex) {
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            return _markerStats.Stat_MaxTempLocation(frameIndex);
        }

        /// <summary>
        /// Retrieve the standard-deviation temperature from within the marker.
        /// </summary>
        public double GetStdDev(TEMP_UNIT desiredTempUnits) {
            return GetStdDev(0, desiredTempUnits);
        }

        public double GetStdDev(int frameIndex, TEMP_UNIT desiredTempUnits) {
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            double stdDev = _markerStats.Stat_StdDeviationK(frameIndex);
            // Spreads under 0.0001 are reported as zero; Celsius and Kelvin share one step size
            // and need no conversion.
            if (0.0001 < Math.Abs(stdDev)) {
                switch (desiredTempUnits) {
                    case TEMP_UNIT.KELVIN:
                    case TEMP_UNIT.CELSIUS:
                        return stdDev;

                    case TEMP_UNIT.FAHRENHEIT:
                        return TemperatureMath.ConvertStdDeviationTemperatureUnits(stdDev, TEMP_UNIT.CELSIUS, desiredTempUnits);
                }
            }
            // Units other than the three listed give zero.
            return 0.0;
        }

        /// <summary>
        /// Retrieve the pixel-count of the pixels within the marker.
        /// </summary>
        public int GetTemperaturePixelCount(int frameIndex) {
            if (!_markerStats.CachedStatsAreValid(frameIndex)) {
                RecomputeStatistics(frameIndex);
            }
            return _markerStats.Stat_PixelCount(frameIndex);
        }
        #endregion



        #region class MarkerStatsCacheEntry and class MarkerStatsCache
        class MarkerStatsCacheEntry {
            public bool _cachedStatsValid = false;
            public int _cachedFrameIndex = -1;
            public double _stat_avgTempC;
            public double _stat_minTempC;
            public double _stat_maxTempC;
            public double _stdDeviationK;
            public int _pixelCount;
            public System.Drawing.Point _minTempLocation;
            public System.Drawing.Point _maxTempLocation;

            public MarkerStatsCacheEntry() {
                ClearCachedStats(-1);
            }

            public bool ClearCachedStats(int frameIndex) {
                _stat_avgTempC = -274.15;
                _stat_minTempC = -274.15;
                _stat_maxTempC = -274.15;
                _stdDeviationK = 0.0;
                _pixelCount = 0;
                _minTempLocation.X = _maxTempLocation.X = -1;
                _minTempLocation.Y = _maxTempLocation.Y = -1;
                return (_cachedStatsValid = false);
            }
        }
        class MarkerStatsCache {
            IRasterizedIRMarkerIterator _rasterizedIterator;
            Dictionary<int, MarkerStatsCacheEntry> cache = new Dictionary<int, MarkerStatsCacheEntry>();

            public MarkerStatsCache() {
                ClearCachedStats(-1);
            }

            public double Stat_AvgTempC(int frameIndex) {
                double ret = -274.15;
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._stat_avgTempC;
                }
                return ret;
            }
            public double Stat_MinTempC(int frameIndex) {
                double ret = -274.15;
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._stat_minTempC;
                }
                return ret;
            }
            public double Stat_MaxTempC(int frameIndex) {
                double ret = -274.15;
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._stat_maxTempC;
                }
                return ret;
            }
            public double Stat_StdDeviationK(int frameIndex) {
                double ret = 0.0;
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._stdDeviationK;
                }
                return ret;
            }
            public int Stat_PixelCount(int frameIndex) {
                // A missing entry gives -1 pixels, unlike the 0 an emptied entry holds.
                int ret = -1;
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._pixelCount;
                }
                return ret;
            }
            public System.Drawing.Point Stat_MinTempLocation(int frameIndex) {
                System.Drawing.Point ret = new Point(-1, -1);
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._minTempLocation;
                }
                return ret;
            }
            public System.Drawing.Point Stat_MaxTempLocation(int frameIndex) {
                System.Drawing.Point ret = new Point(-1, -1);
                if (cache.ContainsKey(frameIndex)) {
                    ret = cache[frameIndex]._maxTempLocation;
                }
                return ret;
            }

            public bool CachedStatsAreValid(int frameIndex) {
                return cache.ContainsKey(frameIndex) && cache[frameIndex]._cachedStatsValid;
            }

            public bool ClearCachedStats(int frameIndex) {
                // Any clear also drops the cached raster, since the stored shape may have changed.
                _rasterizedIterator = null; // If stats change then always reset the marker spatial cache
                // -1 means all frames; a single frame is only marked invalid and keeps its entry.
                if (-1 == frameIndex) {
                    cache = new Dictionary<int, MarkerStatsCacheEntry>();
                    return true;
                }
                return cache.ContainsKey(frameIndex) && cache[frameIndex].ClearCachedStats(frameIndex);
            }

            public bool CacheStatistics(int frameIndex, double avgTempC, double minTempC, double maxTempC, double stdDeviationK, int pixelCount, Point minTempLocation, Point maxTempLocation, IRasterizedIRMarkerIterator rasterizingIterator) {
                MarkerStatsCacheEntry newEntry = new MarkerStatsCacheEntry() {
                    _cachedStatsValid = true,
                    _cachedFrameIndex = frameIndex,
                    _stat_avgTempC = avgTempC,
                    _stat_minTempC = minTempC,
                    _stat_maxTempC = maxTempC,
                    _stdDeviationK = stdDeviationK,
                    _pixelCount = pixelCount,
                    _minTempLocation = minTempLocation,
                    _maxTempLocation = maxTempLocation
                };

                // A newer result for the same frame replaces the old entry.
                cache[frameIndex] = newEntry;
                _rasterizedIterator = rasterizingIterator;
                return cache[frameIndex]._cachedStatsValid;
            }

            public IRasterizedIRMarkerIterator RasterizedIterator {
                get {
                    return _rasterizedIterator;
                }
                set {
                    _rasterizedIterator = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Created with the object so stat getters never find it null.
        /// </summary>
        IRMarker_Implementation.MarkerStatsCache _markerStats = new IRMarker_Implementation.MarkerStatsCache();

    }
}
