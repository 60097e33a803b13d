using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorrabexReminder
{
    /// <summary>
    /// Serialized with Newtonsoft.Json; members marked JsonIgnore are recomputed or reset after
    /// loading.
    /// </summary>
    public class Reminder
    {
        /// <summary>
        /// Every new instance gets a fresh Guid; deserialization overwrites it when the JSON
        /// carries an Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";

        // ===== Date and time =====

        /// <summary>null = no date.</summary>
        public DateTime? Date { get; set; }

        /// <summary>null = all-day.</summary>
        public TimeSpan? Time { get; set; }

        // ===== Repeat =====

        public RepeatType Repeat { get; set; }
        public RepeatEndType RepeatEnd { get; set; }
        public DateTime? RepeatEndDate { get; set; }
        /// <summary>
        /// Defaults to 1 so a custom repeat never starts with a zero interval.
        /// </summary>
        public int CustomInterval { get; set; } = 1;
        public CustomUnit CustomUnit { get; set; }

        /// <summary>Selected weekdays for Weekly repeat.</summary>
        public DayOfWeekMask SelectedWeekdays { get; set; }

        /// <summary>Selected days of the month for Monthly repeat.</summary>
        public List<int> SelectedMonthDays { get; set; } = new();

        // ===== Priority / Completed / Soft delete =====

        public PriorityLevel Priority { get; set; }
        public bool IsCompleted { get; set; } = false;
        /// <summary>
        /// CompletedAt is not tied to IsCompleted by this class; callers must keep the two
        /// consistent.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>Soft-delete timestamp.</summary>
        public DateTime? DeletedAt { get; set; }

        // ===== Alarm state =====

        /// <summary>Alarm has been sent. Not serialized.</summary>
        [JsonIgnore]
        public bool Notified { get; set; } = false;

        /// <summary>Time the alarm was sent. Not serialized.</summary>
        [JsonIgnore]
        public DateTime? NotifiedAt { get; set; }

        /// <summary>Next due time.</summary>
        public DateTime? NextDueAt { get; set; }

        /// <summary>Set on import when the reminder was already overdue.</summary>
        public bool ImportedOverdue { get; set; } = false;

        /// <summary>Recurrence rule (RRULE) text.</summary>
        public string Rrule { get; set; } = "";

        // ===== Sync =====

        /// <summary>Id of the device that last changed it.</summary>
        public string SourceDeviceId { get; set; } = "";

        /// <summary>Revision number.</summary>
        public int Rev { get; set; } = 1;

        /// <summary>Creation time (UTC).</summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Last update time (UTC).</summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Time zone id.</summary>
        public string TimeZoneId { get; set; } = "";

        // ===== Other properties =====

        /// <summary>Ringtone name.</summary>
        public string Ringtone { get; set; } = Localization.GetString("RingtoneDefault");

        /// <summary>Custom audio file path.</summary>
        public string RingtonePath { get; set; } = "";

        /// <summary>Link attached to the reminder.</summary>
        public string Url { get; set; } = "";

        /// <summary>JSON fields not mapped to a property, kept on round trip.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtraFields { get; set; }

        /// <summary>
        /// Any time part of Date is dropped and Time is added; a null Time gives midnight. Example:
        /// Time 09:30 yields that day at 09:30.
        /// </summary>
        [JsonIgnore]
        public DateTime? EffectiveDateTime
            => Date is null ? null : Date.Value.Date + (Time ?? TimeSpan.Zero);

        /// <summary>
        /// Priorities outside Low, Medium and High fall back to grey.
        /// </summary>
        [JsonIgnore]
        public string PriorityColor => Priority switch
        {
            PriorityLevel.Low => "#34C759",
            PriorityLevel.Medium => "#FF9500",
            PriorityLevel.High => "#FF3B30",
            _ => "#9CA3AF"
        };
    }
}
