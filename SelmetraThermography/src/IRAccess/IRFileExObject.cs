/*
 * Wraps a loader and the image it produced, for zip-based and Matroska-based image files. The
 * path-based Load asks the zip loader and then the Matroska loader whether they can handle the
 * file, deserializes it into a dictionary, and builds an IRImage_Implementation from it. The
 * dictionary-based Load skips the file read and picks the loader from the dictionary's keys. Save,
 * SaveAs and SaveAsRAMFile first close the image's IS3 reader and then hand the image back to that
 * same loader. ImportIRBFile converts IRB data either into an IS3 movie through a video recorder,
 * or into an image written through a temporary zip. Name and status properties pass through to the
 * loaded image.
 */
#region UsingDirectives

using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.CodeDom;

using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using System.CodeDom.Compiler;
using System.Diagnostics;

#endregion UsingDirectives

namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// This is a wrapper class for using the new File formats (.IS2, .IS3)
    /// </summary>
    public class IRFileExObject : IRFileEx, IRFile_Base, IDisposable
    {
        /// <summary>
        /// The image built by the last successful Load; null before any load and after Dispose. The
        /// pass-through properties cast it to IRFileEx, so the image must implement that interface
        /// or those getters throw NullReferenceException.
        /// </summary>
        private IRLoadable _loadable = null;
        /// <summary>
        /// Non-null only when the current loader is a Matroska loader; returns null after a zip
        /// load or before any load.
        /// </summary>
        public MatroskaFileLoader MatroskaFileLoader
        {
            get { return _loader as MatroskaFileLoader; }
        }

        public IRFileExObject()
        {
        }

        /// <summary>
        /// The loader is asked to release the image's state only when both a loader and an
        /// IRImage_Implementation are present. Clearing all three references afterwards makes Save
        /// and SaveAs do nothing, and makes SaveAsRAMFile return null.
        /// </summary>
        public void Dispose()
        {
            if (_loader != null)
            {
                IRImage_Implementation impl = LoadedObject as IRImage_Implementation;
                if (impl != null)
                    _loader.DisposeThis(impl.State);
            }
            _loader = null;
            _loadable = null;
            _internalMatroskaFileObject = null;
        }
        #region IRFileExObject Members

        /// <summary>
        /// Name of File
        /// </summary>
        /// <returns>Name of File</returns>
        public virtual string Name
        {
            get { return _loadable != null ? (_loadable as IRFileEx).Name : string.Empty; }

        }

        /// <summary>
        /// Name of File Without Extension
        /// </summary>
        /// <returns>Name Of File Without Extension</returns>
        public virtual string NameWithoutExtension
        {
            get { return _loadable != null ? (_loadable as IRFileEx).NameWithoutExtension : string.Empty; }
        }

        /// <summary>
        /// Full Path Name of File
        /// </summary>
        /// <returns>Full Path Name of File</returns>
        public virtual string FullPath
        {
            get { return _loadable != null ? (_loadable as IRFileEx).FullPath : string.Empty; }
        }

        /// <summary>
        /// IRLoadable Object that was opened by this File
        /// </summary>
        /// <returns>IRLoadable</returns>
        public virtual IRLoadable LoadedObject
        {
            // Returns _loadable unchanged; both branches of the conditional give the same value.
            get { return _loadable == null ? null : _loadable; }
        }

        /// <summary>
        /// CLSCompliant is a interface contract for using this method
        /// This reduces the mistakes of opening File in Read Write Mode 
        /// Local Drivers
        /// </summary>
        /// <returns>True is Successful</returns>
        [System.CLSCompliant(false)]
        public virtual IRLoadable Load(string fileName)
        {
            // Delegates to the three-argument overload with open flags 0 and no bitmap settings.
            return Load(fileName, 0, null);
        }

        /// <summary>
        /// Saves a File back to its Original file name having the correct extension
        /// </summary>
        /// <returns>True is Successful</returns>
        public virtual void Save()
        {
            CloseIS3Reader();
            if (_loader != null)
            {
                string fileName = string.Empty; 
                // The target path is the loaded object's own FullPath when it is an IRFile;
                // otherwise the path comes from its File.
                IRFile loadedFile = _loadable as IRFile;
                if (loadedFile == null)
                    fileName = _loadable.File.FullPath;
                else
                    fileName = loadedFile.FullPath;
                // Serializes through the loader that read the file, so a zip-loaded image is
                // written back by ZipFileLoader and a Matroska one by MatroskaFileLoader.
                _loader.Serialize(fileName, _loadable);
            }
        }

        /// <summary>
        /// Saves file to a differenct path than the orginal
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>True is Successful</returns>
        public virtual void SaveAs(string fileName)
        {
            CloseIS3Reader();
            if (_loader != null)
            {
                // Only the output path differs from Save; _loadable stays the same object.
                _loader.Serialize(fileName, _loadable);
            }
        }

        /// <summary>
        /// Allows undo of IS3 and IS2 files normally you cannot save changes to the image until you close the readers
        /// This code can be used so that the editor is a RAMFile representation of the OpenAccess File and
        /// will not change Move or Destroy the OA File it was orginally created from
        /// </summary>
        /// <returns></returns>
        public virtual IRLoadable SaveAsRAMFile()
        {
            // Order matters: the IS3 reader is closed and ConvertData runs before the loader
            // builds the copy.
            CloseIS3Reader();
            ConvertData();
            if (_loader != null)
            {
                // Passes this wrapper rather than the image, so the loader reaches the image
                // through it; IRCloneObject gets its clones from here.
                return _loader.SaveAsRAMFile(this);
            }
            if (_internalMatroskaFileObject != null)
            {
                return _internalMatroskaFileObject.SaveAsRAMFile(null);
            }
            return null;
        }

        private void ConvertData()
        {
        }

        /// <summary>
        /// Does nothing unless the loaded object is an IRImage_Implementation.
        /// </summary>
        public void CloseIS3Reader()
        {
            IRImage_Implementation impl = _loadable as IRImage_Implementation;
            if (impl != null)
                impl.CloseIS3Reader();
        }

        /// <summary>
        /// File is Only Opened by this method
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="openFlags"></param>
        /// <param name="bmpGenerationSettings"></param>
        /// <returns>True is Successful</returns>
        [System.CLSCompliant(false)]
        public virtual IRLoadable Load(string fileName, int openFlags, IIRBitmapGenerationSettings bmpGenerationSettings)
        {
            // The zip loader is asked first, so a file that both loaders accept is opened as zip.
            // Any exception is written to debug output and turns into null. Null is also returned
            // when neither loader accepts the file or deserialization yields null.
            try
            {
                if (ZipFileLoader.CanHandleThisFile(fileName))
                {
                    _loader = new ZipFileLoader(null);
                    Dictionary<string, object> entireFileContents = _loader.Deserialize(fileName);

                    //Fix frame correlation
                    try
                    {
                        // Runs before the null check on the dictionary. A null dictionary or any
                        // other failure in correlation is swallowed, so it never stops the load.
                        ImageEnergySource_Gemini_IS2.DoFrameCorrelation(-1, entireFileContents);
                    }
                    catch
                    {
                        //do nothing

                    }
                    if (entireFileContents != null)
                    {
                        // Contents that no radiometric energy source accepts are loaded as
                        // VLImage2, a visible-light image, instead of Image2.
                        if (IsRadiometricImage(entireFileContents))
                        {
                            IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.Image2, fileName, 0, entireFileContents);
                            // Links the image back to this wrapper; IRCloneObject expects an
                            // image's File to be an IRFileExObject.
                            image.SetFileObject(this);
                            _loadable = image;
                        }
                        else
                        {
                            IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.VLImage2, fileName, 0, entireFileContents);
                            image.SetFileObject(this);
                            _loadable = image;
                        }
                        return _loadable;
                    }
                }
                else if (MatroskaFileLoader.CanHandleThisFile(fileName))
                {
                    _loader = new MatroskaFileLoader(null);
                    // Matroska contents always load as VideoEmbedded, with no radiometric check.
                    Dictionary<string, object> imageFileContents = _loader.Deserialize(fileName);
                    if (imageFileContents != null)
                    {
                        IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.VideoEmbedded, fileName, 0, imageFileContents);
                        image.SetFileObject(this);
                        _loadable = image;
                        return _loadable;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns true as soon as any of the energy sources accepts the contents; later checks are
        /// skipped. The IS3 sources are tested with VideoEmbedded even though the caller only uses
        /// this for zip contents.
        /// </summary>
        private bool IsRadiometricImage(Dictionary<string, object> imageFileContents)
        {
            bool retVal = false;
            if (ImageEnergySource_Gemini_IS2.CanHandleThis(ImageTypes.Image2, imageFileContents))
                retVal = true;
            else if (ImageEnergySource_Gemini_IS3.CanHandleThis(ImageTypes.VideoEmbedded, imageFileContents))
                retVal = true;
            else if (ImageEnergySource_Phantom_IS2.CanHandleThis(ImageTypes.Image2, imageFileContents))
                retVal = true;
            else if (ImageEnergySource_Phantom_IS3.CanHandleThis(ImageTypes.VideoEmbedded, imageFileContents))
                retVal = true;
            else if (ImageEnergySource_Romulus_IS2.CanHandleThis(ImageTypes.Image2, imageFileContents))
                retVal = true;
            else if (ImageEnergySource_Streaming_IS2.CanHandleThis(ImageTypes.Image2, imageFileContents))
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Returns true only when an output file was written. The destination name is passed by
        /// reference because the loader may change it, and the movie path also replaces its
        /// extension, so that "a.IS2" becomes "a.IS3". CanImportIRBFile takes no file name, so it
        /// checks only whether the zip loader can import at all.
        /// </summary>
        public bool ImportIRBFile(string sourceFileName, ref string destinationFileName)
        {
            try
            {
                if (ZipFileLoader.CanImportIRBFile())
                {
                    _loader = new ZipFileLoader(null);
                    Dictionary<string, object> entireFileContents = _loader.ImportIRBFile(sourceFileName, ref destinationFileName);
                    if (entireFileContents != null)
                    {
                        bool retVal = false;
                        // Movie frames take precedence: a dictionary with "MovieFrameData" is
                        // always written as an IS3 movie, whatever else it holds.
                        if (entireFileContents.ContainsKey("MovieFrameData"))
                        {
                            destinationFileName = System.IO.Path.ChangeExtension(destinationFileName, ".IS3");
                            retVal = WriteMovieFromIRBFrames(entireFileContents, ref destinationFileName);
                        }
                        else if (entireFileContents.Count > 0)
                        {
                            // For example, a destination of "a.IS2" gives the temporary file
                            // "a.IS2-tmp" in the same folder.
                            string newIS2FileName = destinationFileName + "-tmp";

                            // The contents are written to a temporary zip and reloaded through
                            // Load, which only succeeds if they form an image. SaveAs then writes
                            // that image to the real destination. This object stays loaded with
                            // the image read from the temporary file.
                            ZipFileLoader.SaveToZip(newIS2FileName, entireFileContents);
                            try
                            {
                                //we need to make sure that object is an image

                                if (Load(newIS2FileName) != null)
                                {
                                    SaveAs(destinationFileName);
                                    retVal = true;
                                }

                            }
                            catch
                            {
                                //do nothing
                            }
                            finally
                            {
                                // Failing to delete the temporary file is ignored, so it cannot
                                // change the result already set.
                                try
                                {
                                    if (System.IO.File.Exists(newIS2FileName))
                                        System.IO.File.Delete(newIS2FileName);
                                }
                                catch
                                {
                                }
                            }
                        }
                        return retVal;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return false; //something wrong
        }

        /// <summary>
        /// Collects camera info, IR image info, VL metadata, calibration data and markers from
        /// fixed dictionary keys into one ATTACHMENT_DATA_VGPB. The wrapper is then serialized with
        /// protobuf-net into a byte array. A missing key, or a value of another type, leaves that
        /// field null because each value is read with an "as" cast.
        /// </summary>
        private byte[] GetAttachmentsData(Dictionary<string, object> irbFileContents)
        {
            byte[] retVal = null;
            ATTACHMENT_DATA_VGPB wrapper = new ATTACHMENT_DATA_VGPB();

            //1) Camera Info
            wrapper.cameraInfo = null;
            if (irbFileContents.ContainsKey("CameraInfo.gpbenc"))
                wrapper.cameraInfo = irbFileContents["CameraInfo.gpbenc"] as THERMAL_IMAGER_INFO_DATA_GPB;

            //2) Image Info
            wrapper.imageInfo = null;
            if (irbFileContents.ContainsKey("Images"))
            {
                Dictionary<string, object> imagesDict = irbFileContents["Images"] as Dictionary<string, object>;
                if ((imagesDict != null) && imagesDict.ContainsKey("Main"))
                {
                    Dictionary<string, object> mainDict = imagesDict["Main"] as Dictionary<string, object>;
                    if ((mainDict != null) && mainDict.ContainsKey("IRImageInfo.gpbenc"))
                        wrapper.imageInfo = mainDict["IRImageInfo.gpbenc"] as THERMAL_IMAGE_INFO_DATA_VGPB;


                    if ((mainDict != null) && mainDict.ContainsKey("VLImageInfo.gpbenc"))
                        wrapper.vlImageMetadata = mainDict["VLImageInfo.gpbenc"] as VL_IMAGE_METADATA_VGPB;
                }
            }

            //3) Calibration Data
            wrapper.calibrationData = null;
            if (irbFileContents.ContainsKey("CalibrationData.gpbenc"))
                wrapper.calibrationData = irbFileContents["CalibrationData.gpbenc"]as CALIBRATION_DATA_VGPB;

            wrapper.markers = GetMarkers(irbFileContents);

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The non-generic serializer picks the contract from the object's runtime type.
                ProtoBuf.Serializer.NonGeneric.Serialize(ms, wrapper);
                retVal = ms.ToArray();
            }

            return retVal;
        }

        /// <summary>
        /// Always returns a collection, which is empty when there is no "Markers" key. Standard
        /// markers are matched by four fixed entry names, and other names are skipped. Every
        /// user-defined entry adds one wrapper, in the dictionary's enumeration order.
        /// </summary>
        private USER_DEFINED_MARKER_COLLECTION GetMarkers(Dictionary<string, object> irbFileContents)
        {
            USER_DEFINED_MARKER_COLLECTION retVal = new USER_DEFINED_MARKER_COLLECTION();

            if (irbFileContents.ContainsKey("Markers"))
            {
                //Build MARKER_COLLECTION data
                Dictionary<string, object> markersDict = irbFileContents["Markers"] as Dictionary<string, object>;

                //1) Standard Markers
                if ((markersDict != null) && markersDict.ContainsKey("Standard"))
                {
                    Dictionary<string, object> standardDict = markersDict["Standard"] as Dictionary<string, object>;
                    if (standardDict != null)
                    {
                        //Build STANDARD_MARKER_COLLECTION
                        foreach (KeyValuePair<string, object> obj in standardDict)
                        {
                            // Each known name creates its slot's wrapper even when the value has
                            // the wrong type; the marker inside it is then null.
                            switch (obj.Key)
                            {
                                case "Centerpoint.gpbenc":
                                    retVal.centerPoint = new USER_DEFINED_MARKER_WRAPPER();
                                    retVal.centerPoint.markerPoint = obj.Value as USER_DEFINED_MARKER_POINT;
                                    break;
                                case "Centerbox.gpbenc":
                                    retVal.centerBox = new USER_DEFINED_MARKER_WRAPPER();
                                    retVal.centerBox.markerRectangle = obj.Value as USER_DEFINED_MARKER_RECTANGLE;
                                    break;
                                case "Hotpoint.gpbenc":
                                    retVal.hotPoint = new USER_DEFINED_MARKER_WRAPPER();
                                    retVal.hotPoint.markerPoint = obj.Value as USER_DEFINED_MARKER_POINT;
                                    break;
                                case "Coldpoint.gpbenc":
                                    retVal.coldPoint = new USER_DEFINED_MARKER_WRAPPER();
                                    retVal.coldPoint.markerPoint = obj.Value as USER_DEFINED_MARKER_POINT;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                //2) User Defined Markers
                if ((markersDict != null) && markersDict.ContainsKey("UserDefined"))
                {
                    Dictionary<string, object> userDefinedDict = markersDict["UserDefined"] as Dictionary<string, object>;
                    if (userDefinedDict != null)
                    {
                        foreach (KeyValuePair<string, object> obj in userDefinedDict)
                        {
                            USER_DEFINED_MARKER_WRAPPER newWrapper = new USER_DEFINED_MARKER_WRAPPER();

                            // Only the first matching type fills a slot. A value of none of these
                            // five types still adds a wrapper with every slot empty.
                            if (obj.Value is USER_DEFINED_MARKER_POINT)
                                newWrapper.markerPoint = obj.Value as USER_DEFINED_MARKER_POINT;
                            else if (obj.Value is USER_DEFINED_MARKER_POINT_LINE)
                                newWrapper.markerLine = obj.Value as USER_DEFINED_MARKER_POINT_LINE;
                            else if (obj.Value is USER_DEFINED_MARKER_RECTANGLE)
                                newWrapper.markerRectangle = obj.Value as USER_DEFINED_MARKER_RECTANGLE;
                            else if (obj.Value is USER_DEFINED_MARKER_POINT_ELLIPSE)
                                newWrapper.markerEllipse = obj.Value as USER_DEFINED_MARKER_POINT_ELLIPSE;
                            else if (obj.Value is USER_DEFINED_MARKER_POINT_POLYGON)
                                newWrapper.markerPolygon = obj.Value as USER_DEFINED_MARKER_POINT_POLYGON;

                            retVal.userDefinedMarkers.Add(newWrapper);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Set only by the dictionary-based Load when movie frames are present, and then it is the
        /// same object as _loader. SaveAsRAMFile uses it only when _loader is null.
        /// </summary>
        MatroskaFileLoader _internalMatroskaFileObject = null;
        /// <summary>
        /// File is Only Opened by this method
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="imageFileContents"></param>
        /// <param name="openFlags"></param>
        /// <param name="bmpGenerationSettings"></param>
        /// <returns>True is Successful</returns>
        public virtual IRLoadable Load(string fileName, Dictionary<string, object> imageFileContents, int openFlags, IIRBitmapGenerationSettings bmpGenerationSettings)
        {
            // Nothing is read from disk; fileName is only handed to the image. A null dictionary
            // returns null, and exceptions are swallowed without the debug output that the
            // path-based Load writes.
            try
            {
                if (imageFileContents != null)
                {
                    // Keys decide the loader: movie frames go to Matroska, and everything else,
                    // IS2 v2 files with Romulus or Nemesis calibration too, to the zip loader.
                    if(imageFileContents.ContainsKey("MovieFrameData"))
                    {
                        // Unlike the path-based Load, the loader is built around the given
                        // dictionary instead of null.
                        _loader = new MatroskaFileLoader(imageFileContents);
                        _internalMatroskaFileObject = _loader as MatroskaFileLoader;
                        if (imageFileContents != null)
                        {
                            // this is for doing direct writing to a different object
                            IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.VideoEmbedded, fileName, 0, imageFileContents);
                            image.SetFileObject(this);
                            _loadable = image;
                            return _loadable;
                        }
                    }
                    else if (imageFileContents.ContainsKey("CalibrationData.Romulus"))
                    {
                        _loader = new ZipFileLoader(imageFileContents);
                        if (imageFileContents != null)
                        {
                            IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.Image2, fileName, 0, imageFileContents);
                            image.SetFileObject(this);
                            _loadable = image;
                            return _loadable;
                        }
                    }
                    else if (imageFileContents.ContainsKey("CalibrationData.Nemesis"))
                    {
                        _loader = new ZipFileLoader(imageFileContents);
                        if (imageFileContents != null)
                        {
                            IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.Image2, fileName, 0, imageFileContents);
                            image.SetFileObject(this);
                            _loadable = image;
                            return _loadable;
                        }
                    }
                    else
                    {
                        _loader = new ZipFileLoader(imageFileContents);
                        if (imageFileContents != null)
                        {
                            IRImage_Implementation image = IRImage_Implementation.Load(ImageTypes.Image2, fileName, 0, imageFileContents);
                            image.SetFileObject(this);
                            _loadable = image;
                            return _loadable;
                        }
                    }

                    return null;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// File Status in Read Only
        /// </summary>
        /// <returns>True if Read Only</returns>
        public virtual bool IsReadOnly
        {
            // Returns false, not an error, when nothing is loaded.
            get { return _loadable != null ? (_loadable as IRFileEx).IsReadOnly : false; }
        }

        /// <summary>
        /// File status if Media is Read Only
        /// </summary>
        /// <returns> True if Media is Read Only</returns>
        public virtual bool IsOnReadOnlyMedia
        {
            get { return _loadable != null ? (_loadable as IRFileEx).IsOnReadOnlyMedia : false; }
        }

        /// <summary>
        /// Gives the open flags of the Object if given else raises an exception
        /// </summary>
        /// <returns> open flags</returns>
        public virtual int OpenFlags
        {
            // Unlike the other pass-through properties, this throws a plain Exception when nothing
            // is loaded instead of returning a default.
            get
            {
                if (_loadable != null)
                    return (_loadable as IRFileEx).OpenFlags;
                throw new Exception();
            }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// NGFileLoaderInterface is responsible for this operation
        /// This interface helps the normal disk and RAM file work with same code
        /// </summary>
        private NGFileLoaderInterface _loader;

        #endregion

        /// <summary>
        /// Write IRB frames to movie
        /// </summary>
        /// <param name="irbFileContents"></param>
        /// <param name="destinationFileName"></param>
        private bool WriteMovieFromIRBFrames(Dictionary<string, object> irbFileContents, ref string destinationFileName)
        {
            // Returns false at once when the main image dictionary has no "SourceIRBFileName".
            // Otherwise the result is whether recording started, which means at least one IR frame
            // was written.
            bool retVal = false;

            Dictionary<string, object> mainImgDictionary = DictionaryBufferHelpers.GetImagesMainDictionary(irbFileContents);
            string sourceIRBFileName = string.Empty;
            if (mainImgDictionary.ContainsKey("SourceIRBFileName"))
            {
                TemporaryFileProxy sourceFile = mainImgDictionary["SourceIRBFileName"] as TemporaryFileProxy;
                // Adds a reference to the temporary source file so it is held while the frames are
                // read; the reference is released after the frame loop.
                sourceFile.AddReference();
                sourceIRBFileName = sourceFile.Filename;

                byte[] cfTableGenericBuffer = null;
                try
                {
                    // The visual-light buffer is optional. If the file is missing or unreadable
                    // the buffer stays null, and no VL frames are written.
                    cfTableGenericBuffer = System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TemporaryVisualLightData.BIN"));
                }
                catch
                {
                }
                //read frames
                SortedDictionary<DateTime, byte[]> movieFrames = (SortedDictionary<DateTime, byte[]>)irbFileContents["MovieFrameData"];

                //open IRB file 
                int SensorWidthAfterBinning = 640;
                int SensorHeightAfterBinning = 480;
                int irWidth = 640;
                int irHeight = 480;

                VideoRecorder videoRec = new VideoRecorder(true, true, false, true, SensorWidthAfterBinning, SensorHeightAfterBinning, irWidth, irHeight, 1, 0, 16);
                bool firstIRPacketWritten = false;

                //get the low bid data -  fastest way to read some data from C++ lib
                UInt32 embeddedIRBLowBidSignal = 0;
                UInt32 IRLowBidSignalDeadLine = 0;
                UInt32 visualRGB_GainCorrectionPresent = 0;
                UInt32 visualRGB_GainCorrectionApplied = 0;
                UInt32 IRBCoreDataFormatGenerationNumber = 0;
                UInt32 reportedOnIndex = 0;
                // Only the status and the deadline value are used afterwards; a status of 0 is
                // treated as success.
                int retSt = PhantomWrapper.IRBW_vc3_irb_get_data_length(sourceIRBFileName, ref embeddedIRBLowBidSignal, ref IRLowBidSignalDeadLine, ref visualRGB_GainCorrectionPresent, ref visualRGB_GainCorrectionApplied, ref IRBCoreDataFormatGenerationNumber, ref reportedOnIndex);
                // A zero deadline from the length query skips the frame loop entirely. Attachments
                // are still written, but the method returns false.
                if (retSt == 0 && IRLowBidSignalDeadLine != 0)
                {
                    PhantomWrapper.VC_IRB_IRDATA_HEADER irDataHeader;
                    ushort[] irDataBuffer = null;
                    byte[] combinedBuffer = null;

                    //gettign the low bid along with the data

                    int structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2));
                    byte[] headerBuffer = new byte[structSize];
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(structSize);

                    DateTime lastT = DateTime.Now;
                    IntPtr dataAgainClipped = new IntPtr();
                    SortedDictionary<DateTime, byte[]> irbFrames = new SortedDictionary<DateTime, byte[]>();

                    // A zero handle means the reader did not open. The loop is then skipped,
                    // recording never starts, and the method returns false.
                    IntPtr hIRBReader = PhantomWrapper.IRBW_vc_irb_sequence_open_IRBDLL(sourceIRBFileName, out irDataHeader, out irDataBuffer, IRLowBidSignalDeadLine, ref dataAgainClipped);
                    if (hIRBReader.ToInt32() != 0)
                    {
                        ushort lastLowSyncMS = 0;
                        ushort lastLowSyncLS = 0;
                        // loop the reading until low bid toggles
                        do
                        {
                            double dblImageTime = irDataHeader.ImgTime;
                            // The image time is an OLE Automation date: whole days since 30 Dec
                            // 1899 plus a fraction of a day. For example 45000.25 gives day 45000
                            // plus 0.25 * 86,400,000 = 21,600,000 ms, which is 06:00; the header's
                            // milliseconds beyond it follow, as in the live frames' times.
                            DateTime dtBase = new DateTime(1899, 12, 30);    //that is the base of the double !
                            DateTime dtOfDouble = dtBase.AddDays((int)dblImageTime);
                            dblImageTime -= (int)dblImageTime;
                            dblImageTime *= (1000 * 60 * 60 * 24.0);
                            DateTime imgTime = dtOfDouble.AddMilliseconds(dblImageTime + irDataHeader.ImgMilliTime);
                            // Recording starts, uncompressed, at the first frame's time, so the
                            // output file is only created once a frame has been read.
                            if (!firstIRPacketWritten)
                            {
                                videoRec.CompressionScheme = CompressionScheme.None;
                                //close also after recording
                                videoRec.StartRecording(destinationFileName, imgTime);
                                firstIRPacketWritten = true;
                            }
                            //just copy before the low bid  (17900 cca) - the last IR packet was missing for some reason
                            if (irDataBuffer[irDataBuffer.Length - 1] == 0)
                            {
                                irDataBuffer[irDataBuffer.Length - 1] = lastLowSyncMS;
                                if (irDataBuffer[irDataBuffer.Length - 2] == 0)
                                {
                                    irDataBuffer[irDataBuffer.Length - 2] = lastLowSyncLS;
                                }
                            }
                            else
                            {
                                lastLowSyncMS = irDataBuffer[irDataBuffer.Length - 1];
                                lastLowSyncLS = irDataBuffer[irDataBuffer.Length - 2];
                            }
                            // The header is marshalled into the unmanaged block and copied out as
                            // bytes so it can prefix the pixel words.
                            System.Runtime.InteropServices.Marshal.StructureToPtr(irDataHeader, ptr, true);
                            System.Runtime.InteropServices.Marshal.Copy(ptr, headerBuffer, 0, structSize);

                            //combined buffer of header + irData - this data is ok for a new phantom init  - cool
                            if (combinedBuffer == null)
                                combinedBuffer = new byte[headerBuffer.Length + 2 * irDataBuffer.Length];
                            System.Buffer.BlockCopy(headerBuffer, 0, combinedBuffer, 0, headerBuffer.Length);
                            System.Buffer.BlockCopy(irDataBuffer, 0, combinedBuffer, headerBuffer.Length, 2 * irDataBuffer.Length);
                            //write VL
                            if (cfTableGenericBuffer != null)
                                videoRec.WriteVLFrameOfData(imgTime, cfTableGenericBuffer);
                            //write IR
                            videoRec.WriteIRFrameOfData(imgTime, combinedBuffer);

                            // StopRecording uses the time of the last written frame; if no frame
                            // was read, it keeps the DateTime.Now taken before the loop.
                            lastT = imgTime;
                            irDataBuffer = null;
                            // Forces a collection between frames so each frame's arrays are
                            // reclaimed before the next read allocates new ones.
                            GC.Collect(0);
                            GC.GetTotalMemory(true);
                            // Being a do-while, the loop always writes the frame returned by the
                            // open call, and it tests the status and the clipped flag only for the
                            // frames after it.
                            retSt = PhantomWrapper.IRBW_vc_irb_sequence_getnext_irdata_IRBDLL(hIRBReader, out irDataHeader, out irDataBuffer, IRLowBidSignalDeadLine, ref dataAgainClipped);
                        }
                        while (retSt == 0 && dataAgainClipped.ToInt32() == 1);// as long as the lowbid does not toggle
                        // The reader is closed only if it was opened.
                        PhantomWrapper.IRBW_vc_irb_sequence_close_IRBDLL(hIRBReader);
                    }
                    videoRec.StopRecording(lastT);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                    ptr = IntPtr.Zero;

                    sourceFile.ReleaseReference();
                }

                //write attachments
                byte[] attachmentsData = GetAttachmentsData(irbFileContents);
                videoRec.WriteAttachmentsData(attachmentsData);

                videoRec.CloseMatroskaFile();
                GC.Collect(0);
                GC.GetTotalMemory(true);
                retVal = firstIRPacketWritten;
            }
            return retVal;
        }

    }
}
