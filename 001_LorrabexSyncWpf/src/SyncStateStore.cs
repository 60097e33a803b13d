using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Lorrabex.Sync.Wpf
{
    public sealed class SyncStateStore
    {
        /// <summary>
        /// Held in memory and replaced wholesale by Load, so Load must run before any caller keeps
        /// a reference to Current.
        /// </summary>
        private SyncStateStore.State _state = new SyncStateStore.State();

        public SyncStateStore.State Current
        {
            get => this._state;
        }

        public void Load()
        {
            try
            {
                // A missing, unreadable or null state file leaves the defaults in place, with sync
                // disabled.
                if (!File.Exists(SyncStateStore.StateFile))
                    return;
                SyncStateStore.State state = JsonConvert.DeserializeObject<SyncStateStore.State>(File.ReadAllText(SyncStateStore.StateFile));
                if (state == null)
                    return;
                this._state = state;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write errors are swallowed, so an unsaved baseline only surfaces as a re-merge on the
        /// next cycle.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SyncStateStore.StateFile));
                File.WriteAllText(SyncStateStore.StateFile, JsonConvert.SerializeObject(this._state,
                    Newtonsoft.Json.Formatting.Indented));
            }
            catch
            {
            }
        }

        public async Task<T> RunExclusiveAsync<T>(Func<Task<T>> work)
        {
            await SyncStateStore.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await work().ConfigureAwait(false);
            }
            finally
            {
                SyncStateStore.Gate.Release();
            }
        }

        public Task RunExclusiveAsync(Func<Task> work) =>
            this.RunExclusiveAsync<int>(async () => { await work().ConfigureAwait(false); return 0; });

        private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrabex Reminder", "syncstate.json");
        /// <summary>
        /// Static, so every SyncStateStore instance in the process shares one gate and syncs never
        /// overlap.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        public sealed class State
        {
            public bool Enabled;
            public string Account = "";
            public string LastCTag = "";
            public string LastCloudJson = "";
            public DateTime LastSyncUtc = DateTime.MinValue;
            public int ConsecutiveFailures;
        }
    }
}
