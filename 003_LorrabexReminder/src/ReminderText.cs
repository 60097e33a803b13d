using System.Globalization;

namespace LorrabexReminder
{
    /// <summary>Text shown for a reminder in the list and on the popup card.</summary>
    public static class ReminderText
    {
        /// <summary>
        /// The due moment (NextDueAt, else the reminder's own date and time) as short date and
        /// time; the date alone for an all-day reminder; empty when there is no date.
        /// </summary>
        public static string FormatWhen(Reminder r)
        {
            var when = r.NextDueAt ?? r.EffectiveDateTime;
            if (when == null) return "";
            var date = when.Value.ToString("d", CultureInfo.CurrentCulture);
            return r.Time == null ? date : date + " " + TimeFormat.Format(when.Value);
        }
    }
}
