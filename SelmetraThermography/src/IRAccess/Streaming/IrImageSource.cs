/*
 * Abstract base for a thermal image source that a view binds to: it holds the display settings
 * (size, scale ranges, alarm thresholds, palette, saturation, streaming mode, blending) and raises
 * PropertyChanged through PropertyChangedBase when they change. Derived classes supply the camera
 * parameters through the abstract members and hand frames to listeners through the protected
 * OnRenderFrameReceived, OnRenderVisibleFrameReceived and OnFirstFrameLoaded. The range properties
 * are linked: MinRange and MaxRange bound LowRange and HighRange, those clamp the alarm thresholds
 * through ClipTemperatureAlarm, and changing an alarm widens the range through ClipRange, with the
 * setters' equality checks ending the back-and-forth once values settle. Because LowRange and
 * HighRange silently drop out-of-bounds values and every field starts at zero, set MinRange and
 * MaxRange first, then HighRange before raising LowRange.
 */
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.SmartView.Base.Language;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public abstract class IrImageSource : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Built once when the type is first used, so the names come from LanguageLookup at that
        /// moment. Each of the 19 Palette constructors renders its icon. PALSCHEME_PHANTOM_VBW
        /// appears twice, and the two entries differ only by the " X" suffix on the name.
        /// </summary>
        protected static IEnumerable<Palette> AllPalettes = new[] {
                                                        new Palette(LanguageLookup.GetString("PALSCHEME_PHANTOM_VBW"), PaletteSchemes.PALSCHEME_PHANTOM_VBW),
                                                        new Palette(LanguageLookup.GetString("PALSCHEME_GRAYSCALE_INVERTED"), PaletteSchemes.PALSCHEME_GRAYSCALE_INVERTED),
                                                        new Palette(LanguageLookup.GetString("BLUE_RED"), PaletteSchemes.PALSCHEME_BLUERED),
                                                        new Palette(LanguageLookup.GetString("HIGH_CONTRAST"), PaletteSchemes.PALSCHEME_HIGHCONTRAST),
                                                        new Palette(LanguageLookup.GetString("HOT_METAL"), PaletteSchemes.PALSCHEME_HOTMETAL),
                                                        new Palette(LanguageLookup.GetString("PALSCHEME_PHANTOM_VIRON"), PaletteSchemes.PALSCHEME_IRONBOW),
                                                        new Palette(LanguageLookup.GetString("AMBER"), PaletteSchemes.PALSCHEME_AMBER),
                                                        new Palette(LanguageLookup.GetString("AMBER_INVERTED"), PaletteSchemes.PALSCHEME_AMBER_INVERTED),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_BLRED") + " X", PaletteSchemes.PALSCHEME_PHANTOM_BLRED),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_VBW") + " X", PaletteSchemes.PALSCHEME_PHANTOM_VBW),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_VIRON") + " X", PaletteSchemes.PALSCHEME_PHANTOM_VIRON),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_RAINBOW") + " X", PaletteSchemes.PALSCHEME_PHANTOM_RAINBOW),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_VVARIO") + " X", PaletteSchemes.PALSCHEME_PHANTOM_VVARIO),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_STUF10") + " X", PaletteSchemes.PALSCHEME_PHANTOM_STUF10),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_BKRED") + " X", PaletteSchemes.PALSCHEME_PHANTOM_BKRED),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_FIRE") + " X", PaletteSchemes.PALSCHEME_PHANTOM_FIRE),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_MENTHOL") + " X", PaletteSchemes.PALSCHEME_PHANTOM_MENTHOL),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_SEPIA") + " X", PaletteSchemes.PALSCHEME_PHANTOM_SEPIA),
                                                        new Palette(Selmetra.Thermography.SmartView.Base.Language.LanguageLookup.GetString("PALSCHEME_PHANTOM_SWVARIO") + " X", PaletteSchemes.PALSCHEME_PHANTOM_SWVARIO),                                                        
                                                     };

                protected static IEnumerable<Saturation> AllSaturations = new[] {
                                                        new Saturation(LanguageLookup.GetString("NONE"), PaletteSaturationType.None),
                                                        new Saturation(LanguageLookup.GetString("STANDARD"), PaletteSaturationType.Standard),
                                                        new Saturation(LanguageLookup.GetString("REDBLUE"), PaletteSaturationType.RedBlue),
                                                        new Saturation(LanguageLookup.GetString("WHITEBLACK"), PaletteSaturationType.WhiteBlack),
                                                     };

                /// <summary>
                /// Always lists both modes, unlike the StreamingModes property, which adds Fusion
                /// only when SupportsIRFusionBlending is true.
                /// </summary>
                protected static IList<StreamingMode> AllStreamingModes = new[]
                {
                new StreamingMode(LanguageLookup.GetString("STREAMING_IR_ONLY"), StreamMode.IrOnly),
                new StreamingMode(LanguageLookup.GetString("FUSION"), StreamMode.Fusion),
            };


        private int _width;
        private int _height;
        private bool _isAutoScale;
        private double _minRange;
        private double _maxRange;
        private double _minCalibrationRange;
        private double _maxCalibrationRange;
        private double _lowRange;
        private double _highRange;
        private double _alarmHighRange;
        private double _alarmLowRange;
        private Color _alarmColor;
        private int _blendingLevel;
        private TEMP_UNIT _tempUnit;
        private Palette _palette;
        private Saturation _saturation;

        private StreamingMode _currentStreamingMode;
        private string _calibrationRange;

        private bool _isCalibrated;

        /// <summary>
        /// Maps BlendingLevel 0..255 onto 0..1. BlendingLevel 128 reads as 128/255 ≈ 0.502, and
        /// setting 0.5 stores (int)127.5 = 127, because the cast truncates.
        /// </summary>
        public float IRLayerOpacity
        {
            get { return (float)BlendingLevel / (255); }
            set { BlendingLevel = ((int)(value * (255))); }
        }

        /// <summary>
        /// The setter discards its value. StreamingModes reads this only once and caches the
        /// result, so an override has to return its final answer before the first read of
        /// StreamingModes.
        /// </summary>
        public virtual bool SupportsIRFusionBlending { get { return false; } set { } }

        public int Width
        {
            get { return _width; }
            protected set
            {
                if (_width != value)
                {
                    _width = value;
                    RaisePropertyChanged("Width");
                }
            }
        }
        public int Height
        {
            get { return _height; }
            protected set
            {
                if (_height != value)
                {
                    _height = value;
                    RaisePropertyChanged("Height");
                }
            }
        }

        public bool IsAutoScale
        {
            get { return _isAutoScale; }
            set
            {
                if (_isAutoScale != value)
                {
                    _isAutoScale = value;
                    RaisePropertyChanged("IsAutoScale");
                }
            }
        }

        /// <summary>
        /// Pushes the lower bound outward by 10% on either sign: MinRange 20 gives 18, -20 gives
        /// -22, and 0 stays 0.
        /// </summary>
        public double MinRange10PercentLess
        {
            get { return (MinRange >= 0 ? 0.9 : 1.1) * MinRange; }
        }
        /// <summary>
        /// Pushes the upper bound outward by 10%: MaxRange 100 gives 110, and -10 gives -9.
        /// </summary>
        public double MaxRange10PercentMore
        {
            get { return (MaxRange >= 0 ? 1.1 : 0.9) * MaxRange; }
        }
        public double MinRange
        {
            get { return _minRange; }
            set
            {
                if (_minRange != value)
                {
                    // Stored rounded to two decimals, so 12.3456 becomes 12.35. The dependent 10%
                    // value is notified, then the alarms are re-clamped against the current
                    // Low/High range.
                    _minRange = Math.Round(value, 2);
                    RaisePropertyChanged("MinRange");
                    RaisePropertyChanged("MinRange10PercentLess");
                    ClipTemperatureAlarm();

                }
            }
        }
        public double MaxRange
        {
            get { return _maxRange; }
            set
            {
                if (_maxRange != value)
                {
                    _maxRange = Math.Round(value, 2);
                    RaisePropertyChanged("MaxRange");
                    RaisePropertyChanged("MaxRange10PercentMore");
                    ClipTemperatureAlarm();
                }
            }
        }
        public double MinCalibrationRange
        {
            get { return _minCalibrationRange; }
            set
            {
                if (_minCalibrationRange != value)
                {
                    _minCalibrationRange = Math.Round(value, 2);
                    RaisePropertyChanged("MinCalibrationRange");
                }
            }
        }
        public double MaxCalibrationRange
        {
            get { return _maxCalibrationRange; }
            set
            {
                if (_maxCalibrationRange != value)
                {
                    _maxCalibrationRange = Math.Round(value, 2);
                    RaisePropertyChanged("MaxCalibrationRange");
                }
            }
        }
        /// <summary>
        /// Unlike MinRange, the value is not rounded, and values that fail the bounds are dropped
        /// without notice. With MinRange 0 and HighRange 50, setting 60 or -5 does nothing, while
        /// 20 is stored.
        /// </summary>
        public double LowRange
        {
            get { return _lowRange; }
            set
            {
                if (_lowRange != value && value < _highRange && value >= this.MinRange)
                {
                    _lowRange = value;
                    RaisePropertyChanged("LowRange");
                    // Re-clamps the alarms, telling ClipTemperatureAlarm that the low side moved
                    // so it can keep AlarmHighRange from falling below AlarmLowRange.
                    ClipTemperatureAlarm("low");
                }
            }
        }
        public double HighRange
        {
            get { return _highRange; }
            set
            {
                // Mirror of LowRange: the value must stay above LowRange and no higher than
                // MaxRange. With the fields still at zero, HighRange is accepted only once
                // MaxRange has been raised above 0.
                if (_highRange != value && value > _lowRange && value <= this.MaxRange)
                {
                    _highRange = value;
                    RaisePropertyChanged("HighRange");
                    ClipTemperatureAlarm("high");
                }
            }
        }
        /// <summary>
        /// The value has no bounds check; instead ClipRange lowers LowRange to include it. With
        /// LowRange 10, setting 5 moves LowRange to 5, unless MinRange is above 5, in which case
        /// LowRange rejects the change and stays at 10.
        /// </summary>
        public double AlarmLowRange
        {
            get { return _alarmLowRange; }
            set
            {
                if (_alarmLowRange != value)
                {
                    _alarmLowRange = value;
                    RaisePropertyChanged("AlarmLowRange");
                    ClipRange();
                }
            }
        }
        public double AlarmHighRange
        {
            get { return _alarmHighRange; }
            set
            {
                if (_alarmHighRange != value)
                {
                    _alarmHighRange = value;
                    RaisePropertyChanged("AlarmHighRange");
                    // Raises HighRange to cover the new alarm where MaxRange allows; the HighRange
                    // setter then calls back into ClipTemperatureAlarm, which leaves the alarm
                    // unchanged once it lies inside the range.
                    ClipRange();
                }
            }
        }
        public Color AlarmColor
        {
            get { return _alarmColor; }
            set
            {
                if (_alarmColor != value)
                {
                    _alarmColor = value;
                    RaisePropertyChanged("AlarmColor");
                }
            }
        }

        public Palette Palette
        {
            get { return _palette; }
            set
            {
                if (_palette != value)
                {
                    _palette = value;
                    RaisePropertyChanged("Palette");
                }
            }
        }
        /// <summary>
        /// Notifies on every assignment, even when the same Saturation is assigned again.
        /// </summary>
        public Saturation Saturation
        {
            get { return _saturation; }
            set
            {
                _saturation = value;
                RaisePropertyChanged("Saturation");
            }
        }
        public StreamingMode CurrentStreamingMode
        {
            get { return _currentStreamingMode; }
            set
            {
                // Notifies under this property's name, plus IsFusion which
                // depends on it.
                if (_currentStreamingMode != value)
                {
                    _currentStreamingMode = value;
                    RaisePropertyChanged("CurrentStreamingMode");
                    RaisePropertyChanged("IsFusion");
                }
            }
        }

        public bool IsFusion
        {
            // A null mode counts as not fusion.
            get { return _currentStreamingMode != null && _currentStreamingMode.Mode == StreamMode.Fusion; }
        }

        public int BlendingLevel
        {
            get { return _blendingLevel; }
            set
            {
                if (_blendingLevel != value)
                {
                    _blendingLevel = value;
                    RaisePropertyChanged("BlendingLevel");
                }
            }
        }
        public IEnumerable<Palette> Palettes { get; protected set; }
        public IEnumerable<Saturation> Saturations { get; protected set; }
        
        /// <summary>
        /// Built lazily on first read: IR-only is always the first entry, and Fusion is added only
        /// when SupportsIRFusionBlending is true. The list is then cached, and assigning null
        /// through the protected setter makes the next read rebuild it.
        /// </summary>
        public IEnumerable<StreamingMode> StreamingModes
        {
            get
            {
                if (_streamingModes == null)
                {
                    List<StreamingMode> streamingModes = new List<StreamingMode>();
                    streamingModes.Add(new StreamingMode(LanguageLookup.GetString("STREAMING_IR_ONLY"), StreamMode.IrOnly));

                    if (SupportsIRFusionBlending)
                    {
                        streamingModes.Add(new StreamingMode(LanguageLookup.GetString("FUSION"), StreamMode.Fusion));
                    }

                    this._streamingModes = streamingModes;
                }
                return _streamingModes;
            }
            protected set
            {
                this._streamingModes = value;
            }
        }

        public bool MarkersChanged { get; set; }

        /// <summary>
        /// Like Saturation, this notifies on every assignment with no equality check.
        /// </summary>
        public TEMP_UNIT TempUnit
        {
            get { return _tempUnit; }
            set
            {
                _tempUnit = value;
                RaisePropertyChanged("TempUnit");
            }
        }


        private IEnumerable<StreamingMode> _streamingModes;

        public abstract double Emissivity { get; set; }
        public abstract double BackgroundTemp { get; set; }
        public abstract double Transmission { get; set; }
        public abstract int AutoFocus { set; }
        public abstract string CalibrationRange { get; set; }
        public abstract IEnumerable<string> CalibrationRanges { get; }

        //This might be null if we don't have it or we don't know what it is once
        //extrapolated from bitmap.
        public virtual IRDataFrame SavedIRDataFrame { get{ return null; } }

        //This might be null if we don't have it or we don't know what it is once
        //extrapolated from bitmap.
        public virtual VisibleDataFrame SavedVisibleDataFrame { get { return null; } }
 
        

        /// <summary>
        /// Unlike most settings here, changes raise no PropertyChanged.
        /// </summary>
        public virtual bool IsCalibrated
        {
            get { return _isCalibrated; }
            set { _isCalibrated = value; }
        }



        /// <summary>
        /// The base implementation does nothing; derived classes override it.
        /// </summary>
        public virtual void ClearMarkersGraphData()
        {
        }


        public delegate void RenderFrameReceivedHandler(object sender, FrameEventArgs args);
        public event RenderFrameReceivedHandler RenderFrameReceived;

        public delegate void RenderVisibleFrameReceivedHandler(object sender, VisibleFrameEventArgs args);
        public event RenderVisibleFrameReceivedHandler RenderVisibleFrameReceived;

        /// <summary>
        /// Handlers run synchronously on the thread that delivers the frame, so a slow handler
        /// holds up the producer.
        /// </summary>
        protected void OnRenderFrameReceived(FrameEventArgs args)
        {
            if (RenderFrameReceived != null)
                RenderFrameReceived(this, args);
        }

        protected void OnRenderVisibleFrameReceived(VisibleFrameEventArgs args)
        {
            if (RenderVisibleFrameReceived != null)
                RenderVisibleFrameReceived(this, args);
        }

        public event EventHandler FirstFrameLoaded;

        /// <summary>
        /// Virtual, so a derived class decides when its first frame counts as loaded.
        /// </summary>
        protected virtual void OnFirstFrameLoaded()
        {
            if (FirstFrameLoaded != null)
                FirstFrameLoaded(this, System.EventArgs.Empty);
        }


        /// <summary>
        /// Makes sure that the lower temperature alarm is not higher than the high temperature alarm
        /// </summary>
        /// <param name="updatedRange">What range was just updated</param>
        private void ClipTemperatureAlarm(string updatedRange = null)
        {
            // Both alarms are first pulled inside LowRange..HighRange. With range 10..50 and
            // alarms 5..60, the alarms become 10..50.
            AlarmLowRange = Math.Max(AlarmLowRange, LowRange);
            AlarmHighRange = Math.Min(AlarmHighRange, HighRange);

            // The side that moved decides which alarm gives way. With range 40..50 and alarms
            // 10..30 after LowRange rose to 40, AlarmLow becomes 40 and AlarmHigh is lifted from
            // 30 to 40, so low never exceeds high.
            if (updatedRange == "low")
            {
                AlarmHighRange = Math.Max(AlarmLowRange, AlarmHighRange);
            }
            else if (updatedRange == "high")
            {
                AlarmLowRange = Math.Min(AlarmLowRange, AlarmHighRange);
            }
        }
        /// <summary>
        /// The reverse of ClipTemperatureAlarm: it widens the display range to contain the alarms.
        /// Through the LowRange and HighRange setters, it cannot go past MinRange or MaxRange or
        /// cross the opposite bound.
        /// </summary>
        private void ClipRange()
        {
            LowRange = Math.Min(AlarmLowRange, LowRange);
            HighRange = Math.Max(AlarmHighRange, HighRange);
        }


        public abstract void Dispose();
        /// <summary>
        /// The defaults describe a source with no frames: no last frame, and zero frames counted or
        /// dropped.
        /// </summary>
        public virtual FrameEventArgs GetLastFrame() { return null; }
        public virtual int GetFrameCount() { return 0; }
        public virtual int TotalDroppedFrames() { return 0; }

        /// <summary>
        /// Setting IsAutoScale here raises PropertyChanged during construction. Palettes is not
        /// assigned, so it stays null until a derived class sets it.
        /// </summary>
        public IrImageSource()
        {
            IsAutoScale = true;

            Saturations = AllSaturations;
        }

        public void ClearTemperatureAlarm()
        {            
        }
    }
}
