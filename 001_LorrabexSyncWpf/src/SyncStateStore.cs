/*
 * Keeps sync settings and the cloud baseline in a JSON file under the user's application data
 * folder, and runs sync work one piece at a time. Load and Save swallow every read, parse or write
 * error, so the state in memory simply stays as it was.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Lorrabex.Sync.Wpf
{
    public sealed class SyncStateStore
    {
        private State _state = new State();

        public State Current
        {
            get => _state;
        }

        public void Load()
        {
            try
            {
                if (!File.Exists(StateFile))
                    return;
                State state = JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile));
                // A file that holds the JSON literal null deserializes to null, so the current
                // state is kept.
                if (state == null)
                    return;
                _state = state;
            }
            catch
            {
            }
        }

        public void Save()
        {
            try
            {
                // WriteAllText does not create missing folders, so the first save needs this call.
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                File.WriteAllText(StateFile, JsonConvert.SerializeObject(_state,
                    Newtonsoft.Json.Formatting.Indented));
            }
            catch
            {
            }
        }

        public async Task<T> RunExclusiveAsync<T>(Func<Task<T>> work)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await work().ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally frees the gate even when work throws.
                Gate.Release();
            }
        }

        public Task RunExclusiveAsync(Func<Task> work) =>
            RunExclusiveAsync<int>(async () => { await work().ConfigureAwait(false); return 0; });

        private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrabex Reminder", "syncstate.json");
        /// <summary>
        /// Because Gate is static, all instances share one lock, and a second RunExclusiveAsync
        /// call waits until the first finishes.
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
