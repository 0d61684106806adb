using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Turns the GPS position that an imported file records into the NMEA sentence that the
    /// image info stores (GPS_READING.gpsReading).
    /// </summary>
    public class GPSUtilities
    {
        /// <summary>
        /// A GGA sentence ("$GPGGA,,4807.0380,N,01131.0000,E,1,08,,545.4,M,,M,,*hh") of the
        /// section's Latitude and Longitude (signed decimal degrees), Satellites and Altitude
        /// (metres, optional); null when latitude or longitude is missing or not a number.
        /// </summary>
        public static string GetGPSReadingNMEAString(Dictionary<string, string> gpsSection)
        {
            double latitude, longitude, altitude;
            if (!TryGetNumber(gpsSection, "Latitude", out latitude) || !TryGetNumber(gpsSection, "Longitude", out longitude))
            {
                return null;
            }

            string satellites;
            gpsSection.TryGetValue("Satellites", out satellites);
            int satelliteCount;
            int.TryParse(satellites, NumberStyles.Integer, CultureInfo.InvariantCulture, out satelliteCount);
            string altitudeField = TryGetNumber(gpsSection, "Altitude", out altitude)
                ? altitude.ToString("0.0", CultureInfo.InvariantCulture)
                : string.Empty;

            string body = string.Format(CultureInfo.InvariantCulture, "GPGGA,,{0},{1},{2},{3},1,{4:00},,{5},M,,M,,",
                ToDegreesAndMinutes(Math.Abs(latitude), 2), latitude < 0 ? "S" : "N",
                ToDegreesAndMinutes(Math.Abs(longitude), 3), longitude < 0 ? "W" : "E",
                satelliteCount, altitudeField);

            // The checksum is the XOR of the characters between '$' and '*'.
            int checksum = 0;
            foreach (char c in body)
            {
                checksum ^= c;
            }
            return string.Format(CultureInfo.InvariantCulture, "${0}*{1:X2}", body, checksum);
        }

        private static bool TryGetNumber(Dictionary<string, string> section, string key, out double value)
        {
            string text;
            value = 0.0;
            return section.TryGetValue(key, out text) &&
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Degrees as NMEA writes them: whole degrees (degreeDigits wide) then minutes, e.g.
        /// 48.1173 with 2 digits gives "4807.0380".
        /// </summary>
        private static string ToDegreesAndMinutes(double degrees, int degreeDigits)
        {
            int whole = (int)degrees;
            double minutes = Math.Round((degrees - whole) * 60.0, 4);
            if (minutes >= 60.0)
            {
                whole++;
                minutes -= 60.0;
            }
            return whole.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture) +
                   minutes.ToString("00.0000", CultureInfo.InvariantCulture);
        }
    }
}
