/*
 * Turns the camera engine's live stream into rendered frames and recordings. A listener thread
 * fills two queues with IR and visible frames. A processing thread drains them in batches,
 * rebuilds the image, temperature and color sources after range or marker changes, stores and
 * optionally records each IR frame, and renders the batch's last frame into a FrameEventArgs that
 * is both raised and queued. A third thread trims that queue, which GetLastFrame reads. A range
 * change stops the listener, switches the engine range on a worker and restarts the threads on the
 * caller's synchronization context. StopRecording only sets a flag, and the processing thread
 * closes the file.
 */
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using static Selmetra.Thermography.IRAccess.Phantom.PhantomWrapper;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// The processing thread reads the settings inherited from IrImageSource (Palette, Saturation,
    /// TempUnit, IsAutoScale, LowRange, HighRange, the alarm values) on every rendered frame. A
    /// change to them therefore shows on the next rendered frame without rebuilding any source.
    /// </summary>
    public class PhantomImageSource : IrImageSource
    {
        /// <summary>
        /// Byte ceiling checked by MovieSizeLimitExceeded; a count exactly equal to it still counts
        /// as within the limit.
        /// </summary>
        private const long MAXIMUM_IS3_RECORDING_FILESIZE = 3000000000;

        private readonly PhantomCamera_Interface _engine;
        /// <summary>
        /// Display label of the selected range in the current TempUnit, as produced by
        /// GetDisplayLabel; Calibrate finds the engine range by comparing labels against this text.
        /// </summary>
        private string _calibrationRange;
        private bool _isCalibrated;
        /// <summary>
        /// Local copies of the engine's correction values. The setters update them only after their
        /// background task gets a value back from EBT, so a read right after a set can still return
        /// the old value.
        /// </summary>
        private double _emissivity;
        private double _backgroundTemp;
        /// <summary>
        /// Held as a whole percentage, while EBT works with a coefficient from 0 to 1.
        /// </summary>
        private int _transmission;
        /// <summary>
        /// MinValue means no frame of the current recording has been written yet; IsRecording and
        /// the auto-stop timer both depend on this sentinel.
        /// </summary>
        private DateTime _startRecordingTime = DateTime.MinValue;
        /// <summary>
        /// Time of the last IR frame written before an automatic stop; the next continuous file
        /// starts at this time instead of now.
        /// </summary>
        private DateTime _lastFrameDateTime = DateTime.MinValue;
        /// <summary>
        /// Rendered frames since the listener last started; StopListener resets it to zero, and the
        /// first-frame event depends on it reading one.
        /// </summary>
        private int _processedFrames;
        /// <summary>
        /// -1 marks the cached energy bounds as not yet computed; they are filled together with the
        /// cached table.
        /// </summary>
        private int _minEnergyValue = -1;
        private int _maxEnergyValue = -1;

        private ILiveViewListener _listener;
        private Thread _listenerThread;
        private Thread _frameProcessingThread;
        private Thread _queueCleaningThread;
        /// <summary>
        /// Dictionary the current image source was loaded from; it is rebuilt together with the
        /// sources from an IR frame header.
        /// </summary>
        private Dictionary<string, object> _sourceData;
        private PhantomStreamingDataSource_Image _phantomImg;
        private ImageEnergySource_Phantom_Realtime _frameStorage;
        private ImageTemperatureSource_Phantom _temperatureSource;
        private ColorEngine_Implementation _colorEngine;
        private IRPalette _palette;
        private VideoRecorder _videoRecorder;
        /// <summary>
        /// Path of the open recording; Dispose deletes this file if a recording is still open when
        /// the source is disposed.
        /// </summary>
        private string _videoRecordingFileName;
        /// <summary>
        /// Placeholder visible bytes read at the first StartRecording and written whenever an IR
        /// frame is recorded without a visible frame.
        /// </summary>
        private byte[] _temporaryVLData;
        /// <summary>
        /// Most recent IR frame from the listener; it backs SavedIRDataFrame and the recording
        /// attachments.
        /// </summary>
        private IRDataFrame_Phantom _savedPhantomIRFrame;
        private VisibleDataFrame_Phantom _savedPhantomVisibleFrame;
        private RecordingSettings _recordingSettings;

        /// <summary>
        /// _frameQueue holds rendered output for GetLastFrame, while the other two hold raw frames
        /// from the listener waiting for the processing thread.
        /// </summary>
        private ConcurrentQueue<FrameEventArgs> _frameQueue;
        private ConcurrentQueue<IRDataFrame_Phantom> _queuedUpFrames;
        private ConcurrentQueue<VisibleDataFrame_Phantom> _queuedUpFrames_Visible;

        /// <summary>
        /// Cumulative count of rendered frames removed by the cleaning thread; nothing in this
        /// class resets it.
        /// </summary>
        private int _droppedFramesCount;
        /// <summary>
        /// CRC the cached energy-to-temperature table was built for; a different CRC invalidates
        /// the cache.
        /// </summary>
        private ushort _crcValue;
        private float[] _energyToTempTable;
        /// <summary>
        /// Set by range or marker changes and cleared once the processing code has rebuilt the
        /// sources from the next IR frame.
        /// </summary>
        private bool _rangeChanged;
        private bool _markersChanged;
        /// <summary>
        /// Set by the public StopRecording; the processing thread acts on it the next time it
        /// handles an IR frame while recording.
        /// </summary>
        private bool _shouldStop;

        /// <summary>
        /// Continuous recording state: the suffix counter and the base name shared by all files of
        /// one session.
        /// </summary>
        private int _continuousRecordingIndex;
        private string _continousRecordingFile;

        public event EventHandler StopRecordingEvent;
        /// <summary>
        /// Raised only for single recordings. In continuous mode no subscriber is told, even when
        /// the stop came from the user, because the same check covers both cases.
        /// </summary>
        protected virtual void OnStopRecording()
        {
            if (StopRecordingEvent != null && !_recordingSettings.RecordContinuously)
            {
                StopRecordingEvent(this, EventArgs.Empty);
            }
        }

        public event EventHandler CalibrationRangeChanged;
        /// <summary>
        /// The flag is set before subscribers are notified, so the processing thread rebuilds its
        /// sources from the next IR frame even if a handler throws.
        /// </summary>
        protected virtual void OnCalibrationRangeChanged()
        {
            _rangeChanged = true;

            if (CalibrationRangeChanged != null)
            {
                CalibrationRangeChanged(this, EventArgs.Empty);
            }
        }

        public override string CalibrationRange
        {
            get
            {
                return _calibrationRange;
            }

            set
            {
                // Only a different label runs Calibrate and raises the event. Calibrate looks the
                // label up among the engine ranges; when none matches, the engine keeps its range
                // while the label is still stored and the event still fires.
                if (_calibrationRange != value)
                {
                    _calibrationRange = value;
                    Calibrate();
                    OnCalibrationRangeChanged();
                }
            }
        }

        public override IEnumerable<string> CalibrationRanges
        {
            // Labels are formatted in the current TempUnit, the same form the CalibrationRange
            // setter compares against, so a value taken from this list selects that range.
            get { return _engine.RangeInfo.Select(x => x.GetDisplayLabel(TempUnit)); }
        }

        public override bool IsCalibrated
        {
            get
            {
                return _isCalibrated;
            }

            // PropertyChanged is raised only on a real change, so setting the same value twice
            // notifies once.
            set
            {
                if (_isCalibrated != value)
                {
                    _isCalibrated = value;
                    RaisePropertyChanged("IsCalibrated");
                }
            }
        }

        public bool IsRecording
        {
            // True from the first recorded frame until the file is closed, not from the
            // StartRecording call, because the processing thread sets _startRecordingTime when it
            // writes the first frame.
            get { return _startRecordingTime != DateTime.MinValue; }
        }

        public EmissivityBGTempTransmission EBT
        {
            get { return _engine.EBT; }
        }

        public Camera_RemoteControl_Interface RemoteControlInterface
        {
            get { return _engine.RemoteControlInterface; }
        }

        public IRImageRenderingInfo ImageRendering
        {
            get { return _engine.ImageRendering; }
        }

        public override double Emissivity
        {
            get { return _emissivity; }
            set
            {
                // The engine call runs on a thread-pool task. The stored value is whatever
                // EBT.SetEmissivity returns, which can differ from the requested one, while the
                // live image source, once built, receives the requested value.
                if (_emissivity != value)
                {
                    Task.Factory.StartNew(() =>
                    {
                        if (_phantomImg != null)
                            _phantomImg.SetEmissivity(value);
                        _emissivity = EBT.SetEmissivity(value);
                    });
                }
            }
        }

        public override double BackgroundTemp
        {
            get { return _backgroundTemp; }
            set
            {
                // The value is passed in the current TempUnit, and the returned value is rounded
                // to two decimals, e.g. 21.456 becomes 21.46.
                if (_backgroundTemp != value)
                {
                    Task.Factory.StartNew(() =>
                    {
                        if (_phantomImg != null)
                            _phantomImg.SetBackgroundTemp(value, TempUnit);
                        _backgroundTemp = Math.Round(EBT.SetBackgroundTemp(value, TempUnit), 2);
                    });
                }
            }
        }

        public override double Transmission
        {
            get { return _transmission; }
            set
            {
                // The percentage is scaled to a coefficient for both calls, e.g. 90 becomes 0.9,
                // and the returned coefficient is multiplied by 100 and truncated to an int.
                if (_transmission != value)
                {
                    Task.Factory.StartNew(() =>
                    {
                        if (_phantomImg != null)
                            _phantomImg.SetTransmissionCorrectionCoefficient((float)(value * .01));
                        _transmission = (int)(EBT.SetTransmissionCorrectionCoefficient((float)(value * .01)) * 100);
                    });
                }
            }
        }

        public override int AutoFocus
        {
            set
            {
                // IsCalibrated stays false while autofocus runs. The continuation sets it back on
                // the synchronization context captured here, so this setter must run on a thread
                // that has one, such as the UI thread, or
                // TaskScheduler.FromCurrentSynchronizationContext throws.
                IsCalibrated = false;
                Task.Factory.StartNew(() =>
                {
                    RemoteControlInterface.Autofocus(1);
                })
                .ContinueWith((t) => IsCalibrated = true, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        public bool NonLaserSharpAutoFocus
        {
            get { return true; }
        }

        public IRDataFrame_Phantom SavedPhantomIRFrame
        {
            // Built by IRDataFrame_Phantom.Clone from the last IR frame stored by the listener
            // handler; the same frame feeds the recording attachments.
            get { return IRDataFrame_Phantom.Clone(_savedPhantomIRFrame); }
        }

        public override IRDataFrame SavedIRDataFrame
        {
            get { return IRDataFrame_Phantom.Clone(_savedPhantomIRFrame); }
        }

        public override VisibleDataFrame SavedVisibleDataFrame
        {
            get { return VisibleDataFrame_Phantom.Clone(_savedPhantomVisibleFrame); }
        }

        /// <summary>
        /// Order matters here. The settings and SetCalibration's notifications run before
        /// PropertyChanged is subscribed, so none of them echo back into SetCalibration or the
        /// engine's blending level. StartListener runs last, once the current range and correction
        /// values are in place.
        /// </summary>
        public PhantomImageSource(PhantomCamera_Interface engine)
        {
            _engine = engine;

            Palettes = AllPalettes;
            // Single throws unless the palette list holds exactly one ironbow entry.
            Palette = Palettes.Single(p => p.PaletteScheme == PaletteSchemes.PALSCHEME_IRONBOW);
            Saturation = Saturations.First();

            AlarmColor = Colors.Red;
            // Blending starts from the engine's value; later changes flow the other way through
            // the PropertyChanged handler.
            BlendingLevel = _engine.ImageRendering.BlendingLevel;

            SetCalibration();

            PropertyChanged += PhantomImageSource_PropertyChanged;
            StartListener(engine);
        }

        /// <summary>
        /// A unit change re-reads every engine value and label in the new unit, and a blending
        /// change is pushed to the engine.
        /// </summary>
        void PhantomImageSource_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "TempUnit")
            {
                SetCalibration();
            }
            else if (e.PropertyName.CompareTo("BlendingLevel") == 0)
            {
                _engine.ImageRendering.BlendingLevel = BlendingLevel;
            }
        }

        private void _listener_IRImageReceived(object sender, int frameIndex, StreamingFrameType imageType, IRDataFrame frame)
        {
            // Frames of any other type are dropped. The kept frame becomes the saved frame and is
            // queued for the processing thread.
            if (!(frame is IRDataFrame_Phantom))
                return;

            _savedPhantomIRFrame = frame as IRDataFrame_Phantom;

            _queuedUpFrames.Enqueue(frame as IRDataFrame_Phantom);
        }

        private void _listener_VisibleImageReceived(object sender, int frameIndex, StreamingFrameType imageType, VisibleDataFrame frame)
        {
            // Works like the IR handler, but for the visible queue and saved visible frame.
            if (!(frame is VisibleDataFrame_Phantom))
                return;

            _savedPhantomVisibleFrame = frame as VisibleDataFrame_Phantom;

            _queuedUpFrames_Visible.Enqueue(frame as VisibleDataFrame_Phantom);
        }

        private void Markers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only flags the sources; the rebuild happens on the processing thread from the next
            // IR frame.
            _markersChanged = true;
        }

        /// <summary>
        /// Reads emissivity, transmission (coefficient times 100, e.g. 0.95 gives 95), background
        /// temperature and range label from the engine in the current unit, then announces each one
        /// and marks the source calibrated. Writing the fields instead of the setters keeps
        /// anything from being sent back to the engine.
        /// </summary>
        private void SetCalibration()
        {
            _emissivity = EBT.GetEmissivity();
            _transmission = (int)(EBT.GetTransmissionCorrectionCoefficient() * 100);
            _backgroundTemp = EBT.GetBackgroundTemp(TempUnit);
            _calibrationRange = _engine.CurrentRangeInfo.GetDisplayLabel(TempUnit);

            RaisePropertyChanged("CalibrationRange");
            RaisePropertyChanged("CalibrationRanges");
            RaisePropertyChanged("Emissivity");
            RaisePropertyChanged("BackgroundTemp");
            RaisePropertyChanged("Transmission");

            IsCalibrated = true;
        }

        private void Calibrate()
        {
            // StopListener runs on the caller's thread, the engine range switch runs on a worker,
            // and marker data is cleared and the listener restarted on the captured
            // synchronization context, which the caller must have. IsCalibrated stays false from
            // the stop until the restart completes.
            Phantom_CalibrationRangeInfo_Interface rangeInfo = _engine.RangeInfo.FirstOrDefault(x =>
            x.GetDisplayLabel(TempUnit) == _calibrationRange);

            if (rangeInfo != null)
            {
                IsCalibrated = false;
                StopListener();

                Task.Factory.StartNew(() =>
                {
                    _engine.CurrentRangeInfo = rangeInfo;
                }).ContinueWith((t) =>
                {
                    ClearMarkersGraphData();
                    // StartListener builds fresh queues and threads; the old processing thread
                    // leaves its loop once the old listener thread is no longer alive.
                    StartListener(_engine);
                    IsCalibrated = true;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Width and Height follow the current range's resolution. Each queue is replaced with a
        /// new empty one, so anything left in the old queues is discarded. The calling thread waits
        /// in 50 ms sleeps until each started thread reports IsAlive.
        /// </summary>
        private void StartListener(PhantomCamera_Interface engine)
        {
            Width = engine.CurrentRangeInfo.Resolution.Width;
            Height = engine.CurrentRangeInfo.Resolution.Height;
            _frameQueue = new ConcurrentQueue<FrameEventArgs>();
            _queuedUpFrames = new ConcurrentQueue<IRDataFrame_Phantom>();
            _queuedUpFrames_Visible = new ConcurrentQueue<VisibleDataFrame_Phantom>();

            try
            {
                _listener = new LiveViewListener();
                _listener.RequestedImageType = StreamingFrameType.IRFrame;
                _listenerThread = new Thread(() => _listener.StartStreamingListening(engine));
                _listenerThread.Name = "Listener Thread";
                // Handlers are attached before the thread starts, so frames cannot be raised
                // before a subscriber is in place.
                _listener.IRImageReceived += _listener_IRImageReceived;
                _listener.VisibleImageReceived += _listener_VisibleImageReceived;
                _listenerThread.Start();
                while (!_listenerThread.IsAlive)
                    Thread.Sleep(50);


                _frameProcessingThread = new Thread(() => StartProcessing());
                _frameProcessingThread.Name = "Processing Thread";
                _frameProcessingThread.Start();
                while (!_frameProcessingThread.IsAlive)
                    Thread.Sleep(50);

                // The cleaning thread outlives listener restarts. It reads the _frameQueue field
                // on every pass, so it picks up the new queue instead of being started a second
                // time.
                if (_queueCleaningThread == null || !_queueCleaningThread.IsAlive)
                {
                    _queueCleaningThread = new Thread(() => CleanFrameQueue());
                    _queueCleaningThread.Name = "Queue Cleaning Thread";
                    _queueCleaningThread.Start();
                    while (!_queueCleaningThread.IsAlive)
                        Thread.Sleep(50);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops the listener and empties all three queues on the calling thread. Resetting the
        /// rendered-frame count lets the first-frame event fire again after a restart.
        /// </summary>
        private void StopListener()
        {
            _listener.StopThread();

            while (!_frameQueue.IsEmpty)
            {
                FrameEventArgs frame = null;
                _frameQueue.TryDequeue(out frame);
            }

            while (!_queuedUpFrames.IsEmpty)
            {
                IRDataFrame_Phantom irFrame = null;
                _queuedUpFrames.TryDequeue(out irFrame);
            }

            while (!_queuedUpFrames_Visible.IsEmpty)
            {
                VisibleDataFrame_Phantom vlFrame = null;
                _queuedUpFrames_Visible.TryDequeue(out vlFrame);
            }

            _processedFrames = 0;
        }

        /// <summary>
        /// Runs until Dispose sets _frameQueue to null.
        /// </summary>
        private void CleanFrameQueue()
        {
            while (_frameQueue != null)
            {
                int qCountTemp = _frameQueue.Count;

                // When more than 8 rendered frames wait, count minus 2 of them are removed and
                // each is counted as dropped. With 10 queued, i runs from 10 down to 3, so eight
                // frames go and two remain for GetLastFrame.
                if (qCountTemp > 8)
                {
                    for (int i = qCountTemp; i >= 3; i--)
                    {
                        _droppedFramesCount++;
                        FrameEventArgs frame;
                        _frameQueue.TryDequeue(out frame);
                    }
                }
                // Yields instead of sleeping, so the check repeats as soon as the processor is
                // free.
                Thread.Yield();
            }
        }

        /// <summary>
        /// Runs while the listener thread is alive. Each outer pass drains up to 200 queue items
        /// from each queue (400 while recording). Every IR frame in the batch is stored and, while
        /// recording, written to the file, but only the frames from the last inner pass are
        /// rendered.
        /// </summary>
        private void StartProcessing()
        {
            while (_listenerThread != null && _listenerThread.IsAlive && _queuedUpFrames != null && _queuedUpFrames_Visible != null)
            {
                IRDataFrame_Phantom frame = null;
                VisibleDataFrame_Phantom vlframe = null;
                int vpfcounter = 200;
                if (_videoRecorder != null && _videoRecorder.IsRecording)
                    vpfcounter *= 2;
                while ((_queuedUpFrames.Count > 0 || _queuedUpFrames_Visible.Count > 0) && 0 < vpfcounter)
                {
                    // The two queues are dequeued independently, and an empty queue leaves its
                    // variable null, so one pass can carry only an IR frame or only a visible
                    // frame.
                    _queuedUpFrames.TryDequeue(out frame);
                    _queuedUpFrames_Visible.TryDequeue(out vlframe);
                    vpfcounter--;

                    //
                    // first frame, or changes to markers or range have occurred
                    //
                    if (frame != null && (_markersChanged || _rangeChanged || _frameStorage == null))
                    {
                        // The header supplies camera, image, calibration and visible metadata. The
                        // image source loaded from that dictionary provides the energy storage,
                        // temperature source and palette that the color engine is built on.
                        _sourceData = CreateOnlineSourceData(frame);
                        CALIBRATION_DATA_VGPB calData = getCalibrationData(frame.IrbIRHeader);
                        _sourceData["CalibrationData.gpbenc"] = calData;

                        _phantomImg = PhantomStreamingDataSource_Image.Load(ImageTypes.Image2, string.Empty, 0, _sourceData)
                            as PhantomStreamingDataSource_Image;

                        _frameStorage = _phantomImg.ImageEnergySource as ImageEnergySource_Phantom_Realtime;
                        _temperatureSource = _phantomImg.ImageTemperatureSource as ImageTemperatureSource_Phantom;
                        _palette = _phantomImg.Palette;
                        _colorEngine = ColorEngine_Implementation.New(_frameStorage, _temperatureSource, _palette, ref _sourceData);

                        _rangeChanged = _markersChanged = false;
                    }

                    // Every dequeued IR frame goes into storage, which the temperature source
                    // reads by frame index during rendering.
                    if (frame != null && _frameStorage != null)
                        _frameStorage.AddFrame(frame);

                    // Recording needs an IR frame, so a pass that dequeued only a visible frame
                    // records nothing.
                    if (frame != null && _videoRecorder != null && _videoRecorder.IsRecording && _videoRecorder.MovieStartTime <= frame.FrameReceivedTime)
                    {
                        // The recording clock starts at the recorder's movie start time when it
                        // has one, otherwise at now, and the auto-stop length is measured from it.
                        if (_startRecordingTime == DateTime.MinValue)
                        {
                            if (_videoRecorder.MovieStartTime != DateTime.MinValue)
                                _startRecordingTime = _videoRecorder.MovieStartTime;
                            else
                                _startRecordingTime = DateTime.Now;
                        }
                        //
                        // write the visible frame into the recording
                        //
                        if (vlframe != null)
                        {
                            _videoRecorder.WriteVLFrameOfData(vlframe.FrameReceivedTime, vlframe.PixelDataInBytes);
                        }
                        else if (_temporaryVLData != null)
                        {
                            // When no visible frame came with this IR frame, placeholder visible
                            // data (TemporaryVisualLightData.BIN, when it is found beside the
                            // program) is written so the recording still gets its visible track
                            // entry for each frame.
                            _videoRecorder.WriteVLFrameOfData(frame.FrameReceivedTime, _temporaryVLData);
                        }

                        //
                        // write the IR frame into the recording
                        //
                        if (frame != null)
                        {
                            // The header size comes from the header's InternalStructure type. The
                            // header is marshalled into unmanaged memory, copied out into a byte
                            // array, and the memory is freed.
                            int VC_IRB_IRDATA_HEADER_SIZE = Marshal.SizeOf(frame.IrbIRHeader.InternalStructure.GetType());
                            byte[] headerData = new byte[VC_IRB_IRDATA_HEADER_SIZE];

                            IntPtr ptr = Marshal.AllocHGlobal(VC_IRB_IRDATA_HEADER_SIZE);
                            Marshal.StructureToPtr(frame.IrbIRHeader, ptr, true);
                            Marshal.Copy(ptr, headerData, 0, VC_IRB_IRDATA_HEADER_SIZE);
                            Marshal.FreeHGlobal(ptr);

                            //
                            // combine IR frame and header into one data set
                            //
                            byte[] data = new byte[headerData.Length + frame.PixelDataInBytes.Length];
                            // Header first, then pixels: with a 100-byte header and 614400 pixel
                            // bytes, the buffer holds 614500 bytes and the pixels start at offset
                            // 100.
                            System.Buffer.BlockCopy(headerData, 0, data, 0, headerData.Length);
                            System.Buffer.BlockCopy(frame.PixelDataInBytes, 0, data, headerData.Length, frame.PixelDataInBytes.Length);
                            _videoRecorder.WriteIRFrameOfData(frame.FrameReceivedTime, data);
                        }

                        // Compression follows the IR backlog with two thresholds. Above 120 queued
                        // frames, high compression gives way to fast, and below 10 queued frames
                        // it goes back. Between the two thresholds, the scheme stays as it is.
                        int qCount = _queuedUpFrames.Count;
                        if (qCount > 120 && _videoRecorder.CompressionScheme == CompressionScheme.Lossless_HighCompression)
                            _videoRecorder.CompressionScheme = CompressionScheme.Lossless_Fast;
                        if (_videoRecorder.CompressionScheme != CompressionScheme.Lossless_HighCompression && qCount < 10)
                            _videoRecorder.CompressionScheme = CompressionScheme.Lossless_HighCompression;

                        // Stops once this frame is at least AutoStopLength milliseconds after the
                        // recording start, or when a user stop was requested. For example, a start
                        // at 10:00:00.000 and a length of 60000 stop at the first frame stamped
                        // 10:01:00.000 or later.
                        if (frame.FrameReceivedTime.CompareTo(_startRecordingTime.AddMilliseconds(_recordingSettings.AutoStopLength)) >= 0 || _shouldStop)
                        {
                            // On a user stop, the IR backlog counted above is written first
                            // through ProcessFrame, one frame per count, so frames already
                            // received still reach the file.
                            while (qCount > 0 && _shouldStop)
                            {
                                //
                                // we are in the process of stopping the recording, but we still have frames to process
                                //
                                ProcessFrame();
                                qCount--;
                            }

                            // done recording
                            // 
                            _lastFrameDateTime = frame.FrameReceivedTime;

                            // A user stop passes true and ends a continuous session. An automatic
                            // stop passes false and, in continuous mode, opens the next file at
                            // once.
                            StopRecording(_shouldStop);
                            OnStopRecording();
                        }
                    }
                }

                // Rendering happens only when the last inner pass carried an IR frame, and the
                // visible frame from that same pass is rendered along with it.
                if (frame != null)
                {
                    try
                    {
                        // UI settings are copied into the palette on every rendered frame, so
                        // changes appear on the next frame without rebuilding the sources.
                        _palette.Settings.PaletteScheme = (IR_PALETTE)Palette.PaletteScheme;
                        _palette.Settings.TempRange.TempUnits = TempUnit;
                        _palette.Settings.AutoscaleMode = IsAutoScale;

                        // None and Standard only change the palette when its current saturation
                        // state differs. The two fixed color choices are set on every frame.
                        switch (Saturation.Type)
                        {
                            case PaletteSaturationType.None:
                                if (_palette.Settings.AreSaturationColorsInUse)
                                    _palette.Settings.EnableSaturationColors(false);
                                break;

                            case PaletteSaturationType.Standard:
                                if (!_palette.Settings.AreStdSaturationColorsInUse)
                                    _palette.Settings.SelectStdSaturationColors();
                                break;

                            case PaletteSaturationType.RedBlue:
                                _palette.Settings.SetSaturationColors(System.Drawing.Color.Blue, System.Drawing.Color.Red);
                                break;

                            case PaletteSaturationType.WhiteBlack:
                                _palette.Settings.SetSaturationColors(System.Drawing.Color.Black, System.Drawing.Color.White);
                                break;
                        }

                        _palette.IsothermSettings.TempRange.SetLowBoundaryTemp(AlarmLowRange);
                        _palette.IsothermSettings.TempRange.SetHighBoundaryTemp(AlarmHighRange);
                        _palette.IsothermSettings.IsothermColor = System.Drawing.Color.FromArgb(AlarmColor.A, AlarmColor.R, AlarmColor.G, AlarmColor.B);
                        // The display range comes from the engine in Celsius. The calibration
                        // range comes from Kelvin after AdjustKelvinTemperature, e.g. TminKelvin
                        // 253 becomes 253.15 and then -20 in Celsius.
                        MinRange = _engine.CurrentRangeInfo.DisplayRange_MinC.ConvertTemperatureUnits(TEMP_UNIT.CELSIUS, TempUnit);
                        MaxRange = _engine.CurrentRangeInfo.DisplayRange_MaxC.ConvertTemperatureUnits(TEMP_UNIT.CELSIUS, TempUnit);
                        MinCalibrationRange = AdjustKelvinTemperature(_engine.CurrentRangeInfo.TminKelvin).ConvertTemperatureUnits(TEMP_UNIT.KELVIN, TempUnit);
                        MaxCalibrationRange = AdjustKelvinTemperature(_engine.CurrentRangeInfo.TmaxKelvin).ConvertTemperatureUnits(TEMP_UNIT.KELVIN, TempUnit);

                        // In manual scaling the palette boundaries are set in Celsius, so LowRange
                        // and HighRange are converted from the display unit, e.g. 212 F gives (212
                        // - 32) * 5 / 9 = 100 and 300 K gives 26.85.
                        if (!IsAutoScale)
                        {
                            switch (TempUnit)
                            {
                                case TEMP_UNIT.CELSIUS:
                                    _palette.Settings.TempRange.SetLowBoundaryTemp(LowRange);
                                    _palette.Settings.TempRange.SetHighBoundaryTemp(HighRange);
                                    break;

                                case TEMP_UNIT.FAHRENHEIT:
                                    _palette.Settings.TempRange.SetLowBoundaryTemp((LowRange - 32) * 5 / 9);
                                    _palette.Settings.TempRange.SetHighBoundaryTemp((HighRange - 32) * 5 / 9);
                                    break;

                                case TEMP_UNIT.KELVIN:
                                    _palette.Settings.TempRange.SetLowBoundaryTemp(LowRange - 273.15f);
                                    _palette.Settings.TempRange.SetHighBoundaryTemp(HighRange - 273.15f);
                                    break;
                            }
                        }

                        // Colors come from mapping the frame's energy values through the color map
                        // for its index, followed by DiagonalTransform. The bitmap and the event
                        // share the transformed grid, while the energy data keeps its original
                        // layout.
                        int[,] colorGrid = _colorEngine.GetColorMap(frame.FrameIndex).MapEnergyGrid(frame.PixelData);
                        colorGrid = PixelUtilities.DiagonalTransform(colorGrid);

                        // Temperatures are read for the stored frame using EBT's current
                        // correction values.
                        float[,] tempGrid = _temperatureSource.GetTemperatureValuesCelsius(frame.FrameIndex, false, EBT);

                        System.Drawing.Bitmap bitmap = PixelUtilities.CreateBitmap(colorGrid);

                        FrameEventArgs frameEvent = new FrameEventArgs
                        {
                            TemperatureData_Celcius = tempGrid,
                            PixelData_Color = colorGrid,
                            PixelData_Energy = frame.PixelData,
                            FrameBitmap = bitmap
                        };

                        // The event is queued for GetLastFrame and raised at once, and the count
                        // feeds GetFrameCount and the first-frame check.
                        _frameQueue.Enqueue(frameEvent);
                        OnRenderFrameReceived(frameEvent);
                        _processedFrames++;
                    }
                    catch (NullReferenceException) { }

                    if (vlframe != null)
                    {
                        // Visible bytes are turned into an int grid using the visible frame's own
                        // width and height.
                        int[,] pd = PixelUtilities.Deserialize(vlframe.PixelDataInBytes, 3, vlframe.VisibleDataWidth, vlframe.VisibleDataHeight);
                        VisibleFrameEventArgs vlFrameEvent = new VisibleFrameEventArgs
                        {
                            PixelData = pd
                        };
                        OnRenderVisibleFrameReceived(vlFrameEvent);
                    }
                }
                else
                    Thread.Sleep(1);

                // Every outer pass sleeps 5 ms, and a pass that ended without an IR frame has
                // already slept 1 ms more.
                Thread.Sleep(5);

                // This check runs after every pass for as long as the count stays at one.
                if (_processedFrames == 1)
                    OnFirstFrameLoaded();
            }
        }

        /// <summary>
        /// Drains one IR frame during a user stop. It rebuilds the sources if they are stale,
        /// stores the frame and writes it with placeholder visible data. It renders nothing and
        /// leaves the visible queue untouched, and without placeholder data the frame is written
        /// with no visible entry.
        /// </summary>
        private void ProcessFrame()
        {
            IRDataFrame_Phantom frame = null;
            _queuedUpFrames.TryDequeue(out frame);

            if (frame == null)
                return;

            // Sources are rebuilt here only after a change; if storage was never created, AddFrame
            // is skipped.
            if (_markersChanged || _rangeChanged)
            {
                _sourceData = CreateOnlineSourceData(frame);
                CALIBRATION_DATA_VGPB calData = getCalibrationData(frame.IrbIRHeader);
                _sourceData["CalibrationData.gpbenc"] = calData;

                _phantomImg = PhantomStreamingDataSource_Image.Load(ImageTypes.Image2, string.Empty, 0, _sourceData)
                    as PhantomStreamingDataSource_Image;

                _frameStorage = _phantomImg.ImageEnergySource as ImageEnergySource_Phantom_Realtime;
                _temperatureSource = _phantomImg.ImageTemperatureSource as ImageTemperatureSource_Phantom;
                _palette = _phantomImg.Palette;
                _colorEngine = ColorEngine_Implementation.New(_frameStorage, _temperatureSource, _palette, ref _sourceData);
                _rangeChanged = _markersChanged = false;
            }

            if (_frameStorage != null)
                _frameStorage.AddFrame(frame);

            if (_videoRecorder != null && _videoRecorder.IsRecording && _videoRecorder.MovieStartTime <= frame.FrameReceivedTime)
            {
                if (_startRecordingTime == DateTime.MinValue)
                {
                    // The start time falls back to now, without the movie start time that the main
                    // loop uses.
                    _startRecordingTime = DateTime.Now;
                }

                if (_temporaryVLData != null)
                    _videoRecorder.WriteVLFrameOfData(frame.FrameReceivedTime, _temporaryVLData);

                int VC_IRB_IRDATA_HEADER_SIZE = Marshal.SizeOf(frame.IrbIRHeader.InternalStructure.GetType());
                byte[] headerData = new byte[VC_IRB_IRDATA_HEADER_SIZE];

                IntPtr ptr = Marshal.AllocHGlobal(VC_IRB_IRDATA_HEADER_SIZE);
                Marshal.StructureToPtr(frame.IrbIRHeader, ptr, true);
                Marshal.Copy(ptr, headerData, 0, VC_IRB_IRDATA_HEADER_SIZE);
                Marshal.FreeHGlobal(ptr);

                //
                // combine IR frame and header into one data set
                //
                byte[] data = new byte[headerData.Length + frame.PixelDataInBytes.Length];
                System.Buffer.BlockCopy(headerData, 0, data, 0, headerData.Length);
                System.Buffer.BlockCopy(frame.PixelDataInBytes, 0, data, headerData.Length, frame.PixelDataInBytes.Length);
                _videoRecorder.WriteIRFrameOfData(frame.FrameReceivedTime, data);
            }
        }

        /// <summary>
        /// Counts rendered frames since the last listener start, not frames received.
        /// </summary>
        public override int GetFrameCount()
        {
            return _processedFrames;
        }

        /// <summary>
        /// IR frames received but not yet processed.
        /// </summary>
        public int GetQCount()
        {
            return _queuedUpFrames.Count;
        }

        public override int TotalDroppedFrames()
        {
            return _droppedFramesCount;
        }

        /// <summary>
        /// Rendered frames waiting for GetLastFrame; the cleaning thread keeps this count from
        /// growing past a handful.
        /// </summary>
        public int FrameQ()
        {
            return _frameQueue.Count;
        }

        /// <summary>
        /// Blocks the caller, spinning until a rendered frame is queued, and returns the oldest one
        /// left. Since the cleaning thread keeps the queue to a few frames, that frame is close to
        /// the newest.
        /// </summary>
        public override FrameEventArgs GetLastFrame()
        {
            FrameEventArgs frame;

            do
            {
            } while (!_frameQueue.TryDequeue(out frame));

            return frame;
        }

        /// <summary>
        /// Builds the nested dictionary the image source loads. Camera and calibration data sit at
        /// the top, IR and visible image info under Images/Main, and empty Standard and UserDefined
        /// marker sets under Markers. The visible size is fixed at 640x480, and with an empty
        /// definitions map the visible field of view also comes out 640x480.
        /// </summary>
        private Dictionary<string, object> CreateOnlineSourceData(IRDataFrame_Phantom sampleFrame)
        {
            Dictionary<string, object> sourceData = new Dictionary<string, object>();
            THERMAL_IMAGER_INFO_DATA_GPB camInfo = getCameraInformation(sampleFrame.IrbIRHeader);
            THERMAL_IMAGE_INFO_DATA_VGPB imgInfo = getImageInformation(sampleFrame.IrbIRHeader);
            CALIBRATION_DATA_VGPB calData = getCalibrationData(sampleFrame.IrbIRHeader);

            VC_IRB_VIS_HEADER vc_IRB_VIS_HEADER = new VC_IRB_VIS_HEADER();
            vc_IRB_VIS_HEADER.visHeight = 480;
            vc_IRB_VIS_HEADER.visWidth = 640;

            Dictionary<string, Dictionary<string, string>> definitions = new Dictionary<string, Dictionary<string, string>>();
            VL_IMAGE_METADATA_VGPB vlImgMetaData = getImageMetadata(sampleFrame.IrbIRHeader, vc_IRB_VIS_HEADER, definitions);

            Dictionary<string, object> standardMarkers = new Dictionary<string, object>();
            Dictionary<string, object> userMarkers = new Dictionary<string, object>();

            sourceData.Add("CameraInfo.gpbenc", camInfo);
            sourceData.Add("CalibrationData.gpbenc", calData);

            Dictionary<string, object> mainDataSet = new Dictionary<string, object>();
            mainDataSet.Add("IRImageInfo.gpbenc", imgInfo);
            mainDataSet.Add("VLImageInfo.gpbenc", vlImgMetaData);

            Dictionary<string, object> imageData = new Dictionary<string, object>();
            imageData.Add("Main", mainDataSet);
            sourceData.Add("Images", imageData);

            Dictionary<string, object> markerData = new Dictionary<string, object>();
            markerData.Add("Standard", standardMarkers);
            markerData.Add("UserDefined", userMarkers);

            sourceData.Add("Markers", markerData);

            return sourceData;
        }

        /// <summary>
        /// Builds a single range with index 0 from the header's Kelvin limits, dated today with run
        /// 1, plus one default curve. Any exception yields null.
        /// </summary>
        private CALIBRATION_DATA_VGPB getCalibrationData(VC_IRB_IRDATA_HEADER irHeader)
        {
            try
            {
                CALIBRATION_DATA_VGPB calibData = new CALIBRATION_DATA_VGPB();

                calibData.cameraCalibrationDate = new CALIBRATION_DATE();
                calibData.cameraCalibrationDate.calibrationYear4Digits = DateTime.Now.Year;
                calibData.cameraCalibrationDate.calibrationMonth = DateTime.Now.Month;
                calibData.cameraCalibrationDate.calibrationDay = DateTime.Now.Day;
                calibData.cameraCalibrationDate.calibrationRun = 1;

                CALIBRATION_RANGE_INFO_VGPB calRange = new CALIBRATION_RANGE_INFO_VGPB();
                // Initialize cal range data parameters.
                calRange.calRangeIndex = 0;
                calRange.maxCalRangeIndex = 0;
                //Phantom returns temperatures in Kelvin. Convert from Kelvin to Celsius.
                calRange.calRangeMinTempC = (float)((double)irHeader.Tmin).ConvertTemperatureUnits(TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                calRange.calRangeMaxTempC = (float)((double)irHeader.Tmax).ConvertTemperatureUnits(TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);

                // Example: a Tmin of 253.15 K gives -20 C, which is kept as the displayable
                // minimum, while a Tmin of 283.15 K gives 10 C and the displayable minimum is
                // lowered to 0.
                calRange.minDisplayableTempC = calRange.calRangeMinTempC;
                // Always assume min is just slightly below 0 C
                if (calRange.calRangeMinTempC > 0)
                {
                    calRange.minDisplayableTempC = 0;
                }
                calRange.maxDisplayableTempC = calRange.calRangeMaxTempC;
                calRange.minManualPaletteSpanDegreesC = 0.01f;   // Why do this thid way?  Handles both 64X0 (1 degreeC) and TiX001 (0.1 degreeC).
                calRange.minAutoPaletteSpanDegreesC = 1.0f;
                //Add one default Uniform-Uinverse curve
                int U_CURVE_NUMBER_TO_ADD = 1;  //ensure we add exactly one default curve.
                for (int curveIndex = 0; curveIndex < U_CURVE_NUMBER_TO_ADD; curveIndex++)
                {
                    GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB gemCurve = new GEMINI_UINVERSE_CURVE_DESCRIPTOR_VGPB();

                    // defaults
                    gemCurve.startTempC = 0;
                    // The curve spans from 0 C to the range maximum.
                    gemCurve.endTempC = calRange.calRangeMaxTempC;
                    gemCurve.U0 = 0.0f;
                    gemCurve.U1 = 0.1f;
                    gemCurve.U2 = 0.0f;

                    calRange.geminiUInverseCurves.Add(gemCurve);
                }
                //END Add default U inverse curve

                calibData.calRangesInfo.Add(calRange);

                return calibData;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fills camera information from the header; any exception yields null.
        /// </summary>
        private THERMAL_IMAGER_INFO_DATA_GPB getCameraInformation(VC_IRB_IRDATA_HEADER irHeader)
        {
            try
            {
                THERMAL_IMAGER_INFO_DATA_GPB thermalImgerInfo = null;
                string cameraParameters = irHeader.CameraName;
                string lensParameters = irHeader.LensName;
                string lensSpecification = irHeader.LensSpec;
                string lensSerialNumber = irHeader.LensSerialNumber;

                thermalImgerInfo = new THERMAL_IMAGER_INFO_DATA_GPB();
                thermalImgerInfo.companyName32Chars = "Selmetra";
                thermalImgerInfo.irEngineSerialNumber32Chars = irHeader.LensSerialNumber;
                thermalImgerInfo.cameraFamily = TI_FAMILY.TI_FAMILY_PHANTOM;

                string friendlyCameraName = "Selmetra Expert Series Camera";

                // The model number and name follow the sensor width: 640 or 1280 pick one pair and
                // 1024 or 2048 another. Any other width keeps the generic name and the message's
                // default model number.
                switch (irHeader.ImgWidth)
                {
                    case 640:
                    case 1280:
                        thermalImgerInfo.cameraModelNumber = 660;
                        friendlyCameraName = "Selmetra TiX640/660";
                        break;

                    case 1024:
                    case 2048:
                        thermalImgerInfo.cameraModelNumber = 1024;
                        friendlyCameraName = "Selmetra TiX1000";
                        break;
                }

                // No additional capability flags more than what is set during export.
                thermalImgerInfo.cameraCapabilityFlags = 0;

                // The serial field joins the chosen name and the lens serial number, which also
                // fills the engine serial field above.
                thermalImgerInfo.cameraSerialNumber32Chars = friendlyCameraName + ", " + irHeader.LensSerialNumber;
                thermalImgerInfo.modelName32Chars = friendlyCameraName;
                // 960x720 is used to map to 640x480 which the screen resolution
                thermalImgerInfo.endUserPresentationWidth = 960;
                thermalImgerInfo.endUserPresentationHeight = 720;
                // This variable primarily provides information when examining packages.
                thermalImgerInfo.thermalImagerEndianness = ENCODING_ENDIANNESS.T_ENCODING_LITTLE_ENDIAN;
                // App usually creates bitmap version of video frame here.
                // Here, we don't have the bitmap, so we can't provide embedded thumbnail information.
                // I don't know what dimensions it actually is, so we just use the below numbers.
                thermalImgerInfo.thermalImagerThumbnailWidth = 64;
                thermalImgerInfo.thermalImagerThumbnailHeight = 64;
                thermalImgerInfo.thermalImagerThumbnailFormat = THUMBNAIL_DATA_FORMAT.THUMBNAIL_DATA_FORMAT_JPEG;
                thermalImgerInfo.irSensorHeight = irHeader.ImgHeight;
                thermalImgerInfo.irSensorWidth = irHeader.ImgWidth;
                thermalImgerInfo.minimumCenterBoxWidth = 10;
                thermalImgerInfo.minimumCenterBoxHeight = 10;
                // Integer arithmetic: a width of 640 gives 640 / 4 * 3 = 480 and a width of 1024
                // gives 768, while a height of 480 gives 360.
                thermalImgerInfo.maximumCenterBoxWidth = thermalImgerInfo.irSensorWidth / 4 * 3;
                thermalImgerInfo.maximumCenterBoxHeight = thermalImgerInfo.irSensorHeight / 4 * 3;
                thermalImgerInfo.centerPointPixelIndex = -1;
                thermalImgerInfo.numCenterPointPixels = -1;
                thermalImgerInfo.cameraCalibrationDate = new CALIBRATION_DATE();
                // Each calibration date field is filled with -1.
                thermalImgerInfo.cameraCalibrationDate.calibrationYear4Digits = -1;
                thermalImgerInfo.cameraCalibrationDate.calibrationMonth = -1;
                thermalImgerInfo.cameraCalibrationDate.calibrationDay = -1;
                thermalImgerInfo.cameraCalibrationDate.calibrationRun = -1;
                thermalImgerInfo.softwareVersion = new VERSION_DATA_VGPB();
                thermalImgerInfo.softwareVersion.versionMajor = 1;
                thermalImgerInfo.softwareVersion.versionMid = 0;
                thermalImgerInfo.softwareVersion.versionMin = 0;
                thermalImgerInfo.vlSensorHeight = 480;
                thermalImgerInfo.vlSensorWidth = 640;

                return thermalImgerInfo;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fills image information from the header. With onSaveRecording, the palette selected in
        /// the UI replaces the header's palette. Any exception yields null.
        /// </summary>
        private THERMAL_IMAGE_INFO_DATA_VGPB getImageInformation(VC_IRB_IRDATA_HEADER irHeader, Boolean onSaveRecording = false)
        {
            try
            {
                THERMAL_IMAGE_INFO_DATA_VGPB imageInfoData = new THERMAL_IMAGE_INFO_DATA_VGPB();

                imageInfoData.frameIndex = 0;
                imageInfoData.calRangeIndex = 0;
                imageInfoData.imageDateTime = new THERMAL_IMAGE_DATE_TIME();

                //Phantom Time is in form of DateTime.getelapsedDays.getElapsedMilliseconds
                double dayNumber = (double)irHeader.ImgTime;
                // ImgTime is read as whole days from a fixed epoch plus a fraction of a day, e.g.
                // 2.25 gives the epoch plus 2 days and 0.25 * 86400000 = 21600000 ms, or six
                // hours.
                DateTime startDate = new DateTime(1899, 12, 30);
                DateTime startOfTheDay = startDate.AddDays((int)dayNumber);
                dayNumber -= (int)dayNumber;
                dayNumber *= 86400000;
                DateTime recordingtTimeOfTheDay = startOfTheDay.AddMilliseconds(dayNumber);

                imageInfoData.imageDateTime.year4Digits = recordingtTimeOfTheDay.Year;
                imageInfoData.imageDateTime.month = recordingtTimeOfTheDay.Month;
                imageInfoData.imageDateTime.day = recordingtTimeOfTheDay.Day;
                // ImgMilliTime is added on top of the time of day derived from the fraction.
                imageInfoData.imageDateTime.millisecondsSinceStartOfTheDay = (int)recordingtTimeOfTheDay.TimeOfDay.TotalMilliseconds + (int)irHeader.ImgMilliTime;
                imageInfoData.irDataWidth = irHeader.ImgWidth;
                imageInfoData.irDataHeight = irHeader.ImgHeight;
                imageInfoData.numHeaderRows = 0;
                imageInfoData.numFooterRows = 0;
                imageInfoData.irDataFormat = IR_DATA_FORMAT.IR_DATA_FORMAT_TOP_DOWN_FIXEDPOINTTEMPERATURE;
                imageInfoData.irScaleFactor = 100;
                imageInfoData.capturedEmissivity = irHeader.Emissivity;
                double kelvinValue = irHeader.AmbTemp;
                // Ambient temperature arrives in Kelvin, e.g. 295.15 K is stored as 22 C.
                float celsiusValue = (float)kelvinValue.ConvertTemperatureUnits(TEMP_UNIT.KELVIN, TEMP_UNIT.CELSIUS);
                imageInfoData.capturedBackgroundTempC = celsiusValue;
                imageInfoData.capturedTransmissionFactor = irHeader.TauP;

                imageInfoData.basicPresentationFlags = new THERMAL_IMAGE_BASIC_PRESENTATION_FLAGS_VGPB();
                imageInfoData.basicPresentationFlags.presentationTempUnits = TEMP_UNIT.CELSIUS;
                imageInfoData.basicPresentationFlags.showRadiometricAnnotations = true;	// Checks:  Radiometric only?  Or all current markers?
                imageInfoData.basicPresentationFlags.irAlphaLevel = 255;	// C11 uses value specified in UI
                imageInfoData.basicPresentationFlags.pipMode = 0;
                imageInfoData.irPaletteSetup = new IR_PALETTE_DATA_VGPB();
                imageInfoData.irPaletteSetup.paletteSize = 256;
                imageInfoData.irPaletteSetup.paletteScaleMode = PaletteScaleMode.PSM_AUTO;	// Just assume auto.
                imageInfoData.irPaletteSetup.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_OFF;
                imageInfoData.irPaletteSetup.ultraContrastMode = PaletteModeType.LINEAR;
                // The header's palette range is Level plus or minus half of Span, in Kelvin. For
                // example, Level 300 and Span 20 give 290 to 310 K, stored as 16.85 to 36.85 C.
                double minRange = irHeader.Level - irHeader.Span / 2f;
                double maxRange = irHeader.Level + irHeader.Span / 2f;
                if (minRange != double.NaN)
                    imageInfoData.irPaletteSetup.paletteRangeMinTempC = (float)minRange - 273.15f;
                else
                    imageInfoData.irPaletteSetup.paletteRangeMinTempC = 0;
                if (maxRange != double.NaN)
                    imageInfoData.irPaletteSetup.paletteRangeMaxTempC = (float)maxRange - 273.15f;
                else
                    imageInfoData.irPaletteSetup.paletteRangeMaxTempC = 0;
                var paramType = PaletteSchemes.PALSCHEME_GRAYSCALE;
                // Maps the header's palette index to a scheme. Index 4 also turns on red-blue
                // saturation colors, and unknown indexes fall back to the same scheme as 0.
                switch (irHeader.Palette)
                {
                    case 0: // Deg C Standard
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_VVARIO;
                        break;

                    case 1: // B/W standard
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_VBW;
                        break;

                    case 2: // Ironbow
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_VIRON;
                        break;

                    case 3: // Blue to red
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_BLRED;
                        break;

                    case 4: // Red Blue standard
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_VBW;
                        imageInfoData.irPaletteSetup.paletteSaturationColorsChoice = PaletteSaturationColorChoice.PSCC_REDBLUE;
                        break;

                    case 5: // Rainbow
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_RAINBOW;
                        break;

                    case 6: // Stuf 10
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_STUF10;
                        break;
                    case 7: // Blk Red
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_BKRED;
                        break;

                    case 8: // Fire
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_FIRE;
                        break;

                    case 9: // Menthol
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_MENTHOL;
                        break;

                    case 10: // Sepia
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_SEPIA;
                        break;

                    case 11:
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_SWVARIO;
                        break;

                    default: // Deg C Standard
                        paramType = PaletteSchemes.PALSCHEME_PHANTOM_VVARIO;
                        break;
                }
                imageInfoData.irPaletteSetup.paletteScheme = paramType;
                if (onSaveRecording)
                {
                    imageInfoData.irPaletteSetup.paletteScheme = Palette.PaletteScheme;
                }
                imageInfoData.irPaletteSetup.tempAlarmMode = TEMP_ALARM_MODE.TEMP_ALARM_DISABLED;	// Temp alarm assummed off.
                imageInfoData.irPaletteSetup.tempAlarmRangeMinTempC = 0;
                imageInfoData.irPaletteSetup.tempAlarmRangeMaxTempC = 0;
                if (irHeader.ObjDistance != double.NaN)
                {
                    imageInfoData.distanceReading = new DISTANCE_READING();
                    // Object distance is multiplied by 1000 into millimetres, e.g. 2.5 becomes
                    // 2500.
                    imageInfoData.distanceReading.distanceInMillimeters = (float)irHeader.ObjDistance * 1000.0f;
                }
                if (imageInfoData.humidityAdjustment == null && imageInfoData.humidityAdjustment == null)
                {
                    imageInfoData.humidityAdjustment = new HUMIDITY_ADJUSTMENT();
                    imageInfoData.humidityAdjustment.humidityAdjustment = 0;
                }
                imageInfoData.airTemperatureAdjustment = new AIR_TEMPERATURE_ADJUSTMENT();
                // Path temperature is converted from Kelvin to Celsius by subtracting 273.15.
                imageInfoData.airTemperatureAdjustment.airTemperatureAdjustment = irHeader.PathTemp - 273.15f;

                return imageInfoData;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Visible metadata takes its data size from the visible header and its field-of-view image
        /// size from the IR header. The full-screen window sits at the origin, sized by the visible
        /// size times the BMP scale factors, and picture-in-picture values are -1. Any exception,
        /// including a parse failure while reading merge scales, yields null.
        /// </summary>
        private VL_IMAGE_METADATA_VGPB getImageMetadata(VC_IRB_IRDATA_HEADER irHeader, VC_IRB_VIS_HEADER visHeader, Dictionary<string, Dictionary<string, string>> definitions)
        {
            try
            {

                double irScaleX = 1.0;
                double irScaleY = 1.0;
                double BMPScaleX = 1.0;
                double BMPScaleY = 1.0;
                double irOffsetX = 0.0;
                double irOffsetY = 0.0;
                double BMPOffsetX = 0.0;
                double BMPOffsetY = 0.0;

                // The scale factors stay 1 unless the definitions enable merging, e.g. BMP_Scale_X
                // 0.5 on a 640-wide visible image gives a 320-wide window after the cast to int.
                if (IsFusionMergeSupported(definitions))
                {
                    GetScalingParams(definitions, out irScaleX, out irScaleY, out BMPScaleX, out BMPScaleY, out irOffsetX, out irOffsetY, out BMPOffsetX, out BMPOffsetY);
                }

                VL_IMAGE_METADATA_VGPB vLImageMetaData = new VL_IMAGE_METADATA_VGPB();

                int fovWidth = (int)(visHeader.visWidth * BMPScaleX);
                int fovHeigth = (int)(visHeader.visHeight * BMPScaleY);

                vLImageMetaData.vlDataWidth = (int)visHeader.visWidth;
                vLImageMetaData.vlDataHeight = (int)visHeader.visHeight;

                vLImageMetaData.fovImageWidth = irHeader.ImgWidth;
                vLImageMetaData.fovImageHeight = irHeader.ImgHeight;
                vLImageMetaData.fovDataRequired = 1;

                vLImageMetaData.fovDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
                vLImageMetaData.vlDataFormat = VL_DATA_FORMAT.VL_DATA_FORMAT_JPEG;
                vLImageMetaData.vlOrientation = DATA_ORIENT.DATA_ORIENT_NO_CHANGE;

                vLImageMetaData.pipModeAreaWidth = -1;
                vLImageMetaData.pipModeAreaHeight = -1;
                vLImageMetaData.pipModeFOVWindowX = -1;
                vLImageMetaData.pipModeFOVWindowY = -1;
                vLImageMetaData.pipModeFOVWindowWidth = -1;
                vLImageMetaData.pipModeFOVWindowHeight = -1;

                vLImageMetaData.fsModeFOVWindowX = 0;
                vLImageMetaData.fsModeFOVWindowY = 0;
                vLImageMetaData.fsModeFOVWindowWidth = fovWidth;
                vLImageMetaData.fsModeFOVWindowHeight = fovHeigth;

                return vLImageMetaData;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True only when the [Merge] section has Enable and Activ values that both parse as true.
        /// bool.TryParse accepts true in any letter case but not 1, and a missing key leaves null,
        /// which parses as false.
        /// </summary>
        private bool IsFusionMergeSupported(Dictionary<string, Dictionary<string, string>> definitions)
        {
            bool isFusionSupported = false;

            Dictionary<string, string> mergeSettings = null;
            if (definitions.TryGetValue("[Merge]", out mergeSettings))
            {
                if (mergeSettings != null)
                {

                    string enable = string.Empty;
                    string active = string.Empty;
                    mergeSettings.TryGetValue("Enable", out enable);
                    mergeSettings.TryGetValue("Activ", out active);
                    bool b1 = false; // default
                    bool b2 = false; // default

                    bool.TryParse(enable, out b1);
                    bool.TryParse(active, out b2);
                    if (b1 && b2)
                    {
                        isFusionSupported = true;
                    }
                }
            }
            return isFusionSupported;
        }

        /// <summary>
        /// Each output starts at its neutral value (scale 1, offset 0) and is replaced only when
        /// its key is present. double.Parse reads the text in the current culture and throws on
        /// text it cannot read, which getImageMetadata catches.
        /// </summary>
        private bool GetScalingParams(Dictionary<string, Dictionary<string, string>> definitions, out double irScaleX, out double irScaleY, out double BMPScaleX,
                                     out double BMPScaleY, out double irOffsetX, out double irOffsetY, out double BMPOffsetX, out double BMPOffsetY)
        {
            bool mergeReadTrue = true;
            irScaleX = 1.0;
            irScaleY = 1.0;
            BMPScaleX = 1.0;
            BMPScaleY = 1.0;
            irOffsetX = 0.0;
            irOffsetY = 0.0;
            BMPOffsetX = 0.0;
            BMPOffsetY = 0.0;


            Dictionary<string, string> mergeSettings = null;
            if (definitions.TryGetValue("[Merge]", out mergeSettings))
            {
                if (mergeSettings != null)
                {
                    string val = string.Empty;
                    if (mergeSettings.TryGetValue("IR_Scale_X", out val))
                    {
                        irScaleX = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("IR_Scale_Y", out val))
                    {
                        irScaleY = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("BMP_Scale_X", out val))
                    {
                        BMPScaleX = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("BMP_Scale_Y", out val))
                    {
                        BMPScaleY = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("IR_Offset_X", out val))
                    {
                        irOffsetX = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("IR_Offset_Y", out val))
                    {
                        irOffsetY = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("BMP_Offset_X", out val))
                    {
                        BMPOffsetX = double.Parse(val);
                    }

                    if (mergeSettings.TryGetValue("BMP_Offset_Y", out val))
                    {
                        BMPOffsetY = double.Parse(val);
                    }
                }
            }

            // The result is true in every case.
            return mergeReadTrue;

        }

        /// <summary>
        /// Caches the table from the temperature source, keyed by CRC. A different CRC drops the
        /// table and bounds, so the next lookup rebuilds them and stores the new CRC. Calls with a
        /// matching CRC reuse the table and return the cached bounds.
        /// </summary>
        private float[] GetCachedEnergyToTempTable(ushort crcValue, out int minEnergyValue, out int maxEnergyValue)
        {
            if (crcValue != _crcValue)
            {
                _energyToTempTable = null;
                _minEnergyValue = -1;
                _maxEnergyValue = -1;
            }

            float[] table = _energyToTempTable;
            if (table == null)
            {
                int minEngVal, maxEngVal;
                table = _temperatureSource.GetEnergyToCelsiusTemperatureTable(-1, out minEngVal, out maxEngVal);
                _energyToTempTable = table;
                _minEnergyValue = minEngVal;
                _maxEnergyValue = maxEngVal;
                _crcValue = crcValue;
            }
            minEnergyValue = _minEnergyValue;
            maxEnergyValue = _maxEnergyValue;

            return table;
        }

        /// <summary>
        /// Creates the save folder if needed and returns an empty name when that fails. Names are
        /// the prefix, an underscore and a four-digit index, raised until no file starts with the
        /// name: with Run_0001.is3 present, the result is Run_0002. The trailing wildcard also
        /// matches continuous files such as Run_0001_001.is3, so their base is skipped too.
        /// </summary>
        private string GetNextSaveFilename()
        {
            try
            {
                Directory.CreateDirectory(_recordingSettings.SaveLocation);
            }
            catch
            {
                return string.Empty;
            }

            int fileIndex = 1;
            string fileWithoutExt = string.Empty;
            do
            {
                fileWithoutExt = _recordingSettings.FilePrefix + "_" + fileIndex.ToString("0000");
                fileIndex++;
            }
            while (Directory.GetFiles(_recordingSettings.SaveLocation, fileWithoutExt + "*").Count() > 0);

            return fileWithoutExt;
        }

        /// <summary>
        /// The base name is chosen once per continuous session, and each file adds a three-digit
        /// counter, e.g. Run_0003_001 and then Run_0003_002. A user stop clears both the base name
        /// and the counter.
        /// </summary>
        private string GetNextContinuousFileName()
        {
            if (string.IsNullOrEmpty(_continousRecordingFile))
            {
                _continousRecordingFile = GetNextSaveFilename();
            }

            return _continousRecordingFile + "_" + (++_continuousRecordingIndex).ToString("000");
        }

        /// <summary>
        /// Serializes camera, image, calibration and visible metadata from the last IR header with
        /// protobuf-net. The image date is replaced by the recording start time and the palette is
        /// taken from the UI. Returns null when no IR frame has arrived, and it must run before
        /// _startRecordingTime is reset.
        /// </summary>
        private byte[] GetAttachmentsData()
        {
            byte[] attachments = null;
            if (_savedPhantomIRFrame != null)
            {
                Selmetra.Thermography.IRAccess.ProtocolBuffers.ATTACHMENT_DATA_VGPB aData = new Selmetra.Thermography.IRAccess.ProtocolBuffers.ATTACHMENT_DATA_VGPB();
                aData.cameraInfo = getCameraInformation(_savedPhantomIRFrame.IrbIRHeader);
                aData.imageInfo = getImageInformation(_savedPhantomIRFrame.IrbIRHeader, true);
                aData.imageInfo.imageDateTime.year4Digits = _startRecordingTime.Year;
                aData.imageInfo.imageDateTime.month = _startRecordingTime.Month;
                aData.imageInfo.imageDateTime.day = _startRecordingTime.Day;
                aData.imageInfo.imageDateTime.millisecondsSinceStartOfTheDay = (int)_startRecordingTime.TimeOfDay.TotalMilliseconds;

                aData.calibrationData = getCalibrationData(_savedPhantomIRFrame.IrbIRHeader);
                VC_IRB_VIS_HEADER vc_IRB_VIS_HEADER = new VC_IRB_VIS_HEADER();
                vc_IRB_VIS_HEADER.visHeight = 480;
                vc_IRB_VIS_HEADER.visWidth = 640;

                Dictionary<string, Dictionary<string, string>> definitions = new Dictionary<string, Dictionary<string, string>>();
                aData.vlImageMetadata = getImageMetadata(_savedPhantomIRFrame.IrbIRHeader, vc_IRB_VIS_HEADER, definitions);

                using (MemoryStream ms = new MemoryStream())
                {
                    Serializer.NonGeneric.Serialize(ms, aData);
                    attachments = ms.ToArray();
                }
            }
            return attachments;
        }

        private bool MovieSizeLimitExceeded(long bytesAlreadyWritten)
        {
            if (bytesAlreadyWritten > MAXIMUM_IS3_RECORDING_FILESIZE)
                return true;
            return false;
        }

        /// <summary>
        /// Example: 273 becomes 273.15, while 300.5 is returned unchanged.
        /// </summary>
        private double AdjustKelvinTemperature(double kelvinTemp)
        {
            // Add small jitter to assure the calrange min is not the same as the calrange max
            if (kelvinTemp % 1 == 0)
            {
                kelvinTemp += 0.15;
            }
            return kelvinTemp;
        }

        /// <summary>
        /// Replaces the settings and clears the stop request even when a recording is already open.
        /// A file is named and opened only when the recorder is idle. The recorder is created once
        /// and reused for later files.
        /// </summary>
        public void StartRecording(RecordingSettings recordingSettings)
        {
            _shouldStop = false;
            _recordingSettings = recordingSettings;

            int imagewidth = 640;
            int imageheight = 480;
            int allocwidth = 640;
            int allocheight = 480;

            if (_videoRecorder == null)
                _videoRecorder = new VideoRecorder(true, true, false, true, imagewidth, imageheight, allocwidth, allocheight, 1, 0, 16);


            if (!_videoRecorder.IsRecording)
            {
                // Continuous sessions use the shared base name with a running suffix, and single
                // recordings get the next free base name.
                string fileWithoutExt = _recordingSettings.RecordContinuously ? GetNextContinuousFileName() : GetNextSaveFilename();

                string videoRecordingFileName = Path.Combine(_recordingSettings.SaveLocation, fileWithoutExt + ".is3");

                //
                // this is a temporary VL data file, used for telling matroska to add a track of data for
                // a VL frame (in an h264 file, this "track" would be a section of bytes that says "VL" )
                //
                if (_temporaryVLData == null)
                {
                    // The placeholder file is read from the entry assembly's folder. If it cannot
                    // be read, the field stays null and the next start tries again, and IR frames
                    // are then recorded with visible data only when a visible frame arrives.
                    try
                    {
                        string assemblyDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                        _temporaryVLData = File.ReadAllBytes(Path.Combine(assemblyDir, "TemporaryVisualLightData.BIN"));
                    }
                    catch { }
                }
                _videoRecordingFileName = videoRecordingFileName;
                //
                // if recording continuously, start time should be last high res frame time plus 1 frame
                // (we don't change time back because initial frame-forward was circa HR frame + 1 frame)
                // 
                if (_lastFrameDateTime != DateTime.MinValue && _recordingSettings.RecordContinuously)
                {
                    _videoRecorder.StartRecording(videoRecordingFileName, _lastFrameDateTime);
                }
                else
                {
                    _videoRecorder.StartRecording(videoRecordingFileName, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Only requests the stop. The processing thread closes the file when it next handles an IR
        /// frame while recording, after writing the remaining backlog.
        /// </summary>
        public void StopRecording()
        {
            _shouldStop = true;
        }

        /// <summary>
        /// Closing runs in order: stop the recorder, write attachments built while the start time
        /// is still set, close the file, then clear the start time. A user stop ends the continuous
        /// session, while an automatic stop in continuous mode calls StartRecording, which names
        /// the next file and starts it at _lastFrameDateTime.
        /// </summary>
        private void StopRecording(bool isStoppedByUser)
        {
            if (_videoRecorder != null && _videoRecorder.IsRecording)
            {
                _videoRecorder.StopRecording(DateTime.Now);
                byte[] data = GetAttachmentsData();
                _videoRecorder.WriteAttachmentsData(data);
                _videoRecorder.CloseMatroskaFile();
                _startRecordingTime = DateTime.MinValue;

                if (isStoppedByUser)
                {
                    _continuousRecordingIndex = 0;
                    _continousRecordingFile = null;
                }

                if (!isStoppedByUser && _recordingSettings.RecordContinuously)
                {
                    // start recording the next file
                    StartRecording(_recordingSettings);
                }
            }
        }

        /// <summary>
        /// Stops the listener and releases stored frames along with the frames' static allocations.
        /// If a recording is still open, the file is closed without attachments and deleted.
        /// Setting _frameQueue to null also ends the cleaning thread's loop. Finally the engine is
        /// closed and a collection is forced.
        /// </summary>
        public override void Dispose()
        {
            _listener.StopThread();

            if (_frameStorage != null)
            {
                _frameStorage.Dispose();
                _frameStorage = null;
            }

            while (!_frameQueue.IsEmpty)
            {
                FrameEventArgs frame = null;
                _frameQueue.TryDequeue(out frame);
                frame = null;
            }
            _frameQueue = null;

            while (!_queuedUpFrames.IsEmpty)
            {
                IRDataFrame_Phantom frame = null;
                _queuedUpFrames.TryDequeue(out frame);
                frame = null;
            }
            IRDataFrame_Phantom.FreeAllocatedMemory();

            while (!_queuedUpFrames_Visible.IsEmpty)
            {
                VisibleDataFrame_Phantom frame = null;
                _queuedUpFrames_Visible.TryDequeue(out frame);
                frame = null;
            }
            VisibleDataFrame_Phantom.FreeAllocatedMemory();

            if (_videoRecorder != null)
            {
                if (_videoRecorder.IsRecording)
                {
                    _videoRecorder.StopRecording(DateTime.Now);
                    _videoRecorder.CloseMatroskaFile();
                    _startRecordingTime = DateTime.MinValue;

                    // stream processing was still running - stop it and delete file
                    if (!string.IsNullOrEmpty(_videoRecordingFileName) && File.Exists(_videoRecordingFileName))
                        File.Delete(_videoRecordingFileName);
                }

                _videoRecorder = null;
            }

            if (_temperatureSource != null)
            {
                _temperatureSource.Dispose();
                _temperatureSource = null;
            }

            if (_savedPhantomIRFrame != null)
            {
                _savedPhantomIRFrame.Dispose();
                _savedPhantomIRFrame = null;
            }

            if (_engine != null)
            {
                _engine.Close();
            }

            // After the forced generation-0 pass, GC.GetTotalMemory(true) waits for a full
            // collection before it returns.
            GC.Collect(0, GCCollectionMode.Forced);
            GC.GetTotalMemory(true);
        }
    }
}
