/*
 * Reads camera, calibration, image, palette, meter, annotation and visible-light data out of a
 * nested string-keyed dictionary of loaded file entries, and builds defaults where entries are
 * missing. Most per-frame lookups go through GetDatasetForSingleFrame, which picks one
 * sub-dictionary from the Images entry, and then fetch a typed object by key. When no typed object
 * is there, several methods fall back to raw bytes or JSON text in the same dictionary and convert
 * or synthesize one. Some write the result back, so the dictionary is shared mutable state and
 * later calls return the cached object. The camera and image fallbacks depend on GetImageInfo_Json
 * and GetCameraInfo_Json turning JSON entries into flat string maps.
 */
using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
	/// <summary>
	/// Holds only static members, and each takes the loaded dictionary as an argument, so the class
	/// keeps no state of its own apart from the frame-index field.
	/// </summary>
	public class DictionaryBufferHelpers
	{
		/// <summary>
		/// Frame index used for data treated as frame-independent: calibration defaults, camera
		/// info and meter data. GetDatasetForSingleFrame prefers a sole image or the Main image
		/// whatever the index, so 0 matters only when several numbered images exist. The field is a
		/// mutable static, so changing it changes every such lookup.
		/// </summary>
		public static int DEFAULT_SINGLE_FRAME_INDEX = 0;

		/// <summary>
		/// Tries sources in a fixed order and returns the first that yields a calibration: the
		/// typed calibration entry, then the Romulus block, then the Nemesis block, and last a
		/// built default. The Romulus branch is taken whenever that key holds a value, so Nemesis
		/// is consulted only when Romulus is absent.
		/// </summary>
		public static CalibrationInfo GetCalibrationData(Dictionary<string, Object> sourceData)
		{
			CalibrationInfo calInfo = null;
			CALIBRATION_DATA_VGPB calibrationDataGpb = null;
			object blockDataObject = null;
			string keyname = ZipFileLoader.GetKeyFor("CalibrationData");

			sourceData.TryGetValue(keyname, out blockDataObject);
			if (blockDataObject != null)
			{
				// If the entry holds another type, the as-cast yields null and the factory
				// receives null. Romulus and Nemesis are not consulted in that case; only the
				// default path can still apply, and only if the factory returns null.
				calibrationDataGpb = blockDataObject as CALIBRATION_DATA_VGPB;
				calInfo = IRCalData_Factory.New(calibrationDataGpb);
			}
      else
      {
        //Try to get one from the old Romulus structure.
        string romulusKeyname = "CalibrationData.Romulus";
        sourceData.TryGetValue(romulusKeyname, out blockDataObject);
		  
        if (null != blockDataObject)
        {
          // Raw bytes are deserialized once and the struct is written back under the same key, so
          // later calls and GetCalibrationData_Romulus see the struct instead of bytes.
          if (blockDataObject is Byte[])
          {
            ValueType convertedData = null;
            try
            {
              // The V3 layout is tried first, and any exception falls through to the V2 layout. If
              // both fail, convertedData stays null, the cast below throws into the empty catch,
              // and calInfo stays null for the default path.
              convertedData = DataSegment.RawDeserialize(blockDataObject as Byte[], 0, typeof(ROMULUS_CALIBRATION_DATA_V3)) as ValueType;
              sourceData[romulusKeyname] = convertedData;
            }
		          
            catch
            {
              try
              {
                convertedData = DataSegment.RawDeserialize(blockDataObject as Byte[], 0, typeof(ROMULUS_CALIBRATION_DATA_V2)) as ValueType;
                sourceData[romulusKeyname] = convertedData;
              }
              catch{}
            }
            blockDataObject = convertedData;
          }

          try
          {
            calInfo = IRCalData_Factory.New((ROMULUS_CALIBRATION_DATA_V3)blockDataObject);
          }
          catch{}
        }

        else
        {
          //There was no romulus, so try Nemesis.
          string nemesisKeyname = "CalibrationData.Nemesis";
          sourceData.TryGetValue(nemesisKeyname, out blockDataObject);
          if (null != blockDataObject)
          {
            if (blockDataObject is Byte[])
            {
              ValueType convertedData = null;
              try
              {
                // Nemesis has one layout. A failed deserialization leaves null, the cast below
                // throws into the empty catch, and the default path runs.
                convertedData = DataSegment.RawDeserialize(blockDataObject as Byte[], 0, typeof(NEMESIS_CALIBRATION_DATA_V1)) as ValueType;
                sourceData[nemesisKeyname] = convertedData;
              }

              catch
              {
              }
              blockDataObject = convertedData;
            }
		          
            try
            {
              calInfo = IRCalData_Factory.New((NEMESIS_CALIBRATION_DATA_V1)blockDataObject);
            }
            catch{}
		          
          }		         
        }
      }

        //Create a default one that doesn't change anything.
        if(null == calInfo)
        {
          // The default is stamped with the current date and calibration run 0.
          DateTime dateTime = DateTime.Now;
          calibrationDataGpb = new CALIBRATION_DATA_VGPB();
          calibrationDataGpb.cameraCalibrationDate= new CALIBRATION_DATE();
          calibrationDataGpb.cameraCalibrationDate.calibrationYear4Digits	= dateTime.Year;
          calibrationDataGpb.cameraCalibrationDate.calibrationMonth			= dateTime.Month;
          calibrationDataGpb.cameraCalibrationDate.calibrationDay			= dateTime.Day;
          calibrationDataGpb.cameraCalibrationDate.calibrationRun			= 0;
          calibrationDataGpb.cameraCalibrationMethod		= TI_CALIBRATION_METHOD.TI_CAL_METHOD_RC_THIEDE_20021114;
          // A single range, index 0, running from 0 to 350 °C for both calibration and display.
          // The frame's JSON info overrides these values below when it is available.
          CALIBRATION_RANGE_INFO_VGPB rangeInfo = new CALIBRATION_RANGE_INFO_VGPB();
          rangeInfo.calRangeIndex					= 0;
          rangeInfo.calRangeMinTempC				= 0;
          rangeInfo.calRangeMaxTempC				= 350;
          rangeInfo.minDisplayableTempC			= 0;
          rangeInfo.maxDisplayableTempC			= 350;

          // This is null when there is no frame dataset or no IRImageInfo.json entry, in which
          // case the 0 to 350 range stays.
          Dictionary<string, string> imageInfo = GetImageInfo_Json(DEFAULT_SINGLE_FRAME_INDEX, sourceData);
			
          if (null != imageInfo)
          {
            // Each value is parsed in its own try, so a missing or malformed entry leaves only its
            // own field at the default. On a miss, TryGetValue leaves value null, float.Parse then
            // throws, and the catch swallows it. float.Parse uses the current culture's number
            // format. Example: MinCalTempC "-20" and MaxCalTempC "120" give -20 to 120 °C for both
            // the calibration and the displayable range.
            try
            {
              string value = string.Empty;

              imageInfo.TryGetValue("MinCalTempC", out value);
              float f32 = float.Parse(value);
              rangeInfo.calRangeMinTempC = f32;
            }
            catch {}

            try
            {
              string value = string.Empty;

              imageInfo.TryGetValue("MaxCalTempC", out value);
              float f32 = float.Parse(value);
              rangeInfo.calRangeMaxTempC = f32;
            }
            catch {}

            // The displayable range is read from the same two keys as the calibration range, so
            // the two match whenever the JSON supplies them.
            try
            {
              string value = string.Empty;

              imageInfo.TryGetValue("MinCalTempC", out value);
              float f32 = float.Parse(value);
              rangeInfo.minDisplayableTempC = f32;
            }
            catch {}

            try
            {
              string value = string.Empty;

              imageInfo.TryGetValue("MaxCalTempC", out value);
              float f32 = float.Parse(value);
              rangeInfo.maxDisplayableTempC = f32;
            }
            catch{}
          }

          // Auto and manual palette spans must be at least 1 degree. The single curve descriptor
          // spans 0 to 255 with coefficients U0 = 0, U1 = 1, U2 = 0.
          rangeInfo.minAutoPaletteSpanDegreesC	= 1;
          rangeInfo.minManualPaletteSpanDegreesC	= 1;
          GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB geminiCurvesDescriptor = new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB();
          geminiCurvesDescriptor.startTempC = 0;
          geminiCurvesDescriptor.endTempC	= 255;
          geminiCurvesDescriptor.U0 = 0;
          geminiCurvesDescriptor.U1 = 1;
          geminiCurvesDescriptor.U2 = 0;
          rangeInfo.geminiUInverseCurves.Add(geminiCurvesDescriptor);

          calibrationDataGpb.calRangesInfo.Add(rangeInfo);

          // The default is stored under the typed calibration key, so the next call takes the
          // first branch and GetCalibrationData_Gemini returns it too. The JSON is not read again
          // after that.
          sourceData[keyname] = calibrationDataGpb;
          calInfo = IRCalData_Factory.New(calibrationDataGpb);
        }
      

      return calInfo;
		}

    

		/// <summary>
		/// Returns the typed camera-info entry when present. Otherwise it builds one from the
		/// default frame's image JSON and the camera JSON, and it returns null when there is no
		/// image JSON.
		/// </summary>
		public static THERMAL_IMAGER_INFO_DATA_GPB GetCameraInfo(Dictionary<string, object> sourceData)
		{
			THERMAL_IMAGER_INFO_DATA_GPB cameraInfo = null;
			object datasetBufferObj = null;
			
			sourceData.TryGetValue(ZipFileLoader.GetKeyFor("CameraInfo.gpbenc"), out datasetBufferObj);
			if(datasetBufferObj!=null)
			{
				cameraInfo = datasetBufferObj as THERMAL_IMAGER_INFO_DATA_GPB;
			}
			// A typed entry of the wrong type also ends up here, because the as-cast yields null.
			if(cameraInfo==null)
			{
				Dictionary<string, string> imageData = GetImageInfo_Json(DEFAULT_SINGLE_FRAME_INDEX, sourceData);
				// GetCameraInfo_Json never returns null, only an empty map, so the TryGetValue
				// calls below need no null check.
				Dictionary<string, string> cameraData = GetCameraInfo_Json(sourceData);
				if (imageData != null)
				{
					cameraInfo = new THERMAL_IMAGER_INFO_DATA_GPB();
					cameraInfo.cameraFamily = TI_FAMILY.TI_FAMILY_COMBOTOOL;

					string value = string.Empty;
					// The serial number and model name come from the flattened devinfo pairs; when
					// those keys are absent, the fields keep their defaults.
					if(cameraData.TryGetValue("Serial #", out value))
					{
						cameraInfo.cameraSerialNumber32Chars = value;
					}
					cameraInfo.cameraAudioCapability								= new AUDIO_CAPABILITY_DATA_VGPB();
					cameraInfo.cameraAudioCapability.audioDataFormat				= AUDIO_DATA_FORMAT.AUDIO_DATA_FORMAT_INVALID;
					cameraInfo.cameraCalibrationDate								= new CALIBRATION_DATE();
					cameraInfo.cameraCalibrationDate.calibrationYear4Digits			= 2000;
					cameraInfo.cameraCalibrationDate.calibrationMonth				= 1;
					cameraInfo.cameraCalibrationDate.calibrationDay					= 1;
					cameraInfo.centerPointPixelIndex								= -1;
					cameraInfo.companyName32Chars									= "Selmetra";
					
					if(cameraData.TryGetValue("FC Device Name", out value))
					{
						cameraInfo.modelName32Chars										= value;
					}

					cameraInfo.vlSensorHeight = cameraInfo.vlSensorHeight = -1;

					cameraInfo.softwareVersion										= new VERSION_DATA_VGPB();
					cameraInfo.softwareVersion.versionMajor = cameraInfo.softwareVersion.versionMid										= cameraInfo.softwareVersion.versionMin										= 0;
					value = string.Empty;
					// int.Parse is not guarded, so a non-numeric height or width throws out of
					// this method. The effective and sensor sizes take the JSON value, while the
					// presentation size is always 240 by 320. Example: height "120" gives sensor
					// height 120 but presentation height 240.
					if(imageData.TryGetValue("height", out value))
					{
						cameraInfo.effectiveIRResolutionHeight =
						cameraInfo.irSensorHeight = int.Parse(value);
						cameraInfo.endUserPresentationHeight							= 240;
					}
					if(imageData.TryGetValue("width", out value))
					{
						cameraInfo.effectiveIRResolutionWidth =
							cameraInfo.irSensorWidth = int.Parse(value);
						cameraInfo.endUserPresentationWidth								= 320; 
					}
				}
			}
			return cameraInfo;
			
		}

		/// <summary>
		/// Looks for the FWCS entry in the default frame's dataset first, and in the top-level
		/// dictionary only when the frame has none. Returns null when neither has it or the object
		/// found is of another type.
		/// </summary>
		public static WIRELESS_FWCS_HEADER_VGPB GetMeterData(Dictionary<string, object> sourceData)
		{
			WIRELESS_FWCS_HEADER_VGPB meterData = null;
			Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(DictionaryBufferHelpers.DEFAULT_SINGLE_FRAME_INDEX, sourceData);
			object obj = null;
			// GetDatasetForSingleFrame can return null, so this call is made only when it
			// returns a dataset.
			if (null != imageNamedDataset)
			{
				imageNamedDataset.TryGetValue(ZipFileLoader.GetKeyFor("FWCS"), out obj);
			}
			
			// A frame entry of the wrong type yields null here without the top-level entry being
			// tried.
			if (obj != null)
			{
				meterData = obj as WIRELESS_FWCS_HEADER_VGPB;
			}
			else
			{
				sourceData.TryGetValue(ZipFileLoader.GetKeyFor("FWCS"), out obj);
				if (obj != null)
				{
					meterData = obj as WIRELESS_FWCS_HEADER_VGPB;
				}
			}
			return meterData;
		}
		
		/// <summary>
		/// Picks one frame sub-dictionary out of the Images entry. A sole image is returned
		/// whatever its name or frameIndex. A key equal to MAIN in any letter case always wins: it
		/// breaks out if seen first, and overwrites an earlier numeric match if seen later.
		/// Otherwise the key whose Int16 value equals frameIndex is chosen, and the result is null
		/// when nothing matches.
		/// </summary>
		public static Dictionary<String, Object> GetDatasetForSingleFrame(int frameIndex, Dictionary<String, Object> sourceData)
		{
			Dictionary<String, Object> imageNamedDataset = null;

			// The indexer is used rather than TryGetValue, so a dictionary without this key throws
			// KeyNotFoundException. A value that is not a dictionary gives null.
			Dictionary<String, Object> imagesDataset = sourceData[ZipFileLoader.GetKeyFor("Images")] as Dictionary<String, Object>;
    
			if (null != imagesDataset)
			{
				foreach (String thermalImageFilename in imagesDataset.Keys)
				{
          // If there's just one, or if it's the main
          if (1 == imagesDataset.Keys.Count || thermalImageFilename.ToUpper().CompareTo("MAIN") == 0)
					{
						imageNamedDataset = imagesDataset[thermalImageFilename] as Dictionary<String, Object>;
						break;
					}
					else
					{
						try
						{
							// Names that are not integers, or that lie outside the Int16 range,
							// throw and are skipped by the empty catch. There is no break, so with
							// keys "1" and "01" and frameIndex 1, the one enumerated later is
							// kept.
							int index = Int16.Parse(thermalImageFilename);
							if (frameIndex == index)
							{
								imageNamedDataset = imagesDataset[thermalImageFilename] as Dictionary<String, Object>;
							}
						}
						catch
						{ }
					}
				}
			}
			return imageNamedDataset;
		}
		
		/// <summary>
		/// Returns true only when the selected frame dataset has a non-null IRx2.data entry; its
		/// type and content are not checked.
		/// </summary>
		public static bool SuperResDatasetForSingleFrameExists_Gemini(int frameIndex, Dictionary<String, Object> sourceData)
		{
			bool superResFrameExists = false;
			Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex, sourceData);
			if(null != imageNamedDataset)
			{
				Object datsetContentObj = null;
				imageNamedDataset.TryGetValue("IRx2.data", out datsetContentObj);
				if (null != datsetContentObj)
				{
					superResFrameExists = true;
				}
			}
			return superResFrameExists;
		}

		/// <summary>
		/// Returns true only when the selected frame dataset has a non-null IRxFocus.data entry;
		/// its type and content are not checked.
		/// </summary>
		public static bool MultiSharpDatasetForSingleFrameExists(int frameIndex, Dictionary<String, Object> sourceData)
		{
			bool multiSharpFrameExists = false;
			Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex, sourceData);
			if(null != imageNamedDataset)
			{
				Object datsetContentObj = null;
				imageNamedDataset.TryGetValue("IRxFocus.data", out datsetContentObj);
				if (null != datsetContentObj)
				{
					multiSharpFrameExists = true;
				}
			}
			return multiSharpFrameExists;
		}

    /// <summary>
    /// Returns the named header for a frame as a struct. Raw bytes are deserialized on first access
    /// and the struct is written back into the frame dataset, so later calls skip the conversion.
    /// Returns null when the frame or the key is missing.
    /// </summary>
    public static T_DATA_HEADER_V2? GetDatasetForSingleFrame_Romulus(int frameIndex, string keyname, Dictionary<String, Object> sourceData)
    {
      T_DATA_HEADER_V2? data_header = null;
      Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex, sourceData);
      if (null != imageNamedDataset)
      {
        Object datsetContentObj = null;
        imageNamedDataset.TryGetValue(keyname, out datsetContentObj);
        if (null != datsetContentObj)
        {
          if (datsetContentObj is byte[])
          {
            ValueType convertedData = null;
            try
            {
              convertedData = DataSegment.RawDeserialize(datsetContentObj as Byte[], 0, typeof(T_DATA_HEADER_V2)) as ValueType;
              imageNamedDataset[keyname] = convertedData;
            }

            catch
            {
            }
            datsetContentObj = convertedData;
          }

          // The unboxing needs the entry to be a T_DATA_HEADER_V2 at this point; a null left by a
          // failed conversion, or any other type, throws out of the method.
          data_header = (T_DATA_HEADER_V2)datsetContentObj;
        }
      }
      return data_header;
    }


		
		/// <summary>
		/// Returns the frame's typed image info. If there is none, it builds one from the frame's
		/// IRImageInfo.json and caches it under the typed key, so later calls and GetPaletteData
		/// share the same object. Returns null when the frame is missing, the typed entry has
		/// another type, or there is no JSON.
		/// </summary>
		public static THERMAL_IMAGE_INFO_DATA_VGPB GetImageInfo(int frameIndex, Dictionary<String, Object> sourceData)
		{
			THERMAL_IMAGE_INFO_DATA_VGPB imageInfoDataObj = null;
			Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex, sourceData);
			Object datsetContentObj = null;
			if (null == imageNamedDataset)
			{
				return null;
			}
			imageNamedDataset.TryGetValue(ZipFileLoader.GetKeyFor("IRImageInfo.gpbenc"), out datsetContentObj);
			if (null != datsetContentObj)
			{
				imageInfoDataObj = datsetContentObj as THERMAL_IMAGE_INFO_DATA_VGPB;
			}
			if (datsetContentObj == null)
			{
				string keyname = ZipFileLoader.GetKeyFor("IRImageInfo.gpbenc");

				imageNamedDataset.TryGetValue(keyname, out datsetContentObj);
				if (null != datsetContentObj)
				{
					imageInfoDataObj = datsetContentObj as THERMAL_IMAGE_INFO_DATA_VGPB;
				}
				else
				{
					// Load it from the JSON info.
					Dictionary<string, string> imageInfoJsonDictionary = GetImageInfo_Json(frameIndex, sourceData);
					
					if(null != imageInfoJsonDictionary)
					{
						// Starts from fixed defaults (emissivity 0.95, background 20 °C,
						// transmission 1) and overwrites only the fields the JSON supplies.
						imageInfoDataObj = CreateDefault_ImageInfo_GPB();
					
						string value = string.Empty;
						// Int32.Parse is not guarded, so a non-numeric value throws. Example:
						// height "240", width "320" and palette "1" give a 320 by 240 image with
						// the blue-red scheme. Palette "0" gives ironbow, and any other number
						// also gives blue-red.
						if(imageInfoJsonDictionary.TryGetValue("height", out value))
						{
							imageInfoDataObj.irDataHeight = Int32.Parse(value);
						}
						if(imageInfoJsonDictionary.TryGetValue("width", out value))
						{
							imageInfoDataObj.irDataWidth = Int32.Parse(value);
						}
						if(imageInfoJsonDictionary.TryGetValue("palette", out value))
						{
							// A palette object is created only when the JSON has a palette key. If
							// irPaletteSetup is left null, GetPaletteData attaches its own default
							// later.
							imageInfoDataObj.irPaletteSetup = CreateDefault_Palette_GPB();
							int paletteField = Int32.Parse(value);
							if(paletteField == 0)
							{
								imageInfoDataObj.irPaletteSetup.paletteScheme = PaletteSchemes.PALSCHEME_IRONBOW;
							}
							else
							{
								imageInfoDataObj.irPaletteSetup.paletteScheme = PaletteSchemes.PALSCHEME_BLUERED;
							}
						}

						imageNamedDataset[keyname] = imageInfoDataObj;
					}
				}
			}
			return imageInfoDataObj;
		}

		/// <summary>
		/// Defaults for a synthesized image info: full IR alpha, PIP mode 0, radiometric
		/// annotations shown, calibration range 0, a camera palette scale of 0 to 0, and
		/// little-endian top-down scalar intensity data.
		/// </summary>
		private static THERMAL_IMAGE_INFO_DATA_VGPB CreateDefault_ImageInfo_GPB()
		{
			THERMAL_IMAGE_INFO_DATA_VGPB thermalImagerDefault = new THERMAL_IMAGE_INFO_DATA_VGPB();
			thermalImagerDefault.imageDateTime = new THERMAL_IMAGE_DATE_TIME();
			thermalImagerDefault.imageDateTime.year4Digits               = 2015;
			thermalImagerDefault.imageDateTime.month                     = 1;
			thermalImagerDefault.imageDateTime.day                       = 1;
			thermalImagerDefault.imageDateTime.millisecondsSinceStartOfTheDay = 0;
			thermalImagerDefault.basicPresentationFlags                  = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB();
			thermalImagerDefault.basicPresentationFlags.irAlphaLevel = 255;
			thermalImagerDefault.basicPresentationFlags.pipMode = 0;
			thermalImagerDefault.basicPresentationFlags.showRadiometricAnnotations = true;
			thermalImagerDefault.calRangeIndex = 0;
			thermalImagerDefault.cameraPaletteScaling = new FRAME_PALETTESCALE_RANGE();
			thermalImagerDefault.cameraPaletteScaling.paletteRangeMinTempC = thermalImagerDefault.cameraPaletteScaling.paletteRangeMaxTempC = 0;
			thermalImagerDefault.capturedBackgroundTempC                 = 20;
			thermalImagerDefault.capturedEmissivity                      = 0.95F;
			thermalImagerDefault.capturedTransmissionFactor              = 1;
			thermalImagerDefault.irDataFormat                            = IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_SCALAR_INTENSITY;
			thermalImagerDefault.irDataEncoding                          = ENCODING_ENDIANNESS.T_ENCODING_LITTLE_ENDIAN;
			return thermalImagerDefault;
		}

		/// <summary>
		/// A grayscale palette of 255 entries, fixed at 0 to 255, with alarms off; GetImageInfo
		/// replaces the scheme according to the JSON.
		/// </summary>
		private static IR_PALETTE_DATA_VGPB CreateDefault_Palette_GPB()
		{
			return new IR_PALETTE_DATA_VGPB()
			{
				paletteSize = 255,
				paletteScheme = PaletteSchemes.PALSCHEME_GRAYSCALE,
				paletteScaleMode = PaletteScaleMode.PSM_FIX_BOTH,
				paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_OFF,
				ultraContrastMode = PaletteModeType.LINEAR,
				paletteRangeMinTempC = 0,
				paletteRangeMaxTempC = 255,
				tempAlarmMode			= TEMP_ALARM_MODE.TEMP_ALARM_DISABLED,
				tempAlarmRangeMinTempC	= 0,
				tempAlarmRangeMaxTempC	= 0
			};
		}
		
		
		public class CameraInfo_Muse
		{
			public string cameraFamily { get; set; }
			public IDictionary<string, string> devInfo { get; set; }
		}

		/// <summary>
		/// Returns the frame's IRImageInfo.json entry deserialized into a flat string map, or null
		/// when the frame or the entry is missing. Nothing is cached, so each call parses the JSON
		/// again.
		/// </summary>
		public static Dictionary<string, string> GetImageInfo_Json(int frameIndex, Dictionary<String, Object> sourceData)
		{
			Dictionary<string, string> thing = null;
			Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex,sourceData);
			Object datsetContentObj = null;
			if (null != imageNamedDataset)
			{
				imageNamedDataset.TryGetValue("IRImageInfo.json", out datsetContentObj);
			}
			if (null != datsetContentObj)
			{
				thing = JsonConvert.DeserializeObject<Dictionary<string, string>>(datsetContentObj as string);
			}
			return thing;
		}
		
		/// <summary>
		/// Scans the top-level CameraInfo.json text token by token and returns a flat map. The map
		/// is never null and is empty when the entry is absent. Every token is also written to the
		/// console.
		/// </summary>
		public static Dictionary<string, string> GetCameraInfo_Json(Dictionary<String, Object> sourceData)
		{
			Dictionary<String, String> deviceInfo = new Dictionary<string, string>();
			Object jsonDataObject = null;
			sourceData.TryGetValue("CameraInfo.json", out jsonDataObject);
			
			if(null != jsonDataObject)
			{
				string jsonString					 = jsonDataObject as String;
				CameraInfo_Muse cameraInfo = new CameraInfo_Muse();
				
				
				using (JsonReader reader = new JsonTextReader(new StringReader(jsonString)))
				{
					// Any token whose value is a string is matched, so a string value equal to
					// cameraFamily or devinfo gets the same handling as a property name. The
					// matching is case-sensitive.
					while (reader.Read())
					{
						if (reader.Value != null)
						{
							object readerValue = reader.Value;
							string valueString = readerValue as string;
						
							Console.WriteLine("Token: {0}, Value: {1}", reader.TokenType, reader.Value);
							if(!string.IsNullOrEmpty(valueString))
							{          
								switch (valueString)
								{
									case "cameraFamily":
										// The family is stored under cameraFamily only when the
										// next token equals the one accepted family string; any
										// other family leaves the key out.
										bool cameraSerialeRead = reader.Read();
										if(cameraSerialeRead)
										{
											string familyValue = reader.Value as string;
											if(cameraSerialeRead && familyValue.CompareTo("Muse") == 0)
											{
												deviceInfo[valueString] = familyValue;
											}
										}
										continue;

									// devinfo must be an array of objects. The string properties
									// of each object are copied flat into the map, so a later
									// object's property overwrites an earlier one with the same
									// name. Example: [{"Serial #":"A1"},{"FC Device Name":"X"}]
									// yields those two keys, which GetCameraInfo then reads.
									case "devinfo":
										bool readResult = reader.Read();
										if(JsonToken.StartArray == reader.TokenType)
										{
											readResult = reader.Read();
											// After an object's properties the reader sits on
											// EndObject. The read at the end of the loop moves to
											// the next StartObject, or to EndArray, which ends the
											// loop.
											while(readResult && JsonToken.StartObject == reader.TokenType)
											{
												readResult = reader.Read();
											

												while(readResult && JsonToken.PropertyName == reader.TokenType)
												{
													string propertyName = reader.Value as String;
													if(!string.IsNullOrEmpty(propertyName))
													{
														readResult		= reader.Read();
														// Empty or non-string scalar values are skipped but
														// still consumed, so the loop stays aligned on the
														// next property name.
														string propertyValue = reader.Value as string;
														if(!string.IsNullOrEmpty(propertyValue)) 
														{
															deviceInfo[propertyName] = propertyValue;
														}
														readResult	= reader.Read();
													}

													
												}
												readResult = reader.Read();
											}
										}
										continue;

									default:
										continue;
								}
							}
						}
						else
						{
							Console.WriteLine("Token: {0}", reader.TokenType);
						}
					}
				}
			}
			
			return deviceInfo;
		}

		#region Palette Data

		/// <summary>
		/// returns the per frame palette IR_PALETTE_DATA_VGPB if there,
		/// otherwise a default IR_PALETTE_DATA_VGPB
		/// </summary>
		public static bool GetPaletteData(int frameIndex, ref Dictionary<String, Object> sourceData, out IR_PALETTE_DATA_VGPB paletteStruct)
		{
			IR_PALETTE_DATA_VGPB palettesData = null;
			// Always returns true. The default palette (auto scale, 0 to 100 °C, blue-red, 255
			// entries, alarms off) is attached to the image info when there is one, so later calls
			// return that same object. Without image info, a fresh default is made on each call.
			THERMAL_IMAGE_INFO_DATA_VGPB imageInfo			    = GetImageInfo(frameIndex, sourceData);

			if (null != imageInfo)
			{
				palettesData = imageInfo.irPaletteSetup;
			}
			if (palettesData == null)
			{
				palettesData		        = new IR_PALETTE_DATA_VGPB();
				palettesData.tempAlarmMode  = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
				palettesData.minAutoPaletteSpanTempC = 1;
				palettesData.minManualPaletteSpanTempC = 1;
				palettesData.paletteRangeMinTempC = 0;
				palettesData.paletteRangeMaxTempC = 100;
				palettesData.paletteScaleMode = PaletteScaleMode.PSM_AUTO;
				palettesData.paletteScheme = PaletteSchemes.PALSCHEME_BLUERED;
				palettesData.paletteSize = 255;

				if (null != imageInfo)
				{
					imageInfo.irPaletteSetup = palettesData;
				}
			}

			paletteStruct = palettesData;

			return true;
		}

		#endregion

		/// <summary>
		/// Returns the frame's visible-light metadata, or null when the frame or the entry is
		/// missing or the entry has another type.
		/// </summary>
		public static VL_IMAGE_METADATA_VGPB GetControlImageMetaDataForSingleFrame(int frameIndex, Dictionary<String, Object> sourceData)
		{
			VL_IMAGE_METADATA_VGPB vlImageInfoGPB = null;
			Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex, sourceData);
			if (null != imageNamedDataset)
			{
				object datsetContentObj = null;
				imageNamedDataset.TryGetValue(ZipFileLoader.GetKeyFor("VLImageInfo"), out datsetContentObj);
				vlImageInfoGPB = datsetContentObj as VL_IMAGE_METADATA_VGPB;
			}
			return vlImageInfoGPB;
		}

		/// <summary>
		/// Finds the frame's visible-light image by a key prefix that encodes its size, decodes it
		/// if it is stored as bytes, and crops it to the requested window. Returns null when there
		/// is no metadata or no matching image, or when PIP is required but its area is unset (-1).
		/// </summary>
		public static Image GetControlImageForSingleFrame(int frameIndex, IR_CAMERA_FAMILY cameraFamily, bool fullFrame, bool requiredPIPMode, Dictionary<String, Object> sourceData)
		{
			Image controlImage = null;
			VL_IMAGE_METADATA_VGPB vlImageInfo = GetControlImageMetaDataForSingleFrame(frameIndex, sourceData);
			if (null != vlImageInfo)
			{
				int xOffset = 0;
				int yOffset = 0;
				int width;
				int height;
				// fullFrame takes the whole image at offset 0,0. Otherwise the PIP field-of-view
				// window, or else the full-screen one, is used with its own offset.
				if (fullFrame)
				{
					width            = vlImageInfo.vlDataWidth;
					height           = vlImageInfo.vlDataHeight;
				}
				else if (requiredPIPMode)
				{
					if (-1 == vlImageInfo.pipModeAreaHeight
						|| -1 == vlImageInfo.pipModeAreaWidth)
					{
						return null;
					}
					width            = vlImageInfo.pipModeFOVWindowWidth;
					height           = vlImageInfo.pipModeFOVWindowHeight;
					xOffset          = vlImageInfo.pipModeFOVWindowX;
					yOffset          = vlImageInfo.pipModeFOVWindowY;
				}
				else
				{
					width            = vlImageInfo.fsModeFOVWindowWidth;
					height           = vlImageInfo.fsModeFOVWindowHeight;
					xOffset          = vlImageInfo.fsModeFOVWindowX;
					yOffset          = vlImageInfo.fsModeFOVWindowY;
				}

				// The prefix is built from the window size rather than the full image size, so a
				// stored image already sized to the window is the first one looked for.
				string keyFragment = StringUtilities.EncodingSizeIntoFilename(new Size(width, height), ".jpg");

				// With 640 by 481 data and a 400 by 300 window, the prefix uses 640 by 480 instead
				// of 400 by 300.
				if (640 == vlImageInfo.vlDataWidth && 481 == vlImageInfo.vlDataHeight
					&& 400 == width && 300 == height)//horrible workaround for bug in ugly gemini files
				{
					int newHeight = 480;
					keyFragment = StringUtilities.EncodingSizeIntoFilename(new Size(vlImageInfo.vlDataWidth, newHeight), ".jpg");
				}

				Dictionary<String, Object> imageNamedDataset = GetDatasetForSingleFrame(frameIndex, sourceData);

				if (null != imageNamedDataset)
				{
					// Keys are matched by case-insensitive prefix with no break, so when several
					// match, the last one enumerated wins. A byte array that fails to decode
					// leaves the previous value in place.
					foreach (String thermalImageFilename in imageNamedDataset.Keys)
					{
						if(thermalImageFilename.StartsWith(keyFragment, StringComparison.InvariantCultureIgnoreCase))
						{
							object datsetContentObj = imageNamedDataset[thermalImageFilename];
							Byte[] databuffer = datsetContentObj as Byte[];
							if (null != databuffer)
							{
								try
								{
									controlImage = new Bitmap(new MemoryStream(databuffer));
								}
								catch{}
							}
							else
							{
								controlImage = datsetContentObj as Image;
							}
						}
					}

					// If nothing matched, the search runs again on the full image size with an
					// empty extension instead of .jpg.
					if(null == controlImage)
					{
						int fullWidth  = vlImageInfo.vlDataWidth;
						int fullHeight = vlImageInfo.vlDataHeight;
						keyFragment    = StringUtilities.EncodingSizeIntoFilename(new Size(fullWidth, fullHeight), "");
						foreach (String thermalImageFilename in imageNamedDataset.Keys)
						{
							if(thermalImageFilename.StartsWith(keyFragment, StringComparison.InvariantCultureIgnoreCase))
							{
								object datsetContentObj = imageNamedDataset[thermalImageFilename];
								Byte[] databuffer = datsetContentObj as Byte[];
								if (null != databuffer)
								{
									try
									{
										controlImage = new Bitmap(new MemoryStream(databuffer));
									}
									catch{}
								}
								else
								{
									controlImage = datsetContentObj as Image;
								}
							}
						}
					}
				}
			// The image found is cropped: the source rectangle is the window moved by its offset,
			// and the target is a bitmap of the window size, so pixels copy 1:1. Example: a 400 by
			// 300 window at (120, 90) in a 640 by 480 image copies columns 120 to 519 and rows 90
			// to 389.
			if (null != controlImage && width > 0 && height > 0)
			{
				PixelFormat format = controlImage.PixelFormat;
				// Any format other than the three listed, such as an indexed one, becomes 32bpp
				// ARGB, because Graphics.FromImage cannot draw into an indexed bitmap.
				switch (format)
				{
					case PixelFormat.Format32bppRgb:
					case PixelFormat.Format24bppRgb:
					case PixelFormat.Format16bppRgb565:
						break;
					default:
						format = PixelFormat.Format32bppArgb;
						break;
				}
				Bitmap bmp = new Bitmap(width, height, format);
				using (Graphics gr = System.Drawing.Graphics.FromImage(bmp))
				{
					Rectangle srcRect;
					if (null != vlImageInfo)
					{
						srcRect = new Rectangle(0, 0, width, height);
						srcRect.Offset(xOffset, yOffset);
					}
					else
					{
						srcRect = new Rectangle(0, 0, vlImageInfo.vlDataWidth, vlImageInfo.vlDataHeight);
					}
					// A failed draw is swallowed, and the blank bitmap still replaces the image.
					try
					{
						gr.DrawImage(controlImage, new Rectangle(0, 0, bmp.Width, bmp.Height), srcRect,GraphicsUnit.Pixel);
					}
					catch
					{    }
					controlImage = bmp;
				}
			}
			}

			return controlImage;
		}

		#region Romulus

		/// <summary>
		/// Returns the typed calibration entry, including a default stored there by
		/// GetCalibrationData, or null when it is absent or of another type.
		/// </summary>
		public static CALIBRATION_DATA_VGPB GetCalibrationData_Gemini(Dictionary<string, Object> sourceDataDictionary)
		{
			CALIBRATION_DATA_VGPB retVal = null;
			string keyName = ZipFileLoader.GetKeyFor("CalibrationData");
			Object readData = null;

			sourceDataDictionary.TryGetValue(keyName, out readData);
			if(null != readData)
			{
				retVal = readData as CALIBRATION_DATA_VGPB;
			}
			return retVal;
		}

		/// <summary>
		/// Expects the entry to be already converted to the struct, as GetCalibrationData leaves
		/// it; the direct cast throws if it still holds raw bytes. A missing entry gives a new
		/// struct with version 0.
		/// </summary>
		public static ROMULUS_CALIBRATION_DATA_V3 GetCalibrationData_Romulus(Dictionary<string, Object> sourceDataDictionary)
		{
			ROMULUS_CALIBRATION_DATA_V3 retVal;
			string keyName = "CalibrationData.Romulus";
			Object blockDataObject = null;

			sourceDataDictionary.TryGetValue(keyName, out blockDataObject);
			if (null != blockDataObject)
			{
				retVal = (ROMULUS_CALIBRATION_DATA_V3)blockDataObject;
			}
			else
			{
				retVal = new ROMULUS_CALIBRATION_DATA_V3();
				retVal.version = 0;
			}
			return retVal;
		}

    /// <summary>
    /// Same as the Romulus reader: the entry must already be the struct, and a missing entry gives
    /// a new struct with version 0.
    /// </summary>
    public static NEMESIS_CALIBRATION_DATA_V1 GetCalibrationData_Nemesis(Dictionary<string, Object> sourceDataDictionary)
    {
      NEMESIS_CALIBRATION_DATA_V1 retVal;
      string keyName = "CalibrationData.Nemesis";
      Object blockDataObject = null;

      sourceDataDictionary.TryGetValue(keyName, out blockDataObject);
      if (null != blockDataObject)
      {
        retVal = (NEMESIS_CALIBRATION_DATA_V1)blockDataObject;
      }
      else
      {
        retVal = new NEMESIS_CALIBRATION_DATA_V1();
        retVal.version = 0;
      }
      return retVal;
    }
    #endregion Romulus

		#region Document services 

		/// <summary>
		/// Follows two levels, the Annotations dictionary and then its ImageAnnotations.xml entry.
		/// Returns null when either is missing or of another type.
		/// </summary>
		public static XmlDocument GetAnnotationsXmlDoc(Dictionary<string, Object> sourceData)
		{
			XmlDocument doc = null;
			object blockDataObject = null;

			string key = ZipFileLoader.GetKeyFor("Annotations");
			sourceData.TryGetValue(key, out blockDataObject);
			if (null != blockDataObject)
			{
				Dictionary<string, Object> annotationDocDictionary = blockDataObject as Dictionary<string, Object>;
				if (null != annotationDocDictionary)
				{
					annotationDocDictionary.TryGetValue(ZipFileLoader.GetKeyFor("ImageAnnotations.xml"), out blockDataObject);
					if (null != blockDataObject)
					{
						doc = blockDataObject as XmlDocument;
					}
				}
			}
			return doc;
		}
		
		/// <summary>
		/// Stores doc under ImageAnnotations.xml, creating the Annotations dictionary when it is
		/// absent and replacing any existing document. Returns false only when the existing
		/// Annotations entry is not a dictionary, and in that case nothing is written.
		/// </summary>
		public static bool PutAnnotationsXmlDoc(Dictionary<string, Object> sourceData, XmlDocument doc)
		{
			bool success = false;
			object blockDataObject = null;
			Dictionary<string, Object> annotationDocDictionary = null;

			string key = ZipFileLoader.GetKeyFor("Annotations");
			sourceData.TryGetValue(key, out blockDataObject);
			if (null != blockDataObject)
			{
				annotationDocDictionary = blockDataObject as Dictionary<string, Object>;
			}
			else
			{
				annotationDocDictionary = new Dictionary<string, Object>();
				sourceData.Add(key, annotationDocDictionary);
			}
			if (null != annotationDocDictionary)
			{
				if (annotationDocDictionary.ContainsKey("ImageAnnotations.xml"))
				{
					annotationDocDictionary["ImageAnnotations.xml"] = doc;
					success = true;
				}
				else
				{
					annotationDocDictionary.Add("ImageAnnotations.xml", doc);
					success = true;
				}
			}
			return success;
		}

		#endregion

		/// <summary>
		/// Returns the Images/Main sub-dictionary, creating either level when it is missing so the
		/// caller can write into it. Returns null when an existing level is not a dictionary, or
		/// when any exception occurs, such as a null source.
		/// </summary>
		public static Dictionary<string, Object> GetImagesMainDictionary(Dictionary<string, Object> sourceDictionary)
		{
			Dictionary<string, Object> imagesDictionary = null;
			Dictionary<string, Object> mainDictionary = null;
			Object objRef = null;
			try
			{
				if (!sourceDictionary.TryGetValue("Images", out objRef))
				{
					imagesDictionary = new Dictionary<string, Object>();
					sourceDictionary.Add("Images", imagesDictionary);
				}
				else
				{
					imagesDictionary = objRef as Dictionary<string, Object>;
				}
				if (null != imagesDictionary)
				{
					if (!imagesDictionary.TryGetValue("Main", out objRef))
					{
						mainDictionary = new Dictionary<string, Object>();
						imagesDictionary.Add("Main", mainDictionary);
					}
					else
					{
						mainDictionary = objRef as Dictionary<string, Object>;
					}
				}
			}
			catch {}
			return mainDictionary;
		}

	}
}
