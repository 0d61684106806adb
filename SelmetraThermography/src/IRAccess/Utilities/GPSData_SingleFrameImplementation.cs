using System;
using System.Globalization;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// The GPS position of one frame, read from the NMEA GGA sentence that the image info stores
    /// (GPS_READING.gpsReading, as GPSUtilities.GetGPSReadingNMEAString builds it).
    /// </summary>
    public class GPSData_SingleFrameImplementation : GPSData
    {
        /// <summary>
        /// Parses the stored sentence; a missing reading or field reads as NaN.
        /// </summary>
        public static GPSData_SingleFrameImplementation New(GPS_READING source)
        {
            GPSData_SingleFrameImplementation instance = new GPSData_SingleFrameImplementation();
            if (source != null)
            {
                instance.LoadFrom(source.gpsReading);
            }
            return (instance);
        }

        #region GPSData interface
        /// <summary>
        /// Latitude in signed decimal degrees (south negative), or NaN.
        /// </summary>
        public Double GetLatitude(int frameIndex)
        {
            return (_latitude);
        }

        /// <summary>
        /// Longitude in signed decimal degrees (west negative), or NaN.
        /// </summary>
        public Double GetLongitude(int frameIndex)
        {
            return (_longitude);
        }

        /// <summary>
        /// Altitude in metres, or NaN.
        /// </summary>
        public Double GetAltitude(int frameIndex)
        {
            return (_altitude);
        }
        #endregion

        /// <summary>
        /// "$GPGGA,time,ddmm.mmmm,N|S,dddmm.mmmm,E|W,fix,satellites,hdop,altitude,M,..*hh".
        /// </summary>
        private void LoadFrom(string sentence)
        {
            if (String.IsNullOrEmpty(sentence))
            {
                return;
            }
            int checksumStart = sentence.IndexOf('*');
            string[] fields = (checksumStart >= 0 ? sentence.Substring(0, checksumStart) : sentence).TrimStart('$').Split(',');
            if (fields.Length < 10 || !fields[0].EndsWith("GGA"))
            {
                return;
            }
            _latitude = ParseDegreesAndMinutes(fields[2], 2, fields[3] == "S");
            _longitude = ParseDegreesAndMinutes(fields[4], 3, fields[5] == "W");
            double altitude;
            if (Double.TryParse(fields[9], NumberStyles.Float, CultureInfo.InvariantCulture, out altitude))
            {
                _altitude = altitude;
            }
        }

        /// <summary>
        /// NMEA degrees: whole degrees (degreeDigits wide) then minutes, so "4807.0380" with 2
        /// digits is 48 + 7.038 / 60 degrees.
        /// </summary>
        private static Double ParseDegreesAndMinutes(string field, int degreeDigits, bool negative)
        {
            double minutes;
            int degrees;
            if (field.Length <= degreeDigits
                || !Int32.TryParse(field.Substring(0, degreeDigits), NumberStyles.Integer, CultureInfo.InvariantCulture, out degrees)
                || !Double.TryParse(field.Substring(degreeDigits), NumberStyles.Float, CultureInfo.InvariantCulture, out minutes))
            {
                return Double.NaN;
            }
            double value = degrees + minutes / 60.0;
            return negative ? -value : value;
        }

        private Double _latitude = Double.NaN;
        private Double _longitude = Double.NaN;
        private Double _altitude = Double.NaN;
    }
}
