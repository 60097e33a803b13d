/*
 * Tests ReminderStore's file-backed list through Save, Persist, DueNow, Delete and InCategory.
 * Each store sits on a new reminders.json with a .bak beside it. A second ReminderStore over the
 * same path shows what actually reached disk. Save arms a reminder (NextDueAt, Rev, device id) and
 * Delete leaves a tombstone. The lists filter by state and by due moment, and a set NextDueAt
 * counts instead of Date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace LorrabexReminder.Tests
{
    public class ReminderStoreTests
    {
        private static ReminderStore NewStore(out string file)
        {
            // A fresh folder per store; the backup path is the data path plus ".bak".
            file = Path.Combine(TestPaths.NewFolder(), "reminders.json");
            return new ReminderStore(file, file + ".bak");
        }

        [Fact]
        public void SavedReminderIsAddedArmedAndEditedInPlace()
        {
            var store = NewStore(out var file);
            var due = DateTime.Today.AddDays(1).AddHours(9);
            var r = new Reminder { Title = "Dentist", Date = due.Date, Time = due.TimeOfDay };
            store.Save(r);

            // Save arms the reminder: NextDueAt becomes Date plus Time, Rev starts at 1 and the
            // device id comes from the settings.
            Assert.Equal(due, r.NextDueAt);
            Assert.Equal(1, r.Rev);
            Assert.Equal(UserSettings.Current.DeviceId, r.SourceDeviceId);

            // This separate instance reads only from disk, so it proves the first Save was
            // written. Its object, not the first store's, is the one edited.
            var edited = new ReminderStore(file, file + ".bak").Reminders.Single();
            edited.Title = "Dentist at 10";
            edited.Time = TimeSpan.FromHours(10);
            edited.Notified = true;
            // Saving an object the store does not hold still updates the entry with the same Id:
            // the reload below finds a single reminder.
            store.Save(edited);

            var reloaded = new ReminderStore(file, file + ".bak").Reminders.Single();
            Assert.Equal("Dentist at 10", reloaded.Title);
            Assert.Equal(2, reloaded.Rev);
            // Rev moves to 2 and NextDueAt is recomputed from the new time; the assertion after it
            // shows Save also clears Notified.
            Assert.Equal(due.Date.AddHours(10), reloaded.NextDueAt);
            Assert.False(edited.Notified);
        }

        [Fact]
        public void PersistedListReloadsWholeWithEnumNamesAndKeepsTheBackup()
        {
            var store = NewStore(out var file);
            Assert.Empty(store.Reminders);
            // Nearly every field is set, so the round trip below covers them.
            store.Reminders.Add(new Reminder
            {
                Title = "Rent", Description = "transfer", Date = new DateTime(2026, 3, 31), Time = new TimeSpan(8, 0, 0),
                Repeat = RepeatType.Monthly, SelectedMonthDays = new List<int> { 1, 31 }, Priority = PriorityLevel.High,
                SelectedWeekdays = DayOfWeekMask.Monday | DayOfWeekMask.Friday, RepeatEnd = RepeatEndType.OnDate,
                RepeatEndDate = new DateTime(2027, 1, 1), Url = "https://example.org", Rev = 4
            });
            store.Reminders.Add(new Reminder { Title = "Done", IsCompleted = true, CompletedAt = new DateTime(2026, 1, 2) });
            store.Persist();
            var first = File.ReadAllText(file);

            var reloaded = new ReminderStore(file, file + ".bak");
            // Equal JSON for both whole lists shows every field survived the reload.
            Assert.Equal(JsonConvert.SerializeObject(store.Reminders), JsonConvert.SerializeObject(reloaded.Reminders));
            // Enums are stored by name and flag combinations as a comma-separated list; the ": "
            // spacing matches Json.NET's indented output.
            Assert.Contains("\"Repeat\": \"Monthly\"", first);
            Assert.Contains("\"Priority\": \"High\"", first);
            Assert.Contains("\"SelectedWeekdays\": \"Monday, Friday\"", first);

            reloaded.Reminders.RemoveAt(1);
            reloaded.Persist();
            // Persist keeps the previous file as the .bak before writing. After the second
            // Persist, the backup therefore equals the first content while the file holds one
            // reminder.
            Assert.Equal(first, File.ReadAllText(file + ".bak"));
            Assert.Single(new ReminderStore(file, file + ".bak").Reminders);
        }

        [Fact]
        public void DueListLeavesOutCompletedDeletedNotifiedAndFutureReminders()
        {
            var store = NewStore(out _);
            var now = DateTime.Now;
            // Due was set a minute ago today. SnoozedDue is dated two days ahead, but its
            // NextDueAt five seconds ago makes it due. "snoozed later" below is the reverse case
            // and is left out.
            var due = new Reminder { Title = "due", Date = now.Date, Time = now.TimeOfDay.Add(TimeSpan.FromMinutes(-1)) };
            var snoozedDue = new Reminder { Title = "snoozed", Date = now.Date.AddDays(2), NextDueAt = now.AddSeconds(-5) };
            store.Reminders.AddRange(new[]
            {
                due, snoozedDue,
                new Reminder { Title = "future", Date = now.Date.AddDays(1) },
                new Reminder { Title = "snoozed later", Date = now.Date.AddDays(-1), NextDueAt = now.AddMinutes(5) },
                new Reminder { Title = "completed", Date = now.Date.AddDays(-1), IsCompleted = true },
                new Reminder { Title = "deleted", Date = now.Date.AddDays(-1), DeletedAt = DateTime.UtcNow },
                new Reminder { Title = "notified", Date = now.Date.AddDays(-1), Notified = true },
                new Reminder { Title = "no date" }
            });

            // Only these two come back, in list order.
            Assert.Equal(new[] { due, snoozedDue }, store.DueNow(now));
        }

        [Fact]
        public void DeleteLeavesATombstoneThatNoListShows()
        {
            var store = NewStore(out var file);
            var r = new Reminder { Title = "gone", Date = DateTime.Today.AddDays(-1) };
            store.Save(r);
            store.Delete(r);

            var tomb = new ReminderStore(file, file + ".bak").Reminders.Single();
            Assert.NotNull(tomb.DeletedAt);
            // Save gave Rev 1 and Delete Rev 2; the tombstone stays in the file rather than being
            // removed.
            Assert.Equal(2, tomb.Rev);
            Assert.Empty(store.DueNow(DateTime.Now));
            // Every category is checked, so no list shows the tombstone.
            foreach (CategoryKind kind in Enum.GetValues(typeof(CategoryKind)))
                Assert.Empty(store.InCategory(kind, DateTime.Today));
        }

        [Fact]
        public void CategoriesListRemindersByDuePeriodAndState()
        {
            var store = NewStore(out _);
            // Wednesday 11 March 2026; an en-US week runs Sunday 8 to Saturday 14.
            var today = new DateTime(2026, 3, 11);
            Reminder At(string title, DateTime? date) { var r = new Reminder { Title = title, Date = date }; store.Reminders.Add(r); return r; }
            // Set at 18:00, later than the 15:00 used as now below, yet still counted as today.
            var day = At("day", today.AddHours(18));
            var week = At("week", new DateTime(2026, 3, 14));
            var month = At("month", new DateTime(2026, 3, 25));
            var year = At("year", new DateTime(2026, 11, 1));
            var next = At("next year", new DateTime(2027, 1, 1));
            var undated = At("undated", null);
            var snoozed = At("snoozed", new DateTime(2026, 3, 1));
            // Snoozed to tomorrow, 12 March, so it is grouped by that moment and not by 1 March.
            snoozed.NextDueAt = today.AddDays(1);
            var done = At("done", today);
            done.IsCompleted = true;
            At("deleted", today).DeletedAt = DateTime.UtcNow;

            string Titles(CategoryKind kind) => string.Join(",", store.InCategory(kind, today.AddHours(15)).Select(r => r.Title));
            // Unfinished holds every reminder neither completed nor deleted, undated ones
            // included, in insertion order.
            Assert.Equal("day,week,month,year,next year,undated,snoozed", Titles(CategoryKind.Unfinished));
            Assert.Equal("day", Titles(CategoryKind.ThisDay));
            Assert.Equal("day,week,snoozed", Titles(CategoryKind.ThisWeek));
            Assert.Equal("day,week,month,snoozed", Titles(CategoryKind.ThisMonth));
            Assert.Equal("day,week,month,year,snoozed", Titles(CategoryKind.ThisYear));
            // Future takes due moments after today: day (later today) and undated are absent,
            // while snoozed counts through its NextDueAt.
            Assert.Equal("week,month,year,next year,snoozed", Titles(CategoryKind.Future));
            Assert.Equal("done", Titles(CategoryKind.Completed));
        }
    }
}
