/*
 * Checks three text behaviours against the en-US culture that TestPaths sets up: lookup falls back
 * to the key itself or to English, a reminder's due moment is formatted, and a time of day is
 * parsed.
 */
using System;
using Xunit;

namespace LorrabexReminder.Tests
{
    public class TextTests
    {
        [Fact]
        public void LocalizationFallsBackToEnglishAndToTheKey()
        {
            Assert.Equal("(No title)", Localization.GetString("NoTitle"));
            Assert.Equal("NoSuchKey", Localization.GetString("NoSuchKey"));

            // An unknown language code falls back to English, which is left-to-right.
            Localization.LoadLanguage("xx-unknown");
            Assert.Equal("en", Localization.CurrentLanguage);
            Assert.False(Localization.IsRightToLeft);
            Assert.Equal("Save", Localization.GetString("BtnSave"));
        }

        [Fact]
        public void FormatWhenShowsDateTimeDateOrNothing()
        {
            TimeFormat.CaptureSystemClock();
            var timed = new Reminder { Date = new DateTime(2026, 3, 5), Time = new TimeSpan(14, 30, 0) };
            // A narrow no-break space (U+202F), not a plain space, precedes the AM/PM marker.
            Assert.Equal("3/5/2026 2:30\u202FPM", ReminderText.FormatWhen(timed));

            // Once NextDueAt is set, it is shown in place of Date plus Time.
            timed.NextDueAt = new DateTime(2026, 3, 6, 8, 5, 0);
            Assert.Equal("3/6/2026 8:05\u202FAM", ReminderText.FormatWhen(timed));

            Assert.Equal("3/5/2026", ReminderText.FormatWhen(new Reminder { Date = new DateTime(2026, 3, 5) }));
            Assert.Equal("", ReminderText.FormatWhen(new Reminder()));
        }

        [Fact]
        public void TimeOfDayIsReadOrRefused()
        {
            Assert.True(TimeFormat.TryParse("14:30", out var time));
            Assert.Equal(new TimeSpan(14, 30, 0), time);
            Assert.True(TimeFormat.TryParse("2:30 PM", out time));
            Assert.Equal(new TimeSpan(14, 30, 0), time);
            Assert.False(TimeFormat.TryParse("half past two", out _));
            // Input with a date part is refused.
            Assert.False(TimeFormat.TryParse("3/5/2026 14:30", out _));
        }
    }
}
