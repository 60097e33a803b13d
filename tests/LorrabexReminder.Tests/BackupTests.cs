/*
 * Checks backup files and store imports. Each test works in its own folder from
 * TestPaths.NewFolder, so nothing carries over between cases. BackupFile.Write and Read are run as
 * a round trip, both plain and with a password, and are also given input that is not a backup.
 * ReminderStore.Import is then fed a backup that shares one Id with the store. Because of that
 * shared Id, the three ImportMode values can be told apart by the titles left in the Unfinished
 * category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Xunit;

namespace LorrabexReminder.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Three reminders: a monthly one with most fields set, a completed one, and one carrying
        /// DeletedAt. The round trips below expect only the first two back, so the tombstoned third
        /// does not survive Write followed by Read.
        /// </summary>
        private static List<Reminder> Sample() => new List<Reminder>
        {
            new Reminder { Title = "Rent", Date = new DateTime(2030, 3, 1), Time = TimeSpan.FromHours(8), Repeat = RepeatType.Monthly,
                           SelectedMonthDays = new List<int> { 1 }, Priority = PriorityLevel.High, Url = "https://example.org" },
            new Reminder { Title = "Call", Description = "about the trip", IsCompleted = true },
            new Reminder { Title = "deleted", DeletedAt = DateTime.UtcNow }
        };

        [Fact]
        public void PlainAndEncryptedBackupsReadBackWhole()
        {
            var dir = TestPaths.NewFolder();
            var reminders = Sample();
            // The expected read-back, serialized the same way, so comparing the two JSON strings
            // checks every field at once.
            var kept = JsonConvert.SerializeObject(reminders.Take(2));

            var plain = Path.Combine(dir, "plain.wrm");
            BackupFile.Write(plain, reminders, null);
            // With a null password the file holds readable text, which is why the title can be
            // found in it.
            Assert.False(BackupFile.IsEncrypted(plain));
            Assert.Contains("\"Rent\"", File.ReadAllText(plain));
            Assert.Equal(kept, JsonConvert.SerializeObject(BackupFile.Read(plain, null)));

            var secret = Path.Combine(dir, "secret.wrm");
            BackupFile.Write(secret, reminders, "pa55word");
            Assert.True(BackupFile.IsEncrypted(secret));
            // With a password the title must appear nowhere in the file text, and only the same
            // password reads it back.
            Assert.DoesNotContain("Rent", File.ReadAllText(secret));
            Assert.Equal(kept, JsonConvert.SerializeObject(BackupFile.Read(secret, "pa55word")));
        }

        [Fact]
        public void WrongPasswordAndFilesThatAreNoBackupAreRefused()
        {
            var dir = TestPaths.NewFolder();
            var secret = Path.Combine(dir, "secret.wrm");
            BackupFile.Write(secret, Sample(), "right");
            // A wrong password surfaces as CryptographicException rather than as a list of garbage
            // reminders.
            Assert.Throws<CryptographicException>(() => BackupFile.Read(secret, "wrong"));

            var legacy = Path.Combine(dir, "legacy.dat");
            // A few arbitrary bytes here, and valid JSON of another shape below. Both must be
            // refused with InvalidDataException rather than yielding an empty or partial list.
            File.WriteAllBytes(legacy, new byte[] { 0x57, 0x52, 0x00, 0x01, 0xFF, 0x10, 0x80 });
            Assert.Throws<InvalidDataException>(() => BackupFile.Read(legacy, null));
            var otherJson = Path.Combine(dir, "other.wrm");
            File.WriteAllText(otherJson, "{\"items\": []}");
            Assert.Throws<InvalidDataException>(() => BackupFile.Read(otherJson, null));
        }

        /// <summary>
        /// Builds a store holding two unfinished reminders three days ahead and hands both back, so
        /// a test can find them again by Id.
        /// </summary>
        private static ReminderStore StoreWith(out Reminder shared, out Reminder own)
        {
            var file = Path.Combine(TestPaths.NewFolder(), "reminders.json");
            var store = new ReminderStore(file, file + ".bak");
            shared = new Reminder { Title = "shared, before", Date = DateTime.Today.AddDays(3) };
            own = new Reminder { Title = "own", Date = DateTime.Today.AddDays(3) };
            store.Reminders.AddRange(new[] { shared, own });
            return store;
        }

        /// <summary>
        /// The backup side: one entry reuses shared's Id with a new title and date, the other is a
        /// wholly new reminder.
        /// </summary>
        private static List<Reminder> Backup(Reminder shared) => new List<Reminder>
        {
            new Reminder { Id = shared.Id, Title = "shared, from backup", Date = DateTime.Today.AddDays(5) },
            new Reminder { Title = "new from backup", Date = DateTime.Today.AddDays(5) }
        };

        /// <summary>
        /// Titles in the Unfinished category, sorted, so each assertion compares one string
        /// whatever order the store keeps.
        /// </summary>
        private static string Listed(ReminderStore store) =>
            string.Join(",", store.InCategory(CategoryKind.Unfinished, DateTime.Today).Select(r => r.Title).OrderBy(t => t));

        [Fact]
        public void ImportModesMergeAddOrReplace()
        {
            var merge = StoreWith(out var shared, out _);
            // MergeById: the backup entry with shared's Id takes its place, the new entry is added
            // and own is untouched, giving three titles.
            merge.Import(Backup(shared), ImportMode.MergeById, DateTime.Now);
            Assert.Equal("new from backup,own,shared, from backup", Listed(merge));

            var asNew = StoreWith(out shared, out _);
            // AsNew: every backup entry is added as a new reminder, so both versions of shared are
            // listed and all four Ids differ.
            asNew.Import(Backup(shared), ImportMode.AsNew, DateTime.Now);
            Assert.Equal("new from backup,own,shared, before,shared, from backup", Listed(asNew));
            Assert.Equal(4, asNew.Reminders.Select(r => r.Id).Distinct().Count());

            var replace = StoreWith(out shared, out var own);
            replace.Import(Backup(shared), ImportMode.OverwriteAll, DateTime.Now);
            Assert.Equal("new from backup,shared, from backup", Listed(replace));
            // The reminder the backup drops stays as a tombstone, so sync does not bring it back.
            Assert.NotNull(replace.Reminders.Single(r => r.Id == own.Id).DeletedAt);
            // Shared's Id still occurs exactly once, so the backup entry replaced the old one
            // rather than being added beside it.
            Assert.Single(replace.Reminders, r => r.Id == shared.Id);
        }

        [Fact]
        public void OverdueImportsAreFlaggedAndNotPopped()
        {
            var store = StoreWith(out _, out _);
            var now = DateTime.Now;
            // Missed lies two days back at 09:00 and is unfinished. Done is just as old but
            // completed, and coming is two days ahead. Only the first should be flagged on import.
            var missed = new Reminder { Title = "missed", Date = now.Date.AddDays(-2), Time = TimeSpan.FromHours(9) };
            var doneLongAgo = new Reminder { Title = "done", Date = now.Date.AddDays(-2), IsCompleted = true };
            var coming = new Reminder { Title = "coming", Date = now.Date.AddDays(2) };

            store.Import(new List<Reminder> { missed, doneLongAgo, coming }, ImportMode.MergeById, now);

            Assert.True(missed.ImportedOverdue);
            Assert.False(doneLongAgo.ImportedOverdue);
            Assert.False(coming.ImportedOverdue);
            // The flagged reminder is kept out of DueNow, so it does not pop up on import, yet
            // Unfinished still lists it.
            Assert.Empty(store.DueNow(now));
            Assert.Contains(missed, store.InCategory(CategoryKind.Unfinished, now));

            // Saved again from the reminder window, it is armed like any other reminder.
            missed.Date = now.Date.AddDays(-1);
            store.Save(missed);
            Assert.False(missed.ImportedOverdue);
            // Its new date, yesterday at 09:00, is before now, so once Save has cleared the flag
            // it is due at once.
            Assert.Equal(new[] { missed }, store.DueNow(now));
        }
    }
}
