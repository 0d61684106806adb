/*
 * Converts between the IS2 thermal-image container, which is a zip archive, and an in-memory tree
 * of Dictionary<string, object>. In that tree each archive folder becomes a nested dictionary, and
 * each entry becomes an object chosen by its name and extension. Deserialize walks the archive
 * entry by entry: paths whose first folder is listed in _nestedIS2Elements go through
 * HandleNestedElementLoading, and the rest are loaded with LoadElementFromStream. SaveToZip walks
 * the tree back out, choosing an encoding for each value by testing its type in a fixed order.
 * ImportIRBFile_static builds the same kind of tree from an IRB file read through PhantomWrapper,
 * taking camera, image, marker, calibration, visual-light, photo-note and thumbnail entries from
 * the IR header and the file's text definitions. The static name tables at the end feed GetKeyFor
 * and the loaders, and MAX_REASONABLE_COMPONENT_SIZE decides when data moves from memory into
 * temporary files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Streaming;
using Selmetra.Thermography.IRAccess.Utilities;
using Ionic.Zip;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess
{
    public class ZipFileLoader : NGFileLoaderInterface, IDisposable
    {
        /// <summary>
        /// Byte threshold of 50,000,000 shared by several paths. QuickConvertIRBFile refuses larger
        /// sources, Deserialize extracts larger entries to a temporary file instead of a
        /// MemoryStream, HandleNestedElementLoading caps its copy buffer at it, and SaveAsRAMFile
        /// writes to a temporary file when the estimated content is larger.
        /// </summary>
        private const int MAX_REASONABLE_COMPONENT_SIZE = 50000000;

        public static bool CanImportIRBFile()
        {
            return true;
        }

        /// <summary>
        /// Rewrites a single-frame IRB file to destinationFileName by reading its IR data and
        /// visual image through PhantomWrapper and writing both back with
        /// vc_irbonline_write_irb_file. It returns true once that write call has been made. It
        /// returns false for sources over MAX_REASONABLE_COMPONENT_SIZE, for files whose length
        /// query fails or reports no IR data, and for multi-frame files. ImportIRBFile_static calls
        /// it to get a converted temporary copy to read the 16-bit IR data from.
        /// </summary>
        public static bool QuickConvertIRBFile(string sourceFileName, string destinationFileName)
        {
            bool retVal = false;
            FileInfo fInfo = new FileInfo(sourceFileName);
            // A source of 60,000,000 bytes returns false here before PhantomWrapper is called, so
            // ImportIRBFile_static falls back to reading its own copy of the original file.
            if (fInfo.Length > MAX_REASONABLE_COMPONENT_SIZE)
                return retVal;
            
            uint uiIrbPreviewData = 0;
            uint uiIrbIRData = 0;
            uint uiIrbVisData = 0;
            uint uiIrbAudioData = 0;
            uint uiIrbDefs = 0;
            uint uiIrbFrameCount = 0;

            // Fills the six size and count values from the IRB file; a non-zero iRet or a zero IR
            // length means there is nothing to convert, and false is returned.
            int iRet = PhantomWrapper.IRBW_vc3_irb_get_data_length(sourceFileName, ref uiIrbPreviewData, ref uiIrbIRData,
                ref uiIrbVisData, ref uiIrbAudioData, ref uiIrbDefs, ref uiIrbFrameCount);

            if (iRet == 0 && uiIrbIRData != 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Filename: " + sourceFileName);
                sb.AppendLine("\tIR preview length: " + uiIrbPreviewData.ToString());
                sb.AppendLine("\tIR length: " + uiIrbIRData.ToString());
                sb.AppendLine("\tVIS length: " + uiIrbVisData.ToString());
                sb.AppendLine("\tAudio length: " + uiIrbAudioData.ToString());
                sb.AppendLine("\tDefinitions length: " + uiIrbDefs.ToString());
                sb.AppendLine("\tFrame count: " + uiIrbFrameCount.ToString());

                PhantomWrapper.VC_IRB_IRDATA_HEADER hdrIR;
                UInt16[] irData = null;
                // Counts from 2 up to one below UInt32.MaxValue mark a sequence, which is not
                // converted. A count of UInt32.MaxValue takes the single-frame branch here, but
                // ImportIRBFile_static does not call this method for such a file because it routes
                // that count to its own sequence branch first.
                if (uiIrbFrameCount > 1 && uiIrbFrameCount < UInt32.MaxValue)
                {
                    retVal = false;
                }
                else
                {
                    // uiIrbIRData tells the wrapper how many bytes of IR data to read; hdrIR and
                    // irData are then handed unchanged to the writer below.
                    PhantomWrapper.IRBW_vc_irb_get_irdata16(sourceFileName, out hdrIR, out irData, uiIrbIRData);

                    PhantomWrapper.VC_IRB_VIS_HEADER hdrVIS;
                    Byte[] visData = null;
                    PhantomWrapper.IRBW_vc_irb_get_vis(sourceFileName, out hdrVIS, out visData, uiIrbVisData);
                    int visLength = 0;
                    // When the file has no visual image, a substitute header and an all-zero
                    // buffer are built so that the writer still receives a complete visual header
                    // and buffer. The header length field is the marshalled size of the
                    // VC_IRB_VIS_HEADER struct.
                    if (visData == null)
                    {
                        hdrVIS = new PhantomWrapper.VC_IRB_VIS_HEADER();
                        hdrVIS.length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(hdrVIS);
                        hdrVIS.version = 1;
                        hdrVIS.pixelFmt = 1;
                        hdrVIS.visWidth = 640;
                        hdrVIS.visHeight = 480;
                        // At three bytes per pixel, 640 by 480 gives 3 × 480 × 640 = 921,600 zero
                        // bytes.
                        visData = new Byte[3 * hdrVIS.visHeight * hdrVIS.visWidth];
                    }
                    visLength = visData.Length;

                    // Path.GetTempFileName creates an empty file, so the destination handed in by
                    // ImportIRBFile_static already exists; it is removed first, and a failed
                    // delete is ignored.
                    if (File.Exists(destinationFileName))
                    {
                        try
                        {
                            File.Delete(destinationFileName);
                        }
                        catch {}
                    }
                    // irData.Length is the number of UInt16 samples, while visLength is the number
                    // of bytes in the visual buffer.
                    PhantomWrapper.vc_irbonline_write_irb_file(destinationFileName, hdrIR, irData, (uint)irData.Length, hdrVIS, visData, (uint)visLength);
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Instance entry point that forwards to ImportIRBFile_static; destinationFileName is
        /// passed by reference, but neither method assigns it.
        /// </summary>
        public Dictionary<string, object> ImportIRBFile(string sourceFileName, ref string destinationFileName)
        {
            return ImportIRBFile_static(sourceFileName, ref destinationFileName);
        }

        /// <summary>
        /// Builds an IS2-style state dictionary from an IRB file. After checking that the file
        /// reports IR data, it copies the source to a temporary file and parses the text
        /// definitions. It then gets the IR header, and for single frames the IR data through a
        /// converted copy, and lets the ImportIRB helpers add their entries in turn. When the
        /// length query fails or reports no IR data, the returned dictionary is empty rather than
        /// null.
        /// </summary>
        public static Dictionary<string, object> ImportIRBFile_static(string sourceFileName, ref string destinationFileName)
        {
            var retVal = new Dictionary<string, object>();

            uint uiIrbPreviewData = 0;
            uint uiIrbIRData = 0;
            uint uiIrbVisData = 0;
            uint uiIrbAudioData = 0;
            uint uiIrbDefs = 0;
            uint uiIrbFrameCount = 0;

            int iRet = PhantomWrapper.IRBW_vc3_irb_get_data_length(sourceFileName, ref uiIrbPreviewData, ref uiIrbIRData,
                ref uiIrbVisData, ref uiIrbAudioData, ref uiIrbDefs, ref uiIrbFrameCount);

            if (iRet == 0 && uiIrbIRData != 0)
            {
                // Copies the source into a TemporaryFileProxy stored under SourceIRBFileName in
                // the main images dictionary; the lookup below reads that copy's path, so later
                // PhantomWrapper reads use the copy.
                AddIRBSourceFileToDictionary(sourceFileName, retVal);
                var m_imagesMainDictionary = DictionaryBufferHelpers.GetImagesMainDictionary(retVal);

                string sPhysIrbFileName = String.Empty;
                // A value that is not a TemporaryFileProxy makes the as-cast yield null and the
                // Filename access throw; the catch then falls back to the original sourceFileName.
                if (m_imagesMainDictionary.ContainsKey("SourceIRBFileName"))
                {
                    try
                    {
                        sPhysIrbFileName = (m_imagesMainDictionary["SourceIRBFileName"] as TemporaryFileProxy).Filename;
                    }
                    catch
                    {
                        sPhysIrbFileName = sourceFileName;  //Decided to cautiously try this?
                    }
                }

                StringBuilder sbLog = new StringBuilder();
                sbLog.AppendLine("Filename: " + sourceFileName);
                sbLog.AppendLine("\tIR preview length: " + uiIrbPreviewData.ToString());
                sbLog.AppendLine("\tIR length: " + uiIrbIRData.ToString());
                sbLog.AppendLine("\tVIS length: " + uiIrbVisData.ToString());
                sbLog.AppendLine("\tAudio length: " + uiIrbAudioData.ToString());
                sbLog.AppendLine("\tDefinitions length: " + uiIrbDefs.ToString());
                sbLog.AppendLine("\tFrame count: " + uiIrbFrameCount.ToString());

                string sOldDefinitionsBuffer = String.Empty;
                // uiIrbDefs gives the length of the definitions text. ParseDefinitions turns that
                // text into sections keyed by their bracketed headers, which the image, marker,
                // GPS, humidity and fusion helpers read.
                PhantomWrapper.IRBW_vc_irb_get_definitions(sPhysIrbFileName, out sOldDefinitionsBuffer, uiIrbDefs);
                Dictionary<string, Dictionary<string, string>> irbDefinitions = ParseDefinitions(sOldDefinitionsBuffer);

                PhantomWrapper.VC_IRB_IRDATA_HEADER hdrIR;
                UInt16[] irData = null;
                // A frame count above 1, or exactly UInt32.MaxValue, is handled as a sequence; for
                // these only the header is needed by the metadata helpers that follow.
                if (uiIrbFrameCount > 1 || UInt32.MaxValue == uiIrbFrameCount)
                {
                    IntPtr sequencer = IntPtr.Zero;
                    // The open call fills hdrIR and irData through its out parameters, and its
                    // returned handle goes straight to the close call, so no sequence stays open
                    // after this line.
                    PhantomWrapper.IRBW_vc_irb_sequence_close(PhantomWrapper.IRBW_vc_irb_sequence_open(sPhysIrbFileName, out hdrIR, out irData, uiIrbIRData, ref sequencer));
                    // MovieFrameData is added at the top level of the result with a null value,
                    // not inside the main images dictionary.
                    retVal.Add("MovieFrameData", null);
                }
                else
                {
                    //OpenAccess Image doesn't handle the temperature scaling yet, so resave the file in legacy format.
                    string tempIRBFile = Path.GetTempFileName();
                    // On success the IR data is read from the converted temporary copy, and that
                    // copy replaces the first one under SourceIRBFileName. On failure (too large,
                    // unreadable or multi-frame) the data is read from the first copy instead.
                    if (QuickConvertIRBFile(sPhysIrbFileName, tempIRBFile))
                    {
                        PhantomWrapper.IRBW_vc_irb_get_irdata16(tempIRBFile, out hdrIR, out irData, uiIrbIRData);
                        AddIRBSourceFileToDictionary(tempIRBFile, retVal);
                    }
                    else
                    {
                        PhantomWrapper.IRBW_vc_irb_get_irdata16(sPhysIrbFileName, out hdrIR, out irData, uiIrbIRData);
                    }
                }
                // These four helpers take their values from hdrIR. Each removes its key before
                // rebuilding it and swallows its own exceptions, so a helper that fails leaves its
                // entry missing without stopping the others.
                ImportIRBCameraInformation(retVal, hdrIR);
                ImportIRBImageInformation(retVal, hdrIR, irbDefinitions);
                ImportIRBMarkers(retVal, hdrIR, irbDefinitions);
                ImportIRBCalibrationData(retVal, hdrIR);

                PhantomWrapper.VC_IRB_VIS_HEADER hdrVIS;
                Byte[] visData = null;
                // The visual image is read from the path found earlier (the first temporary copy
                // or the original), not from the converted file. hdrVIS and visData then feed both
                // the fusion import and the photo-note import.
                PhantomWrapper.IRBW_vc_irb_get_vis(sPhysIrbFileName, out hdrVIS, out visData, uiIrbVisData);
                ImportIRBVisualLightInformation(retVal, hdrIR, hdrVIS, visData, irbDefinitions);
                // ImportIRBVisualLightInformation acts only when the [Merge] section both enables
                // and activates fusion, and ImportIRBPhotoNotes acts only when it does not. The
                // visual image therefore ends up either beside the IR data or as photo note 0.
                ImportIRBPhotoNotes(retVal, hdrIR, hdrVIS, visData, irbDefinitions);
                ImportIRBThumbnails(retVal);

                // Audio is fetched only when the length query reported some; a non-zero return
                // from the wrapper leaves Audio.wav absent.
                if (uiIrbAudioData > 0)
                {
                    Byte[] audioData = null;
                    int rval = PhantomWrapper.vc_irb_get_audio_wavefile(sPhysIrbFileName, out audioData);
                    if (rval == 0)
                        m_imagesMainDictionary["Audio.wav"] = audioData;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Parses INI-like definitions text into sections. A line that starts with a bracketed name
        /// of letters, digits or underscores opens a new section, keyed by that bracketed text
        /// including the brackets, such as [GPS]. Other lines are key=value pairs added to the
        /// current section. Null or empty text gives an empty result, without even the ungrouped
        /// section.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ParseDefinitions(string definitionsString)
        {
            Dictionary<string, Dictionary<string, string>> retVal = new Dictionary<string, Dictionary<string, string>>();
            if (!String.IsNullOrEmpty(definitionsString))
            {
                Dictionary<string, string> selectedSection = new Dictionary<string, string>();
                // Pairs that appear before the first header go into this ungrouped section.
                retVal["ungrouped"] = selectedSection;
                // Only CRLF separates lines, so text split by bare LF stays joined into one line;
                // blank lines are dropped by RemoveEmptyEntries.
                string[] lines = definitionsString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    // The pattern is anchored only at the start, and Groups[0] is the whole match,
                    // so a line such as [MessDef_1] followed by trailing text still yields the key
                    // [MessDef_1].
                    Regex regEx = new Regex(@"^\[[0-9A-Z_]*\]", RegexOptions.IgnoreCase);
                    if (regEx.IsMatch(line))
                    {
                        //is a group definition here
                        string groupName = regEx.Match(line).Groups[0].Value;
                        Dictionary<string, string> newSection = new Dictionary<string, string>();
                        // A repeated header replaces the earlier section with a new empty one, so
                        // pairs from the first occurrence are lost.
                        retVal[groupName] = newSection;
                        selectedSection = newSection;
                    }
                    else
                    {
                        //is a definition entry
                        try
                        {
                            // Splitting on = with empty parts removed works like this:
                            // Emissivity=0.95 gives key Emissivity and value 0.95, and a=b=c keeps
                            // only b. A line like Caption= yields one part, so keyValue[1] throws
                            // and the line is skipped. A repeated key keeps its last value.
                            string[] keyValue = line.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                            selectedSection[keyValue[0]] = keyValue[1];
                        }
                        catch {} //skipping malformed entries
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds a THERMAL_IMAGER_INFO_DATA_GPB from the IRB header and stores it at the top level
        /// under the key GetKeyFor returns for CameraInfo, which is CameraInfo.gpbenc from
        /// _optionalIS2Elements. Apart from the sensor size and the lens serial number, every field
        /// is a fixed value.
        /// </summary>
        private static void ImportIRBCameraInformation(Dictionary<string, object> sourceDictionary, PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader)
        {
            //Camera Information (not available in the .IRB itself)
            try
            {
                THERMAL_IMAGER_INFO_DATA_GPB camInfo = null;
                // The old entry is removed before anything else runs, so if building the new one
                // throws, the dictionary is left with no camera information.
                string cameraInfoKey = GetKeyFor("CameraInfo");
                if (sourceDictionary.ContainsKey(cameraInfoKey))
                    sourceDictionary.Remove(cameraInfoKey);

                String cameraName = irHeader.CameraName;
                String lensName = irHeader.LensName;
                String lensSpecification = irHeader.LensSpec;
                String lensSerialNumber = irHeader.LensSerialNumber;

                camInfo = new THERMAL_IMAGER_INFO_DATA_GPB();
                camInfo.companyName32Chars = "Selmetra";
                camInfo.irEngineSerialNumber32Chars = irHeader.LensSerialNumber;
                camInfo.cameraFamily = TI_FAMILY.TI_FAMILY_PHANTOM;

                string sModelName = "Selmetra Expert Series Camera";
                // The header width alone chooses the model: 1024 or 2048 pixels select model
                // number 1024 and its name, and any other width selects 660 and the other name.
                switch (irHeader.ImgWidth)
                {
                    case 1024:
                    case 2048:
                        camInfo.cameraModelNumber = 1024;
                        sModelName = "Selmetra TiX1000";
                        break;
                    default:
                        camInfo.cameraModelNumber = 660;
                        sModelName = "Selmetra TiX640/660";
                        break;
                }
                camInfo.cameraCapabilityFlags = 0;
                // The serial-number text is the model name, a comma and a space, then the lens
                // serial number, which also fills irEngineSerialNumber32Chars.
                camInfo.cameraSerialNumber32Chars = sModelName + ", " + irHeader.LensSerialNumber;
                camInfo.modelName32Chars = sModelName;		//use for showing in gui title bar
                camInfo.endUserPresentationWidth = 960;
                camInfo.endUserPresentationHeight = 720;
                camInfo.thermalImagerEndianness = ENCODING_ENDIANNESS.T_ENCODING_LITTLE_ENDIAN;
                camInfo.thermalImagerThumbnailWidth = 64;
                camInfo.thermalImagerThumbnailHeight = 64;
                camInfo.thermalImagerThumbnailFormat = THUMBNAIL_DATA_FORMAT.THUMBNAIL_DATA_FORMAT_JPEG;
                camInfo.irSensorHeight = irHeader.ImgHeight;                 //use for setting dimensions of the image structure (height)
                camInfo.irSensorWidth = irHeader.ImgWidth;                   //use for setting dimensions of the image structure (width)	

                camInfo.minimumCenterBoxWidth = 10; 
                camInfo.minimumCenterBoxHeight = 10; 
                // For a 640 by 480 sensor the maximum centre box comes out at 480 by 360.
                camInfo.maximumCenterBoxWidth = (camInfo.irSensorWidth / 4)*3;  
                camInfo.maximumCenterBoxHeight = (camInfo.irSensorHeight / 4)*3; 
                camInfo.centerPointPixelIndex = -1;
                camInfo.numCenterPointPixels = -1;
                camInfo.cameraCalibrationDate = new CALIBRATION_DATE();
                camInfo.cameraCalibrationDate.calibrationYear4Digits = -1;
                camInfo.cameraCalibrationDate.calibrationMonth = -1;
                camInfo.cameraCalibrationDate.calibrationDay = -1;
                camInfo.cameraCalibrationDate.calibrationRun = -1;
                camInfo.softwareVersion = new VERSION_DATA_VGPB();
                camInfo.softwareVersion.versionMajor = 1;
                camInfo.softwareVersion.versionMid = 0;
                camInfo.softwareVersion.versionMin = 0;
                camInfo.vlSensorHeight = 480;
                camInfo.vlSensorWidth = 640;

                sourceDictionary.Add(cameraInfoKey, camInfo);
                return;

            }
            catch { }
        }

        //These are really temperature calibration ranges.  We do not currently have alternative image calibration data in IS2, so take the informaiton from the same source
        private static void ImportIRBCalibrationData(Dictionary<string, object> sourceDictionary, PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader)
        {
            // Builds one CALIBRATION_DATA_VGPB holding a single range (index 0, maximum index 0)
            // derived from the header's Tmin and Tmax. It stores it at the top level under
            // CalibrationData.gpbenc, replacing any earlier entry.
            try
            {

                CALIBRATION_DATA_VGPB d = null;
                string calibrationDataKey = GetKeyFor("CalibrationData");
                if (sourceDictionary.ContainsKey(calibrationDataKey))
                    sourceDictionary.Remove(calibrationDataKey);

                d = new CALIBRATION_DATA_VGPB();
                d.cameraCalibrationDate = new CALIBRATION_DATE();
                // The calibration date is the day of the import, not a value read from the file.
                d.cameraCalibrationDate.calibrationYear4Digits = DateTime.Now.Year;
                d.cameraCalibrationDate.calibrationMonth = DateTime.Now.Month;
                d.cameraCalibrationDate.calibrationDay = DateTime.Now.Day;
                d.cameraCalibrationDate.calibrationRun = 1;
                var calRange = new CALIBRATION_RANGE_INFO_VGPB();
                calRange.calRangeIndex = 0;
                calRange.maxCalRangeIndex = 0;
                // Tmin and Tmax are shifted by -273.15, Kelvin to Celsius: a Tmin of 253.15 gives
                // -20 and a Tmax of 373.15 gives 100.
                calRange.calRangeMinTempC = irHeader.Tmin + -273.15f;
                calRange.calRangeMaxTempC = irHeader.Tmax + -273.15f;
                calRange.minDisplayableTempC = calRange.calRangeMinTempC;
                // The displayable minimum is clamped to at most 0 °C. A range starting at 20 °C
                // still displays from 0, while one starting at -20 °C displays from -20.
                if (calRange.calRangeMinTempC > 0)
                    calRange.minDisplayableTempC = 0;

                calRange.maxDisplayableTempC = calRange.calRangeMaxTempC;
                calRange.minManualPaletteSpanDegreesC = 0.01f;
                calRange.minAutoPaletteSpanDegreesC = 1;

                //one comparison band per range
                for (int j = 0; j < 1; j++)
                {
                    // The loop runs once. It adds a single curve from 0 °C to the range maximum
                    // with U1 = 0.1 and U0 = U2 = 0.
                    var uinverseCal = new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB();
                    uinverseCal.startTempC = 0;
                    uinverseCal.endTempC = calRange.calRangeMaxTempC;
                    uinverseCal.U0 = uinverseCal.U2 = 0.0f;
                    uinverseCal.U1 = 0.1f;
                    calRange.geminiUInverseCurves.Add(uinverseCal);
                }
                d.calRangesInfo.Add(calRange);
                sourceDictionary.Add(calibrationDataKey, d);
                return;

            }
            catch { }
        }

        /// <summary>
        /// Builds the THERMAL_IMAGE_INFO_DATA_VGPB entry in the main images dictionary from the IR
        /// header and the definitions. It fills capture time, dimensions, radiometric parameters, a
        /// fixed-scale palette, distance, GPS, humidity and air temperature. Nothing is stored when
        /// DictionaryBufferHelpers returns no main images dictionary, and an exception after the
        /// removal leaves no entry.
        /// </summary>
        private static void ImportIRBImageInformation(Dictionary<string, object> sourceDictionary, PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader, Dictionary<string, Dictionary<string, string>> definitions)
        {
            try
            {
                //Image-specific Information (i.e. IRImageInfo, Palette, Annotations)
                var imagesSubDictionary = DictionaryBufferHelpers.GetImagesMainDictionary(sourceDictionary);
                if (imagesSubDictionary != null)
                {
                    THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = null;
                    string imageInfoKey = GetKeyFor("IRImageInfo");
                    if (imagesSubDictionary.ContainsKey(imageInfoKey))
                    {
                        imagesSubDictionary.Remove(imageInfoKey);
                    }
                    imageInfo = new THERMAL_IMAGE_INFO_DATA_VGPB();
                    imageInfo.frameIndex = 0;
                    imageInfo.calRangeIndex = 0;

                    imageInfo.imageDateTime = new THERMAL_IMAGE_DATE_TIME();
                    // ImgTime is a day count from the base date below: whole days plus a fraction
                    // of a day. For 2.25 the whole part adds 2 days, and the fraction adds 0.25 ×
                    // 86,400,000 = 21,600,000 ms, giving 06:00 on the second day after the base.
                    Double dtime = irHeader.ImgTime;
                    DateTime basetime = new DateTime(1899, 12, 30);
                    DateTime tempTime = basetime.AddDays((int)dtime);
                    dtime = dtime - (int)dtime;
                    dtime *= 24 * 60 * 60 * 1000;  //milliseconds per day
                    DateTime trueTime = tempTime.AddMilliseconds(dtime);
                    imageInfo.imageDateTime.year4Digits = trueTime.Year;
                    imageInfo.imageDateTime.month = trueTime.Month;
                    imageInfo.imageDateTime.day = trueTime.Day;
                    imageInfo.imageDateTime.millisecondsSinceStartOfTheDay = (int)(trueTime.TimeOfDay).TotalMilliseconds;

                    imageInfo.irDataWidth = (int)irHeader.ImgWidth;
                    imageInfo.irDataHeight = (int)irHeader.ImgHeight;
                    imageInfo.numHeaderRows = 0;
                    imageInfo.numFooterRows = 0;
                    imageInfo.irDataFormat = IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_FIXEDPOINTTEMPERATURE;
                    imageInfo.irScaleFactor = 100;  //UINT16 scaled temperature is Celsius * 100
                    imageInfo.capturedEmissivity = irHeader.Emissivity;
                    // AmbTemp here, and PathTemp further down, are converted from KELVIN to
                    // CELSIUS through TemperatureMath, while TauP goes straight into the
                    // transmission factor.
                    imageInfo.capturedBackgroundTempC = (float)TemperatureMath.ConvertTemperatureUnits(irHeader.AmbTemp, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                    imageInfo.capturedTransmissionFactor = irHeader.TauP;

                    //Set these preset values for now
                    imageInfo.basicPresentationFlags = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB();
                    imageInfo.basicPresentationFlags.presentationTempUnits = TEMP_UNIT.CELSIUS;
                    imageInfo.basicPresentationFlags.showRadiometricAnnotations = true;
                    imageInfo.basicPresentationFlags.irAlphaLevel = 255;
                    imageInfo.basicPresentationFlags.pipMode = 0;

                    imageInfo.irPaletteSetup = new IR_PALETTE_DATA_VGPB();
                    imageInfo.irPaletteSetup.paletteSize = 256;
                    imageInfo.irPaletteSetup.paletteScaleMode = PaletteScaleMode.PSM_FIX_BOTH;
                    imageInfo.irPaletteSetup.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_OFF;
                    imageInfo.irPaletteSetup.ultraContrastMode = PaletteModeType.LINEAR;
                    // The palette spans Level ± Span/2 before the unit conversion. A Level of
                    // 303.15 with a Span of 20 gives 293.15 to 313.15, which the KELVIN-to-CELSIUS
                    // call turns into 20 to 40.
                    double paletteRangeMinTempC = TemperatureMath.ConvertTemperatureUnits(irHeader.Level - irHeader.Span / 2, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                    double paletteRangeMaxTempC = TemperatureMath.ConvertTemperatureUnits(irHeader.Level + irHeader.Span / 2, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);

                    if (paletteRangeMinTempC != Double.NaN)
                        imageInfo.irPaletteSetup.paletteRangeMinTempC = (float)paletteRangeMinTempC;
                    else
                        imageInfo.irPaletteSetup.paletteRangeMinTempC = 0;
                    if (paletteRangeMinTempC != Double.NaN)
                        imageInfo.irPaletteSetup.paletteRangeMaxTempC = (float)paletteRangeMaxTempC;
                    else
                        imageInfo.irPaletteSetup.paletteRangeMaxTempC = 0;

                    PaletteSchemes scheme = PaletteSchemes.PALSCHEME_GRAYSCALE;
                    PaletteSaturationColorChoice saturationChoice = imageInfo.irPaletteSetup.paletteSaturationColorsChoice;
                    // PhantomPaletteToOpenAccessPalette maps the header's palette number to a
                    // scheme and may also change the saturation colour choice through its ref
                    // argument. That is why the current choice is passed in and then written back.
                    scheme = PhantomWrapper.PhantomPaletteToOpenAccessPalette(irHeader.Palette, ref saturationChoice);
                    imageInfo.irPaletteSetup.paletteSaturationColorsChoice = saturationChoice;
                    imageInfo.irPaletteSetup.paletteScheme = scheme;
                    imageInfo.irPaletteSetup.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                    imageInfo.irPaletteSetup.tempAlarmRangeMinTempC = 0;
                    imageInfo.irPaletteSetup.tempAlarmRangeMaxTempC = 0;

                    if (irHeader.ObjDistance != Single.NaN)
                    {
                        imageInfo.distanceReading = new DISTANCE_READING();
                        // The header distance is multiplied by 1000 into the millimetre field, so
                        // 2.5 becomes 2500.
                        imageInfo.distanceReading.distanceInMillimeters = 1000 * (float)irHeader.ObjDistance;

                    }

                    // GetGPS and GetHumidity return null when their sections are absent or report
                    // zero; a null humidity is then replaced by an adjustment of 0.
                    imageInfo.gpsReading = GetGPS(definitions);
                    imageInfo.humidityAdjustment = GetHumidity(definitions);
                    if ((imageInfo.humidityAdjustment == null) && (imageInfo.humidityAdjustment == null))
                    {
                        imageInfo.humidityAdjustment = new HUMIDITY_ADJUSTMENT();
                        imageInfo.humidityAdjustment.humidityAdjustment = 0;
                    }
                    imageInfo.airTemperatureAdjustment = new AIR_TEMPERATURE_ADJUSTMENT();
                    imageInfo.airTemperatureAdjustment.airTemperatureAdjustment = TemperatureMath.ConvertTemperatureUnits(irHeader.PathTemp, TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                    imagesSubDictionary.Add(imageInfoKey, imageInfo);
                }
                return;
   
            }
            catch { }
        }

        /// <summary>
        /// Reads the [GPS] section into a GPS_READING. A Satellites value of 0 gives null.
        /// Otherwise GPSUtilities builds the reading from the whole section, and readingValid is 1
        /// when it returned a reading and 0 when it returned null.
        /// </summary>
        private static GPS_READING GetGPS(Dictionary<string, Dictionary<string, string>> definitions)
        {
            GPS_READING retVal = null;
            Dictionary<string, string> gpsSection = null;
            if (definitions.TryGetValue("[GPS]", out gpsSection))
            {
                if (gpsSection != null)
                {
                    string satellites = String.Empty;
                    gpsSection.TryGetValue("Satellites", out satellites);
                    if (satellites.CompareTo("0") != 0)
                    {
                        retVal = new GPS_READING();
                        retVal.gpsReading = Utilities.GPSUtilities.GetGPSReadingNMEAString(gpsSection);
                        retVal.readingValid = retVal.gpsReading != null ? 1 : 0;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads RelHum from the [TParam] section. A missing section or a value of 0 returns null;
        /// any other value creates an adjustment holding the parsed integer.
        /// </summary>
        private static HUMIDITY_ADJUSTMENT GetHumidity(Dictionary<string, Dictionary<string, string>> definitions)
        {
            HUMIDITY_ADJUSTMENT retVal = null;
            Dictionary<string, string> envConditions = null;
            if (definitions.TryGetValue("[TParam]", out envConditions))
            {
                if (envConditions != null)
                {
                    string measuredHumidity = String.Empty;
                    envConditions.TryGetValue("RelHum", out measuredHumidity);
                    if (measuredHumidity.CompareTo("0") != 0)
                    {
                        int humidityPercent = 0;
                        try
                        {
                            // TryParse sets 0 on failure, so a value such as 45.5 still creates an
                            // adjustment, with humidity 0, while 45 gives 45.
                            Int32.TryParse(measuredHumidity, out humidityPercent);
                            retVal = new HUMIDITY_ADJUSTMENT();
                            retVal.humidityAdjustment = humidityPercent;
                        }
                        catch { }
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// Returns true only when the [Merge] section has both Enable and Activ parsing as true.
        /// This decides whether the visual image is imported as fusion data or as a photo note.
        /// </summary>
        private static bool IsFusionMergeSupported(Dictionary<string, Dictionary<string, string>> definitions)
        {
            bool retVal = false;

            Dictionary<string, string> mergeSection = null;
            if (definitions.TryGetValue("[Merge]", out mergeSection))
            {
                if (mergeSection != null)
                {
                    string mergeEnabled = String.Empty;
                    string mergeActive = String.Empty;
                    mergeSection.TryGetValue("Enable", out mergeEnabled);
                    mergeSection.TryGetValue("Activ", out mergeActive);
                    bool bMergeEnabled = false;
                    bool bMergeActive = false;
                    // Boolean.TryParse accepts True or False in any letter case. Values such as 1
                    // or T therefore count as false here, and so does a missing key, because
                    // TryParse returns false for null.
                    Boolean.TryParse(mergeEnabled, out bMergeEnabled);
                    Boolean.TryParse(mergeActive, out bMergeActive);
                    if (bMergeEnabled && bMergeActive)
                        retVal = true;
                }
            }

            return retVal;
        }


        /// <summary>
        /// Reads the [Merge] scale and offset values, defaulting each missing one to a scale of 1.0
        /// and an offset of 0. Every path that returns gives true; a value Double.Parse cannot read
        /// throws out of the method instead.
        /// </summary>
        private static bool GetScalingParams(Dictionary<string, Dictionary<string, string>> definitions,
            out double irScaleX, out double irScaleY, out double BMPScaleX, out double BMPScaleY,
            out double irOffsetX, out double irOffsetY, out double BMPOffsetX, out double BMPOffsetY)
        {
            bool retVal = true;

            Dictionary<string, string> mergeSection = null;
            irScaleX = irScaleY = BMPScaleX = BMPScaleY = 1.0;            
            irOffsetX = irOffsetY = BMPOffsetX = BMPOffsetY = 0;
            if (definitions.TryGetValue("[Merge]", out mergeSection))
            {
                if (mergeSection != null)
                {
                    string sValue = String.Empty;
                    // Double.Parse follows the current culture's number format. Text it cannot
                    // parse throws FormatException, which ImportIRBVisualLightInformation catches,
                    // ending the fusion import before VLImageInfo is touched.
                    if (mergeSection.TryGetValue("IR_Scale_X", out sValue))
                        irScaleX = Double.Parse(sValue);
                    if (mergeSection.TryGetValue("IR_Scale_Y", out sValue))
                        irScaleY = Double.Parse(sValue);
                    if (mergeSection.TryGetValue("BMP_Scale_X", out sValue))
                        BMPScaleX = Double.Parse(sValue);
                    if (mergeSection.TryGetValue("BMP_Scale_Y", out sValue))
                        BMPScaleY = Double.Parse(sValue);
                        

                    if (mergeSection.TryGetValue("IR_Offset_X", out sValue))
                        irOffsetX = Double.Parse(sValue);
                    if (mergeSection.TryGetValue("IR_Offset_Y", out sValue))
                        irOffsetY = Double.Parse(sValue);
                    if (mergeSection.TryGetValue("BMP_Offset_X", out sValue))
                        BMPOffsetX = Double.Parse(sValue);
                    if (mergeSection.TryGetValue("BMP_Offset_Y", out sValue))
                        BMPOffsetY = Double.Parse(sValue);
                }

            }

            return retVal;
        }

        /// <summary>
        /// Imports the visual-light image as fusion data when IsFusionMergeSupported holds. It
        /// stores the visual bitmap in the main images dictionary under a size-encoded .jpg name,
        /// and adds a VL_IMAGE_METADATA_VGPB that describes its size and the field-of-view window.
        /// </summary>
        private static void ImportIRBVisualLightInformation(Dictionary<string, object> sourceDictionary, PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader, PhantomWrapper.VC_IRB_VIS_HEADER visHeader, Byte[] visDataArray, Dictionary<string, Dictionary<string, string>> definitions)
        {
            //Visual Light and Fusion Metadata (if included)
            try
            {

                var imagesSubDictionary = DictionaryBufferHelpers.GetImagesMainDictionary(sourceDictionary);
                if (imagesSubDictionary != null && IsFusionMergeSupported(definitions))
                {
                    double irScaleX = 1;
                    double irScaleY = 1;
                    double BMPScaleX = 1;
                    double BMPScaleY = 1;
                    double irOffsetX = 0;
                    double irOffsetY = 0;
                    double BMPOffsetX = 0;
                    double BMPOffsetY = 0;
                                    
                    // The out parameters overwrite the defaults set just above; of the eight
                    // results, only BMPScaleX and BMPScaleY feed the metadata below.
                    GetScalingParams(definitions, out irScaleX, out irScaleY, 
                        out BMPScaleX, out BMPScaleY, out irOffsetX, out irOffsetY,
                        out BMPOffsetX, out BMPOffsetY);

                    VL_IMAGE_METADATA_VGPB vlImageInfo = new VL_IMAGE_METADATA_VGPB();
                    string vlImageInfoKey = GetKeyFor("VLImageInfo");
                    if (imagesSubDictionary.ContainsKey(vlImageInfoKey))
                        imagesSubDictionary.Remove(vlImageInfoKey);

                    //image resource stored also
                    if (visDataArray != null)
                    {
                        Bitmap bMap = null;
                        // RGB_to_ARGB32 turns the visual buffer into a Bitmap. The Bitmap object
                        // itself is what gets stored, and SaveToZip later encodes it as JPEG.
                        BitmapUtilities.RGB_to_ARGB32(visDataArray, (int)visHeader.visWidth, (int)visHeader.visHeight, out bMap);

                        System.IO.MemoryStream msJpeg = new System.IO.MemoryStream();
                        bMap.Save(msJpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                        Byte[] jpegDataBytes = msJpeg.ToArray();

                        string visRes = Utilities.StringUtilities.EncodingSizeIntoFilename(new Size((int)visHeader.visWidth, (int)visHeader.visHeight), ".jpg");
                        if (imagesSubDictionary.ContainsKey(visRes))
                            imagesSubDictionary.Remove(visRes);
                        imagesSubDictionary.Add(visRes, bMap);
                    }

                    // The window is the visual size times the BMP scale, truncated: with a scale
                    // of 0.75, 640 by 480 becomes 480 wide and 360 high.
                    int fovWindowWidth = (int)(visHeader.visWidth * BMPScaleX);
                    int fovWindowHeight = (int)(visHeader.visHeight * BMPScaleY);
                    vlImageInfo.vlDataWidth = (int)visHeader.visWidth;
                    vlImageInfo.vlDataHeight = (int)visHeader.visHeight;
                    vlImageInfo.fovImageWidth = irHeader.ImgWidth;
                    vlImageInfo.fovImageHeight = irHeader.ImgHeight;
                    vlImageInfo.fovDataRequired = 1;
                    vlImageInfo.fovDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
                    vlImageInfo.vlDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
                    vlImageInfo.vlOrientation = DATA_ORIENT.DATA_ORIENT_NO_CHANGE;
                    // The picture-in-picture fields are set to -1, and the full-screen window
                    // starts at 0,0 with the scaled size.
                    vlImageInfo.pipModeAreaWidth = -1;
                    vlImageInfo.pipModeAreaHeight = -1;
                    vlImageInfo.pipModeFOVWindowX = -1;
                    vlImageInfo.pipModeFOVWindowY = -1;
                    vlImageInfo.pipModeFOVWindowWidth = -1;
                    vlImageInfo.pipModeFOVWindowHeight = -1;
                    vlImageInfo.fsModeFOVWindowX = 0;
                    vlImageInfo.fsModeFOVWindowY = 0;
                    vlImageInfo.fsModeFOVWindowWidth = fovWindowWidth;
                    vlImageInfo.fsModeFOVWindowHeight = fovWindowHeight;
                    imagesSubDictionary.Add(vlImageInfoKey, vlImageInfo);
                }

            }
            catch
            { }
        }

        /// <summary>
        /// Stores a Thumbnails dictionary at the top level holding one blank 160 by 120 ARGB bitmap
        /// under its size-encoded .jpg name, replacing any earlier thumbnails.
        /// </summary>
        static void ImportIRBThumbnails(Dictionary<string, object> sourceDictionary)
        {
            try
            {


                string thumbnailKey = GetKeyFor("Thumbnails");
                if (sourceDictionary.ContainsKey(thumbnailKey))
                    sourceDictionary.Remove(thumbnailKey);
                var thumbnailDictionary = new Dictionary<string, object>();
                Size thumbSize = new Size(160, 120);
                Bitmap thumbnail = new Bitmap(thumbSize.Width, thumbSize.Height, PixelFormat.Format32bppArgb);
                string imageResolution = Utilities.StringUtilities.EncodingSizeIntoFilename(thumbSize, ".jpg");
                thumbnailDictionary.Add(imageResolution, thumbnail);
                sourceDictionary.Add(thumbnailKey, thumbnailDictionary);

            }
            catch { }
        }
        //Just using VisLightImageJpeg for now, 
        static void ImportIRBPhotoNotes(Dictionary<string, object> sourceDictionary, PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader, PhantomWrapper.VC_IRB_VIS_HEADER visHeader, Byte[] visDataArray, Dictionary<string, Dictionary<string, string>> definitions)
        {
            // Adds the visual image as photo note 0 under PhotoNotes at the top level when fusion
            // is not enabled. The layout is PhotoNotes, then key 0, then a size-encoded .jpg name
            // mapping to the Bitmap. The PhotoNotes key is removed first in either case, so with
            // fusion enabled no photo notes remain.
            try
            {

                String photoNotesKey = GetKeyFor("PhotoNotes");
                if (sourceDictionary.ContainsKey(photoNotesKey))
                    sourceDictionary.Remove(photoNotesKey);

                if (IsFusionMergeSupported(definitions) == false)
                {
                    var notesList = new Dictionary<string, object>();
                    var noteDictionary = new Dictionary<string, object>();
                   
                    //decode the vis image
                    Bitmap bMap = null;
                    BitmapUtilities.RGB_to_ARGB32(visDataArray, (int)visHeader.visWidth, (int)visHeader.visHeight, out bMap);
                    MemoryStream m = new MemoryStream();
                    bMap.Save(m, ImageFormat.Jpeg);
                    Byte[] jpegData = m.ToArray();

                    String imageResolution = Utilities.StringUtilities.EncodingSizeIntoFilename(new Size((int)visHeader.visWidth, (int)visHeader.visHeight), ".jpg");
                    Dictionary<string, object> noteImagesByResolution = new Dictionary<string, object>();
                    noteImagesByResolution.Add(imageResolution, bMap);
                    notesList.Add("0", noteImagesByResolution);
                    sourceDictionary.Add(photoNotesKey, notesList);

                }

            }
            catch
            { }
        }

        /// <summary>
        /// Copies sourceFileName into a new TemporaryFileProxy file and records the proxy under
        /// SourceIRBFileName in the main images dictionary, returning true when the copy succeeded.
        /// Any SourceFile.IRB entry is dropped first; after a failed copy, the previous
        /// SourceIRBFileName value is left in place.
        /// </summary>
        private static bool AddIRBSourceFileToDictionary(string sourceFileName, Dictionary<string, object> sourceDictionary)
        {
            bool retVal = false;
            try
            {
                var m_imagesMainDictionary = DictionaryBufferHelpers.GetImagesMainDictionary(sourceDictionary);
                if (m_imagesMainDictionary != null)
                {
                    if (m_imagesMainDictionary.ContainsKey("SourceFile.IRB"))
                        m_imagesMainDictionary.Remove("SourceFile.IRB");
                    var tempFileProxy = TemporaryFileProxy.New(null);
                    try
                    {
                        File.Copy(sourceFileName, tempFileProxy.Filename, true);
                        retVal = true;
                    }
                    catch (System.Exception) { }
                    if (retVal == true)
                    {
                        if (m_imagesMainDictionary.ContainsKey("SourceIRBFileName"))
                            m_imagesMainDictionary.Remove("SourceIRBFileName");
                        m_imagesMainDictionary.Add("SourceIRBFileName", tempFileProxy);
                    }
                }
            }
            catch (System.Exception) {}
            return retVal;
        }

        /// <summary>
        /// Stores Markers at the top level as a dictionary with two parts. Standard holds the four
        /// default markers sized to the IR image, and UserDefined holds markers from [MessDef_
        /// sections, or null when there are none. Any exception, such as a user shape with too few
        /// points, leaves Markers absent.
        /// </summary>
        static void ImportIRBMarkers(Dictionary<string, object> sourceDictionary, PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader, Dictionary<string, Dictionary<string, string>> definitions)
        {
            try
            {

                string markersKey = GetKeyFor("Markers");
                if (sourceDictionary.ContainsKey(markersKey))
                    sourceDictionary.Remove(markersKey);
                var markersDictionary = new Dictionary<string, object>();
                var standardMarkersList = CreateMarkerDataset_Standard((int)irHeader.ImgWidth, (int)irHeader.ImgHeight);

                var userDefinedMarkersList = CreateMarkerDataset_UserDefined(irHeader, definitions);

                markersDictionary.Add("Standard", standardMarkersList);
                markersDictionary.Add("UserDefined", userDefinedMarkersList);
                sourceDictionary.Add(markersKey, markersDictionary);

            }
            catch { }
        }



        /// <summary>
        /// Builds the four default markers for a given IR image size. For 640 by 480: Centerpoint
        /// is at (319, 239), Centerbox runs from (160, 120) to (480, 360), and Hotpoint and
        /// Coldpoint are at (-1, -1). The point and box are disabled, while Hotpoint and Coldpoint
        /// keep the enabled flag set by CreateMarkerCharacteristics.
        /// </summary>
        static Dictionary<string, object> CreateMarkerDataset_Standard(int irWidth, int irHeight)
        {
            System.Collections.Generic.Dictionary<string, object> retVal = new Dictionary<string, object>();

            //3 markers of point type
            //1 box marker
            USER_DEFINED_MARKER_WRAPPER pm = CreateMarkerPoint();
            pm.markerPoint.markerPixelIndex.X = irWidth / 2 - 1;
            pm.markerPoint.markerPixelIndex.Y = irHeight / 2 - 1;
            pm.markerPoint.characteristics.markerName = "Centerpoint";
            pm.markerPoint.characteristics.markerEnabledFlag = false;

            USER_DEFINED_MARKER_WRAPPER bm = CreateMarkerRectangle();
            bm.markerRectangle.markerPixelIndexUL.X = irWidth / 4;
            bm.markerRectangle.markerPixelIndexUL.Y = irHeight / 4;
            bm.markerRectangle.markerPixelIndexLR.X = irWidth * 3 / 4;
            bm.markerRectangle.markerPixelIndexLR.Y = irHeight*3/4;
            bm.markerRectangle.characteristics.markerName = "Centerbox";
            bm.markerRectangle.characteristics.markerEnabledFlag = false;

            USER_DEFINED_MARKER_WRAPPER hotm = CreateMarkerPoint();
            hotm.markerPoint.markerPixelIndex.X = -1;
            hotm.markerPoint.markerPixelIndex.Y = -1;
            hotm.markerPoint.characteristics.markerName = "Hotpoint";

            USER_DEFINED_MARKER_WRAPPER coldm = CreateMarkerPoint();
            coldm.markerPoint.markerPixelIndex.X = -1;
            coldm.markerPoint.markerPixelIndex.Y = -1;
            coldm.markerPoint.characteristics.markerName = "Coldpoint";

            // The keys carry .gpbenc names listed in _optionalIS2Elements, and the unwrapped
            // marker objects are stored, so LoadElementFromStream can match these names to their
            // protobuf types when the archive is read back.
            retVal.Add("Centerpoint.gpbenc", pm.markerPoint);
            retVal.Add("Centerbox.gpbenc", bm.markerRectangle);
            retVal.Add("Hotpoint.gpbenc", hotm.markerPoint);
            retVal.Add("Coldpoint.gpbenc", coldm.markerPoint);
            return retVal;
        }

        /// <summary>
        /// Collects user markers from every definitions section whose key starts with [MessDef_,
        /// and returns null when there is none. Otherwise it starts with five empty groups (Points,
        /// Lines, Rectangles, Ellipses, Polygons). Each marker goes into the group
        /// GProtoHelpers.GetMarkerGroupName names, keyed by GetMarkerIDKey of its characteristics.
        /// </summary>
        static Dictionary<string, object> CreateMarkerDataset_UserDefined(PhantomWrapper.VC_IRB_IRDATA_HEADER irHeader, Dictionary<string, Dictionary<string, string>> definitions)
        {
            Dictionary<string, object> m = null;
            foreach (string key in definitions.Keys)
            {
                //Expected key format: [MessDef_{whatever}]
                if (key.StartsWith("[MessDef_"))
                {
                    if (m == null)
                    {
                        m = new Dictionary<string, object>();
                        m["Points"] = new Dictionary<string, object>();
                        m["Lines"] = new Dictionary<string, object>();
                        m["Rectangles"] = new Dictionary<string, object>();
                        m["Ellipses"] = new Dictionary<string, object>();
                        m["Polygons"] = new Dictionary<string, object>();
                    }

                    //Expected format: Ident=n; Shape=(2=>Point; 3=>Line; 4=>Rectangle; 5=>Polygon; 6=>Ellipse; 7=>Freehand [Not Supported by I4F]); Caption=user_defined_string; ShowType=(0=no; 1=type; 2=Caption); VisibleLabel=(T=yes; F=no); Pnt1=x,y; PntN...=x,y;
                    Dictionary<string, string> markerEntry = definitions[key];
                    string strIdent = String.Empty;
                    string strShape = String.Empty;
                    string strCaption = String.Empty;
                    string strShowType = String.Empty;
                    string strVisibleLabel = String.Empty;
                    string strPointEntry = String.Empty;
                    string strEmissivity = String.Empty;

                    // TryGetValue leaves a string null when its key is missing; the IsNullOrEmpty
                    // checks below allow for that.
                    markerEntry.TryGetValue("Ident", out strIdent);
                    markerEntry.TryGetValue("Shape", out strShape);
                    markerEntry.TryGetValue("Caption", out strCaption);
                    markerEntry.TryGetValue("ShowType", out strShowType);
                    markerEntry.TryGetValue("VisibleLabel", out strVisibleLabel);
                    markerEntry.TryGetValue("Emissivity", out strEmissivity);
                    double markerEmissivity = 0;
                    if (!String.IsNullOrEmpty(strEmissivity))
                        Double.TryParse(strEmissivity, out markerEmissivity);
                    bool visibleFlag = false;
                    // VisibleLabel accepts true or false in any case; otherwise T, trimmed and in
                    // any case, means visible. F, empty or missing means not visible.
                    if (!String.IsNullOrEmpty(strVisibleLabel) && !Boolean.TryParse(strVisibleLabel, out visibleFlag))
                        visibleFlag = String.Compare(strVisibleLabel.Trim(), "T", true) == 0;

                    var pointList = new List<System.Drawing.Point>();
                    // Every key starting with Pnt contributes a point, in the order the section's
                    // keys enumerate; the shape code below decides how many of them are read.
                    foreach (string pointName in markerEntry.Keys)
                    {
                        if (pointName.StartsWith("Pnt"))
                        {
                            markerEntry.TryGetValue(pointName, out strPointEntry);
                            System.Drawing.Point p = new System.Drawing.Point(-1, -1);
                            if (!String.IsNullOrEmpty(strPointEntry))
                            {
                                int x = -1, y = -1;
                                // A value must split into exactly two parts on a comma. 12,34
                                // gives (12, 34), and 12,abc gives (12, 0) because TryParse sets 0
                                // on failure; values like 12 or 1,2,3 are skipped.
                                string[] values = strPointEntry.Split(new char[] { ',' });
                                if (2 == values.Length)
                                {
                                    Int32.TryParse(values[0], out x);
                                    Int32.TryParse(values[1], out y);
                                    p = new System.Drawing.Point(x, y);
                                    pointList.Add(p);
                                }
                            }
                        }
                    }

                    int iShape = 0;
                    // A missing or non-numeric Shape parses to 0, which matches no case and leaves
                    // marker null.
                    Int32.TryParse(strShape, out iShape);
                    USER_DEFINED_MARKER_WRAPPER marker = null;
                    switch (iShape)
                    {
                        case 2: //Point
                            marker = CreateMarkerPoint();
                            // Point needs at least one Pnt entry, and Rectangle, Ellipse and Line
                            // need two. Fewer makes the list index throw, which ends the whole
                            // marker import in the catch of ImportIRBMarkers.
                            marker.markerPoint.markerPixelIndex.X = pointList[0].X;
                            marker.markerPoint.markerPixelIndex.Y = pointList[0].Y;
                            marker.markerPoint.characteristics.markerName = strCaption;
                            marker.markerPoint.characteristics.markerEnabledFlag = visibleFlag;
                            marker.markerPoint.characteristics.markerEmissivity = (float)markerEmissivity;
                            break;
                        case 4: //Rectangle
                            marker = CreateMarkerRectangle();
                            marker.markerRectangle.markerPixelIndexUL.X = pointList[0].X;
                            marker.markerRectangle.markerPixelIndexUL.Y = pointList[0].Y;
                            marker.markerRectangle.markerPixelIndexLR.X = pointList[1].X;
                            marker.markerRectangle.markerPixelIndexLR.Y = pointList[1].Y;
                            marker.markerRectangle.characteristics.markerName = strCaption;
                            marker.markerRectangle.characteristics.markerEnabledFlag = visibleFlag;
                            marker.markerRectangle.characteristics.markerEmissivity = (float)markerEmissivity;
                            break;
                        case 6: //Ellipse
                            marker = CreateMarkerEllipse();
                            marker.markerEllipse.markerPixelIndexUL.X = pointList[0].X;
                            marker.markerEllipse.markerPixelIndexUL.Y = pointList[0].Y;
                            marker.markerEllipse.markerPixelIndexLR.X = pointList[1].X;
                            marker.markerEllipse.markerPixelIndexLR.Y = pointList[1].Y;
                            marker.markerEllipse.characteristics.markerName = strCaption;
                            marker.markerEllipse.characteristics.markerEnabledFlag = visibleFlag;
                            marker.markerEllipse.characteristics.markerEmissivity = (float)markerEmissivity;
                            break;
                        case 3: //Line
                            marker = CreateMarkerLine();
                            marker.markerLine.markerPixelIndexStart.X = pointList[0].X;
                            marker.markerLine.markerPixelIndexStart.Y = pointList[0].Y;
                            marker.markerLine.markerPixelIndexFinish.X = pointList[1].X;
                            marker.markerLine.markerPixelIndexFinish.Y = pointList[1].Y;
                            marker.markerLine.characteristics.markerName = strCaption;
                            marker.markerLine.characteristics.markerEnabledFlag = visibleFlag;
                            marker.markerLine.characteristics.markerEmissivity = (float)markerEmissivity;
                            break;
                        // Polygon and freehand shapes both become polygons holding the parsed
                        // points in list order, even when the list is empty.
                        case 5: //Polygon
                        case 7: //Freehand
                            marker = CreateMarkerPolygon();
                            marker.markerPolygon.characteristics.markerName = strCaption;
                            marker.markerPolygon.characteristics.markerEnabledFlag = visibleFlag;
                            marker.markerPolygon.characteristics.markerEmissivity = (float)markerEmissivity;
                            foreach (System.Drawing.Point p in pointList)
                            {
                                PointStructure ps = new PointStructure();
                                ps.X = p.X;
                                ps.Y = p.Y;
                                marker.markerPolygon.markerPixelXIndices.Add(ps);
                            }
                            break;
                    }
                    // A group missing from m, or holding something other than a dictionary, is
                    // replaced by a new dictionary before the marker is added.
                    string groupName = GProtoHelpers.GetMarkerGroupName(marker);
                    Dictionary<string, object> d = null;
                    object targetGroup = null;
                    bool groupFound = m.TryGetValue(groupName, out targetGroup);
                    d = targetGroup as Dictionary<string, object>;
                    if (!groupFound || d == null)
                    {
                        d = new Dictionary<string, object>();
                        m[groupName] = d;
                    }
                    d.Add(GProtoHelpers.GetMarkerIDKey(GProtoHelpers.GetMarkerCharacteristics(marker)), GProtoHelpers.UnwrapMarker(marker));
                }
            }
            return m;
        }

        /// <summary>
        /// Maps a short name to the full element name by prefix match, searching _nestedIS2Elements
        /// first, then the entity names in _optionalIS2Elements, then _miscIS2Elements, and
        /// returning the first hit. CameraInfo gives CameraInfo.gpbenc and Markers gives Markers.
        /// Annotations gives the nested Annotations rather than Annotations.xml. A name with no
        /// match gives an empty string.
        /// </summary>
        public static String GetKeyFor(string generalName)
        {
            string nestedElement = String.Empty;
            foreach (string element in _nestedIS2Elements)
            {
                if (element.StartsWith(generalName))
                {
                    nestedElement = element;
                    break;
                }
            }
            if (String.IsNullOrEmpty(nestedElement))
            {
                foreach (ZipEntityGPBMapEntry element in _optionalIS2Elements)
                {
                    if (element.entityName.StartsWith(generalName))
                    {
                        nestedElement = element.entityName;
                        break;
                    }
                }
            }
            if (String.IsNullOrEmpty(nestedElement))
            {
                foreach (string element in _miscIS2Elements)
                {
                    if (element.StartsWith(generalName))
                    {
                        nestedElement = element;
                        break;
                    }
                }
            }
            return nestedElement;
        }

        /// <summary>
        /// The loader keeps no instance state: privateState is ignored, and Dispose has nothing to
        /// release.
        /// </summary>
        public ZipFileLoader(Dictionary<string, object> privateState) { }
        public void Dispose()
        {
        }

        /// <summary>
        /// Walks a state tree recursively and deletes every existing file named by a string value.
        /// Any string that happens to be the path of an existing file is deleted, so state passed
        /// here must not hold paths to files that must survive. TemporaryFileProxy values are not
        /// strings and are skipped.
        /// </summary>
        public void DisposeThis(Dictionary<string, object> state)
        {
            if (state != null)
            {
                // we need to call DisposeThis on all child keys because some of the
                // keys may refer to external temporary files that need deleting
                foreach (String path in state.Keys)
                {
                    Object obj = state[path];
                    if (obj is Dictionary<string, object>)
                    {
                        DisposeThis(obj as Dictionary<string, object>);
                        continue;
                    }
                    if (!(obj is String))
                        continue;
                    if (File.Exists((String)obj))
                    {
                        String tempPath = (String)obj;
                        try
                        {
                            File.Delete(tempPath);
                        }
                        catch (System.Exception) { }
                    }
                }
                state = null;
            }
        }
        /// <summary>
        /// Opens a zip file by name and reads it into a state tree, returning null when
        /// CanHandleThisFile rejects the file. Exceptions from Deserialize(ZipFile) are not caught
        /// here, unlike in the stream overload.
        /// </summary>
        public Dictionary<string, object> Deserialize(string fileName)
        {
            Dictionary<string, object> retVal = null;
            if (CanHandleThisFile(fileName))
            {
                using (ZipFile zf = new ZipFile(fileName))
                {
                    retVal = Deserialize(zf);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Reads a zip archive from a stream into a state tree; any exception while reading or
        /// loading gives null.
        /// </summary>
        public Dictionary<string, object> Deserialize(Stream stream)
        {
            Dictionary<string, object> retVal = null;

            try
            {
                using (ZipFile zf = ZipFile.Read(stream))
                {
                    retVal = Deserialize(zf);
                }
            }
            catch
            {
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Reads every entry of an open archive into a new dictionary tree. Entries whose path
        /// begins with a folder named in _nestedIS2Elements are placed into nested dictionaries.
        /// All others are stored at the top level under their full entry name, after
        /// LoadElementFromStream turns them into objects. Returns null when an entry cannot be
        /// extracted or the result ends up empty.
        /// </summary>
        public static Dictionary<string, object> Deserialize(ZipFile zf)
        {
            Dictionary<string, object> retVal = new Dictionary<string, object>();

            System.Collections.IEnumerator enumerator = zf.GetEnumerator();
            while (enumerator.MoveNext())
            {
                ZipEntry ze = enumerator.Current as ZipEntry;
                string zeName = ze.FileName;

                Stream entryStream = null;
                string tempFileStreamSource = String.Empty;
                long uncompressedSize = ze.UncompressedSize;
                // Entries of up to 50,000,000 uncompressed bytes are buffered in memory. A
                // 60,000,000-byte entry goes to a temporary file, which is deleted once that entry
                // has been handled.
                if (uncompressedSize <= MAX_REASONABLE_COMPONENT_SIZE)
                {
                    entryStream = new MemoryStream();
                }
                else
                {
                    tempFileStreamSource = Path.GetTempFileName();
                    entryStream = new FileStream(tempFileStreamSource, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                try
                {
                    // A single entry that cannot be extracted abandons the whole archive: its
                    // stream is closed and null is returned.
                    ze.Extract(entryStream);
                    entryStream.Seek(0, SeekOrigin.Begin);
                }
                catch (System.Exception) //certain archives may conatin entries that are not extractable? Skip?
                {
                    if (entryStream != null)
                        entryStream.Close();
                    return null;
                }
                bool parsed = false;
                // The entry Images/Main/IRImageInfo.gpbenc splits into Images, Main and
                // IRImageInfo.gpbenc. Images matches a nested name ignoring case, so the object
                // lands at retVal[Images][Main][IRImageInfo.gpbenc]. An entry such as other/x.bin
                // matches no nested name and is loaded at the top level under other/x.bin.
                if (zeName.Contains('/'))
                {
                    string[] zePathSegments = zeName.Split('/');
                    foreach (string elementKey in _nestedIS2Elements)
                    {
                        //Currently no recursive nesting (2 levels only)
                        if (String.Compare(elementKey, zePathSegments[0], true) == 0)
                        {
                            bool nestedParsed = HandleNestedElementLoading(ref retVal, zePathSegments, entryStream);
                            // When the nested loader stores nothing, the raw bytes are kept at the
                            // top level under the full entry name; either way the entry counts as
                            // parsed.
                            if (!nestedParsed)  //generic element attempt
                            {
                                //Generic handling
                                Byte[] data = new Byte[uncompressedSize];
                                entryStream.Read(data, 0, (int)uncompressedSize);
                                retVal.Add(zeName, data);
                            }
                            parsed = true;
                            break;
                        }
                    }
                }
                if (!parsed)
                {
                    object loadedData = LoadElementFromStream(zeName, entryStream);
                    if (loadedData != null)
                    {
                        try
                        {
                            // The indexer overwrites an earlier value with the same name instead
                            // of throwing.
                            retVal[zeName] = loadedData;
                            parsed = true;
                        }
                        catch {}
                    }
                }

                if (entryStream != null)
                {
                    entryStream.Close();
                    entryStream = null;
                }
                // Temporary files are removed entry by entry, so at most one exists at a time.
                if (!String.IsNullOrEmpty(tempFileStreamSource) && File.Exists(tempFileStreamSource))
                {
                    try
                    {
                        File.Delete(tempFileStreamSource);
                    }
                    catch {}
                }
            }

            //Sanitize
            if (retVal.Count == 0)
            {
                // An archive whose entries produced nothing returns null rather than an empty
                // dictionary, the same result as an extraction failure.
                retVal.Clear();
                retVal = null;
            }

            return retVal;
        }

        //Handles cases where an element in the decomposed file can have more than one instance.  (Images, Thumbnails)
        protected static bool HandleNestedElementLoading(ref Dictionary<string, object> dictionary, string[] pathSegments, Stream entryStream)
        {
            // Places one entry into the tree under its folder path and parses its last segment. It
            // returns true when something was stored, and false tells Deserialize to keep the raw
            // bytes at the top level. User-defined markers need LoadUserDefinedMarker, and the
            // source IRB file is copied to a temporary file.
            bool retVal = false;

            //Walk the file path, create nested directory entries as needed
            Dictionary<string, object> workingPath = dictionary;
            // For Markers/UserDefined/Points/id.gpbenc, the loop makes sure the dictionaries
            // Markers, UserDefined and Points exist, reusing any that are already there; the last
            // segment is the file name.
            for (int iZEPath = 0; iZEPath < pathSegments.Length - 1; iZEPath++)
            {
                string bucketName = pathSegments[iZEPath];
                if (!workingPath.ContainsKey(bucketName))
                {
                    Dictionary<string, object> insertPoint = new Dictionary<string, object>();
                    workingPath.Add(bucketName, insertPoint);
                    workingPath = insertPoint;
                }
                else
                {
                    // An existing key that holds something other than a dictionary makes
                    // workingPath null. When that is the final folder, nothing is stored and false
                    // is returned.
                    workingPath = workingPath[bucketName] as Dictionary<string, object>;
                }
            }

            //Insert/ In place parsing based on remaining file path (if nested element location found)
            if (workingPath != null)
            {
                bool parsed = false;
                object loadedData = null;
                string filename = pathSegments[pathSegments.Length - 1];

                // Both comparisons ignore case. The group folder in pathSegments[2], such as
                // Points or Lines, tells LoadUserDefinedMarker which single-shape type to try if
                // the wrapper type fails.
                if (String.Compare(pathSegments[0], GetKeyFor("Markers"), true) == 0 &&
                    String.Compare(pathSegments[1], GetKeyFor("UserDefined"), true) == 0)
                {
                    //Custom loading required here since one of the contained objects will have been serialized
                    //using a fixed length member field serializer
                    loadedData = LoadUserDefinedMarker(entryStream, pathSegments[2]);
                }
                else
                {
                    if (!parsed)
                    {
                        // An entry named SourceIRBFileName is not loaded: loadedData stays null
                        // and false is returned, so Deserialize stores its bytes at the top level.
                        if (filename.CompareTo("SourceIRBFileName") == 0)
                        {
                            loadedData = null;      //Nullify ref, since we're directly replacing the contents.
                            parsed = true;
                        }
                        //just perform a byte by byte copy of the abritrarily sized file.
                        if (filename.CompareTo("SourceFile.IRB") == 0)
                        {
                            // The copy buffer is the entry length capped at
                            // MAX_REASONABLE_COMPONENT_SIZE, and each read asks for one byte less
                            // than the buffer holds. A 10,000-byte entry is therefore copied as
                            // 9,999 bytes and then 1 byte.
                            long size = entryStream.Length;
                            if (size > MAX_REASONABLE_COMPONENT_SIZE)
                                size = MAX_REASONABLE_COMPONENT_SIZE;
                            Byte[] buffer = new Byte[size];
                            TemporaryFileProxy tempFile = TemporaryFileProxy.New(null);
                            FileStream outStream = new FileStream(tempFile.Filename, FileMode.OpenOrCreate, FileAccess.Write);
                            outStream.Position = 0;

                            int read, fullLength = (int)entryStream.Length;
                            while (fullLength > 0)
                            {
                                read = entryStream.Read(buffer, 0, buffer.Length - 1);
                                outStream.Write(buffer, 0, read);
                                fullLength -= read;
                            }
                            outStream.Close();
                            // The restored copy goes back under SourceIRBFileName as a
                            // TemporaryFileProxy, the form ImportIRBFile_static creates and
                            // SaveToZip expects, rather than under SourceFile.IRB.
                            workingPath["SourceIRBFileName"] = tempFile;
                            retVal = parsed = true;

                        }
                    }
                    if (!parsed)
                    {
                        // Any other file name is parsed by its extension in LoadElementFromStream,
                        // which returns raw bytes when no more specific rule applies.
                        loadedData = LoadElementFromStream(filename, entryStream);
                    }
                }
                if (loadedData != null)
                {
                    workingPath[filename] = loadedData;
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Deserializes a user marker entry, first as USER_DEFINED_MARKER_WRAPPER. If that throws,
        /// it rewinds and tries again as the single-shape type for markerGroup. Returns null when
        /// both attempts fail or the group is not one of the five named cases.
        /// </summary>
        private static object LoadUserDefinedMarker(Stream entryStream, string markerGroup)
        {
            object retVal = null;
            try
            {
                entryStream.Seek(0, SeekOrigin.Begin);
                retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(USER_DEFINED_MARKER_WRAPPER), entryStream) as USER_DEFINED_MARKER_WRAPPER;
            }
            catch
            {
                try
                {
                    entryStream.Seek(0, SeekOrigin.Begin);
                    switch (markerGroup)
                    {
                        case "Points":
                            retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(USER_DEFINED_MARKER_POINT), entryStream) as USER_DEFINED_MARKER_POINT;
                            break;
                        case "Lines":
                            retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(USER_DEFINED_MARKER_POINT_LINE), entryStream) as USER_DEFINED_MARKER_POINT_LINE;
                            break;
                        case "Rectangles":
                            retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(USER_DEFINED_MARKER_RECTANGLE), entryStream) as USER_DEFINED_MARKER_RECTANGLE;
                            break;
                        case "Ellipses":
                            retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(USER_DEFINED_MARKER_POINT_ELLIPSE), entryStream) as USER_DEFINED_MARKER_POINT_ELLIPSE;
                            break;
                        case "Polygons":
                            retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(typeof(USER_DEFINED_MARKER_POINT_POLYGON), entryStream) as USER_DEFINED_MARKER_POINT_POLYGON;
                            break;
                    }
                }
                catch { }
            }
            return retVal;
        }

        /// <summary>
        /// Turns one archive entry into an object by its extension, compared ignoring case. .gpbenc
        /// names listed in _optionalIS2Elements become their protobuf type, .jpg and .png stay as
        /// encoded bytes, .xml becomes an XmlDocument and .json becomes a string. Anything else,
        /// including unlisted .gpbenc names and failed parses, falls back to raw bytes, so images
        /// saved from Bitmap objects come back as byte arrays.
        /// </summary>
        protected static object LoadElementFromStream(string endpointFilename, Stream inputStream)
        {
            object retVal = null;
            bool parsed = false;
            long zeSize = inputStream.Length;
            string extension = Path.GetExtension(endpointFilename);
            
            //Look up known IS2 GPC file first
            if (!parsed)
            {
                if (String.Compare(".gpbenc", extension, true) == 0)
                {
                    try
                    {
                        // The whole file name must equal an entity name:
                        // Markers/Standard/Centerpoint.gpbenc reaches here as Centerpoint.gpbenc
                        // and resolves to USER_DEFINED_MARKER_POINT.
                        foreach (var element in _optionalIS2Elements)
                        {
                            if (String.Compare(endpointFilename, element.entityName, true) == 0)
                            {
                                retVal = ProtoBuf.Serializer.NonGeneric.Deserialize(element.GPBMapEntryType, inputStream);
                                parsed = true;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            if (!parsed)
            {
                //Image types
                if (String.Compare(".jpg", extension, true) == 0 ||
                    String.Compare(".png", extension, true) == 0)
                {
                    try
                    {
                        // Image entries are not decoded; consumers receive the encoded JPEG or PNG
                        // bytes.
                        Byte[] imageData = new Byte[zeSize];
                        inputStream.Read(imageData, 0, (int)zeSize);
                        retVal = imageData;
                        parsed = true;
                    }
                    catch 
                    {
                        retVal = null;
                    }
                }
            }
            if (!parsed)
            {
                //XML based
                if (String.Compare(".xml", extension, true) == 0)
                {
                    try
                    {
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                        // Clearing XmlResolver keeps XmlDocument from fetching external resources,
                        // such as a referenced DTD, while loading.
                        doc.XmlResolver = null;
                        doc.Load(inputStream);
                        retVal = doc;
                        parsed = true;
                    }
                    catch { }
                }
            }
            if (!parsed)
            {
                //JSON-based
                if (String.Compare(".json", extension, true) == 0)
                {
                    try
                    {
                        // The true argument lets StreamReader choose the encoding from a byte
                        // order mark when one is present.
                        StreamReader output = new StreamReader(inputStream, true);
                        retVal = output.ReadToEnd();
                        parsed = true;
                    }
                    catch {}
                }
            }

            //If unknown file type, fall back to generic byte storage (Thumbnails, Palettes, etc)
            if (!parsed)
            {
                int fullLength = (int)inputStream.Length;
                Byte[] data = new Byte[fullLength];
                inputStream.Read(data, 0, fullLength);
                retVal = data;
            }

            return retVal;
        }


        /// <summary>
        /// Saves a loaded object's state dictionary to fileName as a zip archive. Objects that are
        /// not StateSerialization give false without the file being touched.
        /// </summary>
        public bool Serialize(string fileName, IRLoadable loadable)
        {
            bool retVal = false;
            var stateSerializable = loadable as StateSerialization;
            if (stateSerializable != null)
            {
                Dictionary<string, object> dictionary = null;

                dictionary = stateSerializable.State;
                ConvertData(dictionary);
                retVal = SaveToZip(fileName, dictionary);
            }
            return retVal;
        }

        /// <summary>
        /// Writes a state tree to a new zip file. Temporary-file proxies referenced during the walk
        /// are released only after zf.Save has run, because the source IRB entry reads its file
        /// during the save.
        /// </summary>
        public static bool SaveToZip(string fileName, Dictionary<string, object> state)
        {
            bool retVal = false;
            List<TemporaryFileProxy> temporaryFiles = null;
            // FileMode.Create creates or truncates fileName before the tree is walked, so a save
            // that fails still leaves an empty or partial file behind.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
            {
                using (ZipFile zf = new ZipFile())
                {
                    if (zf != null)
                    {
                        try
                        {
                            retVal = SaveToZip(zf, "", state, out temporaryFiles);
                            zf.Save(fileStream);
                        }
                        catch
                        {
                            retVal = false;
                        }
                    }
                }
                fileStream.Close();
            }

            //Release locked temporaries
            if (temporaryFiles != null)
            {
                // Each ReleaseReference balances an AddReference taken in the recursive SaveToZip.
                foreach (TemporaryFileProxy tempFile in temporaryFiles)
                {
                    tempFile.ReleaseReference();
                }
                temporaryFiles.Clear();
                temporaryFiles = null;
            }
            return retVal;
        }

        /// <summary>
        /// Adds the entries for one dictionary level under pathPrefix and recurses into nested
        /// dictionaries and collections. Each value is encoded by the first test it passes, in this
        /// order: streaming header, source IRB proxy, protobuf object, Stream, Bitmap as JPEG,
        /// XmlDocument, string, byte array, string-keyed dictionary, other collection,
        /// ISerializable through BinaryFormatter, then DataSegment.RawSerialize. Proxies it
        /// references are returned in temporaryFiles for the caller to release.
        /// </summary>
        public static bool SaveToZip(ZipFile zip, string pathPrefix, Dictionary<string, object> state, out List<TemporaryFileProxy> temporaryFiles)
        {
            bool retVal = true;
            MemoryStream memoryStream = null;
            temporaryFiles = new List<TemporaryFileProxy>();
            try
            {
                bool handled = false;
                foreach (string key in state.Keys)
                {
                    //Temporary entries are not stored; their backing files are removed
                    if (key.StartsWith("_temp"))
                    {
                        try
                        {
                            object tempEntry = null;
                            state.TryGetValue(key, out tempEntry);
                            string tempPath = tempEntry as string;
                            // Only a string value naming an existing file has that file deleted;
                            // any other value under a _temp key is simply left out of the archive.
                            if (!String.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                                File.Delete(tempPath);
                        }
                        catch { }
                        continue;
                    }

                    object value = state[key];
                    handled = false;
                    string entryName = String.Empty;
                    // With the prefix Images/Main and the key IR.data, the entry name is
                    // Images/Main/IR.data; at the root, the key alone is used.
                    if (String.IsNullOrEmpty(pathPrefix))
                        entryName = key;
                    else
                        entryName = pathPrefix + "/" + key;

                    // A value under a Streaming.Header key that is not a StreamingHeader makes the
                    // cast throw. The catch leaves it unhandled, so it falls through to the
                    // generic encodings.
                    if (!handled && key.StartsWith("Streaming.Header"))
                    {
                        try
                        {
                            object header;
                            if (state.TryGetValue(key, out header))
                            {
                                Byte[] headerBytes;
                                bool converted = StreamingHeaderHandler.HeaderToByteArray((StreamingHeaderHandler.StreamingHeader)header, out headerBytes);
                                if (headerBytes.Length != 0 && converted)
                                {
                                    AddEntry(zip, entryName, headerBytes);
                                    handled = true;
                                }
                            }
                        }
                        catch { }
                    }
                    if (!handled)
                    {
                        // SourceFile.IRB keys are not written from state; the source file is
                        // written from the SourceIRBFileName proxy instead.
                        if (key.StartsWith("SourceFile.IRB"))
                            continue;
                        // The proxy gets AddReference and is recorded in temporaryFiles for
                        // release after the save. The entry is named prefix/SourceFile.IRB, which
                        // HandleNestedElementLoading turns back into a SourceIRBFileName proxy.
                        if (key.StartsWith("SourceIRBFileName"))
                        {
                            object sourceEntry = null;
                            if (state.TryGetValue("SourceIRBFileName", out sourceEntry) && sourceEntry != null)
                            {
                                TemporaryFileProxy sourceProxy = sourceEntry as TemporaryFileProxy;
                                sourceProxy.AddReference();
                                temporaryFiles.Add(sourceProxy);
                                string sourcePath = sourceProxy.Filename;
                                if (!String.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
                                {
                                    entryName = pathPrefix + "/SourceFile.IRB";
                                    // DotNetZip calls the open delegate when the archive is saved,
                                    // not at this point, and the close delegate closes that
                                    // stream, so the IRB file is read straight from disk during
                                    // Save.
                                    ZipEntry sourceZipEntry = zip.AddEntry(entryName, n => new FileStream(sourcePath, FileMode.Open, FileAccess.Read), (n, s) => s.Close());
                                    sourceZipEntry.ModifiedTime = DateTime.Now;
                                    handled = true;
                                }
                            }
                        }
                    }
                    if (!handled)
                    {
                        // Protobuf messages are recognised by IExtensible and written in binary
                        // form, which LoadElementFromStream decodes again for names listed in
                        // _optionalIS2Elements.
                        IExtensible protoObject = value as IExtensible;
                        if (protoObject != null)
                        {
                            memoryStream = new MemoryStream();
                            ProtoBuf.Serializer.NonGeneric.Serialize(memoryStream, protoObject);
                            AddEntry(zip, entryName, memoryStream.ToArray());
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        // Stream.CopyTo copies from the stream's current position to its end, so a
                        // stream not at position 0 is saved without its earlier bytes.
                        Stream stream = value as Stream;
                        if (stream != null)
                        {
                            memoryStream = new MemoryStream();
                            stream.CopyTo(memoryStream);
                            AddEntry(zip, entryName, memoryStream.ToArray());
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        // Bitmaps are tested before ISerializable, which Image also implements;
                        // moving that test earlier would write them through BinaryFormatter
                        // instead of as JPEG.
                        Bitmap bitmap = value as Bitmap;
                        if (bitmap != null)
                        {
                            memoryStream = new MemoryStream();
                            bitmap.Save(memoryStream, ImageFormat.Jpeg);
                            AddEntry(zip, entryName, memoryStream.ToArray());
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        System.Xml.XmlDocument doc = value as System.Xml.XmlDocument;
                        if (doc != null)
                        {
                            try
                            {
                                memoryStream = new MemoryStream();
                                doc.Save(memoryStream);
                                AddEntry(zip, entryName, memoryStream.ToArray());
                                handled = true;
                            }
                            catch { }
                        }
                    }
                    if (!handled)
                    {
                        string content = value as string;
                        if (content != null)
                        {
                            try
                            {
                                AddEntry(zip, entryName, content);
                                handled = true;
                            }
                            catch { }
                        }
                    }
                    if (!handled)
                    {
                        Byte[] bytes = value as Byte[];
                        if (bytes != null)
                        {
                            AddEntry(zip, entryName, bytes);
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        // Only Dictionary<string, object> recurses here. Other IDictionary types
                        // fall through to the ICollection branch below, where their entries are
                        // indexed like list items.
                        System.Collections.IDictionary dictionary = value as System.Collections.IDictionary;
                        if (dictionary != null)
                        {
                            Dictionary<string, object> subDictionary = dictionary as Dictionary<string, object>;
                            if (subDictionary != null)
                            {
                                List<TemporaryFileProxy> subTemporaryFiles = null;
                                SaveToZip(zip, entryName, subDictionary, out subTemporaryFiles);
                                if (subTemporaryFiles != null)
                                {
                                    temporaryFiles.AddRange(subTemporaryFiles);
                                    subTemporaryFiles.Clear();
                                    subTemporaryFiles = null;
                                }
                                handled = true;
                            }
                        }
                    }
                    if (!handled)
                    {
                        // A collection of three items under the key Notes becomes a dictionary
                        // with keys 0, 1 and 2, saved as Notes/0, Notes/1 and Notes/2; each item
                        // is encoded by these same rules.
                        System.Collections.ICollection collection = value as System.Collections.ICollection;
                        if (collection != null)
                        {
                            int index = 0;
                            Dictionary<string, object> indexedDictionary = new Dictionary<string, object>(collection.Count);
                            foreach (object item in collection)
                            {
                                indexedDictionary.Add(index.ToString(), item);
                                index++;
                            }
                            List<TemporaryFileProxy> subTemporaryFiles = null;
                            SaveToZip(zip, entryName, indexedDictionary, out subTemporaryFiles);
                            if (subTemporaryFiles != null)
                            {
                                temporaryFiles.AddRange(subTemporaryFiles);
                                subTemporaryFiles.Clear();
                                subTemporaryFiles = null;
                            }
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        // BinaryFormatter output is written as it is; on reading,
                        // LoadElementFromStream has no matching rule and returns such entries as
                        // raw bytes unless their name matches another rule.
                        ISerializable serializable = value as ISerializable;
                        if (serializable != null)
                        {
                            BinaryFormatter formatter = new BinaryFormatter();
                            memoryStream = new MemoryStream();
                            formatter.Serialize(memoryStream, serializable);
                            AddEntry(zip, entryName, memoryStream.ToArray());
                            handled = true;
                        }
                    }
                    if (!handled)
                    {
                        try
                        {
                            // A value that RawSerialize cannot handle makes the method return
                            // false, but the remaining keys are still written.
                            Byte[] rawBytes = DataSegment.RawSerialize(value);
                            AddEntry(zip, entryName, rawBytes);
                            handled = true;
                        }
                        catch
                        {
                            retVal = false;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                memoryStream = null;
            }
            return retVal;
        }

        private bool ConvertData(Dictionary<string, object> dictionary)
        {
            return false;
        }

        /// <summary>
        /// Saves the root object's state into a zip in memory, reads it back with Deserialize, and
        /// loads the result into a new IRFileExObject with the original path and open flags. The
        /// round trip turns values into the forms Deserialize produces, such as JPEG bytes for
        /// bitmaps. Returns null when the reload yields nothing.
        /// </summary>
        public IRLoadable SaveAsRAMFile(IRFileExObject rootObject)
        {
            IRLoadable retVal = null;
            Dictionary<string, object> dictionary = (rootObject.LoadedObject as IRImage_Implementation).State;
            ConvertData(dictionary);
            Dictionary<string, object> newState = null;
            
            Stream fileMemoryStream = null;
            // GetContentSize estimates the size from the state. Above 50,000,000 bytes the zip is
            // written to a temporary file instead of memory, and that file is deleted after the
            // reload.
            long zipFileSize = GetContentSize(dictionary);
            string tempFileStreamSource = String.Empty;
            if (zipFileSize <= MAX_REASONABLE_COMPONENT_SIZE)
            {
                fileMemoryStream = new MemoryStream();
            }
            else
            {
                tempFileStreamSource = Path.GetTempFileName();
                fileMemoryStream = new FileStream(tempFileStreamSource, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }

            List<TemporaryFileProxy> temporaryFiles = null;
            using (ZipFile zf = new ZipFile())
            {
                if (zf != null)
                {
                    try
                    {
                        SaveToZip(zf, "", dictionary, out temporaryFiles);
                        zf.Save(fileMemoryStream);
                    }
                    catch
                    {
                        retVal = null;
                    }
                }
            }

            //Release locked temporaries
            if (temporaryFiles != null)
            {
                foreach (TemporaryFileProxy tempFile in temporaryFiles)
                {
                    tempFile.ReleaseReference();
                }
                temporaryFiles.Clear();
                temporaryFiles = null;
            }
            
            //Render back
            fileMemoryStream.Position = 0;
            // Position is reset so ZipFile.Read starts at the beginning of the archive;
            // Deserialize(Stream) returns null on any failure.
            newState = Deserialize(fileMemoryStream);

            if (newState != null)
            {
                // Load receives rootObject's FullPath and OpenFlags, so the new object reports the
                // same file while its state comes from the round trip.
                retVal = new IRFileExObject().Load(rootObject.FullPath, newState, rootObject.OpenFlags, null);
            }

            if (fileMemoryStream != null)
            {
                fileMemoryStream.Close();
                fileMemoryStream = null;

                // tempFileStreamSource is set only when the size estimate was above the threshold.
                if (!String.IsNullOrEmpty(tempFileStreamSource))
                {
                    try
                    {
                        File.Delete(tempFileStreamSource);
                    }
                    catch { }
                }
            }

            return retVal;
        }

        //Makes a deep copy of the passed in dictionary.  Explodes out all unsettings binary data and references to temporary files, so don't use unless you really need to
        protected Dictionary<string, object> Clone(Dictionary<string, object> src)
        {
            // Copies nested dictionaries recursively, clones byte arrays, and copies any other
            // value through a RawSerialize/RawDeserialize round trip. A null value, or one the
            // round trip cannot handle, is left out of the copy rather than stored as null.
            Dictionary<string, object> retVal = new Dictionary<string, object>();

            foreach (String key in src.Keys)
            {
                var value = src[key];
                object v = null;
                if (value is Dictionary<string, object>)
                {
                    v = Clone(value as Dictionary<string, object>);
                }
                else if (value is Byte[])
                {
                    v = (value as Byte[]).Clone();
                }
                else
                {
                    try
                    {
                        v = DataSegment.RawDeserialize(DataSegment.RawSerialize(value), 0, value.GetType());
                    }
                    catch {}
                }
                if (v != null)
                {
                    retVal[key] = v;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Deep-copies one value by trying strategies in order until one succeeds: protobuf
        /// DeepClone, Stream copy, Bitmap.Clone, XmlDocument.Clone, string, byte array,
        /// Dictionary&lt;string, object&gt; and List&lt;object&gt; by recursion, a BinaryFormatter
        /// round trip, a DataSegment raw round trip, then a DeepClone method found by reflection.
        /// Returns null when none applies or an exception escapes a strategy.
        /// </summary>
        public static object CloneObject(object src)
        {
            object retVal = null;
            MemoryStream memoryStream = null;
            bool cloned = false;
            // A null src throws NullReferenceException here, before the try block. The dictionary
            // branch below keeps null items as null instead of recursing into them.
            src.GetType();
            try
            {
                object value = src;
                cloned = false;
                if (!cloned)
                {
                    IExtensible protoObject = value as IExtensible;
                    if (protoObject != null)
                    {
                        try
                        {
                            retVal = ProtoBuf.Serializer.NonGeneric.DeepClone(value);
                            cloned = true;
                        }
                        catch (System.Exception) { }
                    }
                }
                if (!cloned)
                {
                    Stream stream = value as Stream;
                    if (stream != null)
                    {
                        memoryStream = new MemoryStream();
                        // The copy starts from the source stream's current position, and the
                        // returned MemoryStream is left positioned at its end.
                        stream.CopyTo(memoryStream);
                        retVal = memoryStream;
                        cloned = true;
                    }
                }
                if (!cloned)
                {
                    Bitmap bitmap = value as Bitmap;
                    if (bitmap != null)
                    {
                        retVal = bitmap.Clone();
                        cloned = true;
                    }
                }
                if (!cloned)
                {
                    System.Xml.XmlDocument doc = value as System.Xml.XmlDocument;
                    if (doc != null)
                    {
                        try
                        {
                            // XmlNode.Clone copies the whole node tree.
                            retVal = doc.Clone();
                            cloned = true;
                        }
                        catch { }
                    }
                }
                if (!cloned)
                {
                    string text = value as string;
                    if (text != null)
                    {
                        try
                        {
                            // string.Clone returns the same instance; because strings are
                            // immutable, sharing it behaves like a copy.
                            retVal = text.Clone();
                            cloned = true;
                        }
                        catch { }
                    }
                }
                if (!cloned)
                {
                    Byte[] bytes = value as Byte[];
                    if (bytes != null)
                    {
                        retVal = bytes.Clone();
                        cloned = true;
                    }
                }
                if (!cloned)
                {
                    System.Collections.IDictionary dictionary = value as System.Collections.IDictionary;
                    if (dictionary != null)
                    {
                        // Only Dictionary<string, object> is copied here; any other IDictionary
                        // moves on to the later strategies.
                        Dictionary<string, object> sourceDictionary = dictionary as Dictionary<string, object>;
                        Dictionary<string, object> copy = new Dictionary<string, object>();
                        if (sourceDictionary != null)
                        {
                            foreach (string key in sourceDictionary.Keys)
                            {
                                if (sourceDictionary[key] != null)
                                    copy[key] = CloneObject(sourceDictionary[key]);
                                else
                                    copy[key] = sourceDictionary[key];
                            }
                            retVal = copy;
                            cloned = true;
                        }
                    }
                }
                if (!cloned)
                {
                    System.Collections.IList list = value as System.Collections.IList;
                    if (list != null)
                    {
                        // Only List<object> is copied element by element; other lists and arrays
                        // move on to the later strategies.
                        List<object> sourceList = list as List<object>;
                        if (sourceList != null)
                        {
                            List<object> copy = new List<object>();
                            for (int i = 0; i < sourceList.Count; i++)
                            {
                                copy.Add(CloneObject(sourceList[i]));
                            }
                            retVal = copy;
                            cloned = true;
                        }
                    }
                }
                if (!cloned)
                {
                    ISerializable serializable = value as ISerializable;
                    if (serializable != null)
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        memoryStream = new MemoryStream();
                        formatter.Serialize(memoryStream, serializable);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        retVal = formatter.Deserialize(memoryStream);
                        cloned = true;
                    }
                }
                if (!cloned)
                {
                    try
                    {
                        // retVal is reset to null when the raw round trip throws, leaving the
                        // reflection attempt below as the last option.
                        retVal = DataSegment.RawDeserialize(DataSegment.RawSerialize(value), 0, value.GetType());
                        cloned = true;
                    }
                    catch
                    {
                        retVal = null;
                    }
                }
                if (!cloned)
                {
                    try
                    {
                        // GetMethod finds a public method named DeepClone, which is invoked on
                        // value with value as its single argument. An ambiguous overload or a
                        // mismatched signature throws into the catch.
                        MethodInfo deepClone = value.GetType().GetMethod("DeepClone");
                        if (deepClone != null)
                        {
                            retVal = deepClone.Invoke(value, new object[] { value });
                            cloned = true;
                        }
                    }
                    catch
                    {
                        retVal = null;
                    }
                }
            }
            catch (System.Exception)
            {
                memoryStream = null;
            }
            return retVal;
        }

        /// <summary>
        /// Estimates the serialized size for SaveAsRAMFile's choice between memory and a file. It
        /// sums nested dictionaries recursively, byte arrays by length, strings naming an existing
        /// file by that file's size, and everything else by the length of its raw serialization,
        /// counting 0 when that throws. A 10,000,000-byte array plus a path to a 45,000,000-byte
        /// file totals 55,000,000, which is above the threshold.
        /// </summary>
        protected long GetContentSize(Dictionary<string, object> src)
        {
            long retVal = 0;

            foreach (String key in src.Keys)
            {
                var value = src[key];
                if (value is Dictionary<string, object>)
                {
                    retVal += GetContentSize(value as Dictionary<string, object>);
                }
                else if (value is Byte[])
                {
                    Byte[] bArray = value as Byte[];
                    retVal += bArray.Length;
                }
                else if (value is String && File.Exists((String)value))
                {
                    // A string counts as a file only when it names an existing file; other strings
                    // are sized through the raw serialization branch.
                    FileInfo fileInfo = new FileInfo((String)value);
                    retVal += fileInfo.Length; 
                }
                else 
                {
                    try
                    {
                        Byte[] bArray = DataSegment.RawSerialize(value);
                        retVal += bArray.Length;
                    }
                    catch {}
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true when the file starts with the zip signature bytes and DotNetZip can also
        /// open it as an archive. A missing or unreadable file, or one that fails either check,
        /// gives false.
        /// </summary>
        public static bool CanHandleThisFile(string filename)
        {
            bool retVal = false;
            try
            {
                FileStream testStream = File.OpenRead(filename);
                if (testStream != null)
                {
                    Byte[] data = new Byte[2];
                    testStream.Read(data, 0, data.Length);
                    testStream.Close();
                    // A file shorter than two bytes leaves the unread buffer bytes at 0, which
                    // fails the comparison.
                    if (0x50 == data[0] && 0x4b == data[1])
                    {
                        //This is a zip file according to entry magic strings,
                        //Determine if it is a valid zip file:
                        try
                        {
                            using (ZipFile zf = new ZipFile(filename))
                            {
                                retVal = true;
                            }
                        }
                        catch
                        {
                            retVal = false;
                        }
                    }
                }
            }
            catch {} 
            return retVal;
        }
        /// <summary>
        /// Adds an in-memory entry stamped with the current time, returning false instead of
        /// throwing when DotNetZip rejects it.
        /// </summary>
        private static bool AddEntry(ZipFile zip, string entryName, Byte[] bytes)
        {
            bool retVal = true;
            try
            {
                ZipEntry entry = zip.AddEntry(entryName, bytes);
                entry.FileName = entryName;
                entry.ModifiedTime = DateTime.Now;
            }
            catch
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Stores the text encoded as UTF-16 with Encoding.Unicode; SaveToZip uses this overload
        /// for every string value.
        /// </summary>
        private static bool AddEntry(ZipFile zip, string entryName, string content)
        {
            bool retVal = true;
            try
            {
                ZipEntry entry = zip.AddEntry(entryName, content, Encoding.Unicode);
                entry.FileName = entryName;
                entry.ModifiedTime = DateTime.Now;
            }
            catch
            {
                retVal = false;
            }
            return retVal;

        }

        /// <summary>
        /// DotNetZip reads readStream when the archive is saved, so the stream has to stay open
        /// until then.
        /// </summary>
        private static bool AddEntry(ZipFile zip, string entryName, Stream readStream)
        {
            bool retVal = true;
            try
            {
                ZipEntry entry = zip.AddEntry(entryName, readStream);
                entry.FileName = entryName;
                entry.ModifiedTime = DateTime.Now;
            }
            catch
            {
                retVal = false;
            }
            return retVal;

        }

        /// <summary>
        /// Builds the sample tree from the Sample_ helpers, saves it to filename with SaveToZip and
        /// returns that result. The tree has the same layout as CreateSampleIS2Data, with
        /// photo-note colours drawn afresh.
        /// </summary>
        public static bool CreateSampleIS2(string filename)
        {
            bool retVal = false;
            Dictionary<string, object> Root = new Dictionary<string, object>();

            THERMAL_IMAGER_INFO_DATA_GPB camInfo = Sample_CreateCameraInfo();
            THERMAL_IMAGE_INFO_DATA_VGPB imgInfo = Sample_CreateImageInfo();
    
            IR_PALETTE_DATA_VGPB palette = Sample_CreatePalette();
            CALIBRATION_DATA_VGPB calData = Sample_CreateCalData();
            WIRELESS_FWCS_HEADER_VGPB fwcs = Sample_CreateFWCSData();
            Bitmap[] thumbnails = Sample_CreateThumbnails();
            Byte[] prawData = Sample_CreatePData(0.0);
            Bitmap fusionImage = null;
            VL_IMAGE_METADATA_VGPB fusionImageMetaData = Sample_CreateVLImageMetaData(out fusionImage);
            Dictionary<string, object> markers = Sample_CreateMarkerDataset();
            Dictionary<string, object> photoNotes = Sample_CreateIRPhotoNotesImages(3, 1920, 1280);

            Root.Add("CameraInfo.gpbenc", camInfo);
            // The palette is attached to imgInfo before imgInfo is added under Images/Main, so it
            // is saved inside IRImageInfo.gpbenc rather than as an entry of its own.
            imgInfo.irPaletteSetup = palette;
            Root.Add("CalibrationData.gpbenc", calData);
            Dictionary<string, object> thumbnailDictionary = new Dictionary<string, object>();
            foreach (Bitmap b in thumbnails)
            {
                // For a bitmap, PhysicalDimension is its size in pixels, so the three thumbnails
                // get names encoding 32×24, 64×48 and 96×72.
                SizeF f = b.PhysicalDimension;
                string imageResolution = StringUtilities.EncodingSizeIntoFilename(new Size((int)f.Width, (int)f.Height), ".jpg");
                thumbnailDictionary.Add(imageResolution, b);
            }

            Root.Add(GetKeyFor("Thumbnails"), thumbnailDictionary);

            // Images holds a single Main dictionary with the FWCS header, the IR.data pixels, the
            // visual metadata, the IR image info and the visual bitmap under its size-encoded
            // name.
            Dictionary<string, object> images = new Dictionary<string,object>();
            Dictionary<string, object> main = new Dictionary<string, object>();
            main.Add("FWCS"+".gpbenc",fwcs);

            main.Add("IR.data", prawData);

            main.Add("VLImageInfo.gpbenc", fusionImageMetaData);
            main.Add("IRImageInfo.gpbenc", imgInfo);
            main.Add(StringUtilities.EncodingSizeIntoFilename(fusionImage.Size, ".jpg"), fusionImage);
            images.Add("Main", main);
            Root.Add(GetKeyFor("Images"), images);

            Root.Add(GetKeyFor("Markers"), markers);
            Root.Add(GetKeyFor("PhotoNotes"), photoNotes);

            retVal = SaveToZip(filename, Root);
            return retVal;
        }

        /// <summary>
        /// Returns the same sample tree as CreateSampleIS2 without saving it, for callers that need
        /// the objects in memory.
        /// </summary>
        public static Dictionary<string, object> CreateSampleIS2Data()
        {
            Dictionary<string, object> Root = new Dictionary<string, object>();

            THERMAL_IMAGER_INFO_DATA_GPB camInfo = Sample_CreateCameraInfo();
            THERMAL_IMAGE_INFO_DATA_VGPB imgInfo = Sample_CreateImageInfo();

            IR_PALETTE_DATA_VGPB palette = Sample_CreatePalette();
            CALIBRATION_DATA_VGPB calData = Sample_CreateCalData();
            WIRELESS_FWCS_HEADER_VGPB fwcs = Sample_CreateFWCSData();
            Bitmap[] thumbnails = Sample_CreateThumbnails();
            Byte[] prawData = Sample_CreatePData(0.0);
            Bitmap fusionImage = null;
            VL_IMAGE_METADATA_VGPB fusionImageMetaData = Sample_CreateVLImageMetaData(out fusionImage);
            Dictionary<string, object> markers = Sample_CreateMarkerDataset();
            Dictionary<string, object> photoNotes = Sample_CreateIRPhotoNotesImages(3, 1920, 1280);

            Root.Add("CameraInfo.gpbenc", camInfo);
            imgInfo.irPaletteSetup = palette;
            Root.Add("CalibrationData.gpbenc", calData);
            Dictionary<string, object> thumbnailDictionary = new Dictionary<string, object>();
            foreach (Bitmap b in thumbnails)
            {
                SizeF f = b.PhysicalDimension;
                string imageResolution = StringUtilities.EncodingSizeIntoFilename(new Size((int)f.Width, (int)f.Height), ".jpg");
                thumbnailDictionary.Add(imageResolution, b);
            }

            Root.Add(GetKeyFor("Thumbnails"), thumbnailDictionary);

            Dictionary<string, object> images = new Dictionary<string, object>();
            Dictionary<string, object> main = new Dictionary<string, object>();
            main.Add("FWCS" + ".gpbenc", fwcs);

            main.Add("IR.data", prawData);

            main.Add("VLImageInfo.gpbenc", fusionImageMetaData);
            main.Add("IRImageInfo.gpbenc", imgInfo);
            main.Add(StringUtilities.EncodingSizeIntoFilename(fusionImage.Size, ".jpg"), fusionImage);
            images.Add("Main", main);
            Root.Add(GetKeyFor("Images"), images);

            Root.Add(GetKeyFor("Markers"), markers);
            Root.Add(GetKeyFor("PhotoNotes"), photoNotes);

            return Root;
        }
        
        //Some little filler images to complete the set for testing and demonstration
        private static Bitmap[] Sample_CreateThumbnails()
        {
            // Three solid light-green thumbnails whose size grows with the index: 32 × (1 + i) by
            // 24 × (1 + i) pixels.
            Bitmap[] thumbnails = new Bitmap[3];
            for (int i = 0; i < thumbnails.Length; i++)
            {
                thumbnails[i] = new Bitmap(32 * (1 + i), 24 * (1 + i), PixelFormat.Format24bppRgb);
                using (Graphics graphics = Graphics.FromImage(thumbnails[i]))
                {
                    Brush brush = Brushes.LightGreen;
                    GraphicsUnit u = GraphicsUnit.Pixel;
                    RectangleF rect = thumbnails[i].GetBounds(ref u);
                    Rectangle rect2 = new Rectangle((int)rect.Left, (int)rect.Top, (int)rect.Width, (int)rect.Height);
                    graphics.FillRectangle(brush, rect2);
                }
            }
            return thumbnails;
        }
        /// <summary>
        /// Describes a 640 by 480 JPEG visual image with a 320 by 240 picture-in-picture window at
        /// the origin and a full-screen window covering the whole image, and returns the matching
        /// bitmap through bmp.
        /// </summary>
        private static VL_IMAGE_METADATA_VGPB Sample_CreateVLImageMetaData(out Bitmap bmp)
        {
            VL_IMAGE_METADATA_VGPB vliMetaData = new VL_IMAGE_METADATA_VGPB();
             vliMetaData.vlDataWidth = 640;
             vliMetaData.vlDataHeight = 480;
            vliMetaData.vlDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
            vliMetaData.vlOrientation = DATA_ORIENT.DATA_ORIENT_NO_CHANGE;
            vliMetaData.fsModeFOVWindowX = 0;
            vliMetaData.fsModeFOVWindowY = 0;
            vliMetaData.pipModeFOVWindowX = 0;
            vliMetaData.pipModeFOVWindowY = 0;
            vliMetaData.pipModeAreaWidth = 320;  
            vliMetaData.pipModeAreaHeight = 240;
            vliMetaData.pipModeFOVWindowWidth = 320;
            vliMetaData.pipModeFOVWindowHeight = 240;
            vliMetaData.fsModeFOVWindowWidth = 640;   
            vliMetaData.fsModeFOVWindowHeight = 480;  
            vliMetaData.fovImageWidth = 640;
            vliMetaData.fovImageHeight = 480;

            bmp = CreateVLFusionImage(vliMetaData.vlDataWidth, vliMetaData.vlDataHeight);

            return vliMetaData;
        }

        /// <summary>
        /// Fills the bitmap brown and draws an indian-red rectangle over its middle half; for 640
        /// by 480, that rectangle starts at (160, 120) and measures 320 by 240.
        /// </summary>
        private static Bitmap CreateVLFusionImage(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.FillRectangle(Brushes.Brown, new Rectangle(0, 0, width, height));
                graphics.FillRectangle(Brushes.IndianRed, new Rectangle(width/4, height/4, width/2, height/2));
            }
            return bitmap;
        }

        /// <summary>
        /// Creates imageCount bitmaps keyed 0.jpg, 1.jpg and so on, each a full-size fill with a
        /// half-size centred rectangle. Two random brushes are made per image, one for the
        /// background and one for the rectangle.
        /// </summary>
        private static Dictionary<string, object> Sample_CreateIRPhotoNotesImages(int imageCount, int width, int height)
        {
            Dictionary<string, object> dictionary0 = new Dictionary<string, object>();
            Brush[] brushes = new Brush[imageCount * 2];
            var rand = new Random();
            for (int i = 0; i < brushes.Length; i++)
            { 
                // Next() % 255 gives channel values from 0 to 254.
                int v =  rand.Next()%255;
                int a =  rand.Next()%255;
                int y =  rand.Next()%255;
                brushes[i] = new SolidBrush(Color.FromArgb(v,a,y));
            }

            for (int i = 0; i < imageCount; i++)
            {
                Bitmap tempBitmap = new Bitmap(width, height);
                using (Graphics graphics = Graphics.FromImage(tempBitmap))
                {
                    graphics.FillRectangle(brushes[i * 2], new Rectangle(0, 0, width, height));
                    graphics.FillRectangle(brushes[i * 2 + 1], new Rectangle(width/4, height/4, width/2, height/2));
                }
                dictionary0.Add((i).ToString() + ".jpg", tempBitmap);
            }
            return dictionary0;
        }
        /// <summary>
        /// Produces raw sample IR data: a zero header row, then a 320 by 240 grid of UInt16 counts
        /// forming concentric rings plus one hot and one cold pixel, written little-endian.
        /// frameIndexScaled × 100 shifts the phase of the rings, so different values give different
        /// frames.
        /// </summary>
        private static Byte[] Sample_CreatePData(double frameIndexScaled)
        {
            int width = 320;
            int height = 240;
            var tickCount = Environment.TickCount;
            MemoryStream internalIRData = new MemoryStream();
            EndianBinaryWriter iRData = new EndianBinaryWriter(internalIRData);
            UInt16[,] irData = new UInt16[width, height];
            #region
            int first = -1000 , second = 10000;
            {

                int variance;
                int testCase = 3;

                const double maxTemp = 100.0;  //represents the max temp we want, slope is defined after this.

                // irData is declared [width, height], so h is 320 (dimension 0) and w is 240
                // (dimension 1). The loops below run i along the 320 dimension and s along the 240
                // one.
                double w = irData.GetLength(1);
                double h = irData.GetLength(0);

                double k = 3;
                double pi = Math.PI * 2.0;

                double tIterator = frameIndexScaled * 100;



                // testCase is fixed at 3, so the ring pattern is the one generated.
                switch (testCase)
                {
                    case 2:
                        for (int s = 0; s < irData.GetLength(1); s++)
                        {
                            for (int i = 0; i < irData.GetLength(0); i++)
                            {
                                //interpolate
                                float curr_x = -3.0f + 6.0f * ((float)i / (float)(width));
                                float curr_y = -3.0f + 6.0f * ((float)s / (float)(height));

                                double realC = (curr_x * curr_x) + (curr_y * curr_y);
                                realC += tIterator;
                                variance = (int)((Math.Sin(realC) / realC + 0.60) * 100);
                                variance *= 25;//scaling factor 
                                irData[i, s] = (UInt16)variance;
                            }
                        }
                        break;

                    case 3:
                        for (int s = 0; s < w/2; s++)
                        {
                            for (int i = 0; i < h/2; i++)
                            {
                                // Counts run from 1000 to 3500: sin + 1 lies between 0 and 2,
                                // times 50 gives 0 to 100, times 25 gives 0 to 2500, and 1000 is
                                // added. At i = s = 0 with frameIndexScaled 0, sin(0) = 0 gives 1
                                // × 50 × 25 + 1000 = 2250. Each value is written into all four
                                // mirrored quadrants.
                                variance = (int)(Math.Abs((Math.Sin(k * ((Math.Sqrt(i * i + s * s) / h) / 2.0) * pi + tIterator) + 1.0) * maxTemp / 2.0) * 25.0) + 1000;
                                irData[i, s] = (UInt16)variance;

                                irData[(int)h - i - 1, s] = (UInt16)variance;
                                irData[(int)h - i - 1, (int)w - s - 1] = (UInt16)variance;
                                irData[i, (int)w - s - 1] = (UInt16)variance;
                                if (variance < second)
                                    second = variance;
                                if (variance > first)
                                    first = variance;
                            }
                        }
                        break;
                }
                // One hot spot (120 °C) and one cold spot (-10 °C) beyond the rings' 0..100 °C,
                // where the sample's Hotpoint and Coldpoint markers stand.
                irData[79, 59] = 4120;
                irData[239, 59] = 805;
            }
            #endregion
            // The header row comes first, then the pixels, little-endian, as GeminiSingleFrameData reads them.
            iRData.BigEndian = false;
            UInt16 zero = 0;
            // 320 zero UInt16 values form the header row, 640 bytes ahead of the pixel data.
            for (int i = 0; i < 320; i++)
                iRData.Write(zero);
            iRData.Write(irData);
            Byte[] ret = internalIRData.ToArray();
            var time = Environment.TickCount - tickCount;
            return ret;
        }
        /// <summary>
        /// Creates a wireless header with one device (number 0) and one data record for frame 0 at
        /// offset 0, holding placeholder strings.
        /// </summary>
        private static WIRELESS_FWCS_HEADER_VGPB Sample_CreateFWCSData()
        {
            WIRELESS_FWCS_HEADER_VGPB wfwcs = new WIRELESS_FWCS_HEADER_VGPB();
            wfwcs.numDevices = 1;
            wfwcs.numRecords = 1;
            wfwcs.fwcsVersion = "radio string";

            WIRELESS_FWCS_DEVICE_INFO_VGPB wPacket = new WIRELESS_FWCS_DEVICE_INFO_VGPB();
            wPacket.deviceDisplaySaveMode = FWCS_WDeviceItemMode.W_DISPLAY_AND_SAVE;
            wPacket.deviceInfo = "device info string";
            wPacket.deviceNumber = 0;
            wPacket.deviceUserString = "device user string";
            wfwcs.deviceInfoArray.Add(wPacket);

            WIRELESS_FWCS_DEVICE_DATA_RECORD wRecord = new WIRELESS_FWCS_DEVICE_DATA_RECORD();
            wRecord.deviceNumber = 0;
            wRecord.frameIndex = 0;
            wRecord.measurement = "empty";
            wRecord.recordOffset_ms = 0;
            wfwcs.dataRecordArray.Add(wRecord);
            return wfwcs;
        }
        /// <summary>
        /// Creates three calibration ranges of 200 °C each, starting at -20 °C: -20 to 180, 180 to
        /// 380 and 380 to 580. Each has the same single quadratic curve spanning its own range.
        /// </summary>
        private static CALIBRATION_DATA_VGPB Sample_CreateCalData()
        {
            CALIBRATION_DATA_VGPB calData = new CALIBRATION_DATA_VGPB();
           
            CALIBRATION_DATE cDate = new CALIBRATION_DATE();
            DateTime now = DateTime.Now;
            cDate.calibrationYear4Digits = now.Year;
            cDate.calibrationMonth  = now.Month;
            cDate.calibrationDay  = now.Day;
            cDate.calibrationRun = 1;
            calData.cameraCalibrationDate = cDate;
            calData.cameraCalibrationMethod = TI_CALIBRATION_METHOD.TI_CAL_METHOD_RC_THIEDE_20021114;
            calData.calRangesInfo.Clear();
            float sensorTempC = -20.0f;
            for (int i = 0; i < 3; i++)
            {
                CALIBRATION_RANGE_INFO_VGPB info = new CALIBRATION_RANGE_INFO_VGPB();
                info.calRangeIndex = i;
                info.maxCalRangeIndex = 3;
                info.calRangeMinTempC = sensorTempC;
                sensorTempC += 200;
                info.calRangeMaxTempC = sensorTempC;
                info.minDisplayableTempC = info.calRangeMinTempC;
                info.maxDisplayableTempC = info.calRangeMaxTempC;
                info.geminiUInverseCurves.Clear();

                for (int j = 0; j < 1; j++)
                {
                    GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB desc = new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB();
                    // Counts E(T) = 0.05·T² + 20·T + 1000: 0 °C gives 1000, 100 °C gives 3500.
                    desc.startTempC = info.calRangeMinTempC;
                    desc.endTempC = sensorTempC;
                    desc.U0 = 1000;
                    desc.U1 = 20;
                    desc.U2 = 0.05f;
                    info.geminiUInverseCurves.Add(desc);

                }
                calData.calRangesInfo.Add(info);
            }
            return calData;
        }
        /// <summary>
        /// Sample palette with 1024 entries, auto scaling over 0 to 100 °C, a blue-red scheme, a
        /// red isotherm choice, and an alarm enabled outside 10 to 90 °C.
        /// </summary>
        private static IR_PALETTE_DATA_VGPB Sample_CreatePalette()
        {
            IR_PALETTE_DATA_VGPB palette = new IR_PALETTE_DATA_VGPB();
            palette.isothermColorChoice = IsothermColorChoice.ICC_RED;
            palette.isothermColorRGB = (int)(0x00ff0000);
            palette.minAutoPaletteSpanTempC = 5.0f;
            palette.minManualPaletteSpanTempC = 1.0f;
            palette.paletteMaxSaturationColorRGB32 = (int)0x00ffffff;
            palette.paletteMinSaturationColorRGB32 = 0;
            palette.paletteRangeMaxTempC = 100.0f;
            palette.paletteRangeMinTempC = 0;
            palette.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_OFF;
            palette.paletteScaleMode = PaletteScaleMode.PSM_AUTO;

            palette.paletteScheme = PaletteSchemes.PALSCHEME_BLUERED;
            palette.paletteSize = 1024;
            palette.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_ENABLED_OUTSIDE_MIN_MAX_THRESHOLDS;
            palette.tempAlarmRangeMaxTempC = 90;
            palette.tempAlarmRangeMinTempC = 10.0f;
            palette.ultraContrastMode = PaletteModeType.LINEAR;
            return palette;

        }
        /// <summary>
        /// Sample image info with presentation flags, an emissivity of 1, a 20 °C background and a
        /// transmission of 1. No image dimensions or palette are set here; the sample builders
        /// attach the palette afterwards.
        /// </summary>
        private static THERMAL_IMAGE_INFO_DATA_VGPB Sample_CreateImageInfo()
        {
            THERMAL_IMAGE_INFO_DATA_VGPB imageInfo = new THERMAL_IMAGE_INFO_DATA_VGPB();
            THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB pFlags = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB();
            pFlags.irAlphaLevel = 0;
            pFlags.languageCode = 0;
            pFlags.pipMode = 0;
            pFlags.presentationTempUnits = TEMP_UNIT.CELSIUS;
            pFlags.showCompass = true;
            pFlags.showLogo = false;
            pFlags.showRadiometricAnnotations = true;
            imageInfo.basicPresentationFlags = pFlags;
            imageInfo.capturedEmissivity = 1.0f;
            imageInfo.capturedBackgroundTempC = 20.0f;
            imageInfo.capturedTransmissionFactor = 1.0f;
            return imageInfo;
        }
        /// <summary>
        /// Sample camera description for a 320 by 240 IR sensor with a 640 by 480 visual sensor and
        /// fixed identity strings.
        /// </summary>
        private static THERMAL_IMAGER_INFO_DATA_GPB Sample_CreateCameraInfo()
        {
            THERMAL_IMAGER_INFO_DATA_GPB camInfo = new THERMAL_IMAGER_INFO_DATA_GPB();
            CALIBRATION_DATE d = new CALIBRATION_DATE();
            d.calibrationYear4Digits = 2012;
            d.calibrationMonth = 12;
            d.calibrationDay = 3;
            d.calibrationRun = 1;
            camInfo.cameraCalibrationDate = d;
            camInfo.cameraCapabilityFlags = 0;


            camInfo.cameraFamily = TI_FAMILY.TI_FAMILY_GEMINI;

            camInfo.cameraModelNumber = 0;

            camInfo.cameraSerialNumber32Chars = "Ti200-12120001";

            camInfo.centerPointPixelIndex = -1;

            camInfo.companyName32Chars = "Selmetra Thermography";

            camInfo.irEngineSerialNumber32Chars = "GemEng-12120001";
            camInfo.irSensorHeight = 240;
            camInfo.irSensorWidth = 320;
            camInfo.effectiveIRResolutionWidth = 320;
            camInfo.effectiveIRResolutionHeight = 240;
            // From the sensor size, the maximum centre box is 160 by 120, the minimum height is
            // 240 / 8 = 30 and the minimum width is 320 / 2 = 160.
            camInfo.maximumCenterBoxHeight = camInfo.irSensorHeight / 2;
            camInfo.maximumCenterBoxWidth = camInfo.irSensorWidth / 2;
            camInfo.minimumCenterBoxHeight = camInfo.irSensorHeight / 8;
            camInfo.minimumCenterBoxWidth = camInfo.irSensorWidth / 2;
            camInfo.numCenterPointPixels = 1;
            VERSION_DATA_VGPB vInfo = new VERSION_DATA_VGPB();
            vInfo.versionMajor = 0;
            vInfo.versionMid = 0;
            vInfo.versionMin = 1;
            camInfo.softwareVersion = vInfo;
            camInfo.vlSensorHeight = 480;
            camInfo.vlSensorWidth = 640;

            return camInfo;
        }
        /// <summary>
        /// Holds only the Standard markers; the sample tree has no UserDefined group.
        /// </summary>
        private static Dictionary<string, object> Sample_CreateMarkerDataset()
        {
            Dictionary<string, object> retVal = new Dictionary<string, object>();
            Dictionary<string, object> standardMarkersList = CreateMarkerDataset_Standard();
            retVal.Add("Standard", standardMarkersList);

            return retVal;
        }
        /// <summary>
        /// Fixed-size standard markers for the 320 by 240 sample: Centerpoint at (159, 119) and
        /// Centerbox from (80, 60) to (240, 180). Unlike the IRB import version, every marker here
        /// keeps the enabled flag from CreateMarkerCharacteristics, and Hotpoint and Coldpoint get
        /// real positions.
        /// </summary>
        private static Dictionary<string, object> CreateMarkerDataset_Standard()
        {
            System.Collections.Generic.Dictionary<string, object> retVal = new Dictionary<string, object>();

            //3 markers of point type
            //1 box marker
            USER_DEFINED_MARKER_WRAPPER pm = CreateMarkerPoint();
            pm.markerPoint.markerPixelIndex.X = 320 / 2 - 1;
            pm.markerPoint.markerPixelIndex.Y = 240 / 2 - 1;
            pm.markerPoint.characteristics.markerName = "Centerpoint";

            USER_DEFINED_MARKER_WRAPPER bm = CreateMarkerRectangle();
            bm.markerRectangle.markerPixelIndexUL.X = 320 / 4;
            bm.markerRectangle.markerPixelIndexUL.Y = 240 / 4;
            bm.markerRectangle.markerPixelIndexLR.X = 320 * 3 / 4;
            bm.markerRectangle.markerPixelIndexLR.Y = 240 * 3 / 4;
            bm.markerRectangle.characteristics.markerName = "Centerbox";

            USER_DEFINED_MARKER_WRAPPER hotm = CreateMarkerPoint();
            // 320 / 4 - 1 = 79 and 240 / 4 - 1 = 59; for Coldpoint, 320 / 4 × 3 - 1 = 239.
            hotm.markerPoint.markerPixelIndex.X = 320 / 4 - 1;
            hotm.markerPoint.markerPixelIndex.Y = 240 / 4 - 1;
            hotm.markerPoint.characteristics.markerName = "Hotpoint";

            USER_DEFINED_MARKER_WRAPPER coldm = CreateMarkerPoint();
            coldm.markerPoint.markerPixelIndex.X = 320 / 4 * 3 - 1;
            coldm.markerPoint.markerPixelIndex.Y = 240 / 4 - 1;
            coldm.markerPoint.characteristics.markerName = "Coldpoint";

            retVal.Add("Centerpoint.gpbenc", pm.markerPoint);
            retVal.Add("Centerbox.gpbenc", bm.markerRectangle);
            retVal.Add("Hotpoint.gpbenc", hotm.markerPoint);
            retVal.Add("Coldpoint.gpbenc", coldm.markerPoint);
            return retVal;
        }
        /// <summary>
        /// Builds one sample of each user shape at fixed positions between rows 200 and 230 of a
        /// 320 by 240 image, keyed by GetMarkerIDKey; the polygon has no points.
        /// </summary>
        private static Dictionary<string, object> CreateMarkerDataset_UserDefined()
        {
            System.Collections.Generic.Dictionary<string, object> retVal = new Dictionary<string, object>();
            //one of each temporarily
            USER_DEFINED_MARKER_WRAPPER pm = CreateMarkerPoint();
            pm.markerPoint.markerPixelIndex.X = 20;
            pm.markerPoint.markerPixelIndex.Y = 230;
            pm.markerPoint.characteristics.markerName = "P0";
           

            USER_DEFINED_MARKER_WRAPPER bm = CreateMarkerRectangle();

            bm.markerRectangle.markerPixelIndexUL.X = 40;
            bm.markerRectangle.markerPixelIndexUL.Y = 200;
            bm.markerRectangle.markerPixelIndexLR.X = 80;
            bm.markerRectangle.markerPixelIndexLR.Y = 230;
            bm.markerRectangle.characteristics.markerName = "R0";

            USER_DEFINED_MARKER_WRAPPER e = CreateMarkerEllipse();
            e.markerEllipse.markerPixelIndexUL.X = 100;
            e.markerEllipse.markerPixelIndexUL.Y = 200;
            e.markerEllipse.markerPixelIndexLR.X = 140;
            e.markerEllipse.markerPixelIndexLR.Y = 230;
            e.markerEllipse.characteristics.markerName = "E0";

            USER_DEFINED_MARKER_WRAPPER l = CreateMarkerLine();
            l.markerLine.markerPixelIndexStart.X = 160;
            l.markerLine.markerPixelIndexStart.Y = 200;
            l.markerLine.markerPixelIndexFinish.X = 200;
            l.markerLine.markerPixelIndexFinish.Y = 230;
            l.markerLine.characteristics.markerName = "L0";

            USER_DEFINED_MARKER_WRAPPER poly = CreateMarkerPolygon();
            poly.markerPolygon.characteristics.markerName = "Poly0";
            retVal.Add(GProtoHelpers.GetMarkerIDKey(pm.markerPoint.characteristics), pm.markerPoint);
            retVal.Add(GProtoHelpers.GetMarkerIDKey(bm.markerRectangle.characteristics), bm.markerRectangle);
            retVal.Add(GProtoHelpers.GetMarkerIDKey(l.markerLine.characteristics), l.markerLine);
            retVal.Add(GProtoHelpers.GetMarkerIDKey(e.markerEllipse.characteristics), e.markerEllipse);
            retVal.Add(GProtoHelpers.GetMarkerIDKey(poly.markerPolygon.characteristics), poly.markerPolygon);

            return retVal;
        }
        /// <summary>
        /// Common marker fields: each call creates a new GUID string, giving every marker built
        /// here a distinct uniqueIDString, with useImageEBT and markerEnabledFlag set and an empty
        /// name for callers to overwrite.
        /// </summary>
        private static MARKER_COMMON_CHARACTERISTICS CreateMarkerCharacteristics()
        {
            MARKER_COMMON_CHARACTERISTICS characteristics = new MARKER_COMMON_CHARACTERISTICS();
            characteristics.uniqueIDString = Guid.NewGuid().ToString();
            characteristics.useImageEBT = true;
            characteristics.markerEnabledFlag = true;
            characteristics.markerName = "";
            return characteristics;
        }

        /// <summary>
        /// Returns a wrapper whose markerPoint already has its pixel index allocated, so callers
        /// can assign X and Y directly; the standard, user-defined and sample builders unwrap it
        /// before storing.
        /// </summary>
        public static USER_DEFINED_MARKER_WRAPPER CreateMarkerPoint()
        {
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
            wrapper.markerPoint = new USER_DEFINED_MARKER_POINT() { markerPixelIndex = new PointStructure() };
            wrapper.markerPoint.characteristics = CreateMarkerCharacteristics();
            return wrapper;
        }

        /// <summary>
        /// Rectangle wrapper with both corner points allocated.
        /// </summary>
        static USER_DEFINED_MARKER_WRAPPER CreateMarkerRectangle()
        {
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER();
            wrapper.markerRectangle = new USER_DEFINED_MARKER_RECTANGLE() { markerPixelIndexUL = new PointStructure(), markerPixelIndexLR = new PointStructure() };
            wrapper.markerRectangle.characteristics = CreateMarkerCharacteristics();
            return wrapper;
        }

        /// <summary>
        /// Ellipse wrapper with both bounding corners allocated.
        /// </summary>
        static USER_DEFINED_MARKER_WRAPPER CreateMarkerEllipse()
        {
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER() { markerEllipse = new USER_DEFINED_MARKER_POINT_ELLIPSE() { markerPixelIndexUL = new PointStructure(), markerPixelIndexLR = new PointStructure() } };
            wrapper.markerEllipse.characteristics = CreateMarkerCharacteristics();
            return wrapper;
        }

        /// <summary>
        /// Line wrapper with start and finish points allocated.
        /// </summary>
        static USER_DEFINED_MARKER_WRAPPER CreateMarkerLine()
        {
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER() { markerLine = new USER_DEFINED_MARKER_POINT_LINE() { markerPixelIndexStart = new PointStructure(), markerPixelIndexFinish = new PointStructure() } };
            wrapper.markerLine.characteristics = CreateMarkerCharacteristics();
            return wrapper;
        }

        /// <summary>
        /// Polygon wrapper; callers append its vertices to markerPixelXIndices.
        /// </summary>
        static USER_DEFINED_MARKER_WRAPPER CreateMarkerPolygon()
        {
            USER_DEFINED_MARKER_WRAPPER wrapper = new USER_DEFINED_MARKER_WRAPPER() { markerPolygon = new USER_DEFINED_MARKER_POINT_POLYGON() };
            wrapper.markerPolygon.characteristics = CreateMarkerCharacteristics();
            return wrapper;
        }
        
        /// <summary>
        /// Top-level protobuf entries that LoadElementFromStream decodes by exact file name,
        /// ignoring case; GetKeyFor also returns these names for prefixes such as CameraInfo or
        /// IRImageInfo.
        /// </summary>
        private static ZipEntityGPBMapEntry[] _optionalIS2Elements = new ZipEntityGPBMapEntry[] 
            {
                new ZipEntityGPBMapEntry("CameraInfo.gpbenc", typeof(THERMAL_IMAGER_INFO_DATA_GPB)),
                new ZipEntityGPBMapEntry("IRImageInfo.gpbenc", typeof(THERMAL_IMAGE_INFO_DATA_VGPB)),
                new ZipEntityGPBMapEntry("CalibrationData.gpbenc", typeof(CALIBRATION_DATA_VGPB)),
                new ZipEntityGPBMapEntry("FWCS.gpbenc", typeof(WIRELESS_FWCS_HEADER_VGPB)),
                new ZipEntityGPBMapEntry("Centerpoint.gpbenc", typeof(USER_DEFINED_MARKER_POINT)),
                new ZipEntityGPBMapEntry("Centerbox.gpbenc", typeof(USER_DEFINED_MARKER_RECTANGLE)),
                new ZipEntityGPBMapEntry("Hotpoint.gpbenc", typeof(USER_DEFINED_MARKER_POINT)),
                new ZipEntityGPBMapEntry("Coldpoint.gpbenc", typeof(USER_DEFINED_MARKER_POINT)),
                new ZipEntityGPBMapEntry("VLImageInfo.gpbenc", typeof(VL_IMAGE_METADATA_VGPB))};

        /// <summary>
        /// First path segments that Deserialize routes into nested dictionaries; Standard and
        /// UserDefined also answer GetKeyFor lookups for the marker subfolders.
        /// </summary>
        private static String[] _nestedIS2Elements = new String[]
        { 
            "Thumbnails",
            "Images",
            "PhotoNotes",
            "Markers", "Standard", "UserDefined",
            "Annotations"
        };

        /// <summary>
        /// Names consulted only by GetKeyFor, after the other two tables have no match.
        /// </summary>
        private static String[] _miscIS2Elements = new String[]
        { 
            "FusionImage.jpg",
            "FusionImage.png",
            "Annotations.xml",
            "ImageProperties.json",
            "PrivateProperties.xml",
            "ImageAnnotations.xml"
        };


        /// <summary>
        /// Pairs an archive entry name with the protobuf type used to deserialize it.
        /// </summary>
        private struct ZipEntityGPBMapEntry
        {
            public ZipEntityGPBMapEntry(string _entityName, Type _GPBMapEntryType)
            {
                this.entityName = _entityName;
                this.GPBMapEntryType = _GPBMapEntryType;
            }

            public string entityName;
            public Type GPBMapEntryType;
        }
    }
}
