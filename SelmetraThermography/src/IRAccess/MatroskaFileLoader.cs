/*
 * Reads and writes thermal image data stored in Matroska containers with the .mkv or .is3
 * extension. Loading asks a MatroskaParser for the track numbers and attachments, decodes the one
 * protobuf attachment named by SelmetraAttachments_gpbenc, and spreads its parts into a nested
 * string-keyed dictionary whose keys are the constants declared here. Frame maps and wireless
 * meter readings come from that attachment when present, and otherwise from the parser. Saving
 * walks such a dictionary back into one protobuf message and passes its bytes to the parser, which
 * writes that attachment into a new file. CopyStateInfo duplicates a state dictionary type by
 * type, so that a copy can be loaded next to the source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Xml;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess {
	/// <summary>
	/// Keeps no instance state. Each member works only from its arguments, and creates a new
	/// MatroskaParser where it needs one.
	/// </summary>
	public class MatroskaFileLoader : NGFileLoaderInterface {

        /// <summary>
        /// Keys of the state dictionary and attachment names in the container. Names with a
        /// file-style suffix (_gpbenc, _Xml, _json) label data items, and the plain words label
        /// nested dictionary groups.
        /// </summary>
        public const String ImageProperties_json = "ImageProperties.json";

		/// <summary>
		/// The only attachment Load decodes and SaveToMatroska writes. Load matches this name
		/// case-insensitively.
		/// </summary>
		public const String SelmetraAttachments_gpbenc = "SelmetraAttachments.gpbenc";

        public const String PrivateProperties_Xml = "PrivateProperties.xml";

		public const String Annotations = "Annotations";

		/// <summary>
		/// Load stores calibration, camera and wireless meter data at the top level of the state.
		/// IR and visual-light image info go under Images/Main instead.
		/// </summary>
		public const String CalibrationData_gpbenc = "CalibrationData.gpbenc";
        public const String CameraInfo_gpbenc = "CameraInfo.gpbenc";
        public const String FWCS_gpbenc = "FWCS.gpbenc";
        public const String IRImageInfo_gpbenc = "IRImageInfo.gpbenc";

		/// <summary>
		/// Markers is the top-level key of the marker dictionary. Its Standard and UserDefined
		/// groups are built by ProcessMarkerCollection.
		/// </summary>
		public const String Markers_gpbenc = "Markers.gpbenc";

		public const String Markers = "Markers";

		/// <summary>
		/// Keys inside the Standard group. Each holds the bare shape object, not its wrapper.
		/// </summary>
		public const String Standard = "Standard";
		public const String Centerpoint_gpbenc = "Centerpoint.gpbenc";
		public const String Centerbox_gpbenc = "Centerbox.gpbenc";
		public const String Hotpoint_gpbenc = "Hotpoint.gpbenc";
		public const String Coldpoint_gpbenc = "Coldpoint.gpbenc";

		/// <summary>
		/// Sub-group names inside UserDefined. A group appears only if at least one marker of that
		/// shape was loaded.
		/// </summary>
		public const String UserDefined = "UserDefined";
		public const String PointsGroup = "Points";

		public const String LinesGroup = "Lines";
		public const String RectanglesGroup = "Rectangles";
		public const String EllipsesGroup = "Ellipses";
		public const String PolygonsGroup = "Polygons";

		public const String Palette_gpbenc = "Palette.gpbenc";

		public const String FrameData = "FrameData";
		public const String VLImageInfo_gpbenc = "VLImageInfo.gpbenc";

		public const String TempData_gpbenc = "TempData.gpbenc";

		/// <summary>
		/// PhotoNotes and Thumbnails are top-level keys whose values are dictionaries of decoded
		/// Bitmaps.
		/// </summary>
		public const String IRPhotoNotes_gpbenc = "IRPhotoNotes.gpbenc";
        public const String PhotoNotes = "PhotoNotes";

        public const String Thumbnails_gpbenc = "Thumbnails.gpbenc";
        public const String Thumbnails = "Thumbnails";

        /// <summary>
        /// MovieFrameData is a top-level dictionary whose FrameMap entry holds the FrameMapEntry
        /// array.
        /// </summary>
        public const String MovieFrameData = "MovieFrameData";
        public const String FrameMap = "FrameMap";

		public const String FrameIRData = "FrameIRData";

		/// <summary>
		/// Images maps to a dictionary whose Main entry holds the per-image protobuf metadata.
		/// </summary>
		public const String Images = "Images";
		public const String Main = "Main";

		public const String IR_data = "IR.data";

		/// <summary>
		/// Key inside the Annotations dictionary. After Load its value is an XmlDocument, and
		/// SaveToMatroska reads it back as one.
		/// </summary>
		public const String ImageAnnotations_Xml = "ImageAnnotations.xml";

		/// <summary>
		/// TrackNumbers holds the dictionary returned by MatroskaParser.getTrackNumbers, stored as
		/// returned.
		/// </summary>
		public const String TrackNumbers = "TrackNumbers";
		public const String VLTrackNumber = "VLTrackNumber";
		public const String AudioTrackNumber = "AudioTrackNumber";
		public const String IRTrackNumber = "IRTrackNumber";

        /// <summary>
        /// MIME types for attachments. SaveToMatroska passes Application_proto for the protobuf
        /// attachment.
        /// </summary>
        public const String Application_proto = "application/proto";
        public const String Text_xml = "Text/xml";
        public const String Image_jpeg = "image/jpeg";

        /// <summary>
        /// Descriptive titles for attachments. SaveToMatroska passes Selmetra_Attachment_Data
        /// together with SelmetraAttachments_gpbenc.
        /// </summary>
        public const String Selmetra_Image_Properties = "Selmetra Image Properties";
        public const String Selmetra_Attachment_Data = "Selmetra Attachment Data";
        public const String Selmetra_Marker_Information = "Selmetra Marker Information";
        public const String Selmetra_Visual_Light_Image_Metadata = "Selmetra Visual Light Image Metadata";
        public const String Selmetra_P_Data_Header = "Selmetra P Data Header";
        public const String Selmetra_Calibration_Information = "Selmetra Calibration Information";
        public const String Selmetra_Camera_Information = "Selmetra Camera Information";
        public const String Selmetra_Wireless_Device_Data = "Selmetra Wireless Device Data";
        public const String Selmetra_Image_Information = "Selmetra Image Information";
        public const String Selmetra_Palette_Information = "Selmetra Palette Information";
        public const String Selmetra_IRPhotoNotes = "Selmetra IRPhotoNotes";
        public const String Selmetra_Thumbnails = "Selmetra Thumbnails";
        public const String Selmetra_Private_Properties = "Selmetra Private Properties";
        public const String Selmetra_Annotation_Information = "Selmetra Annotation Information";

        /// <summary>
        /// The private state argument is accepted but not stored.
        /// </summary>
        public MatroskaFileLoader(Dictionary<String, Object> privateState) {
		}

		/// <summary>
		/// Nothing is held between calls, so nothing is released here.
		/// </summary>
		public void DisposeThis(Dictionary<String, Object> state) {
		}

		/// <summary>
		/// Returns an empty dictionary, never null, when the file fails CanHandleThisFile. Callers
		/// therefore have to test for keys rather than for null.
		/// </summary>
		public Dictionary<String, Object> Deserialize(String fileName)
		{
            Dictionary<String, Object> dataDictionary = new Dictionary<String, Object>();
            if (MatroskaFileLoader.CanHandleThisFile(fileName)) {
				this.Load(fileName, ref dataDictionary);
			}
			return dataDictionary;
		}

		/// <summary>
		/// Works only for loadables that are OAImageImplementation.StateSerialization; any other
		/// loadable returns false and writes nothing. The loadable's own file path is the source
		/// container, and fileName is the destination.
		/// </summary>
		public Boolean Serialize(String fileName, IRLoadable loadable) {
			Boolean success = false;
			OAImageImplementation.StateSerialization ss = loadable as OAImageImplementation.StateSerialization;
			if (ss != null) {
				Dictionary<String, object> state = ss.State;
				success = this.SaveToMatroska(loadable.File.FullPath, fileName, state);
			}
			return success;
		}

		/// <summary>
		/// Reports that IRB import is not available from this loader. ImportIRBFile returns null
		/// and leaves the destination name untouched.
		/// </summary>
		public static Boolean CanImportIRBFile() {
			return false;
		}

		public Dictionary<String, Object> ImportIRBFile(String sourceFileName, ref String destinationFileName) {
			return null;
		}

		/// <summary>
		/// http://stackoverflow.com/questions/4823238/convert-bitmap-into-byte-array-in-c-sharp
		/// </summary>
		private Byte[] imageToByteArray(System.Drawing.Image imageIn) {
			// Always encodes as JPEG, whatever the source format. Photo-note and thumbnail images
			// are therefore re-compressed, lossily, on every save.
			MemoryStream ms = new MemoryStream();
			imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
			return ms.ToArray();
		}

		private System.Drawing.Image byteArrayToImage(byte[] byteArrayIn) {
			// The MemoryStream is left open, because GDI+ needs the source stream for as long as
			// the Image it produced is in use.
			MemoryStream ms = new MemoryStream(byteArrayIn);
			Image returnImage = Image.FromStream(ms);
			return returnImage;
		}

        /// <summary>
        /// Builds the state dictionary in place. If any step throws, the exception is written to
        /// the console, and the dictionary keeps whatever was added before the throw. Keys after
        /// the failing step are then simply absent.
        /// </summary>
        protected void Load(string fileName, ref Dictionary<String, Object> dataDictionary)
        {
            Stream stream = null;
            FrameMapEntry[] frameMapArray = null;
            // Images/Main is created before the try block, so it exists even when parsing fails at
            // once.
            Dictionary<String, Object> imageDictionary = new Dictionary<String, Object>();
            dataDictionary.Add(Images, imageDictionary);
            Dictionary<String, Object> mainDictionary = new Dictionary<String, Object>();
            imageDictionary.Add(Main, mainDictionary);

            try
            {
                MatroskaParser parser = new MatroskaParser();
                Dictionary<String, Object> trackDictionary = parser.getTrackNumbers(fileName);
                dataDictionary.Add(TrackNumbers, trackDictionary);

                Dictionary<String, Object> attachments = parser.getAttachments(fileName);
                SELMETRA_ATTACHMENTS_GPB selmetraAttachmentsGPB = null;

                // Every attachment is visited, but only the one whose name matches
                // SelmetraAttachments_gpbenc is decoded. A second match, for example one differing
                // only in case, makes the later Add calls throw ArgumentException for the
                // duplicate keys.
                foreach (KeyValuePair<String, Object> entry in attachments)
                {
                    if (String.Compare(entry.Key, SelmetraAttachments_gpbenc, true) == 0)
                    {
                        stream = new MemoryStream((byte[])entry.Value);

                        // protobuf-net reads the whole message from the attachment bytes. A
                        // malformed payload throws, and the catch below ends the load.
                        selmetraAttachmentsGPB = (SELMETRA_ATTACHMENTS_GPB)(Serializer.NonGeneric.Deserialize(typeof(SELMETRA_ATTACHMENTS_GPB), stream));

                        stream.Close();

                        // The same object references are stored in the dictionary. Later changes
                        // to selmetraAttachmentsGPB's members, such as those made in
                        // ProcessFWCSData, show through these entries.
                        dataDictionary.Add(CameraInfo_gpbenc, selmetraAttachmentsGPB.cameraInfo);
                        mainDictionary.Add(IRImageInfo_gpbenc, selmetraAttachmentsGPB.imageInfo);
                        dataDictionary.Add(CalibrationData_gpbenc, selmetraAttachmentsGPB.calibrationData);

                        // The live recorders write no marker collection; such an attachment
                        // loads with empty Standard and UserDefined groups.
                        Dictionary<String, Object> markerCollectionDictionary = this.ProcessMarkerCollection(selmetraAttachmentsGPB.markers ?? new USER_DEFINED_MARKER_COLLECTION());
                        dataDictionary.Add(Markers, markerCollectionDictionary);

                        mainDictionary.Add(VLImageInfo_gpbenc, selmetraAttachmentsGPB.vlImageMetadata);

                        dataDictionary.Add(FWCS_gpbenc, selmetraAttachmentsGPB.fwcsHeader);

                        
                        // Annotations are added only for non-empty XML. Malformed XML throws
                        // XmlException from LoadXml, which stops the load before the later keys
                        // are added.
                        if (!(String.IsNullOrEmpty(selmetraAttachmentsGPB.annotationsXML))) {
                            XmlDocument theXmlDoc = new XmlDocument();
                            theXmlDoc.LoadXml(selmetraAttachmentsGPB.annotationsXML);

                            Dictionary<string, Object> annotationsDictionary = new Dictionary<String, Object>();
                            dataDictionary.Add(Annotations, annotationsDictionary);
                            Dictionary<string, System.Xml.XmlDocument> imageAnnotationsDictionary = new Dictionary<string, System.Xml.XmlDocument>();
                            annotationsDictionary.Add(ImageAnnotations_Xml, imageAnnotationsDictionary);

                            // Overwrites the typed placeholder added two lines above, so the entry
                            // under ImageAnnotations_Xml ends up as the XmlDocument itself.
                            annotationsDictionary[ImageAnnotations_Xml] = theXmlDoc;
                        }

                        if (!(String.IsNullOrEmpty(selmetraAttachmentsGPB.privatePropertiesXML))) {
                            XmlDocument theXmlDoc = new XmlDocument();
                            theXmlDoc.LoadXml(selmetraAttachmentsGPB.privatePropertiesXML);

							dataDictionary.Add(PrivateProperties_Xml, theXmlDoc);
                        }

                        // Both helpers always return a dictionary, so PhotoNotes and Thumbnails
                        // are present whenever the attachment decoded. They may be empty.
                        Dictionary<String, Object> photoNotesDict = this.ProcessIRPhotoNotes(selmetraAttachmentsGPB.irPhotoNotes);
                        dataDictionary.Add(PhotoNotes, photoNotesDict);

                        Dictionary<String, Object> thumbnailsDict = this.ProcessThumbnails(selmetraAttachmentsGPB.thumbnails);
                        dataDictionary.Add(Thumbnails, thumbnailsDict);

                        // Frame map records stored in the attachment take precedence over scanning
                        // the file for them.
                        if (selmetraAttachmentsGPB.frameMapEntries != null && selmetraAttachmentsGPB.frameMapEntries.Count > 0) {
                            List<FRAME_MAP_ENTRY_RECORD> theList = selmetraAttachmentsGPB.frameMapEntries;
                            List<OAImageImplementation.FrameMapEntry_Implementation> newFrameMapList = new List<OAImageImplementation.FrameMapEntry_Implementation>();
                            foreach (FRAME_MAP_ENTRY_RECORD theRecord in theList) {
                                OAImageImplementation.FrameMapEntry_Implementation newEntry = new OAImageImplementation.FrameMapEntry_Implementation(
                                    theRecord.msReading, theRecord.frameIndex, theRecord.blockPositionInMKVFile, (byte)theRecord.frameType);
                                newFrameMapList.Add(newEntry);
                            }

                            frameMapArray = newFrameMapList.ToArray();
                        }
                    }
                }
                
                // With no usable attachment frame map, the parser derives one from the file
                // itself. This also covers files that have no Selmetra attachment at all.
                if (frameMapArray == null) {
                    frameMapArray = parser.getFrameMapEntries(fileName);
                }

                Dictionary<String, Object> movieFrameDataDictionary = new Dictionary<string, object>();
                movieFrameDataDictionary.Add(FrameMap, frameMapArray);
                dataDictionary.Add(MovieFrameData, movieFrameDataDictionary);


                // Wireless meter readings are reloaded from the file only when a header exists and
                // its record count does not exceed its device count. For example, numRecords 2
                // with numDevices 4 reloads, and 5 with 4 does not.
                if (selmetraAttachmentsGPB != null && selmetraAttachmentsGPB.fwcsHeader != null && selmetraAttachmentsGPB.fwcsHeader.numRecords <= selmetraAttachmentsGPB.fwcsHeader.numDevices) {
                    Dictionary<uint, byte[]> fwcsDataDict = parser.getFWCSMeterMeasurements(fileName);

                    this.ProcessFWCSData(fwcsDataDict, ref selmetraAttachmentsGPB);
                }
            }
            catch (SerializationException se) {
                Console.WriteLine("Failed to deserialize. Reason: " + se.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to deserialize. Reason: " + e.Message);
            }
            finally
            {
                // Closes the attachment stream if an exception skipped the Close inside the loop.
                // Closing an already closed MemoryStream again has no effect.
                if (stream != null) {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Replaces the header's records with those decoded from each blob the parser returned, in
        /// the dictionary's enumeration order. It then sets numRecords to the new total. The header
        /// is the same object already stored under FWCS_gpbenc, so that entry sees the change.
        /// </summary>
        private void ProcessFWCSData(Dictionary<UInt32, byte[]> fwcsDataDict, ref SELMETRA_ATTACHMENTS_GPB selmetraAttachmentsGPB) {
            Stream stream = null;
            
            // The records that came from the attachment are discarded first, so readings are not
            // counted twice.
            selmetraAttachmentsGPB.fwcsHeader.dataRecordArray.Clear();
            selmetraAttachmentsGPB.fwcsHeader.numRecords = 0;

            foreach (KeyValuePair<uint, byte[]> fwcsData in fwcsDataDict) {
                stream = new MemoryStream(fwcsData.Value);

                // Each blob is a separate protobuf CNX_READINGS_GPB message. One malformed blob
                // throws and ends the whole load through Load's catch.
                CNX_READINGS_GPB cnxReadings = (CNX_READINGS_GPB)(Serializer.NonGeneric.Deserialize(typeof(CNX_READINGS_GPB), stream));

                stream.Close();

                foreach (WIRELESS_FWCS_DEVICE_DATA_RECORD readings in cnxReadings.readings) {
                    selmetraAttachmentsGPB.fwcsHeader.dataRecordArray.Add(readings);
                }
            }

            // Example: two blobs with 3 and 2 readings leave 5 records, and numRecords becomes 5
            // whatever it was before.
            selmetraAttachmentsGPB.fwcsHeader.numRecords = selmetraAttachmentsGPB.fwcsHeader.dataRecordArray.Count();
        }

        /// <summary>
        /// Turns the protobuf marker collection into a Standard dictionary and a UserDefined
        /// dictionary of shape groups. Standard entries hold the bare shape, while user-defined
        /// entries hold the whole wrapper. Both top-level groups are always present, even when
        /// empty.
        /// </summary>
        private Dictionary<String, Object> ProcessMarkerCollection(USER_DEFINED_MARKER_COLLECTION markerCollection)
        {
            Dictionary<String, Object> markerCollectionDictionary = new Dictionary<String, Object>();
            Dictionary<String, Object> standardMarkerDictionary = new Dictionary<String, Object>();
            Dictionary<String, Object> userDefinedMarkerDictionary = new Dictionary<string, object>();
            Dictionary<String, Object> pointsGroupDictionary = new Dictionary<string, object>();
            Dictionary<String, Object> linesGroupDictionary = new Dictionary<string, object>();
            Dictionary<String, Object> rectanglesGroupDictionary = new Dictionary<string, object>();
            Dictionary<String, Object> ellipsesGroupDictionary = new Dictionary<string, object>();
            Dictionary<String, Object> polygonsGroupDictionary = new Dictionary<string, object>();

            // Each standard marker is added only when its wrapper exists. A null wrapper simply
            // leaves that key out.
            if (markerCollection.centerPoint != null)
            {
                standardMarkerDictionary.Add(Centerpoint_gpbenc, markerCollection.centerPoint.markerPoint);
            }

            if (markerCollection.centerBox != null)
            {
                standardMarkerDictionary.Add(Centerbox_gpbenc, markerCollection.centerBox.markerRectangle);
            }

            if (markerCollection.hotPoint != null)
            {
                standardMarkerDictionary.Add(Hotpoint_gpbenc, markerCollection.hotPoint.markerPoint);
            }

            if (markerCollection.coldPoint != null)
            {
                standardMarkerDictionary.Add(Coldpoint_gpbenc, markerCollection.coldPoint.markerPoint);
            }

            // Each wrapper lands in exactly one group, chosen by its first non-null shape in the
            // order point, line, rectangle, ellipse, polygon. A wrapper with no shape is dropped.
            foreach (USER_DEFINED_MARKER_WRAPPER marker in markerCollection.userDefinedMarkers)
            {
                if (marker.markerPoint != null) {
                    // Keys come from GProtoHelpers.GetMarkerIDKey. Two markers of the same shape
                    // with the same key make Add throw ArgumentException, which ends the load in
                    // Load's catch.
                    pointsGroupDictionary.Add(GProtoHelpers.GetMarkerIDKey(marker.markerPoint.characteristics), marker);
                } else if (marker.markerLine != null) {
                    linesGroupDictionary.Add(GProtoHelpers.GetMarkerIDKey(marker.markerLine.characteristics), marker);
                } else if (marker.markerRectangle != null) {
                    rectanglesGroupDictionary.Add(GProtoHelpers.GetMarkerIDKey(marker.markerRectangle.characteristics), marker);
                } else if (marker.markerEllipse != null) {
                    ellipsesGroupDictionary.Add(GProtoHelpers.GetMarkerIDKey(marker.markerEllipse.characteristics), marker);
                } else if (marker.markerPolygon != null) {
                    polygonsGroupDictionary.Add(GProtoHelpers.GetMarkerIDKey(marker.markerPolygon.characteristics), marker);
                }
            }

            // Empty shape groups are omitted, so consumers must check for a group key before
            // reading it.
            if (pointsGroupDictionary.Count > 0) {
                userDefinedMarkerDictionary.Add(PointsGroup, pointsGroupDictionary);
            }

            if (linesGroupDictionary.Count > 0) {
                userDefinedMarkerDictionary.Add(LinesGroup, linesGroupDictionary);
            }

            if (rectanglesGroupDictionary.Count > 0) {
                userDefinedMarkerDictionary.Add(RectanglesGroup, rectanglesGroupDictionary);
            }

            if (ellipsesGroupDictionary.Count > 0) {
                userDefinedMarkerDictionary.Add(EllipsesGroup, ellipsesGroupDictionary);
            }

            if (polygonsGroupDictionary.Count > 0) {
                userDefinedMarkerDictionary.Add(PolygonsGroup, polygonsGroupDictionary);
            }

            markerCollectionDictionary.Add(Standard, standardMarkerDictionary);
            markerCollectionDictionary.Add(UserDefined, userDefinedMarkerDictionary);

            return markerCollectionDictionary;
        }

        /// <summary>
        /// Produces one sub-dictionary per photo note, keyed by its position as "0", "1" and so on.
        /// Each sub-dictionary maps a size-encoded file name to the decoded Bitmap.
        /// </summary>
        private Dictionary<String, Object> ProcessIRPhotoNotes(IRPHOTONOTES irPhotoNotes) {
            Dictionary<String, Object> photoNotesDict = new Dictionary<String, Object>();

            if (irPhotoNotes != null && irPhotoNotes.irPhotoNotes != null) {
                Int32 index = 0;
                foreach (IRPHOTONOTE irPhotoNote in irPhotoNotes.irPhotoNotes) {
                    Dictionary<String, Object> thisNotesDict = new Dictionary<String, Object>();
                    // The note's dictionary is added before its images are decoded, so a note
                    // whose images all fail still appears, empty.
                    photoNotesDict.Add(index.ToString(), thisNotesDict);

                    foreach (IMAGE_DATA imageDatum in irPhotoNote.images) {
                        var ms = new MemoryStream(imageDatum.imageData);

                        try {
                            // Bytes that GDI+ cannot decode throw here. The empty catch skips that
                            // image and goes on with the next one.
                            Bitmap bmi = new Bitmap(ms);

                            String theKey = StringUtilities.EncodingSizeIntoFilename(new System.Drawing.Size(bmi.Width, bmi.Height), ".jpg");
                            // The key depends only on the pixel size. A second image of the same
                            // size makes Add throw, and the catch drops it, so only the first such
                            // image is kept.
                            thisNotesDict.Add(theKey, bmi);
                        } catch {

                        }
                    }

                    // The index advances for every note, so keys stay aligned with the notes'
                    // positions in the protobuf list.
                    index++;
                }
            }

            return photoNotesDict;
        }

        /// <summary>
        /// Decodes each thumbnail into a Bitmap keyed by its size-encoded file name. Undecodable
        /// images and images of a size already seen are skipped silently by the empty catch.
        /// </summary>
        private Dictionary<String, Object> ProcessThumbnails(THUMBNAILS thumbnails) {
            Dictionary<String, Object> thumbnailDict = new Dictionary<String, Object>();

            if (thumbnails != null && thumbnails.images != null) {
                foreach (IMAGE_DATA imageDatum in thumbnails.images) {
                    var ms = new MemoryStream(imageDatum.imageData);

                    try {
                        Bitmap bmi = new Bitmap(ms);

                        String theKey = StringUtilities.EncodingSizeIntoFilename(new System.Drawing.Size(bmi.Width, bmi.Height), ".jpg");
                        thumbnailDict.Add(theKey, bmi);
                    } catch {

                    }
                }
            }

            return thumbnailDict;
        }


        /// <summary>
        /// Rebuilds a single attachment message from the recognised state keys and ignores all
        /// other keys. Any message member whose key is absent stays at its default. The parser then
        /// writes the serialized bytes as SelmetraAttachments_gpbenc, taking the rest of the output
        /// from originalFilename.
        /// </summary>
        protected Boolean SaveToMatroska(String originalFilename, String fileName, Dictionary<String, Object> state) {
            MatroskaParser parser = new MatroskaParser();
            SELMETRA_ATTACHMENTS_GPB selmetraAttachments = new SELMETRA_ATTACHMENTS_GPB();

            foreach (String theKey in state.Keys) {
                // Top-level keys match case-insensitively. Each cast expects the exact protobuf
                // type Load stored, and any other type throws InvalidCastException to the caller.
                if (String.Compare(theKey, CameraInfo_gpbenc, true) == 0) {
                    selmetraAttachments.cameraInfo = (THERMAL_IMAGER_INFO_DATA_GPB)state[CameraInfo_gpbenc];
                }
                else if (String.Compare(theKey, CalibrationData_gpbenc, true) == 0) {
                    selmetraAttachments.calibrationData = (CALIBRATION_DATA_VGPB)state[CalibrationData_gpbenc];
                }
                else if (String.Compare(theKey, FWCS_gpbenc, true) == 0) {
                    selmetraAttachments.fwcsHeader = (WIRELESS_FWCS_HEADER_VGPB)state[FWCS_gpbenc];
                }
                else if (String.Compare(theKey, Annotations, true) == 0) {
                    // An annotations dictionary that is missing or empty writes no annotation XML.
                    // If it is non-empty but lacks ImageAnnotations_Xml, the indexer throws
                    // KeyNotFoundException.
                    Dictionary<String, Object> annotationsDictionary = state[Annotations] as Dictionary<String, Object>;

                    if (annotationsDictionary != null && annotationsDictionary.Count > 0) {
                        XmlDocument theXmlDoc = annotationsDictionary[ImageAnnotations_Xml] as XmlDocument;
                        if (theXmlDoc != null) {
                            StringWriter sw = new StringWriter();
                            XmlTextWriter xw = new XmlTextWriter(sw);
                            theXmlDoc.WriteTo(xw);

                            selmetraAttachments.annotationsXML = sw.ToString();
                        }
                    }
                }
                else if (String.Compare(theKey, PrivateProperties_Xml, true) == 0) {
                    // The document is written out as text, and that string is what gets stored in
                    // the protobuf message.
                    XmlDocument privatePropertyDoc = state[PrivateProperties_Xml] as XmlDocument;

                    StringWriter sw = new StringWriter();
                    XmlTextWriter xw = new XmlTextWriter(sw);
                    privatePropertyDoc.WriteTo(xw);

                    selmetraAttachments.privatePropertiesXML = sw.ToString();
                }
                else if (String.Compare(theKey, Images, true) == 0) {
                    // Only Images/Main is read. Other image entries, such as any added by other
                    // code, are not saved.
                    Dictionary<String, Object> imageDict = state[Images] as Dictionary<String, Object>;
                    if (imageDict.ContainsKey(Main)) {
                        Dictionary<String, Object> mainDict = imageDict[Main] as Dictionary<String, Object>;

                        foreach (String imageKey in mainDict.Keys) {
                            // Two-argument String.Compare is case-sensitive, so nested keys must
                            // match the constants exactly, unlike the top-level keys.
                            if (String.Compare(imageKey, VLImageInfo_gpbenc) == 0) {
                                selmetraAttachments.vlImageMetadata = (VL_IMAGE_METADATA_VGPB)mainDict[imageKey];
                            }
                            else if (String.Compare(imageKey, IRImageInfo_gpbenc) == 0) {
                                selmetraAttachments.imageInfo = (THERMAL_IMAGE_INFO_DATA_VGPB)mainDict[imageKey];
                            }
                        }
                    }
                }
                else if (String.Compare(theKey, Markers, true) == 0) {
                    // A fresh collection is built, so the saved markers are exactly those found in
                    // the state dictionary.
                    USER_DEFINED_MARKER_COLLECTION markerCollection = new USER_DEFINED_MARKER_COLLECTION();

                    Dictionary<String, Object> markerCollectionDict = state[Markers] as Dictionary<String, Object>;
                    // Each standard key gets a new wrapper whose matching shape member is set with
                    // as. An object of another type leaves that shape null.
                    if (markerCollectionDict.ContainsKey(Standard)) {
                        Dictionary<String, Object> standardsDict = markerCollectionDict[Standard] as Dictionary<String, Object>;
                        foreach (String standardKey in standardsDict.Keys) {
                            if (String.Compare(standardKey, Centerpoint_gpbenc) == 0) {
                                USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
                                wrapper.markerPoint = standardsDict[standardKey] as USER_DEFINED_MARKER_POINT;
                                markerCollection.centerPoint = wrapper;
                            } else if (String.Compare(standardKey, Centerbox_gpbenc) == 0) {
                                USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
                                wrapper.markerRectangle = standardsDict[standardKey] as USER_DEFINED_MARKER_RECTANGLE;
                                markerCollection.centerBox = wrapper;
                            }
                            else if (String.Compare(standardKey, Hotpoint_gpbenc) == 0) {
                                USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
                                wrapper.markerPoint = standardsDict[standardKey] as USER_DEFINED_MARKER_POINT;
                                markerCollection.hotPoint = wrapper;
                            }
                            else if (String.Compare(standardKey, Coldpoint_gpbenc) == 0) {
                                USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
                                wrapper.markerPoint = standardsDict[standardKey] as USER_DEFINED_MARKER_POINT;
                                markerCollection.coldPoint = wrapper;
                            }
                        }
                    }

                    // Every entry of every sub-group adds one wrapper. Only the entry's runtime
                    // type decides which shape member is filled, not the group's name.
                    if (markerCollectionDict.ContainsKey(UserDefined)) {
                        Dictionary<String, Object> userDefinedDict = markerCollectionDict[UserDefined] as Dictionary<String, Object>;
                        foreach (String userDefinedKey in userDefinedDict.Keys) {
                            Dictionary<String, Object> shapesDict = userDefinedDict[userDefinedKey] as Dictionary<String, Object>;
                            foreach (String shapeKey in shapesDict.Keys) {
                                USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
                                if (shapesDict[shapeKey] is USER_DEFINED_MARKER_POINT) {
                                    wrapper.markerPoint = shapesDict[shapeKey] as USER_DEFINED_MARKER_POINT;
                                } else if (shapesDict[shapeKey] is USER_DEFINED_MARKER_POINT_LINE) {
                                    wrapper.markerLine = shapesDict[shapeKey] as USER_DEFINED_MARKER_POINT_LINE;
                                } else if (shapesDict[shapeKey] is USER_DEFINED_MARKER_RECTANGLE) {
                                    wrapper.markerRectangle = shapesDict[shapeKey] as USER_DEFINED_MARKER_RECTANGLE;
                                } else if (shapesDict[shapeKey] is USER_DEFINED_MARKER_POINT_ELLIPSE) {
                                    wrapper.markerEllipse = shapesDict[shapeKey] as USER_DEFINED_MARKER_POINT_ELLIPSE;
                                } else if (shapesDict[shapeKey] is USER_DEFINED_MARKER_POINT_POLYGON) {
                                    wrapper.markerPolygon = shapesDict[shapeKey] as USER_DEFINED_MARKER_POINT_POLYGON;
                                }

                                // The wrapper is added even when no type test matched, in which
                                // case it carries no shape.
                                markerCollection.userDefinedMarkers.Add(wrapper);
                            }
                        }
                    }

                    selmetraAttachments.markers = markerCollection;
                } else if (String.Compare(theKey, PhotoNotes, true) == 0) {
                    // Notes are written in the dictionary's enumeration order. The positional "0",
                    // "1" keys from Load are not stored.
                    IRPHOTONOTES irPhotoNotes = new IRPHOTONOTES();

                    Dictionary<String, Object> photoNotesDict = state[PhotoNotes] as Dictionary<String, Object>;
                    foreach (String eachIRPhotoNoteKey in photoNotesDict.Keys) {
                        IRPHOTONOTE irPhotoNote = new IRPHOTONOTE();

                        Dictionary<String, Object> imageDataDict = photoNotesDict[eachIRPhotoNoteKey] as Dictionary<String, Object>;
                        foreach (String eachImageKey in imageDataDict.Keys) {
                            IMAGE_DATA imageData = new IMAGE_DATA();
                            imageData.imageName = eachImageKey;

                            // Each image's key becomes its stored name, and its pixels are
                            // re-encoded to JPEG. A value that is not an Image throws
                            // InvalidCastException.
                            imageData.imageData = imageToByteArray((System.Drawing.Image)imageDataDict[eachImageKey]);

                            irPhotoNote.images.Add(imageData);
                        }

                        irPhotoNotes.irPhotoNotes.Add(irPhotoNote);
                    }

                    selmetraAttachments.irPhotoNotes = irPhotoNotes;
                } else if (String.Compare(theKey, Thumbnails, true) == 0) {
                    // Thumbnails are written the same way as photo-note images: the dictionary key
                    // becomes the name and the image is stored as JPEG bytes.
                    THUMBNAILS thumbnails = new THUMBNAILS();

                    Dictionary<String, Object> thumbnailDict = state[Thumbnails] as Dictionary<String, Object>;
                    foreach (String thumbnailKey in thumbnailDict.Keys) {
                        IMAGE_DATA imageData = new IMAGE_DATA();
                        imageData.imageName = thumbnailKey;

                        imageData.imageData = imageToByteArray((System.Drawing.Image)thumbnailDict[thumbnailKey]);

                        thumbnails.images.Add(imageData);
                    }

                    selmetraAttachments.thumbnails = thumbnails;
                }
            }

            Byte[] attachmentDataArray = null;

            // protobuf-net writes the whole message into memory. ToArray returns every byte
            // regardless of the stream position.
            using (var ms = new MemoryStream()) {
                Serializer.NonGeneric.Serialize(ms, selmetraAttachments);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                attachmentDataArray = ms.ToArray();
            }

            // The parser's result is the return value, and false means the attachment was not
            // written.
            return parser.saveAttachment(originalFilename, fileName, SelmetraAttachments_gpbenc, Application_proto, Selmetra_Attachment_Data, attachmentDataArray);
        }

        /// <summary>
        /// Expects rootObject.LoadedObject to be an IRImage_Implementation; with any other object,
        /// reading State throws NullReferenceException. The state is copied and loaded into a new
        /// IRFileExObject under the same path and open flags.
        /// </summary>
        public IRLoadable SaveAsRAMFile(IRFileExObject rootObject) {
            IRLoadable returnLoadable = null;

            Dictionary<String, Object> thisState = (rootObject.LoadedObject as OAImageImplementation.IRImage_Implementation).State;

            Dictionary<String, Object> newState = null;

            newState = this.CopyStateInfo(thisState);

            if (newState != null) {
                // CopyStateInfo never returns null, so a loadable is always attempted.
                returnLoadable = new IRFileExObject().Load(rootObject.FullPath, newState, rootObject.OpenFlags, null);
            }

            return returnLoadable;
        }

        /// <summary>
        /// Walks the state and copies each value by its runtime type, trying the cases in a fixed
        /// order. A value that matches no case, including a null, is left out of the new
        /// dictionary, so callers relying on that key would not find it.
        /// </summary>
        public Dictionary<String, Object> CopyStateInfo(Dictionary<String, Object> originalState) {
            Dictionary<String, Object> newState = new Dictionary<string, object>();
            System.IO.MemoryStream msCopy = null;
            Boolean theDataHasBeenCheckedAndCopied = false;
            foreach (String theKey in originalState.Keys) {
                System.Object theData = originalState[theKey];
                theDataHasBeenCheckedAndCopied = false;

                if (!theDataHasBeenCheckedAndCopied) {
                    // Nested object dictionaries are copied recursively, which preserves layouts
                    // such as Images/Main and Markers/Standard.
                    Dictionary<String, Object> theObjectDict = theData as Dictionary<String, Object>;
                    if (theObjectDict != null) {
                        Dictionary<String, Object> newObjectDict = this.CopyStateInfo(theObjectDict);

                        newState.Add(theKey, newObjectDict);
                        theDataHasBeenCheckedAndCopied = true;
                    } else {
                        // String-to-string dictionaries are copied entry by entry. Strings are
                        // immutable, so sharing them is harmless.
                        Dictionary<String, String> theStringDict = theData as Dictionary<String, String>;
                        if (theStringDict != null) {
                            Dictionary<String, String> newObjectDict = new Dictionary<string, string>();
                            foreach (String key in theStringDict.Keys) {
                                newObjectDict[key] = theStringDict[key];
                            }

                            newState.Add(theKey, newObjectDict);

                            theDataHasBeenCheckedAndCopied = true;
                        }
                    }
                }

                if (!theDataHasBeenCheckedAndCopied) {
                    // protobuf objects are deep-copied by serializing and deserializing them as
                    // their own runtime type. Members that protobuf-net does not serialize are
                    // therefore lost in the copy.
                    var theProtoObject = theData as global::ProtoBuf.IExtensible;
                    if (theProtoObject != null) {
                        var targetType = theProtoObject.GetType();
                        msCopy = new System.IO.MemoryStream();

                        Serializer.NonGeneric.Serialize(msCopy, theData);
                        msCopy.Seek(0, System.IO.SeekOrigin.Begin);

                        Object finalProtoDatum = (Object)Serializer.NonGeneric.Deserialize(targetType, msCopy);

                        msCopy.Close();

                        newState.Add(theKey, finalProtoDatum);
                        theDataHasBeenCheckedAndCopied = true;
                    }
                }

                if (!theDataHasBeenCheckedAndCopied) {
                    // CopyTo reads from the source's current position, so only the remaining bytes
                    // are copied and the source is left at its end. The new stream's position is
                    // also at its end, and readers must seek back before reading.
                    System.IO.Stream theDataAsStream = theData as System.IO.Stream;
                    if (theDataAsStream != null) {
                        MemoryStream destStream = new MemoryStream();
                        theDataAsStream.CopyTo(destStream);

                        newState.Add(theKey, destStream);
                        theDataHasBeenCheckedAndCopied = true;
                    }
                }

                // Clone gives the new state its own Bitmap. Disposing one does not affect the
                // other.
                if (!theDataHasBeenCheckedAndCopied && theData is System.Drawing.Bitmap) {
                    System.Drawing.Bitmap theBitmap = ((System.Drawing.Bitmap)((System.Drawing.Bitmap)theData).Clone());

                    newState.Add(theKey, theBitmap);
                    theDataHasBeenCheckedAndCopied = true;
                }

                // Each inner array is copied with ToArray, so both the outer and the inner byte
                // arrays are new.
                if (!theDataHasBeenCheckedAndCopied && theData is byte[][]) {
                    Byte[][] bytes = ((byte[][])(((byte[][])theData)).Select(s => s.ToArray()).ToArray());

                    newState.Add(theKey, bytes);
                    theDataHasBeenCheckedAndCopied = true;
                }

                // Array.Clone copies only the element slots into a new array of the same length.
                if (!theDataHasBeenCheckedAndCopied && theData is FrameMapEntry[]) {
                    FrameMapEntry[] newValue = (FrameMapEntry[])(((FrameMapEntry[])theData).Clone());
                    newState.Add(theKey, newValue);
                    theDataHasBeenCheckedAndCopied = true;
                }

                // XML is round-tripped through its text form into a new XmlDocument.
                if (!theDataHasBeenCheckedAndCopied && theData is XmlDocument) {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    var sw = new StringWriter(sb);
                    var xw = new XmlTextWriter(sw);
                    (theData as XmlDocument).WriteTo(xw);

                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(sb.ToString());

                    newState.Add(theKey, xmlDoc);
                    theDataHasBeenCheckedAndCopied = true;
                }

                if (!theDataHasBeenCheckedAndCopied && theData is String) {
                    // String.Copy returns a distinct string instance with the same characters.
                    String theNewString = String.Copy((String)theData);
                    newState.Add(theKey, theNewString);
                    theDataHasBeenCheckedAndCopied = true;
                }

                // Boxed ints are unboxed and re-added, so they are copied by value.
                if (!theDataHasBeenCheckedAndCopied && theData is int) {
                    int theInt = (int)theData;
                    newState.Add(theKey, theInt);
                    theDataHasBeenCheckedAndCopied = true;
                }

                // The proxy is shared, not duplicated. AddReference registers the new state as
                // another holder of the same temporary file.
                if (!theDataHasBeenCheckedAndCopied && theData is TemporaryFileProxy) {
                    var proxy = ((TemporaryFileProxy)theData).AddReference();
                    newState.Add(theKey, proxy);
                    theDataHasBeenCheckedAndCopied = true;
                }
            }

            return newState;
        }


		/// <summary>
		/// Accepts .mkv or .is3 in any case, and only if the parser also recognises the content.
		/// Any exception from the parser counts as not handled and returns false.
		/// </summary>
		public static Boolean CanHandleThisFile(String fileName) {
            Boolean flag = false;
            // The extension test runs first, so files with other extensions are never opened.
            if ((String.Compare(System.IO.Path.GetExtension(fileName), ".MKV", true) == 0) ||
                (String.Compare(System.IO.Path.GetExtension(fileName), ".IS3", true) == 0)) {
                try {
                    MatroskaParser mp = new MatroskaParser();
                    flag = mp.isMatroskaFile(fileName);
                } catch {

                }
            }

            return flag;
        }
	}
}
