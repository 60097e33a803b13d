using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Lorrabex.Sync.Wpf
{
    /// <summary>One detected conflict: both sides edited the same reminder since last sync.</summary>
    public sealed class SyncConflict
    {
        public string Id;
        public string LocalJson;   // local side
        public string RemoteJson;  // cloud side
    }

    /// <summary>
    /// Pure 3-way per-reminder merger, edits-win policy.
    /// </summary>
    internal static class SyncMerger
    {
        public sealed class MergeResult
        {
            public string MergedJson;
            public List<SyncConflict> Conflicts;
        }

        /// <param name="preferLocal">Optional per-id choices (true = keep local, false = keep remote).</param>
        public static MergeResult Merge(
            string baseJson, string localJson, string remoteJson,
            IDictionary<string, bool> preferLocal = null)
        {
            var L = Index(localJson);
            var R = Index(remoteJson);
            // Base = last agreed cloud state.
            var B = Index(baseJson);

            // The output starts from local so that non-reminder settings in the local file survive
            // the merge.
            var outDoc = JObject.Parse(string.IsNullOrWhiteSpace(localJson) ? "{}" : localJson);
            var localMeta = new JObject();
            foreach (var p in outDoc.Properties())
                if (p.Name != "Reminders") localMeta[p.Name] = p.Value.DeepClone();

            var merged        = new JArray();
            var conflicts     = new List<SyncConflict>();

            // Ids present only in base are not visited, so a reminder dropped from both sides
            // simply disappears.
            var ids = new HashSet<string>(L.Keys);
            ids.UnionWith(R.Keys);

            foreach (var id in ids)
            {
                L.TryGetValue(id, out var lr);
                R.TryGetValue(id, out var rr);
                B.TryGetValue(id, out var br);

                var picked = Resolve(lr, rr, br, conflicts, id, preferLocal);
                if (picked != null) merged.Add(picked.DeepClone());
            }

            localMeta["Reminders"] = merged;
            return new MergeResult
            {
                MergedJson = localMeta.ToString(Newtonsoft.Json.Formatting.Indented),
                Conflicts  = conflicts
            };
        }

        /// Picks one side per id: tombstones win, then explicit choices, then whichever side
        /// edited since base; if both edited to different states, a conflict is logged and the
        /// newer edit wins.
        static JObject Resolve(JObject L, JObject R, JObject B, List<SyncConflict> conflicts, string id, IDictionary<string, bool> preferLocal)
        {
            // A reminder missing on one side is taken from the other even when base had it, so a
            // hard removal never propagates; deletions must be tombstones.
            if (L == null) return R;
            if (R == null) return L;
            bool lt = IsTomb(L), rt = IsTomb(R);
            // Tombstones beat explicit choices; if both are tombstones the local one is kept.
            if (lt || rt) return lt ? L : R;
            if (preferLocal != null && preferLocal.TryGetValue(id, out var useLocal)) return useLocal ? L : R;

            // Compare without local-only keys.
            var Lm = CloudEnvelope.StripLocalOnly(L);
            var Rm = CloudEnvelope.StripLocalOnly(R);
            var Bm = B == null ? null : CloudEnvelope.StripLocalOnly(B);

            // A side counts as edited when there is no base, its Rev moved, or its content differs from base.
            bool ledit = Bm == null || RevOf(L) != RevOf(Bm) || !JToken.DeepEquals(Lm, Bm);
            bool redit = Bm == null || RevOf(R) != RevOf(Bm) || !JToken.DeepEquals(Rm, Bm);

            if (ledit && redit && !JToken.DeepEquals(Lm, Rm))
            {
                // Lm and Rm differ, but a conflict is surfaced only if ContentDiffers agrees;
                // otherwise the higher Rev wins silently.
                if (CloudEnvelope.ContentDiffers(L, R))
                {
                    conflicts.Add(new SyncConflict { Id = id, LocalJson = L.ToString(Newtonsoft.Json.Formatting.None), RemoteJson = R.ToString(Newtonsoft.Json.Formatting.None) });
                }
                return HigherRev(L, R); // newest edit wins; deterministic on tie
            }

            if (ledit) return L;   // local edited
            if (redit) return R;   // remote only diverged
            return L;              // neither edited → base-equal steady state
        }

        static JObject HigherRev(JObject L, JObject R)
        {
            var lr = RevOf(L); var rr = RevOf(R);
            if (lr != rr) return lr > rr ? L : R;
            // same rev → UpdatedAt wins
            var lu = UpdatedAtOf(L); var ru = UpdatedAtOf(R);
            // Rev 3 against Rev 3 with UpdatedAt 10:00 and 10:05 picks the 10:05 side.
            if (lu.HasValue && ru.HasValue && lu.Value != ru.Value)
                return lu.Value > ru.Value ? L : R;
            // Identical or missing timestamps — prefer LOCAL.
            return L;
        }

        // ---- helpers --------------------------------------------------------
        static Dictionary<string, JObject> Index(string docJson)
        {
            var map = new Dictionary<string, JObject>();
            if (string.IsNullOrWhiteSpace(docJson)) return map;
            var root = JObject.Parse(docJson);
            var arr = root["Reminders"] as JArray;
            if (arr != null) foreach (JToken t in arr)
            {
                var o = t as JObject;
                if (o != null && o["Id"] != null)
                    map[o["Id"].ToString().ToUpperInvariant()] = o;
            }
            return map;
        }

        static bool IsTomb(JObject r) { var d = r["DeletedAt"]; return d != null && d.Type != JTokenType.Null && !string.IsNullOrEmpty(d.ToString()); }
        /// <summary>
        /// The (long) cast throws for non-numeric Rev values, which aborts the merge.
        /// </summary>
        static long RevOf(JObject r) { var v = r["Rev"]; return v != null && v.Type != JTokenType.Null ? (long)v : 0; }
        static DateTime? UpdatedAtOf(JObject r)
        {
            var v = r["UpdatedAt"];
            if (v == null || v.Type == JTokenType.Null) return null;
            return DateTime.TryParse(v.ToString(), null, DateTimeStyles.RoundtripKind, out DateTime d) ? (DateTime?)d : null;
        }
    }
}
