using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Lorrabex.Sync.Wpf
{
    /// <summary>
    /// One sync cycle: pull the cloud copy, 3-way merge it with the local reminders against
    /// the last agreed cloud state, adopt the result locally and push it back conditionally.
    /// </summary>
    public sealed class SyncEngine
    {
        readonly IReminderSyncSource _source; // who we read/write local reminders through
        readonly SyncStateStore _state;
        readonly OneDriveClient _onedrive = new OneDriveClient();
        List<SyncConflict> _reported;         // the last pass's conflicts, for the user's choices

        public SyncEngine(IReminderSyncSource source, SyncStateStore state)
        { _source = source; _state = state; }
        public sealed class SyncOutcome
        {
            public bool Skipped, Unchanged, Pushed;
            public string Error;                 // non-null → log + bump failures
            public List<SyncConflict> Conflicts; // non-null → surface the sheet
            // diagnostics (so we can SEE why a reminder didn't synchronize)
            public int LocalCount, RemoteCount, MergedCount;
            public string LocalTitles, RemoteTitles, MergedTitles;
        }

        public async Task<SyncOutcome> SyncOnceAsync(IDictionary<string, bool> choices = null)
        {
            var result = await _state.RunExclusiveAsync(async () =>
            {
                var outcome = new SyncOutcome();
                if (!_state.Current.Enabled) { outcome.Skipped = true; return outcome; }
                if (choices != null) ApplyChoices(choices);

                string token;
                try { token = await SyncAuth.AcquireTokenAsync().ConfigureAwait(false); }
                catch (Exception e) { outcome.Error = $"auth:{e.Message}"; return outcome; }

                var pull = await _onedrive.PullAsync(token, _state.Current.LastCTag).ConfigureAwait(false);
                // A 401 here is a rejected/stale access token. Clear the MSAL cache so the next
                // cycle acquires a fresh token instead of reusing the same dead one.
                if (pull.StatusCode == 401)
                {
                    await SyncAuth.ClearTokenCacheAsync().ConfigureAwait(false);
                    _state.Current.ConsecutiveFailures++; _state.Save();
                    outcome.Error = $"auth: token rejected (401) {pull.ErrorBody}";
                    return outcome;
                }
                // 404 = cloud file not created yet (first adoption). Anything else that
                // isn't a success/304 is a HARD failure: do NOT treat it as "file gone"
                // (that would overwrite the shared cloud with a partial local set).
                if (!pull.Exists && pull.StatusCode != 404) { outcome.Error = $"pull failed ({pull.StatusCode})"; RecordFailure(); return outcome; }
                // A 200 with no body is rejected rather than merged, since an empty remote would
                // index to no reminders and the merge would keep only the local set.
                if (pull.Exists && !pull.NotModified && string.IsNullOrEmpty(pull.Content))
                { outcome.Error = $"pull empty ({pull.StatusCode})"; RecordFailure(); return outcome; }

                // Sanitize the raw remote before any merge. NotModified 304 has no content.
                string remoteJson = null;
                if (pull.Exists && !pull.NotModified && !string.IsNullOrEmpty(pull.Content))
                    remoteJson = CloudEnvelope.SanitizeRemote(pull.Content);

                // Reached on 404, or after a 304/200 fell through with remoteJson already set only
                // when Exists is true, so this branch is first adoption only.
                if (!pull.Exists)
                {
                    // FIRST-ADOPTION RACE GUARD. Before we ever establish a cloud baseline,
                    // never blind-overwrite: another device may be creating the file right
                    // now. Re-check ONCE (cTag=null = always GET, no 304 ambiguity); if it landed
                    // with content, merge against it instead of overwriting; only if it is STILL
                    // absent/empty do we fall through to the blind adopt.
                    var confirm = await _onedrive.PullAsync(token, null).ConfigureAwait(false);
                    // A failed re-check is no proof of absence: the pass fails instead of adopting.
                    if (!confirm.Exists && confirm.StatusCode != 404) { outcome.Error = $"pull failed ({confirm.StatusCode})"; RecordFailure(); return outcome; }
                    if (confirm.Exists && !string.IsNullOrEmpty(confirm.Content))
                    {
                        SyncAuth.Diagnostic?.Invoke("diag: FIRST-SYNC race: cloud appeared concurrently, merging instead of overwrite");
                        remoteJson = CloudEnvelope.SanitizeRemote(confirm.Content);
                        // Taking the concurrent file's cTag makes the push below conditional on
                        // that exact version instead of a blind create.
                        _state.Current.LastCTag = confirm.CTag;
                        // fall through into the Exists path below (remoteJson now set)
                        pull = confirm;
                    }
                    else
                    {
                        // Adopt all local reminders into the cloud.
                        string fsLocal = _source.GetLocalJson();
                        string localProj = CloudEnvelope.Project(fsLocal);
                        // DIAGNOSTIC: count which reminders we're actually adopting into cloud.
                        outcome.LocalCount = CountReminders(fsLocal);
                        outcome.LocalTitles = ReminderTitles(fsLocal);
                        SyncAuth.Diagnostic?.Invoke($"diag: FIRST-SYNC push local={outcome.LocalCount}");
                        // A null precondition means an unconditional write; only reached when two
                        // pulls both saw no usable cloud file.
                        var push = await _onedrive.PushAsync(token, localProj, null).ConfigureAwait(false);
                        if (!push.Ok) { outcome.Error = push.Error; RecordFailure(); return outcome; }
                        // Persist new baseline
                        _state.Current.LastCloudJson = localProj;
                        _state.Current.LastCTag      = push.NewCTag;
                        _state.Current.ConsecutiveFailures = 0;
                        _state.Current.LastSyncUtc   = DateTime.UtcNow;
                        _state.Save();
                        outcome.Pushed = true;
                        return outcome;
                    }
                }

                // Remote unchanged since last baseline → push only if local diverged.
                if (pull.NotModified)
                {
                    var curLocal = _source.GetLocalJson();
                    outcome.LocalCount = CountReminders(curLocal);
                    // A 304 says the cloud still matches LastCTag, so LastCloudJson stands in for
                    // the remote and only local drift can need a push.
                    bool localDiverged = !CloudEnvelope.RemindersEqual(curLocal, _state.Current.LastCloudJson);
                    SyncAuth.Diagnostic?.Invoke($"diag: 304 unchanged local={outcome.LocalCount} (cloud current vs LastCTag)" + (localDiverged ? " -> local diverged, pushing" : " -> nothing to do"));
                    if (!localDiverged)
                    {
                        _state.Current.LastSyncUtc = DateTime.UtcNow;
                        _state.Save();
                        outcome.Unchanged = true;
                        return outcome;     // normal no-op cycle
                    }
                    var proj304 = CloudEnvelope.Project(curLocal);
                    var push304 = await _onedrive.PushAsync(token, proj304, _state.Current.LastCTag).ConfigureAwait(false);
                    if (push304.Conflict)
                    {
                        // rare: cloud changed between 304 and push -- ONE standard 3-way merge
                        var re = await _onedrive.PullAsync(token, null).ConfigureAwait(false);
                        // If the re-pull is absent or empty, push304 keeps its Conflict result and
                        // is reported as a failure below.
                        if (re.Exists && !string.IsNullOrEmpty(re.Content))
                        {
                            // Local is re-read rather than reusing curLocal because a local edit
                            // may have landed during the two network calls.
                            var reMerge = SyncMerger.Merge(_state.Current.LastCloudJson, _source.GetLocalJson(), CloudEnvelope.SanitizeRemote(re.Content), choices);
                            if (reMerge.Conflicts.Count > 0) outcome.Conflicts = reMerge.Conflicts;
                            if (!JsonEquals(reMerge.MergedJson, _source.GetLocalJson())) _source.AdoptMerged(reMerge.MergedJson);
                            proj304 = CloudEnvelope.Project(reMerge.MergedJson);
                            // Conditional on the cTag just read, so a third concurrent writer
                            // still gets a conflict rather than being overwritten.
                            push304 = await _onedrive.PushAsync(token, proj304, re.CTag).ConfigureAwait(false);
                        }
                    }
                    if (!push304.Ok) { outcome.Error = push304.Error; RecordFailure(); return outcome; }
                    _state.Current.LastCloudJson = proj304;
                    _state.Current.LastCTag = push304.NewCTag;
                    _state.Current.ConsecutiveFailures = 0;
                    _state.Current.LastSyncUtc = DateTime.UtcNow;
                    _state.Save();
                    outcome.Pushed = true;
                    await ConvergeAfterPushAsync(token, outcome, choices).ConfigureAwait(false);
                    return outcome;
                }

                // 3-way merge of local and remote against the last agreed cloud state.
                string localRaw = _source.GetLocalJson();

                outcome.LocalCount  = CountReminders(localRaw);
                outcome.RemoteCount = CountReminders(remoteJson);
                outcome.LocalTitles  = ReminderTitles(localRaw);
                outcome.RemoteTitles = remoteJson == null ? "(none)" : ReminderTitles(remoteJson);
                SyncAuth.Diagnostic?.Invoke($"diag: PULL local={outcome.LocalCount} | remote={outcome.RemoteCount}");

                // remoteJson is null only on the first-adoption race path when confirm had no
                // content is impossible, so here it holds the sanitized cloud body.
                var merge = SyncMerger.Merge(_state.Current.LastCloudJson, localRaw, remoteJson, choices);
                outcome.MergedCount  = CountReminders(merge.MergedJson);
                outcome.MergedTitles = ReminderTitles(merge.MergedJson);
                SyncAuth.Diagnostic?.Invoke($"diag: MERGED={outcome.MergedCount}" + (outcome.MergedCount != outcome.LocalCount ? $" (ADDED {outcome.MergedCount-outcome.LocalCount} from remote)" : ""));
                if (merge.Conflicts.Count > 0) outcome.Conflicts = merge.Conflicts;

                // adopt merged locally iff it actually changes local
                bool localChanged = !JsonEquals(merge.MergedJson, localRaw);
                // Adopting only on a real change avoids raising the source's Changed event, which
                // would schedule another sync after the 3 s debounce.
                if (localChanged) _source.AdoptMerged(merge.MergedJson);

                // PUSH (conditional, then single re-merge on conflict)
                var projected = CloudEnvelope.Project(merge.MergedJson);
                // Pushing against LastCTag fails with a conflict if anyone wrote after our pull,
                // which is what triggers the single re-merge.
                var pushResult = await _onedrive.PushAsync(token, projected, _state.Current.LastCTag).ConfigureAwait(false);
                if (pushResult.Conflict)
                {
                    // re-pull the current cloud copy
                    var rePull = await _onedrive.PullAsync(token, null).ConfigureAwait(false);
                    if (rePull.Exists && !string.IsNullOrEmpty(rePull.Content))
                    {
                        // re-merge once: local and remote may both have moved
                        var reMerge = SyncMerger.Merge(_state.Current.LastCloudJson, _source.GetLocalJson(), CloudEnvelope.SanitizeRemote(rePull.Content), choices);
                        SyncAuth.Diagnostic?.Invoke($"diag: RE-MERGE local={CountReminders(_source.GetLocalJson())} remote={CountReminders(rePull.Content)} merged={CountReminders(reMerge.MergedJson)}");
                        if (reMerge.Conflicts.Count > 0) outcome.Conflicts = reMerge.Conflicts;
                        if (!JsonEquals(reMerge.MergedJson, _source.GetLocalJson())) _source.AdoptMerged(reMerge.MergedJson);
                        projected = CloudEnvelope.Project(reMerge.MergedJson);
                        pushResult = await _onedrive.PushAsync(token, projected, rePull.CTag).ConfigureAwait(false);
                        // Only one retry per cycle; the failure is counted and the next trigger
                        // starts over from a fresh pull.
                        if (pushResult.Conflict) { outcome.Error = "still conflicting after retry"; RecordFailure(); return outcome; }
                    }
                }
                // Also catches a conflicting first push whose re-pull was absent or empty, since
                // Conflict is not Ok.
                if (!pushResult.Ok) { outcome.Error = pushResult.Error; RecordFailure(); return outcome; }

                // persist baseline & reset failure count
                _state.Current.LastCloudJson = projected;
                _state.Current.LastCTag      = pushResult.NewCTag;
                _state.Current.ConsecutiveFailures = 0;
                _state.Current.LastSyncUtc   = DateTime.UtcNow;
                _state.Save();
                outcome.Pushed = true;

                // POST-PUSH CONVERGENCE. After our push, immediately re-pull; if the cloud changed
                // since our push, merge again and fix-forward in this same cycle.
                await ConvergeAfterPushAsync(token, outcome, choices).ConfigureAwait(false);
                return outcome;
            }).ConfigureAwait(false);
            if (result.Conflicts != null) _reported = result.Conflicts;
            return result;
        }

        /// <summary>
        /// The pass that reported the conflicts already kept the newer edit on both sides, so
        /// each copy the user chose instead is put back locally as a new edit for this pass to push.
        /// </summary>
        void ApplyChoices(IDictionary<string, bool> choices)
        {
            var reported = _reported;
            _reported = null;
            if (reported == null) return;
            var doc = JObject.Parse(_source.GetLocalJson());
            if (!(doc["Reminders"] is JArray reminders)) return;
            bool changed = false;
            foreach (var conflict in reported)
            {
                if (!choices.TryGetValue(conflict.Id, out var keepLocal)) continue;
                var chosen = JObject.Parse(keepLocal ? conflict.LocalJson : conflict.RemoteJson);
                var current = reminders.OfType<JObject>().FirstOrDefault(o => string.Equals((string)o["Id"], conflict.Id, StringComparison.OrdinalIgnoreCase));
                if (current == null || !CloudEnvelope.ContentDiffers(current, chosen)) continue;
                chosen["Rev"] = Math.Max((long?)current["Rev"] ?? 0, (long?)chosen["Rev"] ?? 0) + 1;
                chosen["UpdatedAt"] = DateTime.UtcNow;
                current.Replace(chosen);
                changed = true;
            }
            if (changed) _source.AdoptMerged(doc.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>Post-push convergence: re-pull, absorb concurrent remote edits locally and
        /// re-push the merged result; a conflicting re-push is deferred to the next cycle.</summary>
        async Task ConvergeAfterPushAsync(string token, SyncOutcome outcome, IDictionary<string, bool> choices)
        {
            // Conditional on the cTag we just wrote: a 304 means nobody wrote after us and there
            // is nothing to absorb.
            var post = await _onedrive.PullAsync(token, _state.Current.LastCTag).ConfigureAwait(false);
            if (!(post.Exists && !post.NotModified) || string.IsNullOrEmpty(post.Content))
                return;
            var postMerge = SyncMerger.Merge(_state.Current.LastCloudJson, _source.GetLocalJson(), CloudEnvelope.SanitizeRemote(post.Content), choices);
            SyncAuth.Diagnostic?.Invoke($"diag: POST-PUSH re-pull merged={CountReminders(postMerge.MergedJson)} (absorbing concurrent remote edits)");
            if (postMerge.Conflicts.Count > 0) outcome.Conflicts = postMerge.Conflicts;
            if (!JsonEquals(postMerge.MergedJson, _source.GetLocalJson()))
                _source.AdoptMerged(postMerge.MergedJson);
            var proj = CloudEnvelope.Project(postMerge.MergedJson);
            var push2 = await _onedrive.PushAsync(token, proj, post.CTag).ConfigureAwait(false);
            if (push2.Conflict)
            {
                // Race: the cloud changed between pull and push. Do NOT overwrite; log and
                // let the NEXT cycle's merge resolve.
                SyncAuth.Diagnostic?.Invoke("diag: POST-PUSH re-push 412, deferring to next cycle");
                return;
            }
            // A failed re-push leaves the baseline from the first push intact and does not count
            // as a cycle failure.
            if (!push2.Ok) { SyncAuth.Diagnostic?.Invoke($"diag: POST-PUSH re-push failed: {push2.Error}"); return; }
            // Converged; baseline must equal what the remote now holds so the next cycle's
            // 304 / push precondition is current.
            _state.Current.LastCloudJson = proj;
            _state.Current.LastCTag      = push2.NewCTag;
            _state.Current.LastSyncUtc   = DateTime.UtcNow;
            _state.Save();
            outcome.Pushed = true;
        }

        void RecordFailure() { _state.Current.ConsecutiveFailures++; _state.Save(); }

        static bool JsonEquals(string a, string b)
        {
            // Empty and null are treated as equal only to themselves, so "" versus null counts as
            // a change.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return a == b;
            // Parsed comparison ignores formatting differences such as indentation and property
            // spacing, so reformatted but identical JSON is not re-adopted.
            try { return JToken.DeepEquals(JToken.Parse(a), JToken.Parse(b)); }
            catch { return a == b; }
        }

        static int CountReminders(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return 0;
            // Used only for diagnostics, so unparseable input reports 0 rather than failing the
            // cycle.
            try { var d = JObject.Parse(json); var a = d["Reminders"] as JArray; return a != null ? a.Count : 0; } catch { return 0; }
        }
        static string ReminderTitles(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "(none)";
            try { var d = JObject.Parse(json); var a = d["Reminders"] as JArray;
                  if (a != null) { var ts = new System.Collections.Generic.List<string>(); foreach (var t in a) { var o = t as JObject; if (o != null && o["Title"] != null) ts.Add((string)o["Title"]); } return "[" + string.Join(", ", ts) + "]"; }
            } catch { }
            return "(unparseable)";
        }
    }
}
