/*
 * Runs sync scenarios end to end through SyncEngine and SyncManager against the stub. The cloud
 * copy of reminders.json is read back as JSON to see what reached it. The stub is started lazily
 * and shared. xUnit builds a new instance for each test, so the constructor deletes the cloud
 * file, signs in and clears the diagnostics queue before every case. Device bundles a store, its
 * sync state and an engine. Failures are forced by queuing HTTP status codes in Stub.Faults, and
 * the diagnostics text shows which path a pass took.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lorrabex.Sync.Wpf;
using LorrabexCloudStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorrabexReminder.Tests
{
    /// <summary>
    /// Two devices (each its own ReminderStore and sync state) syncing through the OneDrive
    /// stand-in, signed in with the sign-in stand-in. The tests of this class run one at a time,
    /// each against an empty cloud.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Kept so tests can queue faults on the running stub.
        /// </summary>
        private static CloudStub Stub;

        /// <summary>
        /// Starts the stub once, points LORRABEX_GRAPH_URL at it and routes SyncAuth diagnostics
        /// into the queue. Diagnostics is declared below, but it is already set when this lambda
        /// runs, since that only happens on the first Value access.
        /// </summary>
        private static readonly Lazy<string> StubData = new Lazy<string>(() =>
        {
            var stub = Stub = TestPaths.StartStub(out var data);
            Environment.SetEnvironmentVariable("LORRABEX_GRAPH_URL", stub.BaseUrl);
            SyncAuth.Diagnostic = message => Diagnostics.Enqueue(message);
            return data;
        });

        private static readonly ConcurrentQueue<string> Diagnostics = new ConcurrentQueue<string>();

        private sealed class Device
        {
            /// <summary>
            /// Each device keeps its own file, sync state and engine, so two instances act as two
            /// separate machines.
            /// </summary>
            public readonly ReminderStore Store;
            public readonly SyncStateStore State = new SyncStateStore();
            public readonly SyncEngine Engine;

            public Device()
            {
                var file = Path.Combine(TestPaths.NewFolder(), "reminders.json");
                Store = new ReminderStore(file, file + ".bak");
                // Sync is switched on in the state before the engine is built over it.
                State.Current.Enabled = true;
                Engine = new SyncEngine(Store, State);
            }

            public Reminder Add(string title)
            {
                // Dated tomorrow at 09:00; Save arms it and sets its Rev.
                var r = new Reminder { Title = title, Date = DateTime.Today.AddDays(1), Time = TimeSpan.FromHours(9) };
                Store.Save(r);
                return r;
            }

            public Reminder Get(Guid id) => Store.Reminders.Single(r => r.Id == id);

            public async Task<SyncEngine.SyncOutcome> Sync()
            {
                // Any error fails the test here; tests expecting an error call SyncOnceAsync
                // directly.
                var outcome = await Engine.SyncOnceAsync();
                Assert.Null(outcome.Error);
                return outcome;
            }
        }

        public SyncTests()
        {
            var data = StubData.Value;
            // Starts each test with no cloud file; File.Delete does not throw when the file is
            // absent.
            File.Delete(Path.Combine(data, "reminders.json"));
            SignInStub.SignIn(data, "alice@example.com");
            Diagnostics.Clear();
        }

        /// <summary>
        /// The "Reminders" array of the file the stub keeps for the cloud.
        /// </summary>
        private static JArray CloudReminders() =>
            (JArray)JObject.Parse(File.ReadAllText(Path.Combine(StubData.Value, "reminders.json")))["Reminders"];

        /// <summary>
        /// Single throws if the Id is missing or duplicated, so a lookup also checks uniqueness.
        /// </summary>
        private static JObject CloudReminder(Guid id) =>
            CloudReminders().OfType<JObject>().Single(o => (Guid)o["Id"] == id);

        [Fact]
        public async Task FirstSyncUploadsLocalRemindersWithoutDeviceLocalFields()
        {
            var a = new Device();
            var tone = a.Add("tone");
            tone.RingtonePath = @"C:\tones\bell.wav";
            tone.ImportedOverdue = true;
            // Device-local values are set and saved before the first sync, so the upload below can
            // be checked for their absence.
            a.Store.Save(tone);
            var done = a.Add("done");
            done.IsCompleted = true;
            done.CompletedAt = DateTime.Now;
            a.Store.Save(done);

            var outcome = await a.Sync();

            Assert.True(outcome.Pushed);
            Assert.Equal(2, CloudReminders().Count);
            // None of these fields reach the cloud, NextDueAt and CompletedAt included, while
            // IsCompleted does.
            foreach (var field in new[] { "NextDueAt", "RingtonePath", "ImportedOverdue", "NotifiedAt", "CompletedAt" })
                Assert.All(CloudReminders(), r => Assert.Null(r[field]));
            Assert.Equal(true, (bool)CloudReminder(done.Id)["IsCompleted"]);
            // The sync leaves the local NextDueAt unchanged.
            Assert.Equal(tone.NextDueAt, a.Get(tone.Id).NextDueAt);
        }

        [Fact]
        public async Task SecondDevicesNewAndEditedRemindersComeDownThroughOneReMerge()
        {
            var a = new Device();
            var shared = a.Add("shared");
            var mine = a.Add("mine");
            await a.Sync();
            var b = new Device();
            // B's first sync pulls both of A's reminders.
            await b.Sync();

            var edited = b.Get(shared.Id);
            edited.Title = "shared, edited on B";
            b.Store.Save(edited);
            // A daily reminder that started three days ago at 07:00; B's Save gives it a next due
            // moment in the future.
            var added = new Reminder { Title = "daily from B", Repeat = RepeatType.Daily, Date = DateTime.Today.AddDays(-3), Time = TimeSpan.FromHours(7) };
            b.Store.Save(added);
            await b.Sync();
            var local = a.Get(mine.Id);
            local.Title = "mine, edited on A";
            a.Store.Save(local);
            // Only messages from A's coming pass stay in the queue.
            Diagnostics.Clear();

            await a.Sync();

            Assert.Equal("shared, edited on B", a.Get(shared.Id).Title);
            var arrived = a.Get(added.Id);
            // NextDueAt is not uploaded, so A derives it again from the repeat rule and arrives at
            // B's value.
            Assert.Equal(added.NextDueAt, arrived.NextDueAt);
            Assert.True(arrived.NextDueAt > DateTime.Now);
            // A's own edit, made meanwhile, still reaches the cloud.
            Assert.Equal("mine, edited on A", (string)CloudReminder(mine.Id)["Title"]);
            // A pushed against its own last cTag, which B's write had replaced: 412, one re-merge.
            Assert.Single(Diagnostics, d => d.Contains("RE-MERGE"));
        }

        [Fact]
        public async Task TombstoneWinsOverAnEdit()
        {
            var a = new Device();
            var r = a.Add("to delete");
            await a.Sync();
            var b = new Device();
            await b.Sync();

            a.Store.Delete(a.Get(r.Id));
            // A's tombstone is uploaded before B edits the same reminder.
            await a.Sync();
            var edited = b.Get(r.Id);
            edited.Title = "edited meanwhile";
            b.Store.Save(edited);
            await b.Sync();

            // B's later edit does not revive it: the tombstone holds both locally and in the
            // cloud.
            Assert.NotNull(b.Get(r.Id).DeletedAt);
            Assert.NotNull((DateTime?)CloudReminder(r.Id)["DeletedAt"]);
        }

        [Fact]
        public async Task BothSidesEditingReportsAConflictAndResolveConflictsKeepsTheChosenSide()
        {
            var a = new Device();
            var r = a.Add("original");
            await a.Sync();
            var b = new Device();
            await b.Sync();
            var onA = a.Get(r.Id);
            onA.Title = "A's title";
            a.Store.Save(onA);
            await a.Sync();
            var onB = b.Get(r.Id);
            onB.Title = "B's title";
            b.Store.Save(onB);

            // Collects outcomes reported from the manager's passes; each TryTake waits up to 20 s.
            var results = new BlockingCollection<SyncEngine.SyncOutcome>();
            using var manager = new SyncManager(b.Store, b.State);
            string cloudTitleAtReport = null;
            // The user answers while the reporting pass is still running: the choice waits for its follow-up.
            manager.ResultReported += outcome =>
            {
                // Only the outcome carrying conflicts is answered. The cloud title is recorded
                // first, then false is given for the one conflict, which the end state shows keeps
                // the remote side.
                if (outcome.Conflicts == null) return;
                cloudTitleAtReport = (string)CloudReminder(r.Id)["Title"];
                manager.ResolveConflicts(new Dictionary<string, bool> { [outcome.Conflicts[0].Id] = false });
            };
            manager.ResultReported += results.Add;
            manager.SyncNow();
            // The first report comes from the pass that found the conflict.
            Assert.True(results.TryTake(out var first, 20000));

            var conflict = Assert.Single(first.Conflicts);
            Assert.Equal("B's title", (string)JObject.Parse(conflict.LocalJson)["Title"]);
            Assert.Equal("A's title", (string)JObject.Parse(conflict.RemoteJson)["Title"]);
            // At report time the cloud already held B's title, written by the reporting pass.
            Assert.Equal("B's title", cloudTitleAtReport);

            // The second report is the follow-up pass carrying the user's choice.
            Assert.True(results.TryTake(out var second, 20000));

            Assert.Null(second.Error);
            // Local and cloud both end with A's title.
            Assert.Equal("A's title", b.Get(r.Id).Title);
            Assert.Equal("A's title", (string)CloudReminder(r.Id)["Title"]);
        }

        [Fact]
        public async Task LocalEditOnA304PassIsPushed()
        {
            var a = new Device();
            var r = a.Add("before");
            await a.Sync();
            var edited = a.Get(r.Id);
            edited.Title = "after";
            a.Store.Save(edited);
            Diagnostics.Clear();

            // No other device wrote, so the file comes back unchanged (304), yet the local edit is
            // still pushed.
            var outcome = await a.Sync();

            Assert.True(outcome.Pushed);
            Assert.Contains(Diagnostics, d => d.Contains("304") && d.Contains("local diverged"));
            Assert.Equal("after", (string)CloudReminder(r.Id)["Title"]);
        }

        [Fact]
        public async Task FailedMetadataRequestFailsThePullAndPushesNothing()
        {
            var a = new Device();
            a.Add("from A");
            await a.Sync();
            var b = new Device();
            b.Add("from B");
            // The next request to the stub is answered with 503.
            Stub.Faults.Enqueue(503);

            var outcome = await b.Engine.SyncOnceAsync();

            Assert.Equal("pull failed (503)", outcome.Error);
            // B's reminder was not uploaded: the cloud keeps only A's.
            Assert.Single(CloudReminders());
        }

        [Fact]
        public async Task FirstSyncWhoseConfirmingPullFailsLeavesTheCloudCopyAlone()
        {
            var a = new Device();
            var fromA = a.Add("from A");
            await a.Sync();
            var b = new Device();
            b.Add("from B");
            // The first pull sees no file yet; the re-check that should find A's file fails.
            Stub.Faults.Enqueue(404);
            // Queued faults are used in order: 404 first, then 503.
            Stub.Faults.Enqueue(503);

            var outcome = await b.Engine.SyncOnceAsync();

            Assert.Equal("pull failed (503)", outcome.Error);
            // The cloud file is still A's alone; B's reminder did not replace it.
            Assert.Equal(fromA.Id, (Guid)Assert.Single(CloudReminders())["Id"]);
        }

        [Fact]
        public async Task TokenTheStandInDidNotIssueGivesAnAuthErrorAndCountsAFailure()
        {
            // The cached token is one the stub never issued.
            SignInStub.WriteCache("alice@example.com", "not-issued-by-the-stand-in");
            var a = new Device();
            a.Add("kept local");

            var outcome = await a.Engine.SyncOnceAsync();

            Assert.StartsWith("auth", outcome.Error);
            // One failed pass counts one consecutive failure, and no cloud file is created.
            Assert.Equal(1, a.State.Current.ConsecutiveFailures);
            Assert.False(File.Exists(Path.Combine(StubData.Value, "reminders.json")));
        }
    }
}
