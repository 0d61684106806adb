using System;
using System.Globalization;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Conversions of the capture date and time that the image info holds.
    /// </summary>
    public class DateTimeUtilities
    {
        /// <summary>
        /// The date plus the milliseconds since the start of that day (more than a day's worth
        /// rolls into the next day); DateTime.MinValue when there is no valid date.
        /// </summary>
        public static DateTime Convert(THERMAL_IMAGE_DATE_TIME dateTime)
        {
            if (dateTime == null ||
                dateTime.year4Digits < 1 || dateTime.year4Digits > 9999 ||
                dateTime.month < 1 || dateTime.month > 12 ||
                dateTime.day < 1 || dateTime.day > DateTime.DaysInMonth(dateTime.year4Digits, dateTime.month))
            {
                return DateTime.MinValue;
            }
            return new DateTime(dateTime.year4Digits, dateTime.month, dateTime.day).AddMilliseconds(dateTime.millisecondsSinceStartOfTheDay);
        }

        /// <summary>
        /// The date and time as ISO 8601 text with milliseconds, e.g. "2015-01-01T13:05:09.250".
        /// </summary>
        public static string FormatDateTime(THERMAL_IMAGE_DATE_TIME dateTime)
        {
            return Convert(dateTime).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
