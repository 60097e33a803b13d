using System;
using System.Globalization;

namespace LorrabexReminder
{
    /// <summary>Times of day shown and read in the system clock's short time pattern.</summary>
    public static class TimeFormat
    {
        private static string _pattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

        /// <summary>Takes the short time pattern (e.g. "HH:mm" or "h:mm tt") the system uses now.</summary>
        public static void CaptureSystemClock()
        {
            CultureInfo.CurrentCulture.ClearCachedData();
            _pattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
        }

        public static string Format(DateTime time) => time.ToString(_pattern, CultureInfo.CurrentCulture);

        /// <summary>Reads a time of day ("14:30", "2:30 PM"); text that also names a date is refused.</summary>
        public static bool TryParse(string text, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (!DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var parsed)
                || parsed.Date != DateTime.MinValue.Date)
                return false;
            time = parsed.TimeOfDay;
            return true;
        }
    }
}
