/*
 * Runs the reminder alarm popup and the schedule arithmetic behind it. Show runs on the UI
 * dispatcher: it plays one ringtone, opens or reuses a single ReminderPopup, and records each
 * reminder in _active under its Id string. Confirm, Snooze and SnoozeTomorrow rewrite a reminder's
 * due fields and persist them through the store given to Initialize; Dismiss then removes the
 * reminder from _active and the window. ComputeNextDue steps a repeat pattern forward from its
 * start date until it reaches the present. The playback members play ringtones and stop previews
 * with a timer cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorrabexReminder
{
    public static class ReminderPopupManager
    {
        /// <summary>
        /// Stays null until Initialize runs; while it is null, the actions only dismiss the
        /// reminder and leave its fields unchanged.
        /// </summary>
        private static ReminderStore _store;
        /// <summary>
        /// Keyed by Id.ToString(), the same key RemoveCard receives; a second Show of the same Id
        /// overwrites the entry.
        /// </summary>
        private static readonly Dictionary<string, Reminder> _active = new Dictionary<string, Reminder>();
        /// <summary>
        /// The one popup window is shared by every Show; the Closed handler resets it to null so
        /// the next Show builds a fresh window.
        /// </summary>
        private static ReminderPopup _window;
        /// <summary>
        /// Created on first use by PlayCustomFile and reused afterwards; it plays every custom
        /// extension except .wav.
        /// </summary>
        private static MediaPlayer _mediaPlayer;
        private static System.Media.SoundPlayer _soundPlayer;
        /// <summary>
        /// Non-null only while a preview cap is counting down.
        /// </summary>
        private static DispatcherTimer _previewTimer;
        private const int PreviewMaxSeconds = 15;

        public static void Initialize(ReminderStore store)
        {
            _store = store;
        }

        public static void Show(Reminder r)
        {
            if (r == null) return;
            Show(new[] { r });
        }

        public static void Show(IEnumerable<Reminder> reminders)
        {
            if (reminders == null) return;
            // Nulls are dropped and higher Priority comes first; this order picks the ringtone and
            // sets the order in which cards are added.
            var list = reminders.Where(r => r != null).OrderByDescending(r => r.Priority).ToList();
            if (list.Count == 0) return;

            // Invoke runs synchronously on the UI thread, so callers on timer threads can use
            // Show; with no Application nothing happens.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                var silent = Localization.GetString("RingtoneSilent");
                // Only one tone plays: the first non-silent one in priority order. For priorities
                // 3 (silent) and 2 (chime), the chime plays.
                foreach (var r in list)
                {
                    if (r.Ringtone != silent)
                    {
                        PlayRingtone(r.Ringtone, r.RingtonePath);
                        break;
                    }
                }
                if (_window == null)
                {
                    _window = new ReminderPopup();
                    _window.Closed += (s, e) => _window = null;
                }
                // PrePosition runs before Show, and Topmost is set only after Show.
                _window.PrePosition();   // pre-position before Show()
                _window.Show();          // fires Loaded event after this
                _window.Topmost = true;  // force Z-order on top after show
                foreach (var r in list)
                {
                    _active[r.Id.ToString()] = r;
                    _window.AddCard(r);
                }
            });
        }

        public static event Action StoreChanged;

        /// <summary>Raised when the user asks to view/edit a reminder.</summary>
        public static event Action<Reminder> DetailsRequested;

        /// <summary>Ask the UI to open this reminder in full detail (view/edit).</summary>
        public static void RequestDetails(Reminder r)
        {
            if (r == null) return;
            // A handler's exception is swallowed so the caller's action still completes.
            try { DetailsRequested?.Invoke(r); } catch { }
        }

        /// <summary>
        /// The public forms notify at once; AllDone and SnoozeAll pass false and raise StoreChanged
        /// a single time instead.
        /// </summary>
        public static void Confirm(Reminder r) => Confirm(r, notify: true);
        public static void Snooze(Reminder r, TimeSpan offset) => Snooze(r, offset, notify: true);

        private static void Confirm(Reminder r, bool notify)
        {
            if (r == null) return;
            if (_store != null)
            {
                // A one-shot reminder is completed. Clearing Notified and NotifiedAt lets DueNow
                // select the reminder again if it is reopened or advanced.
                if (r.Repeat == RepeatType.Never)
                {
                    r.IsCompleted = true;
                    r.CompletedAt = DateTime.Now;
                    r.Notified = false;
                    r.NotifiedAt = null;
                }
                else
                {
                    // A repeating reminder moves to its next occurrence; a null result means the
                    // repeat end date has passed, so it is completed instead.
                    var next = ComputeNextDue(r);
                    if (next.HasValue)
                    {
                        r.NextDueAt = next;          // advance
                        r.Notified = false;
                        r.NotifiedAt = null;
                    }
                    else
                    {
                        r.IsCompleted = true;
                        r.CompletedAt = DateTime.Now;
                        r.Notified = false;
                        r.NotifiedAt = null;
                    }
                }
                // The store is persisted before the card is removed.
                _store.Persist();
            }
            Dismiss(r);
            if (notify) RaiseStoreChanged();
        }

        private static void Snooze(Reminder r, TimeSpan offset, bool notify)
        {
            if (r == null) return;
            if (_store != null)
            {
                // The delay counts from the present moment, not from the due time: 10 minutes at
                // 14:03 gives 14:13.
                r.NextDueAt = DateTime.Now + offset;
                r.Notified = false;
                r.NotifiedAt = null;
                _store.Persist();
            }
            Dismiss(r);
            if (notify) RaiseStoreChanged();
        }

        /// <summary>Snooze a reminder to tomorrow at its own time.</summary>
        public static void SnoozeTomorrow(Reminder r)
        {
            if (r == null) return;
            if (_store != null)
            {
                // With no Time set, the current time of day is used; at 09:30 this gives tomorrow
                // at 09:30.
                var tmrTime = r.Time ?? DateTime.Now.TimeOfDay;
                r.NextDueAt = DateTime.Today.AddDays(1).Add(tmrTime);
                r.Notified = false;
                r.NotifiedAt = null;
                _store.Persist();
            }
            Dismiss(r);
            RaiseStoreChanged();
        }

        public static void AllDone()
        {
            // The loop copies the values because Confirm calls Dismiss, which removes entries from
            // _active.
            foreach (var r in new List<Reminder>(_active.Values)) Confirm(r, notify: false);
            RaiseStoreChanged();
        }

        public static void SnoozeAll(TimeSpan offset)
        {
            foreach (var r in new List<Reminder>(_active.Values)) Snooze(r, offset, notify: false);
            RaiseStoreChanged();
        }

        private static void RaiseStoreChanged()
        {
            try { StoreChanged?.Invoke(); } catch { }
        }

        private static void Dismiss(Reminder r)
        {
            // Each dismissal stops any ringtone and raises PlaybackStopped.
            StopPlayback();
            _active.Remove(r.Id.ToString());
            // The card is removed on the UI thread using the same string key that _active uses.
            Application.Current?.Dispatcher?.Invoke(() => _window?.RemoveCard(r.Id.ToString()));
        }

        public static DateTime? ComputeNextDue(Reminder r)
        {
            if (r == null) return null;
            // A Never reminder returns its EffectiveDateTime unchanged, even when that moment is
            // in the past.
            if (r.Repeat == RepeatType.Never) return r.EffectiveDateTime;

            var time = r.Time ?? TimeSpan.Zero;
            var now = DateTime.Now;
            // The first occurrence is Date (or today) at Time (or midnight).
            var start = (r.Date ?? now.Date).Date;
            var t = start.Add(time);

            if (r.Repeat == RepeatType.Weekly)
            {
                var weekdayMask = EffectiveWeekdayMask(r);
                var weekdays = ToDayOfWeekSet(weekdayMask);
                // A Weekly start that falls on an unselected day jumps to the next selected day.
                // For a Wednesday start with Monday and Friday selected, the start becomes Friday.
                if (weekdays.Count > 0 && !weekdays.Contains(t.DayOfWeek))
                    t = NextSelectedWeekday(t, weekdayMask);
            }
            else if (r.Repeat == RepeatType.Monthly)
            {
                var monthDays = EffectiveMonthDays(r);
                var validSelected = ValidMonthDays(monthDays);
                // A Monthly start that falls on an unselected day moves to the next selected day.
                // For a start on the 10th with days 5 and 20, the start becomes the 20th of the
                // same month.
                if (!validSelected.Contains(t.Day) || t.Day > DateTime.DaysInMonth(t.Year, t.Month))
                    t = NextSelectedMonthDay(t, monthDays);
            }
            // The loop steps forward until t is at or after now. It stops after 100000 steps; for
            // an Hourly repeat that is about eleven years.
            int guard = 0;
            while (t < now && guard++ < 100000)
                t = Advance(t, r);

            if (r.RepeatEnd == RepeatEndType.OnDate && r.RepeatEndDate.HasValue)
            {
                // The end date counts through its last tick, so an occurrence at 23:00 on that
                // date is still returned.
                var endOfDay = r.RepeatEndDate.Value.Date.AddDays(1).AddTicks(-1);
                if (t > endOfDay)
                    return null;
            }
            return t;
        }

        private static DateTime Advance(DateTime t, Reminder r)
        {
            // Any repeat kind not listed here advances one day.
            switch (r.Repeat)
            {
                case RepeatType.Hourly: return t.AddHours(1);
                case RepeatType.Daily: return t.AddDays(1);
                case RepeatType.Weekdays: return NextWeekday(t);
                case RepeatType.Weekends: return NextWeekend(t);
                case RepeatType.Weekly: return NextSelectedWeekday(t, EffectiveWeekdayMask(r));
                case RepeatType.BiWeekly: return t.AddDays(14);
                case RepeatType.Monthly: return NextSelectedMonthDay(t, EffectiveMonthDays(r));
                // AddMonths clamps to the month's length: Jan 31 plus 3 months is Apr 30, and
                // later steps start from the 30th.
                case RepeatType.Quarterly: return t.AddMonths(3);
                case RepeatType.SemiAnnually: return t.AddMonths(6);
                case RepeatType.Yearly: return t.AddYears(1);
                case RepeatType.Custom: return AdvanceCustom(t, r.CustomInterval, r.CustomUnit);
                default: return t.AddDays(1);
            }
        }

        private static DateTime NextWeekday(DateTime t)
        {
            // The loop skips Saturday and Sunday, so Friday advances to Monday.
            do { t = t.AddDays(1); }
            while (t.DayOfWeek == DayOfWeek.Saturday || t.DayOfWeek == DayOfWeek.Sunday);
            return t;
        }

        private static DateTime NextWeekend(DateTime t)
        {
            do { t = t.AddDays(1); }
            while (t.DayOfWeek != DayOfWeek.Saturday && t.DayOfWeek != DayOfWeek.Sunday);
            return t;
        }

        private static DateTime AdvanceCustom(DateTime t, int interval, CustomUnit unit)
        {
            // Intervals of zero or below are treated as 1.
            interval = Math.Max(1, interval);
            switch (unit)
            {
                case CustomUnit.Day: return t.AddDays(interval);
                case CustomUnit.Week: return t.AddDays(interval * 7);
                case CustomUnit.Month: return t.AddMonths(interval);
                default: return t.AddDays(interval);
            }
        }

        private static DayOfWeekMask MaskFromDay(DayOfWeek dw)
        {
            switch (dw)
            {
                case DayOfWeek.Sunday: return DayOfWeekMask.Sunday;
                case DayOfWeek.Monday: return DayOfWeekMask.Monday;
                case DayOfWeek.Tuesday: return DayOfWeekMask.Tuesday;
                case DayOfWeek.Wednesday: return DayOfWeekMask.Wednesday;
                case DayOfWeek.Thursday: return DayOfWeekMask.Thursday;
                case DayOfWeek.Friday: return DayOfWeekMask.Friday;
                case DayOfWeek.Saturday: return DayOfWeekMask.Saturday;
                default: return DayOfWeekMask.None;
            }
        }

        private static DayOfWeekMask EffectiveWeekdayMask(Reminder r)
        {
            // An explicit weekday mask wins, then the weekday of Date. None makes
            // NextSelectedWeekday advance one day at a time.
            if (r.SelectedWeekdays != DayOfWeekMask.None) return r.SelectedWeekdays;
            if (r.Date.HasValue) return MaskFromDay(r.Date.Value.DayOfWeek);
            return DayOfWeekMask.None;
        }

        private static List<int> EffectiveMonthDays(Reminder r)
        {
            // The returned list is the reminder's own list, not a copy.
            if (r.SelectedMonthDays != null && r.SelectedMonthDays.Count > 0) return r.SelectedMonthDays;
            if (r.Date.HasValue) return new List<int> { r.Date.Value.Day };
            return new List<int>();
        }

        private static HashSet<DayOfWeek> ToDayOfWeekSet(DayOfWeekMask mask)
        {
            var set = new HashSet<DayOfWeek>();
            if ((mask & DayOfWeekMask.Sunday) != 0) set.Add(DayOfWeek.Sunday);
            if ((mask & DayOfWeekMask.Monday) != 0) set.Add(DayOfWeek.Monday);
            if ((mask & DayOfWeekMask.Tuesday) != 0) set.Add(DayOfWeek.Tuesday);
            if ((mask & DayOfWeekMask.Wednesday) != 0) set.Add(DayOfWeek.Wednesday);
            if ((mask & DayOfWeekMask.Thursday) != 0) set.Add(DayOfWeek.Thursday);
            if ((mask & DayOfWeekMask.Friday) != 0) set.Add(DayOfWeek.Friday);
            if ((mask & DayOfWeekMask.Saturday) != 0) set.Add(DayOfWeek.Saturday);
            return set;
        }

        private static DateTime NextSelectedWeekday(DateTime t, DayOfWeekMask mask)
        {
            var days = ToDayOfWeekSet(mask);
            // An empty mask means daily.
            if (days.Count == 0) return t.AddDays(1);
            // The search starts the day after t, so the result is always later than t. Any
            // non-empty mask matches within 7 days, well under the guard of 8. The time of day is
            // kept.
            var candidate = t.Date.AddDays(1);
            int guard = 0;
            while (!days.Contains(candidate.DayOfWeek) && guard++ < 8)
                candidate = candidate.AddDays(1);
            return candidate.Add(t.TimeOfDay);
        }

        private static List<int> ValidMonthDays(List<int> days)
        {
            // Days outside 1 to 31 are dropped, duplicates removed, and the rest sorted so the
            // first match is the earliest.
            return (days ?? new List<int>()).Where(d => d >= 1 && d <= 31).Distinct().OrderBy(d => d).ToList();
        }

        private static DateTime NextSelectedMonthDay(DateTime t, List<int> days)
        {
            var valid = ValidMonthDays(days);
            // With no usable days, the result is one month later at the same time of day.
            if (valid.Count == 0) return t.AddMonths(1).Date.Add(t.TimeOfDay);
            var tod = t.TimeOfDay;
            var cursor = new DateTime(t.Year, t.Month, 1);
            // The scan starts at the first of t's month and covers up to 240 months, skipping days
            // a month lacks. For days {31} and t = Jan 31 10:00, February is skipped and the
            // result is Mar 31 10:00.
            for (int i = 0; i < 240; i++)
            {
                var month = cursor.AddMonths(i);
                var maxDay = DateTime.DaysInMonth(month.Year, month.Month);
                foreach (var day in valid)
                {
                    if (day > maxDay) continue;
                    var candidate = new DateTime(month.Year, month.Month, day);
                    var dt = candidate.Add(tod);
                    if (dt > t) return dt;
                }
            }
            return t.AddMonths(1).Date.Add(tod);
        }

        // ── Ringtone playback ──────────────────────────────────────────

        public static void PlayRingtone(string ringtone, string customPath = null)
        {
            try
            {
                // The ringtone name is compared with the localized labels: Silent or empty plays
                // nothing, Custom plays the file, Chime plays the Hand system sound, and any other
                // name plays Exclamation.
                if (string.IsNullOrEmpty(ringtone) || ringtone == Localization.GetString("RingtoneSilent"))
                    return;
                if (ringtone == Localization.GetString("RingtoneCustom"))
                {
                    PlayCustomFile(customPath);
                    return;
                }
                if (ringtone == Localization.GetString("RingtoneChime"))
                    System.Media.SystemSounds.Hand.Play();
                else
                    System.Media.SystemSounds.Exclamation.Play();
            }
            catch { }
        }

        private static void PlayCustomFile(string path)
        {
            // A blank path or a missing file plays nothing.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;
            try
            {
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".wav")
                {
                    // The player is reused; the previous sound is stopped before the new file
                    // loads.
                    if (_soundPlayer == null) _soundPlayer = new System.Media.SoundPlayer();
                    else _soundPlayer.Stop();
                    _soundPlayer.SoundLocation = path;
                    _soundPlayer.Load();
                    _soundPlayer.Play();
                }
                else
                {
                    if (_mediaPlayer == null) _mediaPlayer = new MediaPlayer();
                    else _mediaPlayer.Stop();
                    _mediaPlayer.Open(new Uri(path));
                    _mediaPlayer.Play();
                }
            }
            catch { }
        }

        public static event Action PlaybackStarted;
        public static event Action PlaybackStopped;

        /// <summary>Play a ringtone for preview with a preview time cap.
        /// The tone is stopped automatically when the cap runs out, or when
        /// StopPlayback is called.</summary>
        public static void PreviewRingtone(string ringtone, string customPath = null)
        {
            // Stopping first ends an earlier preview and clears its timer, so PlaybackStopped
            // fires before PlaybackStarted.
            StopPlayback();
            PlayRingtone(ringtone, customPath);
            StartPreviewCap(ringtone, customPath);
            PlaybackStarted?.Invoke();
        }

        /// <summary>Stop any currently playing ringtone preview and reset the preview timer.</summary>
        public static void StopPlayback()
        {
            // The timer is cleared first so it cannot fire another stop.
            StopPreviewTimer();
            try { _mediaPlayer?.Stop(); } catch { }
            try { _soundPlayer?.Stop(); } catch { }
            PlaybackStopped?.Invoke();
        }

        private static void StartPreviewCap(string ringtone, string customPath)
        {
            StopPreviewTimer();

            var localized = Localization.GetString("RingtoneCustom");
            // This mirrors the checks in PlayCustomFile, so the long cap applies only when a file
            // could actually play.
            if (ringtone == localized && !string.IsNullOrWhiteSpace(customPath) && System.IO.File.Exists(customPath))
            {
                // Custom file: MediaPlayer fires MediaEnded — use that, but also cap at PreviewMaxSeconds
                if (_mediaPlayer != null)
                {
                    // Removing the handler before adding it keeps exactly one MediaEnded
                    // subscription across repeated previews.
                    _mediaPlayer.MediaEnded -= OnMediaEnded;
                    _mediaPlayer.MediaEnded += OnMediaEnded;
                }
                // The preview ends at MediaEnded or after 15 seconds, whichever comes first.
                _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PreviewMaxSeconds) };
                _previewTimer.Tick += (s, e) => StopPlayback();
                _previewTimer.Start();
                return;
            }

            // System tones are very short one-shots
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // A system-tone preview is considered finished after 1.5 seconds.
            _previewTimer.Tick += (s, e) => StopPlayback();
            _previewTimer.Start();
        }

        private static void OnMediaEnded(object sender, EventArgs e)
        {
            StopPlayback();
        }

        private static void StopPreviewTimer()
        {
            if (_previewTimer != null)
            {
                // The timer is stopped before its reference is dropped so it cannot tick again.
                _previewTimer.Stop();
                _previewTimer = null;
            }
        }
    }
}
