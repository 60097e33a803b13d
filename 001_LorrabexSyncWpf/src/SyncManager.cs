using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrabex.Sync.Wpf
{
    /// <summary>
    /// Background sync driver. Triggers: 3s debounce on local reminder change, start,
    /// foreground, manual Sync Now, network-available, 15-minute poll. Single-flight: a
    /// trigger while a sync is running just marks <see cref="_dirty"/> (keeping any conflict
    /// choices it brings) so one follow-up runs after the current sync completes.
    /// </summary>
    public sealed class SyncManager : IDisposable
    {
        static readonly TimeSpan Debounce       = TimeSpan.FromSeconds(3);
        static readonly TimeSpan PollInterval   = TimeSpan.FromMinutes(15);

        readonly IReminderSyncSource _source;
        readonly SyncStateStore      _state;
        readonly SyncEngine          _engine;

        readonly System.Threading.Timer _pollTimer;
        readonly System.Threading.Timer _debounceTimer;

        int  _syncing;   // 0 idle, 1 syncing
        bool _dirty;     // a trigger arrived while syncing  → run once more after
        System.Collections.Generic.IDictionary<string, bool> _pendingChoices; // choices that arrived while syncing
        readonly object _gate = new object(); // guards _syncing, _dirty and _pendingChoices together
        bool _stateLoaded; // load persisted state once

        public SyncManager(IReminderSyncSource source, SyncStateStore state)
        {
            _source = source; _state = state;
            _engine = new SyncEngine(source, state);

            _source.Changed += OnLocalChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

            // Both timers call RunAsync, so they share the single-flight guard with manual and
            // startup triggers.
            _pollTimer     = new System.Threading.Timer(_ => RunAsync(), null, Timeout.Infinite, Timeout.Infinite);
            _debounceTimer = new System.Threading.Timer(_ => RunAsync(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            // Load persisted Lorrabex sync state so Enabled/Account survive relaunch.
            if (!_stateLoaded) { _state.Load(); _stateLoaded = true; }
            // STARTUP RECONCILE: if a cached account exists at launch, persist it and log it;
            // do NOT force Enabled here.
            try
            {
                var acct = SyncAuth.GetAccountUsername();
                if (!string.IsNullOrEmpty(acct))
                {
                    if (_state.Current.Account != acct) { _state.Current.Account = acct; _state.Save(); }
                    SyncAuth.Diagnostic?.Invoke($"startup reconcile: token present, account={acct} (Enabled left as {_state.Current.Enabled})");
                }
                else SyncAuth.Diagnostic?.Invoke("startup reconcile: no cached token (HasToken=false)");
            }
            catch (Exception e) { SyncAuth.Diagnostic?.Invoke($"startup reconcile FAILED: {e.GetType().Name}: {e.Message}"); }
            // Runs even when sync is disabled; SyncOnceAsync then reports Skipped.
            RunAsync();     // run now-ish (still goes through single-flight)
            _pollTimer.Change(PollInterval, PollInterval);
        }

        public void Stop()
        {
            _pollTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _debounceTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void OnForeground() => ScheduleSync();
        /// <summary>
        /// Unlike ResolveConflicts, this respects Enabled before starting.
        /// </summary>
        public void SyncNow()      { if (_state.Current.Enabled) RunAsync(); }
        /// <summary>Runs a sync that applies the user's per-conflict choices (true = keep local).</summary>
        public void ResolveConflicts(System.Collections.Generic.IDictionary<string, bool> choices) => RunAsync(choices);

        void OnLocalChanged()     => ScheduleSync();

        void OnNetworkChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        { if (e.IsAvailable) ScheduleSync(); }

        void ScheduleSync()
        {
            if (!_state.Current.Enabled) return; // user didn't turn it on
            // Each call restarts the 3 s window, so a burst of edits yields one sync 3 s after the
            // last of them.
            _debounceTimer.Change((int)Debounce.TotalMilliseconds, Timeout.Infinite);
        }

        // Single-flight: if already syncing, mark dirty so one follow-up runs.
        // Conflict choices are threaded into SyncOnceAsync only when supplied.
        void RunAsync(System.Collections.Generic.IDictionary<string, bool> choices = null) { _ = RunCore(choices); }

        async Task RunCore(System.Collections.Generic.IDictionary<string, bool> choices = null)
        {
            // Only the caller that flipped 0 to 1 runs; others just set _dirty, and leave their
            // choices for the follow-up.
            lock (_gate)
                if (Interlocked.Exchange(ref _syncing, 1) == 1)
                { _dirty = true; _pendingChoices = choices ?? _pendingChoices; return; } // coalesce: will re-run after current pass
            try
            {
                var result = await _engine.SyncOnceAsync(choices).ConfigureAwait(false);
                ResultReported?.Invoke(result);
            }
            catch (Exception ex) { ErrorReported?.Invoke(ex.Message); }
            finally
            {
                System.Collections.Generic.IDictionary<string, bool> next;
                bool rerun;
                // Under the lock, so a trigger either lands before this check or finds the pass over.
                lock (_gate)
                {
                    Interlocked.Exchange(ref _syncing, 0);
                    // A follow-up runs with the choices that arrived during this pass, if any, so
                    // conflict choices apply to one pass only.
                    rerun = _dirty; _dirty = false; next = _pendingChoices; _pendingChoices = null;
                }
                if (rerun) RunAsync(next); // one follow-up containing the latest events
            }
        }

        /// <summary>Fires after every sync pass with the outcome + conflicts so the UI can
        /// surface them.</summary>
        public event Action<SyncEngine.SyncOutcome> ResultReported;
        public event Action<string>                       ErrorReported;

        public void Dispose()
        {
            Stop();
            _source.Changed -= OnLocalChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            _pollTimer?.Dispose(); _debounceTimer?.Dispose();
        }
    }
}
