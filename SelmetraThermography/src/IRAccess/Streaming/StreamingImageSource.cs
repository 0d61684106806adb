/*
 * Connects a streaming thermal camera engine to the image-source base class. Engine events put IR
 * and visible frames on two concurrent queues, and a dedicated processing thread drains them in
 * batches. On each batch the thread rebuilds the image, temperature and color pipeline when the
 * range or markers changed, writes frames into an open recording, then colorizes the last dequeued
 * IR frame, queues the result and raises render events. A second thread trims the rendered-frame
 * queue, and calibration setters forward to the engine's EBT object on background tasks. Recording
 * opens a numbered file, is closed by the processing thread on timeout or after a user stop
 * request, and in continuous mode reopens the next file.
 */
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// Live image source. The constructor starts the worker threads, range changes pause and refill
    /// the queues, and Dispose signals the workers to exit and releases the frame buffers.
    /// </summary>
    public class StreamingImageSource : IrImageSource
    {
        //Matroska file needs to be smaller than 4 GB
        private const long MAXIMUM_IS3_RECORDING_FILESIZE = 3000000000;

        /// <summary>
        /// Camera engine that supplies frames, range info, rendering settings and EBT values; set
        /// once in the constructor and closed by Dispose.
        /// </summary>
        private readonly StreamingCamera_Interface _engine;
        /// <summary>
        /// Display label of the current range in the current TempUnit. Calibrate finds the engine
        /// range by comparing this label, so it must be regenerated (SetCalibration) whenever
        /// TempUnit changes.
        /// </summary>
        private string _calibrationRange;
        private bool _isCalibrated;
        private double _emissivity;
        private double _backgroundTemp;
        /// <summary>
        /// Transmission kept as an integer percent: a coefficient of 0.95 is stored as 95.
        /// </summary>
        private int _transmission;
        /// <summary>
        /// DateTime.MinValue means no recording is running; IsRecording reads this. It is set on
        /// the first recorded frame and reset when the file is closed.
        /// </summary>
        private DateTime _startRecordingTime = DateTime.MinValue;
        /// <summary>
        /// Receive time of the last frame written before an automatic stop; StartRecording uses it
        /// as the start time of the next continuous file.
        /// </summary>
        private DateTime _lastFrameDateTime = DateTime.MinValue;
        private int _blendingLevel;
        /// <summary>
        /// Count of frames rendered since the last StopListener; the value 1 triggers
        /// OnFirstFrameLoaded, and resetting it to 0 lets that event fire again after a range
        /// change.
        /// </summary>
        private int _processedFrames;
        private Thread _listenerThread;
        private Thread _frameProcessingThread;
        private Thread _queueCleaningThread;
        /// <summary>
        /// Source dictionary the current image was loaded from; it is passed by ref into the color
        /// engine constructor.
        /// </summary>
        private Dictionary<string, object> _sourceData;
        /// <summary>
        /// Current image built from the source data. The energy source, temperature source, palette
        /// and color engine below are taken from it and are replaced together as one set.
        /// </summary>
        private OAImageImplementation.StreamingDataSource_Image _irImg;
        private OAImageImplementation.ImageEnergySource_Streaming_Realtime _frameStorage;
        private OAImageImplementation.ImageTemperatureSource_Gemini _temperatureSource;
        private OAImageImplementation.ColorEngine_Implementation _colorEngine;
        private IRPalette _palette;
        private Selmetra.Thermography.IRAccess.Utilities.VideoRecorder _videoRecorder;
        private string _videoRecordingFileName;
        /// <summary>
        /// Raw bytes from a file beside the entry assembly. They are written as the visible frame
        /// in IR-only recording and used to build placeholder visible frames; null if the file
        /// could not be read.
        /// </summary>
        private byte[] _temporaryVLData;
        /// <summary>
        /// Latest IR frame, written on the engine's event thread and read by the getters and by
        /// GetAttachmentsData when a recording is closed.
        /// </summary>
        private IRDataFrame_Streaming _savedIRFrame;
        private VisibleDataFrame_Streaming _savedVisibleFrame;
        private RecordingSettings _recordingSettings;
        /// <summary>
        /// IR frames waiting for the processing thread; filled by the engine event handler and
        /// replaced with a new instance on every StartListener.
        /// </summary>
        private ConcurrentQueue<IRDataFrame_Streaming> _queuedUpFrames;
        /// <summary>
        /// Visible frames waiting for the processing thread. They are dequeued in step with the IR
        /// queue, so frames pair by queue order, not by frame index.
        /// </summary>
        private ConcurrentQueue<VisibleDataFrame_Streaming> _queuedUpFrames_Visible;
        /// <summary>
        /// Rendered frames for GetLastFrame; the cleaning thread keeps it short, and Dispose sets
        /// it to null to end that thread.
        /// </summary>
        private ConcurrentQueue<FrameEventArgs> _frameQueue;
        /// <summary>
        /// CRC the cached energy-to-temperature table belongs to; a different CRC invalidates the
        /// table in GetCachedEnergyToTempTable.
        /// </summary>
        private ushort _crcValue = 0;
        private int _minEnergyValue = -1;
        private int _maxEnergyValue = -1;
        private float[] _energyToTempTable;
        /// <summary>
        /// Set when the calibration range changes and cleared after the processing thread rebuilds
        /// the pipeline.
        /// </summary>
        private bool _rangeChanged;
        /// <summary>
        /// Set on any marker collection change and cleared together with _rangeChanged after a
        /// rebuild.
        /// </summary>
        private bool _markersChanged;
        /// <summary>
        /// Becomes true as the last step of the constructor; Started returns it.
        /// </summary>
        private bool _testStart = false;
        /// <summary>
        /// Incremented by the cleaning thread once per dequeue attempt; TotalDroppedFrames returns
        /// it.
        /// </summary>
        private int _droppedFramesCount;
        /// <summary>
        /// Set by the public StopRecording and read by the processing thread, which closes the file
        /// on its next recorded frame.
        /// </summary>
        private bool _shouldStop;
        /// <summary>
        /// Volatile so the processing loop sees the value Dispose writes from another thread.
        /// </summary>
        private volatile bool _disposed;
        //To help resume continuous recording.
        private int _continuousRecordingIndex;
        /// <summary>
        /// Base name shared by all files of one continuous run; cleared when the user stops
        /// recording.
        /// </summary>
        private string _continousRecordingFile;
        /// <summary>
        /// Event raised when recording is stopped
        /// </summary>
        public event EventHandler StopRecordingEvent;
        /// <summary>
        /// Invokes a StopRecordingEvent event
        /// </summary>
        protected virtual void OnStopRecording()
        {
            // _recordingSettings is set by StartRecording, so this is only valid after a recording
            // was started. In continuous mode no event is raised, because automatic stops reopen
            // the next file at once.
            if (StopRecordingEvent != null && _recordingSettings.RecordContinuously == false)
            {
                StopRecordingEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event raised when calibration range is changed
        /// </summary>
        public event EventHandler CalibrationRangeChanged;
        /// <summary>
        /// Invokes a CalibrationRangeChanged event
        /// </summary>
        protected virtual void OnCalibrationRangeChanged()
        {
            // The flag is set before listeners run, so the processing thread rebuilds the pipeline
            // from the new range's calibration data on its next IR frame.
            _rangeChanged = true;
            if (CalibrationRangeChanged != null)
            {
                CalibrationRangeChanged(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Gets or sets the current stream mode
        /// </summary>
        public StreamMode CurrentStreamMode
        {
            // Goes straight to the engine. CurrentStreamingMode on the base class reaches the
            // engine only through the PropertyChanged handler.
            get { return _engine.CurrentStreamMode; }
            set { _engine.CurrentStreamMode = value; }
        }

        public override string CalibrationRange
        {
            get
            {
                return _calibrationRange;
            }
            set
            {
                // Assigning the same label does nothing. A label that matches no engine range is
                // still stored, and Calibrate then leaves the engine unchanged.
                if (_calibrationRange != value)
                {
                    _calibrationRange = value;

                    // Calibrate only starts the switch on a task, so CalibrationRangeChanged is
                    // raised before the engine has actually moved to the new range.
                    Calibrate();

                    OnCalibrationRangeChanged();
                }
            }
        }

        public override IEnumerable<string> CalibrationRanges
        {
            get
            {
                // The labels are regenerated on each read in the current TempUnit, which is why
                // SetCalibration raises a notification for this property after a unit change.
                return _engine.RangeInfo.Select(x => x.GetDisplayLabel(this.TempUnit));
            }
        }

        public bool IsCalibrated
        {
            get { return _isCalibrated; }
            set
            {
                // A notification is raised only on an actual change.
                if (_isCalibrated != value)
                {
                    _isCalibrated = value;
                    RaisePropertyChanged("IsCalibrated");
                }
            }
        }

        public bool IsRecording
        {
            get
            {
                // True from the first frame written to the file until that file is closed, not
                // from the StartRecording call.
                return _startRecordingTime != DateTime.MinValue ? true : false;
            }
        }

        public EmissivityBGTempTransmission EBT { get { return _engine.EBT; } }
        public IRImageRenderingInfo ImageRendering { get { return _engine.ImageRendering; } }

        public override double Emissivity
        {
            get
            {
                return _emissivity;
            }
            set
            {
                // The compare uses the cached value. The update runs on a thread-pool task, so the
                // getter returns the old value until the task ends. The stored value is whatever
                // EBT.SetEmissivity returns, which may differ from the requested value.
                if (_emissivity != value)
                {
                    Task.Factory.StartNew(() =>
                        {
                            // _irImg is null until the processing thread builds the pipeline from
                            // the first IR frame; until then only the engine is updated.
                            if (_irImg != null)
                                _irImg.SetEmissivity(value);

                            _emissivity = EBT.SetEmissivity(value);
                        });
                }
            }
        }

        public override double BackgroundTemp
        {
            get
            {
                return _backgroundTemp;
            }
            set
            {
                if (_backgroundTemp != value)
                {
                    Task.Factory.StartNew(() =>
                    {
                        if (_irImg != null)
                            _irImg.SetBackgroundTemp(value, TempUnit);

                        // The stored value is the engine's returned temperature in TempUnit,
                        // rounded to two decimals.
                        _backgroundTemp = Math.Round(EBT.SetBackgroundTemp(value, TempUnit),2);
                    });
                }
            }
        }

        public override double Transmission
        {
            get
            {
                return _transmission;
            }
            set
            {
                // The value is a percent: 95 becomes a coefficient of 0.95. The engine's returned
                // coefficient times 100 is truncated by the int cast, so a result slightly below
                // 0.95 is stored as 94.
                if (_transmission != value)
                {
                    Task.Factory.StartNew(() =>
                    {
                        if (_irImg != null)
                            _irImg.SetTransmissionCorrectionCoefficient((float)(value * .01));

                        _transmission = (int)(EBT.SetTransmissionCorrectionCoefficient((float)(value * .01)) * 100);
                    });
                }
            }
        }

        /// <summary>
        /// The value is ignored. IsCalibrated drops to false and returns to true in a continuation
        /// on the caller's synchronization context. FromCurrentSynchronizationContext throws on a
        /// thread without a context, so this must be set from the UI thread.
        /// </summary>
        public override int AutoFocus
        {
            set
            {
                IsCalibrated = false;
                Task.Factory.StartNew(() =>
                {
                }).ContinueWith(t =>
                {
                    IsCalibrated = true;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        public bool NonLaserSharpAutoFocus
        {
            get
            {
                return true;
            }
        }

        public IRDataFrame_Streaming SavedIRFrame
        {
            // The latest engine frame is cloned, so callers do not share the buffer that the
            // engine thread keeps replacing.
            get { return IRDataFrame_Streaming.Clone(_savedIRFrame); }
        }

        public VisibleDataFrame_Streaming SavedVisibleFrame
        {
            get
            {
                // The last real visible frame wins. Otherwise a placeholder is built from the
                // temporary bytes with the IR frame's index, time and header. Unlike
                // SavedVisibleDataFrame, this getter does not try to load the file.
                if (_savedVisibleFrame != null)
                {
                    return VisibleDataFrame_Streaming.Clone(_savedVisibleFrame);
                }
                else if (_temporaryVLData != null && _savedIRFrame != null)
                {
                    //We will use the temporary data in this case.
                    return VisibleDataFrame_Streaming.Clone(VisibleDataFrame_Streaming.New(
                        _savedIRFrame.FrameIndex,
                        _savedIRFrame.FrameReceivedTime,
                        _savedIRFrame.IrHeader, _temporaryVLData));
                }
                return null;
            }
        }
        public override OAImageImplementation.IRDataFrame SavedIRDataFrame
        {
            get { return IRDataFrame_Streaming.Clone(_savedIRFrame); }
        }

        public override OAImageImplementation.VisibleDataFrame SavedVisibleDataFrame
        {
            get
            {
                if (_savedVisibleFrame != null)
                {
                    return VisibleDataFrame_Streaming.Clone(_savedVisibleFrame);
                }
                else
                {
                    // The temporary bytes are loaded on demand if the constructor could not read
                    // them.
                    if (_temporaryVLData == null)
                    {
                        SetTempVL();
                    }
                    if (_temporaryVLData != null && _savedIRFrame != null)
                    {
                        //We will use the temporary data in this case.
                        return VisibleDataFrame_Streaming.Clone(VisibleDataFrame_Streaming.New(
                            _savedIRFrame.FrameIndex,
                            _savedIRFrame.FrameReceivedTime,
                            _savedIRFrame.IrHeader, _temporaryVLData));
                    }
                }
                return null;
            }
        }

        public override bool SupportsIRFusionBlending
        {
            get
            {
                // The family is derived from the connected camera's serial string.
                string cameraModel = _engine.CurrentConnectedGEVCamera.CameraSerial;
                if (this.GetCameraFamily(cameraModel) == IR_CAMERA_FAMILY.T_IR_CAMERA_FAMILY_TIX560)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the camera family
        /// </summary>
        /// <param name="cameraSerialNumber">Serial number to test</param>
        /// <returns>A IR_CAMERA_FAMILY enum</returns>
        public IR_CAMERA_FAMILY GetCameraFamily(string cameraSerialNumber)
        {
            // Exactly two dash-separated parts: the first part is matched case-insensitively
            // against the model lists. Any other part count: the second family if the whole string
            // does not start with "TI", else unknown. Examples: "abc-1" gives unknown, "ABC" gives
            // the second family, and "TI-1-2" gives unknown. Null or empty input gives unknown.
            IR_CAMERA_FAMILY cameraFamily = IR_CAMERA_FAMILY.T_IR_CAMERA_FAMILY_UNKNOWN;
            //TiX560-0614 or TiX560-9001 or TIX500-0614..TIX560-0641
            if (!String.IsNullOrEmpty(cameraSerialNumber))
            {
                string[] cameraSerialNumberParts = cameraSerialNumber.Split('-');
                if (cameraSerialNumberParts.Length == 2)
                {
                    switch (cameraSerialNumberParts[0].ToUpper())
                    {
                        // cases based upon camera model family...
                        case "TI200":
                        case "TI300":
                        case "TI400":
                        case "TI450":
                        case "TI480":
                        case "TIX500":
                        case "TIX520":
                        case "TIX560":
                        case "TIX580":
                            cameraFamily = IR_CAMERA_FAMILY.T_IR_CAMERA_FAMILY_TIX560;
                            break;

                        case "TIX620":
                        case "TIX640":
                        case "TIX660":
                        case "TIX1000":
                            cameraFamily = IR_CAMERA_FAMILY.T_IR_CAMERA_FAMILY_TIX620;
                            break;


                        default:
                            break;
                    }
                }
                else  if (!cameraSerialNumber.ToUpper().StartsWith("TI"))
                {
                    cameraFamily = IR_CAMERA_FAMILY.T_IR_CAMERA_FAMILY_TIX620;
                }
            }
            return cameraFamily;
        }

        /// <summary>
        /// Initialization order matters. Palette and mode defaults and the engine's blending level
        /// are assigned before the PropertyChanged handler is attached, so their change
        /// notifications do not write back into the engine. Then calibration is read, the worker
        /// threads are started, and the placeholder visible data is loaded.
        /// </summary>
        public StreamingImageSource(StreamingCamera_Interface engine)
        {
            _engine = engine;

            Palettes = AllPalettes;
            Palette = Palettes.Single(p => p.PaletteScheme == PaletteSchemes.PALSCHEME_IRONBOW);
            Saturation = Saturations.First();
            AlarmColor = Colors.Red;

            // Single throws unless exactly one listed mode matches the engine's current mode.
            CurrentStreamingMode = StreamingModes.Single(s => s.Mode == _engine.CurrentStreamMode);
            BlendingLevel = _engine.ImageRendering.BlendingLevel;

            // Initializes the emissivity, transmission, background temperature and range label
            // caches from the engine before any getter is read.
            SetCalibration();

            PropertyChanged += StreamingImageSource_PropertyChanged;

            //Start listening to streaming 
            StartListener(engine);
            //Set temporary visual light values;
            this.SetTempVL();
            _testStart = true;
        }
        public Boolean Started()
        {
            return _testStart;
        }
        private void StreamingImageSource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A TempUnit change rereads every calibration value so labels and background
            // temperature appear in the new unit. A BlendingLevel change is pushed to the engine.
            // A mode change is pushed to the engine, and IR-only mode also sets the blending level
            // to 255.
            switch (e.PropertyName)
            {
                case "TempUnit":
                    SetCalibration();
                    break;

                case "BlendingLevel":
                    _engine.ImageRendering.BlendingLevel = BlendingLevel;
                    break;

                case "CurrentStreamingMode":
                    _engine.CurrentStreamMode = CurrentStreamingMode.Mode;
                    switch (CurrentStreamingMode.Mode)
                    {
                        case StreamMode.IrOnly:
                            BlendingLevel = 255;
                            break;
                    }
                    break;
            }
        }

        #region STREAMING

        /// <summary>
        /// Runs on the engine's event thread; frames of any other type are ignored. The IR queue
        /// has no size limit, and the processing thread caps how many frames it takes per pass.
        /// </summary>
        void _listener_IRImageReceived(object sender, int frameIndex, StreamingFrameType imageType, Selmetra.Thermography.IRAccess.OAImageImplementation.IRDataFrame frame)
        {
            if (!(frame is IRDataFrame_Streaming))
                return;

            // Saved before it is queued, so SavedIRFrame and attachments reflect the newest frame
            // even while the queue has a backlog.
            _savedIRFrame = frame as IRDataFrame_Streaming;

            _queuedUpFrames.Enqueue(_savedIRFrame);

        }

        void _listener_VisibleImageReceived(object sender, int frameIndex, StreamingFrameType imageType, Selmetra.Thermography.IRAccess.OAImageImplementation.VisibleDataFrame frame)
        {
            if (!(frame is VisibleDataFrame_Streaming))
                return;

            // Saved so the visible getters can return it even when the processing thread has not
            // yet consumed it.
            _savedVisibleFrame = frame as VisibleDataFrame_Streaming;
            _queuedUpFrames_Visible.Enqueue(_savedVisibleFrame);
        }
        
        private void Markers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any kind of change marks markers changed, which forces the source data and color
            // engine to be rebuilt on the next IR frame.
            var action = e.Action;
            _markersChanged = true;
        }

        private void SetTempVL()
        {
            // The file is read at most once per successful load; a failed read leaves null, and
            // later calls try again.
            if(_temporaryVLData == null)
            {
                try
                {
                    // GetEntryAssembly can return null in some hosts; that failure, like a missing
                    // file, is swallowed by the catch below.
                    string location = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    this._temporaryVLData = System.IO.File.ReadAllBytes(System.IO.Path.Combine(location, "TemporaryVisualLightData.BIN"));
                }
                catch (Exception)
                {

                }
            }
            
        }

        void SetCalibration()
        {
            // Copies the engine's EBT values into the caches and then raises notifications for all
            // five bound properties. The range label is null when the engine has no current range.
            _emissivity = EBT.GetEmissivity();
            // The coefficient becomes a truncated percent, for example 0.98 becomes 98.
            _transmission = (int)(EBT.GetTransmissionCorrectionCoefficient() * 100);
            _backgroundTemp = EBT.GetBackgroundTemp(TempUnit);
            _calibrationRange = _engine.CurrentRangeInfo?.GetDisplayLabel(TempUnit);

            RaisePropertyChanged("CalibrationRange");
            RaisePropertyChanged("CalibrationRanges");
            RaisePropertyChanged("Emissivity");
            RaisePropertyChanged("BackgroundTemp");
            RaisePropertyChanged("Transmission");

            IsCalibrated = true;
        }

        void Calibrate()
        {
            // The engine range is found by comparing labels in the current unit; if none matches,
            // nothing happens and IsCalibrated keeps its value.
            var rangeInfo = _engine.RangeInfo.FirstOrDefault(x => x.GetDisplayLabel(TempUnit) == _calibrationRange);
            if (rangeInfo != null)
            {
                IsCalibrated = false;
                // Empties the queues but leaves the threads and event subscriptions running, so
                // frames of the old range may still arrive until the switch completes.
                StopListener();
                // The range switch runs off the caller's thread. The continuation runs on the
                // captured synchronization context even if the task faulted, because ContinueWith
                // has no continuation options here.
                Task.Factory.StartNew(() =>
                {
                    _engine.CurrentRangeInfo = rangeInfo;
                }).ContinueWith(t =>
                {
                    ClearMarkersGraphData();
                    // StartListener replaces the queues and resets Width and Height from the new
                    // range. It returns early if the processing thread is alive, so no worker
                    // threads are duplicated.
                    StartListener(_engine);
                    IsCalibrated = true;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        void StartListener(StreamingCamera_Interface engine)
        {
            // The image size comes from the engine's current range. This is read outside the try,
            // so a missing range surfaces to the caller.
            Width = engine.CurrentRangeInfo.Resolution.Width;
            Height = engine.CurrentRangeInfo.Resolution.Height;


            //Frame Queue
            _frameQueue = new ConcurrentQueue<FrameEventArgs>();
            // New queue instances on every call. The handlers and worker threads read the fields
            // each time, so they switch to the new queues, and frames left in the old ones are
            // dropped.
            _queuedUpFrames = new ConcurrentQueue<IRDataFrame_Streaming>();
            _queuedUpFrames_Visible = new ConcurrentQueue<VisibleDataFrame_Streaming>();

            try
            {
                //Add frame listeners
                engine.IRImageReceived -= _listener_IRImageReceived;
                engine.VisibleImageReceived -= _listener_VisibleImageReceived;
                // Detaching first means repeated calls never attach the handlers twice; removing a
                // handler that is not attached is a no-op.
                engine.IRImageReceived += _listener_IRImageReceived;
                engine.VisibleImageReceived += _listener_VisibleImageReceived;
                // When the processing thread already runs, this also skips starting another
                // cleaning thread.
                if (_frameProcessingThread != null && _frameProcessingThread.IsAlive) return;

                // The processing thread loops until Dispose sets _disposed.
                _frameProcessingThread = new Thread(StartProcessing)
                { Name = "Processing Thread" };
                _frameProcessingThread.Start();
                while (!_frameProcessingThread.IsAlive) Thread.Sleep(50);

                // The cleaning thread reads _frameQueue on every pass, so it follows queue
                // replacement and stops when Dispose sets the field to null.
                _queueCleaningThread = new Thread(() =>
                {
                    CleanFrameQueue();
                })
                {

                    Name = "Queue Cleaning Thread"
                };
                _queueCleaningThread.Start();
                while (!_queueCleaningThread.IsAlive) Thread.Sleep(50);
            }
            catch (Exception)
            {
            }
        }

        void StopListener()
        {
            // Empties the queues by dequeuing items one at a time; the handlers may add frames
            // again at the same moment.
            while (!_frameQueue.IsEmpty)
            {
                FrameEventArgs frame = null;
                _frameQueue.TryDequeue(out frame);
            }

            while (!_queuedUpFrames.IsEmpty)
            {
                IRDataFrame_Streaming frame = null;
                _queuedUpFrames.TryDequeue(out frame);
            }

            while (!_queuedUpFrames_Visible.IsEmpty)
            {
                VisibleDataFrame_Streaming frame = null;
                _queuedUpFrames_Visible.TryDequeue(out frame);
            }

            // Lets OnFirstFrameLoaded fire again once the new range renders.
            _processedFrames = 0;
        }

        private void CleanFrameQueue()
        {
            // The loop trims the queue when it holds more than 8 frames, down to 2 left. Example:
            // a count of 11 makes i run from 11 to 3, which is 9 dequeues and leaves 2 when
            // nothing else touched the queue. A count of 8 triggers nothing. The drop counter
            // rises once per attempt, even if TryDequeue finds nothing.
            const int MIN_THRESHOLD = 2; //Always have at least 2 frames in buffer.
            const int MAX_THRESHOLD = 8; //Allow to accumulate 8 frames in buffer before cleaning
            ConcurrentQueue<FrameEventArgs> frameQueue;
            // Copying the field to a local means the null Dispose writes ends the loop instead of
            // being dereferenced mid-pass. Thread.Yield keeps this a busy-polling loop.
            while ((frameQueue = _frameQueue) != null)
            {
                FrameEventArgs fe;
                int count = frameQueue.Count;
                if (count > MAX_THRESHOLD)
                {
                    for (int i = count; i >= MIN_THRESHOLD + 1; i--)
                    {
                        _droppedFramesCount++;
                        frameQueue.TryDequeue(out fe);
                    }
                }
                Thread.Yield();
            }
        }

        private void StartProcessing()
        {
            DateTime time1 = DateTime.Now;

            // The outer loop exits on Dispose or when either queue field becomes null. Each pass
            // drains a batch, renders only the last IR frame and visible frame dequeued, or sleeps
            // briefly if there was none.
            while (!this._disposed && this._queuedUpFrames != null && this._queuedUpFrames_Visible != null)
            {
                IRDataFrame_Streaming frameData = null;
                VisibleDataFrame_Streaming visibleFrameData = null;
                // Caps one batch at 200 dequeue steps so the thread renders regularly; recording
                // doubles this so backlog frames reach the file instead of piling up.
                int count = 200;
                if (this._videoRecorder != null && this._videoRecorder.IsRecording)
                {
                    count *= 2; //Allow the count to be greater in this case. otherwise, recording becomes smaller than desired
                }
                while ((0 < this._queuedUpFrames.Count || 0 < this._queuedUpFrames_Visible.Count) && 0 < count)
                {
                    count--;

                    // A failed TryDequeue sets its out variable to null. After the batch,
                    // frameData therefore holds the IR frame from the final step only, and is null
                    // if that step found the IR queue empty.
                    bool irFrame = this._queuedUpFrames.TryDequeue(out frameData);
                    bool vlFrame = this._queuedUpFrames_Visible.TryDequeue(out visibleFrameData);

                    #region Fill The Color Frame

                    //Image source storage need to be first processed 
                    if (irFrame && (this._markersChanged || this._rangeChanged || this._frameStorage == null))
                    {
                        this._sourceData = this.CreateOnlineSourceData(frameData);
                        var data = this.getCalibrationData(frameData.IrHeader);
                        // Replaces the calibration object CreateOnlineSourceData already stored
                        // with one built again from the same header.
                        _sourceData["CalibrationData.gpbenc"] = data;//Add Updated Calibration Range through Calibration Data

                        _irImg = (Selmetra.Thermography.IRAccess.OAImageImplementation.StreamingDataSource_Image)OAImageImplementation.StreamingDataSource_Image.Load
                        (ImageTypes.Image2, string.Empty, 0, this._sourceData);

                        _frameStorage =
                        this._irImg.ImageEnergySource as OAImageImplementation.ImageEnergySource_Streaming_Realtime;
                        _temperatureSource =
                        this._irImg.ImageTemperatureSource as OAImageImplementation.ImageTemperatureSource_Gemini;
                        _palette = this._irImg.Palette;
                        _colorEngine =
                        OAImageImplementation.ColorEngine_Implementation.New(this._frameStorage,
                            this._temperatureSource, this._palette, ref this._sourceData);

                        _rangeChanged = _markersChanged = false;
                    }

                    // Each IR frame goes into the energy storage so that the color map and
                    // temperatures can later be looked up by its frame index.
                    if (irFrame && this._frameStorage != null)
                    {
                        this._frameStorage.AddFrame(frameData);
                    }

                    #endregion

                    #region Fill Recording Frame

                    // A frame is recorded only while the recorder is running, and only if the
                    // frame arrived at or after the movie start time. A null frame from a failed
                    // dequeue is skipped.
                    if (this._videoRecorder != null && this._videoRecorder.IsRecording &&
                        frameData != null && this._videoRecorder.MovieStartTime <= frameData.FrameReceivedTime)
                    {
                        // Compression is forced off before every recorded frame.
                        this._videoRecorder.CompressionScheme = Selmetra.Thermography.IRAccess.Utilities.CompressionScheme.None;

                        // The first recorded frame fixes the reference for the auto-stop length:
                        // the recorder's movie start if it has one, otherwise now.
                        if (this._startRecordingTime == DateTime.MinValue)
                        {
                            if (this._videoRecorder.MovieStartTime != DateTime.MinValue)
                            {
                                this._startRecordingTime = this._videoRecorder.MovieStartTime;
                            }
                            else
                            {
                                this._startRecordingTime = DateTime.Now;
                            }
                        }
                        #region Visible

                        if (vlFrame)
                        {
                            // The visible frame is converted from YUV 4:2:2 to ABGR and scaled
                            // using the IR width and height carried in its header before it is
                            // written.
                            this._videoRecorder.WriteVLFrameOfData(visibleFrameData.FrameReceivedTime, Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.YUVY422_to_ABGR32_Scaled_Img(visibleFrameData.PixelDataInBytes,
                                visibleFrameData.VisibleDataWidth, visibleFrameData.VisibleDataHeight, visibleFrameData._visibleHeader.irWidth,
                                visibleFrameData._visibleHeader.irHeight));
                        }
                        else if (this._temporaryVLData != null &&
                            this._engine.CurrentStreamMode == StreamMode.IrOnly)
                        {
                            this._videoRecorder.WriteVLFrameOfData(frameData.FrameReceivedTime,
                                this._temporaryVLData);
                        }
                        #endregion

                        #region IRFrame
                        if (irFrame)
                        {

                            // Each IR record is the serialized header followed by the raw pixel
                            // bytes in one buffer. For example, a 100-byte header and 1000 pixel
                            // bytes make an 1100-byte record with the pixels at offset 100.
                            StreamingHeaderHandler.StreamingHeader header = frameData.IrHeader;
                            byte[] irFrameBytes = frameData.PixelDataInBytes;
                            byte[] headerBytes;
                            StreamingHeaderHandler.HeaderToByteArray(header, out headerBytes);

                            byte[] buffer = new byte[headerBytes.Length + irFrameBytes.Length];
                            Buffer.BlockCopy(headerBytes, 0, buffer, 0, headerBytes.Length);
                            Buffer.BlockCopy(irFrameBytes, 0, buffer, headerBytes.Length, irFrameBytes.Length);

                            this._videoRecorder.WriteIRFrameOfData(frameData.FrameReceivedTime, buffer);
                        }
                        #endregion

                        //Timespan for recording settings
                        int renderCount = this._queuedUpFrames.Count;
                        // Stops once a frame's receive time reaches the start plus AutoStopLength
                        // milliseconds, or when the user asked to stop. Example: with start T and
                        // a length of 60000, the first frame received at T+60 s or later closes
                        // the file.
                        if (DateTime.Compare(frameData.FrameReceivedTime, this._startRecordingTime.AddMilliseconds(this._recordingSettings.AutoStopLength)) >= 0 || _shouldStop == true)
                        {
                            // Only a user stop drains the backlog. renderCount was taken before
                            // this check, and each ProcessFrame writes one more queued frame into
                            // the file before it is closed.
                            while (renderCount > 0 && _shouldStop == true)
                            {
                                this.ProcessFrame();
                                renderCount--;
                            }

                            //Must be after getting all frames. Since it is proceeding from start of frame not the end of last frame.
                            this._lastFrameDateTime = frameData.FrameReceivedTime;

                            // The user flag decides whether a continuous series ends or moves on
                            // to its next file. The event is then raised only outside continuous
                            // mode.
                            this.StopRecording(_shouldStop);
                            this.OnStopRecording();
                        }
                    }

                    #endregion
                }

                // Only the final IR frame of the batch is rendered; earlier frames of the batch
                // were only stored and recorded.
                if (frameData != null)
                {
                    #region Fill rendering data frame
                    try
                    {
                        // The user's palette choices are copied onto the image palette before
                        // every render, so UI changes show on the next frame.
                        this._palette.Settings.PaletteScheme = (IR_PALETTE)this.Palette.PaletteScheme;
                        this._palette.Settings.TempRange.TempUnits = TempUnit;
                        this._palette.Settings.AutoscaleMode = this.IsAutoScale;
                        // Maps the UI saturation option onto the palette: None switches saturation
                        // colors off, and Standard selects the standard set only if it is not
                        // active. The two-color options set the pair each time.
                        switch (this.Saturation.Type)
                        {
                            case PaletteSaturationType.None:
                                if (this._palette.Settings.AreSaturationColorsInUse)
                                {
                                    this._palette.Settings.EnableSaturationColors(false);
                                }
                                break;
                            case PaletteSaturationType.Standard:
                                if (!this._palette.Settings.AreStdSaturationColorsInUse)
                                {
                                    this._palette.Settings.SelectStdSaturationColors();
                                }
                                break;

                            case PaletteSaturationType.RedBlue:
                                this._palette.Settings.SetSaturationColors(System.Drawing.Color.Blue,
                                    System.Drawing.Color.Red);
                                break;
                            case PaletteSaturationType.WhiteBlack:
                                this._palette.Settings.SetSaturationColors(System.Drawing.Color.Black,
                                    System.Drawing.Color.White);
                                break;
                        }

                        // The alarm bounds and color feed the isotherm. The WPF color is copied
                        // channel by channel into a System.Drawing color.
                        this._palette.IsothermSettings.TempRange.SetLowBoundaryTemp(this.AlarmLowRange);
                        this._palette.IsothermSettings.TempRange.SetHighBoundaryTemp(this.AlarmHighRange);
                        this._palette.IsothermSettings.IsothermColor = System.Drawing.Color.FromArgb(this.AlarmColor.A, this.AlarmColor.R, this.AlarmColor.G, this.AlarmColor.B);

                        // The display limits come in Celsius and the calibration limits in Kelvin,
                        // and all four are converted to TempUnit. The Kelvin limits first pass
                        // through AdjustKelvinTemperature, so 273 K is converted as 273.15 K,
                        // which is 0 °C.
                        MinRange = Selmetra.Thermography.IRAccess.Utilities.TemperatureMath.ConvertTemperatureUnits(_engine.CurrentRangeInfo.DisplayRange_MinC, TEMP_UNIT.CELSIUS, TempUnit);
                        MaxRange = Selmetra.Thermography.IRAccess.Utilities.TemperatureMath.ConvertTemperatureUnits(_engine.CurrentRangeInfo.DisplayRange_MaxC, TEMP_UNIT.CELSIUS, TempUnit);
                        MinCalibrationRange = Selmetra.Thermography.IRAccess.Utilities.TemperatureMath.ConvertTemperatureUnits(AdjustKelvinTemperature(_engine.CurrentRangeInfo.TminKelvin), TEMP_UNIT.KELVIN, TempUnit);
                        MaxCalibrationRange = Selmetra.Thermography.IRAccess.Utilities.TemperatureMath.ConvertTemperatureUnits(AdjustKelvinTemperature(_engine.CurrentRangeInfo.TmaxKelvin), TEMP_UNIT.KELVIN, TempUnit);

                        // A manual range is converted to Celsius before it goes to the palette.
                        // For example, 212 °F gives (212−32)×5/9 = 100, and 300 K gives 26.85.
                        if (!this.IsAutoScale) //Only care about the range if auto scale is false
                        {
                            switch (TempUnit)
                            {
                                case TEMP_UNIT.CELSIUS:
                                    this._palette.Settings.TempRange.SetLowBoundaryTemp(this.LowRange);
                                    this._palette.Settings.TempRange.SetHighBoundaryTemp(this.HighRange);
                                    break;
                                case TEMP_UNIT.FAHRENHEIT:
                                    this._palette.Settings.TempRange.SetLowBoundaryTemp(((this.LowRange - 32f) * 5f / 9f));
                                    this._palette.Settings.TempRange.SetHighBoundaryTemp(((this.HighRange - 32f) * 5f / 9f));
                                    break;
                                case TEMP_UNIT.KELVIN:
                                    this._palette.Settings.TempRange.SetLowBoundaryTemp((this.LowRange - 273.15f));
                                    this._palette.Settings.TempRange.SetHighBoundaryTemp((this.HighRange - 273.15f));

                                    break;
                            }
                        }

                        // The color map is looked up by frame index in the storage, which is why
                        // the frame was added first. The mapped grid is transformed diagonally,
                        // and the bitmap is built from the transformed grid.
                        int[,] pixelData = this._colorEngine.GetColorMap(frameData.FrameIndex).MapEnergyGrid(frameData.PixelData);
                        pixelData = Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.DiagonalTransform(pixelData);
                        // Temperatures are computed with the engine's current EBT settings.
                        float[,] temperatureData = this._temperatureSource.GetTemperatureValuesCelsius(frameData.FrameIndex, false, this.EBT);
                        Bitmap bitmap = Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.CreateBitmap(pixelData);

                        FrameEventArgs handle = new FrameEventArgs()
                        {
                            TemperatureData_Celcius = temperatureData,
                            PixelData_Color = pixelData,
                            PixelData_Energy = frameData.PixelData,
                            FrameBitmap = bitmap
                        };

                        // The result goes both onto the queue GetLastFrame reads and to render
                        // event subscribers.
                        this._frameQueue.Enqueue(handle);

                        OnRenderFrameReceived(handle);
                        _processedFrames++;
                    }
                    catch (NullReferenceException)
                    {
                    }
                    #endregion

                    #region Fill Render Visible frame for VantaHD Camera
                    if (visibleFrameData != null)
                    {
                        // The visible frame is converted to ABGR at full size, then cut to a
                        // centered rectangle of the IR size. Example: 640×480 visible and 320×240
                        // IR give origin (160,120) and size 320×240.
                        int[,] pixelData = Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.YUVY422_to_ABGR32(visibleFrameData.PixelDataInBytes,
                            visibleFrameData.VisibleDataWidth, visibleFrameData.VisibleDataHeight);

                        Rectangle rectangle = new Rectangle(new Point((visibleFrameData.VisibleDataWidth - frameData.IRDataWidth) / 2,
                            (visibleFrameData.VisibleDataHeight - frameData.IRDataHeight) / 2),
                            new Size(frameData.IRDataWidth, frameData.IRDataHeight));

                        pixelData = Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.SelectRegion(pixelData, rectangle);

                        VisibleFrameEventArgs newHandle = new VisibleFrameEventArgs()
                        {
                            PixelData = pixelData
                        };

                        OnRenderVisibleFrameReceived(newHandle);
                    }
                    #endregion
                }
                else
                {
                    // Nothing was rendered this pass, so the thread sleeps 1 ms to avoid a tight
                    // spin.
                    Thread.Sleep(1);
                }

                // This checks the count after every pass, so while it stays at 1 (no second frame
                // rendered yet) the event is raised on each pass.
                if (_processedFrames == 1)
                {
                    OnFirstFrameLoaded();
                }
            }
        }

        /// <summary>
        /// Handles one queued frame synchronously while a user stop drains the backlog. It differs
        /// from the main loop: it writes visible bytes without YUV conversion and rebuilds the
        /// image only on a marker or range change.
        /// </summary>
        private void ProcessFrame()
        {
            IRDataFrame_Streaming frameData = null;
            VisibleDataFrame_Streaming visibleFrameData = null;
            this._queuedUpFrames.TryDequeue(out frameData);
            bool vlFrame = this._queuedUpFrames_Visible.TryDequeue(out visibleFrameData);

            // The IR queue was empty. A visible frame dequeued above is discarded, so visible
            // frames can be lost while the backlog drains.
            if (frameData == null)
            {
                return;
            }
            #region Fill The Color Frame

            //Image source storage need to be first processed 
            if ((this._markersChanged || this._rangeChanged))
            {
                this._sourceData = this.CreateOnlineSourceData(frameData);
                var data = this.getCalibrationData(frameData.IrHeader);
                _sourceData["CalibrationData.gpbenc"] = data;//Add Updated Calibration Range through Calibration Data

                _irImg = (Selmetra.Thermography.IRAccess.OAImageImplementation.StreamingDataSource_Image)OAImageImplementation.StreamingDataSource_Image.Load
                (ImageTypes.Image2, string.Empty, 0, this._sourceData);

                _frameStorage =
                this._irImg.ImageEnergySource as OAImageImplementation.ImageEnergySource_Streaming_Realtime;
                _temperatureSource =
                this._irImg.ImageTemperatureSource as OAImageImplementation.ImageTemperatureSource_Gemini;
                _palette = this._irImg.Palette;
                _colorEngine =
                OAImageImplementation.ColorEngine_Implementation.New(this._frameStorage,
                    this._temperatureSource, this._palette, ref this._sourceData);

                _rangeChanged = _markersChanged = false;
            }


            if (this._frameStorage != null)
            {
                this._frameStorage.AddFrame(frameData);
            }

            #endregion

            #region Fill Recording Frame

            // frameData is known to be non-null here because of the early return.
            if (this._videoRecorder != null && this._videoRecorder.IsRecording && this._videoRecorder.MovieStartTime <= frameData.FrameReceivedTime)
            {
                if (this._startRecordingTime == DateTime.MinValue)
                {
                    // The start time comes only from the clock here, not from the recorder's movie
                    // start.
                    this._startRecordingTime = DateTime.Now;
                }
                #region Visible

                // Visible frames are converted and scaled the same way as in the main loop before
                // they are written.
                if (vlFrame)
                {
                    this._videoRecorder.WriteVLFrameOfData(visibleFrameData.FrameReceivedTime, Selmetra.Thermography.IRAccess.Utilities.PixelUtilities.YUVY422_to_ABGR32_Scaled_Img(visibleFrameData.PixelDataInBytes,
                        visibleFrameData.VisibleDataWidth, visibleFrameData.VisibleDataHeight, visibleFrameData._visibleHeader.irWidth,
                        visibleFrameData._visibleHeader.irHeight));
                }
                else if (this._temporaryVLData != null && this._engine.CurrentStreamMode == StreamMode.IrOnly)
                {
                    this._videoRecorder.WriteVLFrameOfData(frameData.FrameReceivedTime,
                        this._temporaryVLData);
                }
                #endregion

                #region IRFrame
                StreamingHeaderHandler.StreamingHeader header = frameData.IrHeader;
                byte[] pixelDataInBytes = frameData.PixelDataInBytes;
                // The header is serialized as the main loop does (its size first, then the
                // calibration range), the layout the movie reader splits the frame by.
                byte[] headerBytes;
                StreamingHeaderHandler.HeaderToByteArray(header, out headerBytes);

                // The record is the header bytes followed by the pixel bytes, the same layout the
                // main loop writes.
                byte[] buffer = new byte[headerBytes.Length + pixelDataInBytes.Length];
                Buffer.BlockCopy(headerBytes, 0, buffer, 0, headerBytes.Length);
                Buffer.BlockCopy(pixelDataInBytes, 0, buffer, headerBytes.Length, pixelDataInBytes.Length);

                this._videoRecorder.WriteIRFrameOfData(frameData.FrameReceivedTime, buffer);
                #endregion
            }

            #endregion
        }

        public override int GetFrameCount()
        {
            // Frames rendered since the listener was last stopped, not frames received.
            return _processedFrames;
        }

        /// <summary>
        /// Gets the number of frames queued up in the stream thread
        /// </summary>
        /// <returns>The number of frames queued up in the stream thread</returns>
        public int GetQCount()
        {
            // IR frames received but not yet taken by the processing thread.
            return _queuedUpFrames.Count;
        }

        public override int TotalDroppedFrames()
        {
            return _droppedFramesCount;
        }

        public int FrameQ()
        {
            // Rendered frames not yet taken by GetLastFrame or trimmed by the cleaning thread.
            return _frameQueue.Count;
        }

        public override FrameEventArgs GetLastFrame()
        {
            // Blocks the caller in a busy loop until a rendered frame exists.
            while (_frameQueue.IsEmpty)
            {
                //keep looping until we get frames in the queue
            }
            FrameEventArgs dequeuedFrame;
            while (!_frameQueue.TryDequeue(out dequeuedFrame)) ;
            return dequeuedFrame;
        }
        #endregion

        public Dictionary<string, object> CreateOnlineSourceData(IRDataFrame_Streaming sampleFrame)
        {
            // Builds the dictionary layout the image loader reads. Top-level keys are camera info,
            // calibration data, "Images" (with "Main" holding IR and visible info) and "Markers"
            // (with empty "Standard" and "UserDefined" maps). Builders that fail store null under
            // their key.
            Dictionary<string, object> sourceData = new Dictionary<string, object>();
            #region Get Meta Data from Streaming Frame
            THERMAL_IMAGER_INFO_DATA_GPB cameraInformation = getCameraInformation(sampleFrame.IrHeader);
            THERMAL_IMAGE_INFO_DATA_VGPB imageInformation = getImageInformation(sampleFrame.IrHeader);
            CALIBRATION_DATA_VGPB calibrationData = getCalibrationData(sampleFrame.IrHeader);
            Dictionary<string, Dictionary<string, string>> definitions = new Dictionary<string, Dictionary<string, string>>();
            // The definitions map is empty, so fusion merge is never reported as supported here
            // and the visible window keeps unit scale.
            VL_IMAGE_METADATA_VGPB vlImageMetaData = getImageMetadata(sampleFrame.IrHeader, definitions);
            Dictionary<string, object> standardMarkerDetailsDataDictionary = new Dictionary<string, object>();
            Dictionary<string, object> userDefinedMarkerDetailsDataDictionary = new Dictionary<string, object>();
            #endregion

            #region Create the Source Data
            sourceData.Add("CameraInfo.gpbenc", cameraInformation);
            sourceData.Add("CalibrationData.gpbenc", calibrationData);

            /*Image and Image Info*/
            Dictionary<string, object> imageInfoDictionary = new Dictionary<string, object>();
            imageInfoDictionary.Add("IRImageInfo.gpbenc", imageInformation);

            imageInfoDictionary.Add("VLImageInfo.gpbenc", vlImageMetaData);

            Dictionary<string, object> mainDictionary = new Dictionary<string, object>();
            mainDictionary.Add("Main", imageInfoDictionary);

            sourceData.Add("Images", mainDictionary);

            /*Markers*/
            Dictionary<string, object> markersDataDictionary = new Dictionary<string, object>();
            markersDataDictionary.Add("Standard", standardMarkerDetailsDataDictionary);
            markersDataDictionary.Add("UserDefined", userDefinedMarkerDetailsDataDictionary);
            sourceData.Add("Markers", markersDataDictionary);
            #endregion

            return sourceData;
        }
        /*Cache Data*/
        public CALIBRATION_DATA_VGPB getCalibrationData(StreamingHeaderHandler.StreamingHeader irHeader)
        {
            try
            {
                // Stamps today's date with run 1 and wraps the header's single range info. Any
                // exception, for example if calRangesInfo is null, makes this return null.
                CALIBRATION_DATA_VGPB calibrationData = new CALIBRATION_DATA_VGPB()
                {
                    cameraCalibrationDate = new CALIBRATION_DATE()
                };
                calibrationData.cameraCalibrationDate.calibrationYear4Digits = DateTime.Now.Year;
                calibrationData.cameraCalibrationDate.calibrationMonth = DateTime.Now.Month;
                calibrationData.cameraCalibrationDate.calibrationDay = DateTime.Now.Day;
                calibrationData.cameraCalibrationDate.calibrationRun = 1;

                calibrationData.calRangesInfo.Add(irHeader.calibrationRangeInfo);
                return calibrationData;

            }
            catch (Exception)
            {

            }
            return null;
        }

        private THERMAL_IMAGER_INFO_DATA_GPB getCameraInformation(StreamingHeaderHandler.StreamingHeader irHeader)
        {
            try
            {

                THERMAL_IMAGER_INFO_DATA_GPB cameraInformation = null;
                // The same header value fills the engine serial field and the second part of the
                // combined serial string.
                string irEngorLensSN = irHeader.LensSerialNumber;

                cameraInformation = new THERMAL_IMAGER_INFO_DATA_GPB()
                {
                    companyName32Chars = "Selmetra",
                    irEngineSerialNumber32Chars = irEngorLensSN,
                    cameraFamily = irHeader.CameraFamily,
                    cameraModelNumber = irHeader.modelNumber,
                    cameraCapabilityFlags = 0,
                };

                string cameraNameText = irHeader.CameraName;

                // The combined serial is the camera name, a comma and a space, then the header's
                // serial value.
                cameraInformation.cameraSerialNumber32Chars = cameraNameText + ", " + irEngorLensSN;
                cameraInformation.modelName32Chars = cameraNameText; 

                // The presentation size defaults to 960×720 and is replaced by the current range's
                // resolution when one exists.
                cameraInformation.endUserPresentationWidth = 960;
                cameraInformation.endUserPresentationHeight = 720;
                if (_engine.CurrentRangeInfo != null)
                {
                    cameraInformation.endUserPresentationWidth = _engine.CurrentRangeInfo.Resolution.Width;
                    cameraInformation.endUserPresentationHeight = _engine.CurrentRangeInfo.Resolution.Height;
                }
                cameraInformation.thermalImagerEndianness = ENCODING_ENDIANNESS.T_ENCODING_LITTLE_ENDIAN;
                cameraInformation.thermalImagerThumbnailWidth = 64;
                cameraInformation.thermalImagerThumbnailHeight = 64;
                cameraInformation.thermalImagerThumbnailFormat = THUMBNAIL_DATA_FORMAT.THUMBNAIL_DATA_FORMAT_JPEG;

                cameraInformation.irSensorHeight = irHeader.irHeight;
                cameraInformation.irSensorWidth = irHeader.irWidth;

                cameraInformation.minimumCenterBoxWidth = 10;
                cameraInformation.minimumCenterBoxHeight = 10;

                // The largest center box is three quarters of the sensor, with integer division
                // done first. Example: a width of 320 gives 80×3 = 240, while 241 gives 60×3 =
                // 180.
                cameraInformation.maximumCenterBoxWidth = (cameraInformation.irSensorWidth / 4) * 3;
                cameraInformation.maximumCenterBoxHeight = (cameraInformation.irSensorHeight / 4) * 3;

                cameraInformation.centerPointPixelIndex = -1;// Not Used;
                cameraInformation.numCenterPointPixels = -1; // Not Used;

                // Every calibration date field is set to -1 here, unlike getCalibrationData, which
                // stamps today.
                cameraInformation.cameraCalibrationDate = new CALIBRATION_DATE()
                {
                    calibrationYear4Digits = -1,
                    calibrationMonth = -1,
                    calibrationDay = -1,
                    calibrationRun = -1
                };

                cameraInformation.softwareVersion = new VERSION_DATA_VGPB()
                {
                    versionMajor = 1,
                    versionMid = 0,
                    versionMin = 0
                };

                cameraInformation.vlSensorHeight = 480;
                cameraInformation.vlSensorWidth = 640;


                return cameraInformation;
            }
            catch
            {

            }
            return null;
        }

        private THERMAL_IMAGE_INFO_DATA_VGPB getImageInformation(StreamingHeaderHandler.StreamingHeader irHeader, bool onSaveRecording = false)
        {
            try
            {

                // Describes the IR image from the header. Kelvin readings are turned into Celsius
                // by subtracting 273.15, so an ambient of 293.15 K is stored as 20 °C. The scale
                // factor is 100.
                THERMAL_IMAGE_INFO_DATA_VGPB imageInformation = new THERMAL_IMAGE_INFO_DATA_VGPB()
                {
                    frameIndex = 0,
                    calRangeIndex = 0,
                    imageDateTime = irHeader.Timestamp,

                    irDataWidth = irHeader.irWidth,
                    irDataHeight = irHeader.irHeight,
                    numHeaderRows = 0,
                    numFooterRows = 0,
                    irDataFormat = IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_FIXEDPOINTTEMPERATURE,
                    irScaleFactor = 100,

                    capturedEmissivity = irHeader.emissivity,
                    capturedBackgroundTempC = irHeader.ambTemp - (float)273.15, /*Kelvin to C*/
                    capturedTransmissionFactor = irHeader.tauP
                };

                imageInformation.basicPresentationFlags = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB();
                imageInformation.basicPresentationFlags.presentationTempUnits = TEMP_UNIT.CELSIUS;
                imageInformation.basicPresentationFlags.showRadiometricAnnotations = true;
                imageInformation.basicPresentationFlags.irAlphaLevel = 255;
                imageInformation.basicPresentationFlags.pipMode = 0;

                // Palette defaults: 256 entries, auto scaling, no saturation colors and linear
                // contrast. The scheme and range are filled in from the header below.
                imageInformation.irPaletteSetup = new IR_PALETTE_DATA_VGPB();
                imageInformation.irPaletteSetup.paletteSize = 256;
                imageInformation.irPaletteSetup.paletteScaleMode = PaletteScaleMode.PSM_AUTO;
                imageInformation.irPaletteSetup.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_OFF;
                imageInformation.irPaletteSetup.ultraContrastMode = PaletteModeType.LINEAR;

                // The low bound is level minus half the span, and the high bound is level plus
                // half the span. For example, level 300 K and span 20 give 290 K (16.85 °C) and
                // 310 K (36.85 °C).
                double lowLevel = irHeader.level - irHeader.span / 2f;
                double hiLevel = irHeader.level + irHeader.span / 2f;

                if (lowLevel != double.NaN)
                {
                    imageInformation.irPaletteSetup.paletteRangeMinTempC = (float)lowLevel - 273.15f; /*Kelvin to C*/
                }
                else
                {
                    imageInformation.irPaletteSetup.paletteRangeMinTempC = 0;
                }

                if (hiLevel != double.NaN)
                {
                    imageInformation.irPaletteSetup.paletteRangeMaxTempC = (float)hiLevel - 273.15f; /*Kelvin to C*/
                }
                else
                {
                    imageInformation.irPaletteSetup.paletteRangeMaxTempC = 0;
                }

                PaletteSchemes scheme = PaletteSchemes.PALSCHEME_GRAYSCALE;
                // Maps the header's palette byte to a scheme; any unlisted value gets the same
                // scheme as the rainbow case. Only the white-clip color case also turns on
                // red-blue saturation.
                switch (irHeader.palette)
                {
                    case (byte)StreamingHeaderHandler.PaletteType.eRainbow:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_VVARIO;//VARIO
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eGrayscale:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_VBW;//BW
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eIronBow:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_VIRON;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eColor:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_BLRED;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eColor_with_White_Clip_Left:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_VBW;//BWRB
                        //Set Saturation 
                        imageInformation.irPaletteSetup.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_REDBLUE;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eRainbow_with_White_Clip_Left:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_RAINBOW;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eRainbow_with_Black_Clip_Left:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_STUF10;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eGrayscale_with_Iron_Clip_Both:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_BKRED;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eIronBow_with_Black_Clip_Left:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_FIRE;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eMenthol:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_MENTHOL;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eSepia:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_SEPIA;
                        break;
                    case (byte)StreamingHeaderHandler.PaletteType.eInverted_Rainbow:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_SWVARIO;
                        break;
                    default:
                        scheme = PaletteSchemes.PALSCHEME_PHANTOM_VVARIO;
                        break;
                }
                imageInformation.irPaletteSetup.paletteScheme = scheme;
                // For attachments written when a recording closes, the user's selected palette
                // replaces the one mapped from the header.
                if (onSaveRecording == true)
                {
                    imageInformation.irPaletteSetup.paletteScheme = this.Palette.PaletteScheme;
                }

                imageInformation.irPaletteSetup.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;
                imageInformation.irPaletteSetup.tempAlarmRangeMinTempC = 0;
                imageInformation.irPaletteSetup.tempAlarmRangeMaxTempC = 0;

                if (irHeader.objDistance != float.NaN)
                {
                    // The distance is multiplied by 1000 into millimeters, so 2.5 becomes 2500.
                    imageInformation.distanceReading = new DISTANCE_READING()
                    {
                        distanceInMillimeters = (float)(1000 * irHeader.objDistance) /*convert to millimeters*/
                    };
                }

                /* Humidity Adjustments are obsolete*/
                if (imageInformation.humidityAdjustment == null && imageInformation.humidityAdjustment == null)
                {
                    imageInformation.humidityAdjustment = new HUMIDITY_ADJUSTMENT()
                    {
                        humidityAdjustment = 0
                    };
                }
                // The path temperature is taken from Kelvin to Celsius like the other header
                // temperatures.
                imageInformation.airTemperatureAdjustment = new AIR_TEMPERATURE_ADJUSTMENT()
                {
                    airTemperatureAdjustment = irHeader.pathTemp - (float)273.15 /* convert to celsius*/
                };

                return imageInformation;
            }
            catch
            {
            }
            return null;
        }

        private VL_IMAGE_METADATA_VGPB getImageMetadata(StreamingHeaderHandler.StreamingHeader irHeader, Dictionary<string, Dictionary<string, string>> definitions)
        {
            try
            {
                double IrScaleX = 1;
                double IrScaleY = 1;
                double BmpScaleX = 1;
                double BmpScaleY = 1;
                double irOffsetX = 0;
                double irOffsetY = 0;
                double BmpOffsetX = 0;
                double BmpOffsetY = 0;

                // Scale and offset values stay at 1 and 0 unless the definitions enable and
                // activate merging.
                if (IsFusionMergeSupported(definitions) == true)
                {
                    GetScalingParams(definitions, out IrScaleX, out IrScaleY, out BmpScaleX, out BmpScaleY, out irOffsetX, out irOffsetY, out BmpOffsetX, out BmpOffsetY);
                }

                VL_IMAGE_METADATA_VGPB vlImageMetaData = new VL_IMAGE_METADATA_VGPB();

                // The full-screen window is the visible size times the bitmap scale, truncated.
                // Example: 640×480 at scale 0.5 gives 320×240; at the default scale it equals the
                // visible size.
                int width = (int)(irHeader.visWidth * BmpScaleX);
                int height = (int)(irHeader.visHeight * BmpScaleY);

                vlImageMetaData.vlDataWidth = irHeader.visWidth;
                vlImageMetaData.vlDataHeight = irHeader.visHeight;
                vlImageMetaData.fovImageWidth = irHeader.irWidth;
                vlImageMetaData.fovImageHeight = irHeader.irHeight;
                vlImageMetaData.fovDataRequired = 1;
                vlImageMetaData.fovDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
                vlImageMetaData.vlDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
                vlImageMetaData.vlOrientation = DATA_ORIENT.DATA_ORIENT_NO_CHANGE;

                // Every PIP field is set to -1, while the full-screen window starts at 0,0.
                vlImageMetaData.pipModeAreaWidth = (-1);
                vlImageMetaData.pipModeAreaHeight = (-1);
                vlImageMetaData.pipModeFOVWindowX = (-1);
                vlImageMetaData.pipModeFOVWindowY = (-1);
                vlImageMetaData.pipModeFOVWindowWidth = (-1);
                vlImageMetaData.pipModeFOVWindowHeight = (-1);

                vlImageMetaData.fsModeFOVWindowX = 0;
                vlImageMetaData.fsModeFOVWindowY = 0;
                vlImageMetaData.fsModeFOVWindowWidth = width;
                vlImageMetaData.fsModeFOVWindowHeight = height;

                return vlImageMetaData;
            }
            catch
            {

            }
            return null;
        }

        private bool IsFusionMergeSupported(Dictionary<string, Dictionary<string, string>> definitions)
        {
            // True only when the "[Merge]" section has both "Enable" and "Activ" values that
            // bool.TryParse reads as true, ignoring case. A missing key leaves null, which parses
            // as false.
            bool isMergeSupported = false;

            Dictionary<string, string> mergeProperties = null;
            if (definitions.TryGetValue("[Merge]", out mergeProperties))
            {
                if (mergeProperties != null)
                {
                    string enable = string.Empty;
                    string active = string.Empty;

                    mergeProperties.TryGetValue("Enable", out enable);
                    mergeProperties.TryGetValue("Activ", out active);

                    bool isEnabled = false;
                    bool isActive = false;

                    bool.TryParse(enable, out isEnabled);
                    bool.TryParse(active, out isActive);

                    if (isEnabled && isActive)
                    {
                        isMergeSupported = true;
                    }
                }
            }
            return isMergeSupported;
        }

        private bool GetScalingParams(Dictionary<string, Dictionary<string, string>> definitions, out double irScaleX, out double irScaleY, out double BMPScaleX, out double BMPScaleY, out double irOffsetX, out double irOffsetY, out double BMPOffsetX, out double BMPOffsetY)
        {
            // Each key present in "[Merge]" overrides its default of 1 or 0. double.Parse uses the
            // current culture and throws on text it cannot read, which makes getImageMetadata
            // return null. The return value is true in every case.
            bool isMergeSupported = true;
            Dictionary<string, string> mergeProperties = null;

            irScaleX = 1;
            irScaleY = 1;
            BMPScaleX = 1;
            BMPScaleY = 1;
            irOffsetX = 0;
            irOffsetY = 0;
            BMPOffsetX = 0;
            BMPOffsetY = 0;

            if (definitions.TryGetValue("[Merge]", out mergeProperties))
            {
                if (mergeProperties != null)
                {
                    string propertyValueAsString = string.Empty;
                    if (mergeProperties.TryGetValue("IR_Scale_X", out propertyValueAsString))
                    {
                        irScaleX = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("IR_Scale_Y", out propertyValueAsString))
                    {
                        irScaleY = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("BMP_Scale_X", out propertyValueAsString))
                    {
                        BMPScaleX = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("BMP_Scale_Y", out propertyValueAsString))
                    {
                        BMPScaleY = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("IR_Offset_X", out propertyValueAsString))
                    {
                        irOffsetX = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("IR_Offset_Y", out propertyValueAsString))
                    {
                        irOffsetY = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("BMP_Offset_X", out propertyValueAsString))
                    {
                        BMPOffsetX = double.Parse(propertyValueAsString);
                    }

                    if (mergeProperties.TryGetValue("BMP_Offset_Y", out propertyValueAsString))
                    {
                        BMPOffsetY = double.Parse(propertyValueAsString);
                    }
                }
            }

            return isMergeSupported;
        }

        private float[] GetCachedEnergyToTempTable(ushort crcValue, out int minEnergyValue, out int maxEnergyValue)
        {
            // A CRC different from the cached one clears the table and resets both bounds to -1.
            if (crcValue != _crcValue)
            {
                _energyToTempTable = null;
                _minEnergyValue = -1;
                _maxEnergyValue = -1;
            }

            float[] energyToTempTable = _energyToTempTable;
            // On a miss, the new CRC is recorded and the caller receives a null table with bounds
            // of -1.
            if (energyToTempTable == null)
            {
                _crcValue = crcValue;
            }

            minEnergyValue = _minEnergyValue;
            maxEnergyValue = _maxEnergyValue;
            return energyToTempTable;
        }

        private string GetNextSaveFilename()
        {
            try
            {
                // If the save folder cannot be created, this returns an empty name.
                Directory.CreateDirectory(_recordingSettings.SaveLocation);
            }
            catch
            {
                return string.Empty;
            }

            int i = 1;
            string fileName = string.Empty;
            // Tries prefix_0001, prefix_0002 and so on until no file in the folder starts with the
            // name. The prefix match also catches continuous files: with "Rec_0001_001.is3"
            // present, "Rec_0001" is skipped and "Rec_0002" is returned.
            do
            {
                fileName = _recordingSettings.FilePrefix + "_" + i.ToString("0000");
                i++;
            }
            while (Directory.GetFiles(_recordingSettings.SaveLocation, fileName + "*").Count() > 0);
            return fileName;
        }
        private string GetNextContinuousFileName()
        {
            // The base name is chosen once per continuous run and reused for every file in it.
            if (string.IsNullOrEmpty(_continousRecordingFile))
            {
                _continousRecordingFile = GetNextSaveFilename();
            }

            // The index is incremented before use, so the first file of a run is base_001, then
            // base_002; a user stop resets it to 0.
            return _continousRecordingFile + "_" + (++_continuousRecordingIndex).ToString("000");
        }

        private byte[] GetAttachmentsData()
        {
            byte[] serializedData = null;

            // Null when no IR frame has arrived yet. Otherwise the metadata comes from the latest
            // frame's header with the user's palette, serialized with protobuf-net.
            if (_savedIRFrame != null)
            {
                ATTACHMENT_DATA_VGPB attachment = new ATTACHMENT_DATA_VGPB();
                attachment.cameraInfo = this.getCameraInformation(_savedIRFrame.IrHeader);
                attachment.imageInfo = this.getImageInformation(_savedIRFrame.IrHeader, true);
                attachment.calibrationData = this.getCalibrationData(_savedIRFrame.IrHeader);
                Dictionary<string, Dictionary<string, string>> definitions = new Dictionary<string, Dictionary<string, string>>();
                attachment.vlImageMetadata = this.getImageMetadata(_savedIRFrame.IrHeader, definitions);

                using (MemoryStream ms = new MemoryStream())
                {
                    ProtoBuf.Serializer.NonGeneric.Serialize(ms, attachment);
                    serializedData = ms.ToArray();
                }
            }

            return serializedData;
        }

        #region Helper USER_DEFINED_MARKER Functions
        MARKER_COMMON_CHARACTERISTICS CreateMarkerCharacteristics()
        {
            // Each marker gets a fresh GUID string as its unique ID, is enabled, uses the image's
            // EBT values and has an empty name.
            return new MARKER_COMMON_CHARACTERISTICS
            {
                uniqueIDString = Guid.NewGuid().ToString(),
                useImageEBT = true,
                markerEnabledFlag = true,
                markerName = ""
            };
        }
        USER_DEFINED_MARKER_WRAPPER CreateMarkerPoint()
        {
            // Each marker wrapper sets one shape member and gives it zeroed point structures where
            // that shape has corner or end points.
            USER_DEFINED_MARKER_WRAPPER markerWrapper = new USER_DEFINED_MARKER_WRAPPER();
            markerWrapper.markerPoint = new USER_DEFINED_MARKER_POINT();
            markerWrapper.markerPoint.markerPixelIndex = new PointStructure();
            markerWrapper.markerPoint.characteristics = CreateMarkerCharacteristics();
            return markerWrapper;
        }
        USER_DEFINED_MARKER_WRAPPER CreateMarkerRectangle()
        {
            USER_DEFINED_MARKER_WRAPPER markerWrapper = new USER_DEFINED_MARKER_WRAPPER();
            markerWrapper.markerRectangle = new USER_DEFINED_MARKER_RECTANGLE();
            markerWrapper.markerRectangle.markerPixelIndexUL = new PointStructure();
            markerWrapper.markerRectangle.markerPixelIndexLR = new PointStructure();

            markerWrapper.markerRectangle.characteristics = CreateMarkerCharacteristics();
            return markerWrapper;
        }
        USER_DEFINED_MARKER_WRAPPER CreateMarkerEllipse()
        {
            USER_DEFINED_MARKER_WRAPPER markerWrapper = new USER_DEFINED_MARKER_WRAPPER();
            markerWrapper.markerEllipse = new USER_DEFINED_MARKER_POINT_ELLIPSE();
            markerWrapper.markerEllipse.markerPixelIndexUL = new PointStructure();
            markerWrapper.markerEllipse.markerPixelIndexLR = new PointStructure();
            markerWrapper.markerEllipse.characteristics = CreateMarkerCharacteristics();
            return markerWrapper;
        }
        USER_DEFINED_MARKER_WRAPPER CreateMarkerLine()
        {
            USER_DEFINED_MARKER_WRAPPER markerWrapper = new USER_DEFINED_MARKER_WRAPPER();
            markerWrapper.markerLine = new USER_DEFINED_MARKER_POINT_LINE();
            markerWrapper.markerLine.markerPixelIndexStart = new PointStructure();
            markerWrapper.markerLine.markerPixelIndexFinish = new PointStructure();
            markerWrapper.markerLine.characteristics = CreateMarkerCharacteristics();
            return markerWrapper;
        }
        USER_DEFINED_MARKER_WRAPPER CreateMarkerPolygon()
        {
            USER_DEFINED_MARKER_WRAPPER markerWrapper = new USER_DEFINED_MARKER_WRAPPER();
            // Polygon markers are created with characteristics only and no point list.
            markerWrapper.markerPolygon = new USER_DEFINED_MARKER_POINT_POLYGON();
            markerWrapper.markerPolygon.characteristics = CreateMarkerCharacteristics();
            return markerWrapper;
        }
        #endregion

        private void SetMarkerColor(MARKER_COMMON_CHARACTERISTICS characteristics, string colorName)
        {
            int zero = 0;
            // The color name is stored as one item of a config object whose serialized form
            // becomes the marker's presentation settings.
            OAImageImplementation.ConfigData_Implementation presentationSettings = OAImageImplementation.ConfigData_Implementation.New(string.Empty);
            presentationSettings.AddConfigItem("MarkerColor", colorName, ref zero);
            characteristics.presentationSettingsXML = presentationSettings.GetSerializedState();
        }

        private bool MovieSizeLimitExceeded(long bytesAlreadyWritten)
        {
            // The comparison is strict, so exactly the limit is still allowed.
            if (bytesAlreadyWritten > StreamingImageSource.MAXIMUM_IS3_RECORDING_FILESIZE)
            {
                return true;
            }
            return false;
        }

        private double AdjustKelvinTemperature(double kelvinTemp)
        {
            // Whole-number Kelvin values get 0.15 added, for example 273 becomes 273.15, while
            // 273.5 is returned unchanged.
            if(kelvinTemp % 1 == 0)
            {
                kelvinTemp += 0.15;
            }
            return kelvinTemp;
        }
        public void StartRecording(RecordingSettings recordingSettings)
        {
            // Clears any pending stop request and replaces the settings that the processing
            // thread, file naming and OnStopRecording read.
            _shouldStop = false;
            _recordingSettings = recordingSettings;

            // The visible size is fixed at 640×480. The IR size falls back to 640×480 when the
            // current range cannot be read.
            int vlWidth = 640;
            int vlHeight = 480;

            int irWidth = 640;
            int irHeight = 480;

            if (_engine != null)
            {
                try
                {
                    irWidth = _engine.CurrentRangeInfo.Resolution.Width;
                    irHeight = _engine.CurrentRangeInfo.Resolution.Height;
                }
                catch
                {

                }
            }

            // The recorder is created on the first call and reused afterwards, so its IR size is
            // the one in effect at that first call.
            if (this._videoRecorder == null)
            {
                this._videoRecorder = new Selmetra.Thermography.IRAccess.Utilities.VideoRecorder(
                    true, /*export IR Frames*/
                    true, /*export VL frames*/
                    false, /*export VOC*/
                    true, /* export attachments*/
                    vlWidth, /*vl width*/
                    vlHeight, /*vl height*/
                    irWidth, /*ir width*/
                    irHeight, /* ir height*/
                    1, /*Modulo*/
                    0d, /*frame rate per modulo*/
                    16,  /*ir bpp*/
                    0,  /*vl bpp*/
                    Selmetra.Thermography.IRAccess.Utilities.CompressionScheme.None /*None compression*/);
            }
            // Nothing opens while a file is still recording, though the settings above were
            // already replaced.
            if (!this._videoRecorder.IsRecording)
            {
                // Continuous recording picks base_NNN names; otherwise the next free prefix_NNNN
                // name is used, and ".is3" is appended.
                string filename = (_recordingSettings.RecordContinuously == true) ? GetNextContinuousFileName() : GetNextSaveFilename();
                string fullFilename = Path.Combine(_recordingSettings.SaveLocation, filename + ".is3");
                if (this._temporaryVLData == null)
                {
                    this.SetTempVL();
                }
                _videoRecordingFileName = fullFilename;

                //Start from last available date time. Otherwise, the player will recognize the time as non-continuous.
                if (_lastFrameDateTime != DateTime.MinValue && _recordingSettings.RecordContinuously == true)
                {
                    // Continuing from the last frame's time keeps the timeline unbroken across
                    // files of one continuous run.
                    this._videoRecorder.StartRecording(fullFilename, _lastFrameDateTime);
                }
                else
                {
                    this._videoRecorder.StartRecording(fullFilename, DateTime.Now);
                }
            }
        }

        public void StopRecording()
        {
            // Only sets the flag. The file is closed on the processing thread when the next
            // recorded frame is handled, so while no frames arrive it stays open.
            _shouldStop = true;
        }

        private void StopRecording(bool isStoppedByUser)
        {
            // Stops the recorder, writes attachments built from the latest IR frame, closes the
            // file and clears the start time so IsRecording turns false.
            if (this._videoRecorder != null && this._videoRecorder.IsRecording)
            {
                this._videoRecorder.StopRecording(DateTime.Now);

                byte[] attatchments = GetAttachmentsData();
                this._videoRecorder.WriteAttachmentsData(attatchments);

                this._videoRecorder.CloseMatroskaFile();
                this._startRecordingTime = DateTime.MinValue;

                //Close batch recording
                if (isStoppedByUser)
                {
                    this._continuousRecordingIndex = 0;
                    this._continousRecordingFile = null;
                }
                
                // An automatic stop in continuous mode opens the next file at once with the same
                // settings.
                if(isStoppedByUser == false && _recordingSettings.RecordContinuously == true)
                {
                    //Initiate Recording Again
                    this.StartRecording(_recordingSettings);
                }
            }
        }

        /// <summary>
        /// Dispose streaming image source
        /// </summary>
        public override void Dispose()
        {
            //Dispose of listener
            _disposed = true;
            if (_engine != null)
            {
                _engine.IRImageReceived -= _listener_IRImageReceived;
                _engine.VisibleImageReceived -= _listener_VisibleImageReceived;
                _engine.Close();
            }

            if (_frameStorage != null)
            {
                _frameStorage.Dispose();
                _frameStorage = null;
            }

            //Dispose of frame queue
            while (!_frameQueue.IsEmpty)
            {
                FrameEventArgs frame = null;
                _frameQueue.TryDequeue(out frame);
                frame = null;
            }
            // Setting the field to null is what ends the cleaning thread's loop.
            _frameQueue = null;
            while (!_queuedUpFrames.IsEmpty)
            {
                IRDataFrame_Streaming frame = null;
                _queuedUpFrames.TryDequeue(out frame);
                frame = null;
            }
            // Frame buffers are released after the IR queue is emptied; the visible buffers are
            // handled the same way below.
            IRDataFrame_Streaming.FreeAllocatedMemory();
            while (!_queuedUpFrames_Visible.IsEmpty)
            {
                VisibleDataFrame_Streaming frame = null;
                _queuedUpFrames_Visible.TryDequeue(out frame);
                frame = null;
            }
            VisibleDataFrame_Streaming.FreeAllocatedMemory();

            if (this._videoRecorder != null)
            {
                // A recording still open at disposal is stopped and closed without attachments,
                // and its file is then removed.
                if (this._videoRecorder.IsRecording)
                {
                    this._videoRecorder.StopRecording(DateTime.Now);
                    this._videoRecorder.CloseMatroskaFile();
                    this._startRecordingTime = DateTime.MinValue;

                    if (!String.IsNullOrEmpty(this._videoRecordingFileName))
                    {
                        if (File.Exists(_videoRecordingFileName))
                        {
                            System.IO.File.Delete(_videoRecordingFileName);//Delete the file. not needed
                        }
                    }
                }
                this._videoRecorder = null;
            }

            if (this._temperatureSource != null)
            {
                this._temperatureSource = null;
            }

            if (_savedIRFrame != null)
            {
                this._savedIRFrame = null;
            }
            if (_savedVisibleFrame != null)
            {
                this._savedVisibleFrame = null;
            }

            // Forces a generation-0 collection. GetTotalMemory(true) then waits for a further
            // collection before returning, so the released frame memory is reclaimed promptly.
            GC.Collect(0, GCCollectionMode.Forced);
            GC.GetTotalMemory(true);
        }
    }
}
