/*
 * Wraps a camera engine in the image source that matches the engine's self-reported type, then
 * passes frame callbacks, temperature-calculation settings, frame counts, recording and still
 * capture through to that source. The constructor chooses between a Phantom and a streaming
 * source. ExecuteVideoRecording toggles recording and keeps IsRecording and CurrentPlayState in
 * step with the source. ExecuteCaptureImage takes the source's saved IR frame, and for streaming
 * also its visible frame, and writes them to a new numbered .IS2 zip file using the save path for
 * that source type.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.Utilities;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Streaming
{
	/// <summary>
	/// The settable properties raise a change notification only when the new value differs from the
	/// stored one, so assigning an equal value stays silent.
	/// </summary>
	public class ImageSourceManager : PropertyChangedBase, IDisposable
	{
		IrImageSource _imageSource;
		StreamingDevice _streamingDeviceType;
		private bool _isRecording;
		private RecordingSettings _movieRecordingSettings;
		private moviePlayState _currentPlayState;
			
		public ImageSourceManager(Camera_Interface engine)
		{
			// The engine's SelfIdentify result and its interface must agree. A Phantom or GigE
			// type whose engine doesn't implement the matching interface, or any other type,
			// leaves _imageSource null.
			_streamingDeviceType=engine.SelfIdentify();
			if (_streamingDeviceType==StreamingDevice.Phantom)
			{
				PhantomCamera_Interface phantomEngine=engine as PhantomCamera_Interface;
				if (phantomEngine!=null)
				{
					_imageSource = new PhantomImageSource(phantomEngine);
				}
			}
			else if (_streamingDeviceType ==StreamingDevice.GigE)
            {
				StreamingCamera_Interface streamingEngine = engine as StreamingCamera_Interface;
				if (streamingEngine != null)
				{
					_imageSource = new StreamingImageSource(streamingEngine);
				}
			}
		}


		/// <summary>
		/// Returns true even when there is no source to subscribe to. It returns false only if the
		/// subscription throws.
		/// </summary>
		public bool RegisterFrameCallback(IrImageSource.RenderFrameReceivedHandler callback)
		{
			try
			{
				if (_imageSource != null)
				{
					_imageSource.RenderFrameReceived += callback;
				}
				return true;
			}
			catch { }

			return false;

		}

		public bool UnregisterFrameCallback(IrImageSource.RenderFrameReceivedHandler callback)
		{
			try
			{
			   if (_imageSource != null)
			   {

					_imageSource.RenderFrameReceived -= callback;
			   }
				return true;
			}
			catch { }

			return false;
		}


		/// <summary>
		/// Each value goes straight onto the source, so a source must exist before this is called.
		/// </summary>
		public void SetEBT( double emissivity, double bgTemp, TEMP_UNIT tempUnit, double transmission)
		{
			_imageSource.TempUnit = tempUnit;
			_imageSource.BackgroundTemp = bgTemp;
			_imageSource.Emissivity = emissivity;
			_imageSource.Transmission = transmission;
		}

		public FrameEventArgs GetLastFrame()
		{
			return _imageSource.GetLastFrame();
		}

		public int GetFrameCount()
		{
			return _imageSource.GetFrameCount();
		}

		public int TotalDroppedFrames()
		{
			return _imageSource.TotalDroppedFrames();
		}

		/// <summary>
		/// If recording is active, ExecuteVideoRecording toggles it off, stopping the recording and
		/// removing the stop handler, before the source is disposed.
		/// </summary>
		public void Dispose()
		{

			System.Threading.Thread.Sleep(50);

            //stop recording if recording anytime it gets disposed
            if (IsRecording)
            {
                ExecuteVideoRecording();
			}

			//just to be sure we don't dispose of something too soon. 
			System.Threading.Thread.Sleep(200);
		   _imageSource.Dispose();

		}

		public bool IsRecording
		{
			get
			{
				return _isRecording;
			}
			set
			{
				if (_isRecording != value)
				{
					_isRecording = value;
					RaisePropertyChanged("IsRecording");
				}

			}
		}


		public RecordingSettings MovieRecordingSettings
		{
			get
			{
				return _movieRecordingSettings;
			}
		   set
			{
				if (_movieRecordingSettings != value)
				{
					_movieRecordingSettings = value;
					RaisePropertyChanged("MovieRecordingSettings");
				}

			}
		}

		/// <summary>
		/// Raised by the source when it ends a recording on its own. It clears only IsRecording,
		/// leaving CurrentPlayState and the handler subscription unchanged.
		/// </summary>
		private void ImageSource_StopRecordingEvent(object sender, System.EventArgs e)
		{
			IsRecording = false;

		}

		public moviePlayState CurrentPlayState
		{
			get
			{
				return _currentPlayState;
			}
			set
			{
				if (_currentPlayState != value)
				{
					_currentPlayState = value;
					RaisePropertyChanged("CurrentPlayState");
				}

			}
		}


		/// <summary>
		/// The toggle follows the source's own IsRecording, not this class's flag. Subscribing on
		/// start and unsubscribing on stop keeps one handler attached per recording. A source of
		/// any other type makes this a no-op.
		/// </summary>
		public void ExecuteVideoRecording()
		{

			if (_imageSource is PhantomImageSource)
			{
				PhantomImageSource imageSource = _imageSource as PhantomImageSource;
				if (!imageSource.IsRecording)
				{
					imageSource.StartRecording(MovieRecordingSettings);
					IsRecording = true;
					imageSource.StopRecordingEvent += ImageSource_StopRecordingEvent;
					CurrentPlayState = moviePlayState.recording;
				}
				else   //stop recording
				{
					imageSource.StopRecording();
					IsRecording = false;
				
					imageSource.StopRecordingEvent -= ImageSource_StopRecordingEvent;
					CurrentPlayState = moviePlayState.streaming;
				}

			}
			else if (_imageSource is StreamingImageSource)
			{
				StreamingImageSource imageSource = _imageSource as StreamingImageSource;
				if (!imageSource.IsRecording)
				{
					imageSource.StartRecording(MovieRecordingSettings);
					IsRecording = true;
					imageSource.StopRecordingEvent += ImageSource_StopRecordingEvent;
					CurrentPlayState = moviePlayState.recording;
				}
				else   //stop recording
				{
					imageSource.StopRecording();
					IsRecording = false;
					
					imageSource.StopRecordingEvent -= ImageSource_StopRecordingEvent;
					CurrentPlayState = moviePlayState.streaming;
				}
			}
		}
	


		public void ExecuteCaptureImage(string path)
		{
			IRDataFrame df = null;
			VisibleDataFrame vl = null;
			if (_imageSource != null)
			{
				df = _imageSource.SavedIRDataFrame;
				vl = _imageSource.SavedVisibleDataFrame;
			}
			int i = 0;
			string finalFilename = string.Empty;
			// The first free index wins. For path "shot", if shot_0000.IS2 and shot_0001.IS2
			// exist, the file becomes shot_0002.IS2. The name is picked even when no frame is
			// available, but nothing is written then.
			do
			{
				finalFilename = path + "_" + i.ToString("0000") + ".IS2";
				i++;
			} while (File.Exists(finalFilename));

			if (df != null)
			{
				if (_imageSource is StreamingImageSource)
				{
					// The 'as' casts yield null for frames of another type, and SaveStreamingIs2
					// then returns without writing.
					SaveStreamingIs2(_imageSource as StreamingImageSource, df as IRDataFrame_Streaming, vl as VisibleDataFrame_Streaming, finalFilename);
				}
				else if (_imageSource is PhantomImageSource)
				{
					// No visible frame is passed for Phantom sources, so only IR data is saved.
					SavePhantomIs2(df as IRDataFrame_Phantom, null, finalFilename);
				}
			}
		}


private void SaveStreamingIs2(StreamingImageSource sis, IRDataFrame_Streaming df, VisibleDataFrame_Streaming vl, string filename)
{
    if (sis == null || df == null)
        return;
    Bitmap bmp = null;
    if (vl?.GetBitmap != null)
        bmp = vl.GetBitmap;
    // The result is a nested dictionary: "Images" → "Main" → entries keyed by file name. The
    // additions below go into "Main", and the whole structure is then zipped.
    var fileData = sis.CreateOnlineSourceData(df);
    if (fileData.ContainsKey("Images"))
    {
        var dictImages = fileData["Images"] as Dictionary<string, object>;
        if (dictImages.ContainsKey("Main"))
        {
            var dictMain = dictImages["Main"] as Dictionary<string, object>;
            if (dictMain.ContainsKey("IRImageInfo.gpbenc"))
            {
                var irImageInfo = dictMain["IRImageInfo.gpbenc"] as THERMAL_IMAGE_INFO_DATA_VGPB;
                // The timestamp is the current local time at save, not the frame's capture time.
                // For example, 13:30:00.250 gives millisecondsSinceStartOfTheDay = 48,600,250.
                if (irImageInfo.imageDateTime == null)
                    irImageInfo.imageDateTime = new THERMAL_IMAGE_DATE_TIME();
                irImageInfo.irPaletteSetup.paletteScheme = _imageSource.Palette.PaletteScheme;
                DateTime dt = DateTime.Now;
                irImageInfo.imageDateTime.year4Digits = dt.Year;
                irImageInfo.imageDateTime.month = dt.Month;
                irImageInfo.imageDateTime.day = dt.Day;
                irImageInfo.imageDateTime.millisecondsSinceStartOfTheDay = (int)dt.TimeOfDay.TotalMilliseconds;
            }
            // A visible image is stored only when a bitmap exists and the streaming mode is not
            // IrOnly (no visible stream).
            if (vl?.GetBitmap != null && bmp != null && sis.CurrentStreamingMode.Mode != StreamMode.IrOnly)
            {
                Size vlImageSize = new Size(bmp.Width, bmp.Height);
                var metaData = dictMain["VLImageInfo.gpbenc"] as VL_IMAGE_METADATA_VGPB;
                if (metaData != null)
                {
                    vlImageSize = new Size(metaData.vlDataWidth, metaData.vlDataHeight);
                    // crop to optimize the IS2 bitmap size
                    var area = new Rectangle(new Point((bmp.Width - df.IrHeader.irWidth) / 2, (bmp.Height - df.IrHeader.irHeight) / 2), new Size((int)df.IrHeader.irWidth, (int)df.IrHeader.irHeight));
                    bmp = bmp.Clone(area, bmp.PixelFormat);
                    // The picture-in-picture fields are set to -1, and the full-screen FOV window
                    // is set to the whole cropped image at origin (0,0).
                    metaData.pipModeAreaHeight = -1;
                    metaData.pipModeAreaWidth = -1;
                    metaData.pipModeFOVWindowHeight = -1;
                    metaData.pipModeFOVWindowWidth = -1;
                    metaData.fsModeFOVWindowWidth = df.IrHeader.irWidth;
                    metaData.fsModeFOVWindowHeight = df.IrHeader.irHeight;
                    metaData.fsModeFOVWindowX = 0;
                    metaData.fsModeFOVWindowY = 0;
                }
                // The size encoded in the name comes from the metadata's vlDataWidth/vlDataHeight
                // when metadata exists, otherwise from the bitmap's own size.
                string filenameBmp = StringUtilities.EncodingSizeIntoFilename(vlImageSize, ".jpg");
                dictMain.Add(filenameBmp, bmp);
            }
            else
            {
                var metaData = dictMain["VLImageInfo.gpbenc"] as VL_IMAGE_METADATA_VGPB;
                if (metaData != null)
                {
                    metaData = null;
                }
            }
            if (df.PixelDataInBytes != null)
            {
                // Dictionary.Add throws if "Main" already holds one of these keys, so the source
                // data is expected to omit them.
                dictMain.Add("IR.data", df.PixelDataInBytes);
            }

            dictMain.Add("Streaming.Header", df.IrHeader);
        }
    }
    // The zip is written even when the "Images" or "Main" entries are absent, in which case no IR
    // data, header or bitmap is added.
    ZipFileLoader.SaveToZip(filename, fileData);
}

private void SavePhantomIs2(IRDataFrame_Phantom df, VisibleDataFrame_Phantom vl, string filename)
{
    if (df == null)
        return;
    
    // The current palette is converted to the Phantom palette form and assigned back through
    // IrbIRHeader, so the written file carries it.
    var paletteScheme = _imageSource.Palette.PaletteScheme;
    var irHeader = df.IrbIRHeader;
    irHeader.Palette = PhantomWrapper.OpenAccessPaletteToPhantomPalette(paletteScheme);
    df.IrbIRHeader = irHeader;

    // GetTempFileName creates an empty file. Only its name is reused with ".IRB" appended, and the
    // empty file is deleted, with delete failures ignored.
    string tempFilename = Path.GetTempFileName();
    TemporaryFileProxy tempFile = TemporaryFileProxy.New(tempFilename + ".IRB");
    try
    {
        File.Delete(tempFilename);
    }
    catch { }
    df.WriteToFile(tempFile.Filename, null);
    string zipFilename = filename;
    // The frame goes first to a temporary IRB file and is then imported into zip data. zipFilename
    // is passed by ref, so the import may change the final name used by SaveToZip.
    var fileData = ZipFileLoader.ImportIRBFile_static(tempFile.Filename, ref zipFilename);
    ZipFileLoader.SaveToZip(zipFilename, fileData);
    tempFile.ReleaseReference();
    tempFile.Dispose();
    tempFile = null;
}
}

/// <summary>
/// Each helper casts with 'as' and returns null when the engine doesn't implement the requested
/// interface.
/// </summary>
internal static class ImageSourceUtilities
{
public static StreamingCamera_Interface StreamingCamera(Camera_Interface ci)
{
    return ci as StreamingCamera_Interface;
}

public static PhantomCamera_Interface PhantomCamera(Camera_Interface ci)
{
    return ci as PhantomCamera_Interface;
}

}
}
