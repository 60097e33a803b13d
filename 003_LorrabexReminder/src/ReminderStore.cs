using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lorrabex.Sync.Wpf;
using Newtonsoft.Json;

namespace LorrabexReminder
{
    internal static class JsonDefaults
    {
        /// <summary>
        /// Shared serializer settings: indented output, null members left out, and enums written as
        /// their names.
        /// </summary>
        public static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };
    }

    public class FileContainer
    {
        /// <summary>
        /// Root object of the saved file; the schema number tags the file layout.
        /// </summary>
        public int schema = 1;
        public string appVersion = "";
        public string deviceId = "";
        public string savedAt = "";
        [JsonProperty("Reminders")]
        public List<Reminder> reminders = new List<Reminder>();
    }

    /// <summary>
    /// The reminders of this device, kept in one FileContainer file. Deleted reminders stay in
    /// the list as tombstones (DeletedAt set), since sync never propagates a removal. Sync reads
    /// and replaces the list from a background thread, so writes hold the store's lock.
    /// </summary>
    public class ReminderStore : IReminderSyncSource
    {
        private readonly string _dataFile;
        private readonly string _bakFile;
        private readonly object _gate = new object();
        private string _savedAt = "";

        /// <summary>Raised after every write of the file.</summary>
        public event Action Changed;

        public List<Reminder> Reminders { get; private set; } = new List<Reminder>();

        public ReminderStore() : this(AppPaths.DataFile, AppPaths.BakFile) { }

        /// <summary>Loads the file; a missing file is an empty list.</summary>
        public ReminderStore(string dataFile, string bakFile)
        {
            _dataFile = dataFile;
            _bakFile = bakFile;
            if (!File.Exists(_dataFile)) return;
            var container = JsonConvert.DeserializeObject<FileContainer>(File.ReadAllText(_dataFile), JsonDefaults.Settings);
            Reminders = container?.reminders ?? new List<Reminder>();
            _savedAt = container?.savedAt ?? "";
        }

        /// <summary>The FileContainer JSON as the last Persist saved it.</summary>
        public string GetLocalJson()
        {
            lock (_gate)
            {
                var container = new FileContainer
                {
                    appVersion = Branding.AppVersion,
                    deviceId = UserSettings.Current.DeviceId,
                    savedAt = _savedAt,
                    reminders = Reminders
                };
                return JsonConvert.SerializeObject(container, JsonDefaults.Settings);
            }
        }

        /// <summary>Writes the file; the file it replaces is kept as the backup.</summary>
        public void Persist()
        {
            lock (_gate)
            {
                _savedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(_dataFile));
                var temp = _dataFile + ".tmp";
                File.WriteAllText(temp, GetLocalJson());
                if (File.Exists(_dataFile)) File.Replace(temp, _dataFile, _bakFile);
                else File.Move(temp, _dataFile);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Takes the merged reminders as this device's list, saves and raises Changed. A reminder
        /// the merge left as it was stays this device's own object (the popup may hold it); one
        /// that came from the cloud, which carries no device-local fields, keeps this device's
        /// ringtone file and gets its next due moment.
        /// </summary>
        public void AdoptMerged(string mergedJson)
        {
            var merged = JsonConvert.DeserializeObject<FileContainer>(mergedJson, JsonDefaults.Settings)?.reminders ?? new List<Reminder>();
            lock (_gate)
            {
                string Json(Reminder r) => JsonConvert.SerializeObject(r, JsonDefaults.Settings);
                for (int i = 0; i < merged.Count; i++)
                {
                    var r = merged[i];
                    var own = Reminders.Find(x => x.Id == r.Id);
                    if (own != null && Json(own) == Json(r)) { merged[i] = own; continue; }
                    if (own != null && r.RingtonePath == "") r.RingtonePath = own.RingtonePath;
                    r.NextDueAt ??= ReminderPopupManager.ComputeNextDue(r);
                }
                Reminders = merged;
            }
            Persist();
        }

        /// <summary>
        /// Adds a new reminder or replaces the one with its Id, stamps it as changed on this
        /// device, re-arms its alarm at its next due moment and persists.
        /// </summary>
        public void Save(Reminder r)
        {
            lock (_gate)
            {
                if (AddOrReplace(r)) r.Rev++;
            }
            r.UpdatedAt = DateTime.UtcNow;
            r.SourceDeviceId = UserSettings.Current.DeviceId;
            r.Notified = false;
            r.NotifiedAt = null;
            r.ImportedOverdue = false;
            r.NextDueAt = ReminderPopupManager.ComputeNextDue(r);
            Persist();
        }

        /// <summary>
        /// Takes in reminders from a backup and persists. MergeById replaces the reminders with the
        /// same Id and adds the rest; AsNew adds each under a new Id; OverwriteAll replaces the
        /// list, the reminders it drops becoming tombstones so sync does not bring them back. An
        /// open reminder whose due moment has passed comes in flagged ImportedOverdue.
        /// </summary>
        public void Import(List<Reminder> imported, ImportMode mode, DateTime now)
        {
            foreach (var r in imported)
            {
                if (mode == ImportMode.AsNew) r.Id = Guid.NewGuid();
                if (!r.IsCompleted && DueOf(r) < now) r.ImportedOverdue = true;
            }
            lock (_gate)
            {
                if (mode == ImportMode.OverwriteAll)
                {
                    var dropped = Reminders.Where(r => !imported.Any(i => i.Id == r.Id)).ToList();
                    foreach (var r in dropped.Where(r => r.DeletedAt == null)) Tombstone(r);
                    Reminders = imported.Concat(dropped).ToList();
                }
                else
                {
                    foreach (var r in imported) AddOrReplace(r);
                }
            }
            Persist();
        }

        /// <summary>Adds the reminder, or puts it in place of the one with its Id; true when it replaced one.</summary>
        private bool AddOrReplace(Reminder r)
        {
            int index = Reminders.FindIndex(x => x.Id == r.Id);
            if (index < 0) Reminders.Add(r);
            else Reminders[index] = r;
            return index >= 0;
        }

        /// <summary>Marks the reminder deleted (a tombstone) and persists.</summary>
        public void Delete(Reminder r)
        {
            Tombstone(r);
            Persist();
        }

        private static void Tombstone(Reminder r)
        {
            r.DeletedAt = r.UpdatedAt = DateTime.UtcNow;
            r.Rev++;
        }

        private static DateTime? DueOf(Reminder r) => r.NextDueAt ?? r.EffectiveDateTime;

        /// <summary>
        /// Reminders whose alarm is due at <paramref name="now"/> and not yet sent; imported
        /// overdue ones are not popped.
        /// </summary>
        public List<Reminder> DueNow(DateTime now)
            => Reminders.Where(r => r.DeletedAt == null && !r.IsCompleted && !r.Notified && !r.ImportedOverdue
                                    && DueOf(r) is DateTime due && due <= now).ToList();

        /// <summary>
        /// The reminders listed under a category on <paramref name="today"/>: Completed lists the
        /// completed ones, the others only open ones, each period those due within it.
        /// </summary>
        public List<Reminder> InCategory(CategoryKind kind, DateTime today)
        {
            today = today.Date;
            var week = today.AddDays(-(((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
            var month = today.AddDays(1 - today.Day);
            var year = month.AddMonths(1 - today.Month);
            (DateTime From, DateTime To)? period = kind switch
            {
                CategoryKind.ThisDay => (today, today.AddDays(1)),
                CategoryKind.ThisWeek => (week, week.AddDays(7)),
                CategoryKind.ThisMonth => (month, month.AddMonths(1)),
                CategoryKind.ThisYear => (year, year.AddYears(1)),
                CategoryKind.Future => (today.AddDays(1), DateTime.MaxValue),
                _ => null
            };
            return Reminders.Where(r => r.DeletedAt == null && r.IsCompleted == (kind == CategoryKind.Completed)
                                        && (period == null || DueOf(r) is DateTime due && due >= period.Value.From && due < period.Value.To))
                            .ToList();
        }
    }
}
