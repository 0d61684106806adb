/*
 * Holds the user's recording options (save folder, file-name prefix, auto-stop length and the
 * continuous flag) and reports changes through INotifyPropertyChanged so a bound view can refresh.
 * The auto-stop length is stored in milliseconds and is also exposed as a DateTime offset from a
 * fixed base date, so a time picker can edit it. The DateTime setter snaps and clamps that value
 * to between 1 and 60 seconds. Copy pushes values into another instance through its setters, and
 * ShallowCopy duplicates the whole object.
 */
using System;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public abstract class PropertyChangedBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check means nothing is raised when there are no subscribers.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class RecordingSettings : PropertyChangedBase

    {
        /// <summary>
        /// Base date for the DateTime views of lengths; only the offset from it matters, e.g. 90
        /// seconds after it stands for 90000 ms.
        /// </summary>
        private static readonly DateTime DEFAULT_DATE_TIME = new DateTime(2000, 1, 1, 1, 0, 0, 0);
        private string _saveLocation;
        private string _filePrefix;
        private int _autoStopLength;

        private const string DEFAULT_FILE_PREFIX = "SmartViewOnlineMovie";
        /// <summary>
        /// The upper and lower bounds in milliseconds (60 s and 1 s), applied only by the
        /// AutoStopLengthDT setter.
        /// </summary>
        private const int MAX_VIDEO_LENGTH = 60000;
        private const int MIN_VIDEO_LENGTH = 1000;

        public bool RecordContinuously { get; set; }
        public int MaxVideoLength
        {
            get { return MAX_VIDEO_LENGTH; }
        }
        public string MaxVideoLengthString
        {
            // Formats the 60000 ms maximum as minutes, seconds and hundredths, giving 01:00.00.
            get { return TimeSpan.FromMilliseconds(MAX_VIDEO_LENGTH).ToString("mm\\:ss\\.ff"); }
        }
        public DateTime MaxVideoLengthDT { get => DEFAULT_DATE_TIME.AddMilliseconds(MAX_VIDEO_LENGTH); }
        public DateTime MinVideoLengthDT { get => DEFAULT_DATE_TIME.AddMilliseconds(MIN_VIDEO_LENGTH); }
        public DateTime DefaultDateTimeDT { get => DEFAULT_DATE_TIME; }

        /// <summary>
        /// Stores the raw milliseconds with no rounding or clamping, and raises only its own name,
        /// not AutoStopLengthDT.
        /// </summary>
        public int AutoStopLength
        {
            get => _autoStopLength;
            set
            {
                _autoStopLength = value;
                RaisePropertyChanged(nameof(AutoStopLength));
            }
        }

        public DateTime AutoStopLengthDT
        {
            get
            {
                return DEFAULT_DATE_TIME.AddMilliseconds(_autoStopLength);
            }
            set
            {
                // Milliseconds since the base date. A picker value 12.341 s after it gives 12341,
                // whose last digit 1 is rounded up to 12350; 12.349 s gives 12349, rounded down to
                // 12340; any other last digit is kept as it is.
                int timeInMS = (int)(value - DEFAULT_DATE_TIME).TotalMilliseconds;
                int lastDigit = timeInMS % 10; //round at streaming rate
                if (lastDigit == 1) //round up
                {
                    _autoStopLength = timeInMS + 9;
                }
                else if (lastDigit == 9) //round down
                {
                    _autoStopLength = timeInMS - 9;
                }
                else
                {
                    _autoStopLength = timeInMS;
                }

                // Clamping runs after rounding, so 75000 becomes 60000 and 500 becomes 1000.
                if (_autoStopLength > MAX_VIDEO_LENGTH)
                {
                    _autoStopLength = MAX_VIDEO_LENGTH;
                }
                if (_autoStopLength < MIN_VIDEO_LENGTH)
                {
                    _autoStopLength = MIN_VIDEO_LENGTH;
                }
                RaisePropertyChanged(nameof(AutoStopLengthDT));
            }
        }
        public string SaveLocation
        {
            get => _saveLocation;
            set
            {
                _saveLocation = value;
                RaisePropertyChanged(nameof(SaveLocation));
            }
        }
        public string FilePrefix
        {
            get => _filePrefix; set
            {
                // Null or empty falls back to the default prefix, and the event fires only when
                // the stored value actually changes.
                if (String.IsNullOrEmpty(value))
                {
                    value = DEFAULT_FILE_PREFIX;
                }

                if (_filePrefix != value)
                {
                    _filePrefix = value;
                    RaisePropertyChanged(nameof(FilePrefix));
                }
            }
        }

        /// <summary>
        /// Assigns the fields directly, so the default prefix, rounding and clamping are not
        /// applied here and no change events fire.
        /// </summary>
        public RecordingSettings(string saveLocation,string filePrefix, int autoStopLength, bool recordContinuously)
        {
            _saveLocation = saveLocation;
            _filePrefix =  filePrefix;
            _autoStopLength = autoStopLength;
            RecordContinuously = recordContinuously;
        }
         
        /// <summary>
        /// Writes through the target's setters, so the target raises change events and an empty
        /// prefix becomes the default; AutoStopLength is copied without clamping.
        /// </summary>
        public void Copy(RecordingSettings copyTo)
        {
            var y = this;
            copyTo.AutoStopLength = y.AutoStopLength;
            copyTo.RecordContinuously = y.RecordContinuously;
            copyTo.SaveLocation = y.SaveLocation;
            copyTo.FilePrefix = y.FilePrefix;
        }
        /// <summary>
        /// MemberwiseClone copies every field, including the PropertyChanged delegate, so the clone
        /// notifies the same subscribers.
        /// </summary>
        public RecordingSettings ShallowCopy()
        {
            return (RecordingSettings)MemberwiseClone();
        }
    }


}
