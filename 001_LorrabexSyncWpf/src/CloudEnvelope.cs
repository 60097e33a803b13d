using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorrabex.Sync.Wpf
{
    /// <summary>
    /// Shapes the reminders container exchanged with the cloud copy: device-local
    /// reminder fields are stripped so they never round-trip between devices.
    /// </summary>
    internal static class CloudEnvelope
    {
        /// <summary>
        /// Device-local reminder fields that must NOT ride ordinary sync.
        /// RingtonePath is an absolute local file path.
        /// </summary>
        private static readonly HashSet<string> ExcludedReminderFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "NextDueAt", "nextDueAt",
            "RingtonePath", "ringtonePath",
            "ImportedOverdue", "importedOverdue",
            "NotifiedAt", "notifiedAt",
            "CompletedAt", "completedAt"
        };

        /// <summary>
        /// Removes device-local fields from every object in "Reminders" and returns indented JSON.
        /// Blank input is returned unchanged. Malformed JSON throws JsonReaderException. A
        /// container without a "Reminders" array is only reformatted.
        /// </summary>
        public static string Project(string localFileContainerJson)
        {
            if (string.IsNullOrWhiteSpace(localFileContainerJson)) return localFileContainerJson;
            var root = JObject.Parse(localFileContainerJson);
            var reminders = root["Reminders"] as JArray;
            if (reminders != null)
            {
                foreach (var token in reminders)
                {
                    var obj = token as JObject;
                    if (obj == null) continue;
                    // Both Pascal and camel spellings are listed because matching is ordinal and
                    // case-sensitive.
                    foreach (var field in ExcludedReminderFields) obj.Remove(field);
                }
            }
            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Strip device-local-only reminder fields from a remote (cloud) container JSON blob.
        /// </summary>
        public static string SanitizeRemote(string cloudJson) => Project(cloudJson);

        // -------- reminder-cohort helpers (used by the sync pull/push eval) --------

        /// <summary>Clone a reminder object with device-local-only fields removed. Does NOT mutate.</summary>
        internal static JObject? StripLocalOnly(JObject? reminder)
        {
            if (reminder == null) return null;
            var clone = (JObject)reminder.DeepClone();
            foreach (var field in ExcludedReminderFields) clone.Remove(field);
            return clone;
        }

        /// <summary>
        /// Fields owned by the device rather than entered by the user. Ids are excluded too, so
        /// ContentDiffers compares content only and never identity.
        /// </summary>
        private static readonly HashSet<string> SystemReminderFields = new HashSet<string>(StringComparer.Ordinal)
        {
            // fields the device owns; not user content
            "IsCompleted", "isCompleted", "CompletedAt", "completedAt",
            "NotifiedAt", "notifiedAt", "DeletedAt", "deletedAt",
            "Rev", "rev", "SourceDeviceId", "sourceDeviceId", "CreatedAt", "createdAt", "UpdatedAt", "updatedAt", "Id", "id"
        };

        /// <summary>Clone a reminder with device-system fields also removed (content comparison).</summary>
        internal static JObject? StripSystem(JObject? reminder)
        {
            if (reminder == null) return null;
            var clone = (JObject)reminder.DeepClone();
            foreach (var field in SystemReminderFields) clone.Remove(field);
            return clone;
        }

        /// <summary>
        /// True when two reminders have different user content, ignoring system fields.
        /// </summary>
        internal static bool ContentDiffers(JObject? left, JObject? right)
        {
            var cl = StripSystem(left);
            var cr = StripSystem(right);
            // Two nulls count as equal; exactly one null counts as different.
            if (cl == null || cr == null) return cl != null || cr != null;
            return !JToken.DeepEquals(cl, cr);
        }

        /// <summary>
        /// Cohort-equivalence for reminders only; other container members are not compared.
        /// </summary>
        internal static bool RemindersEqual(string containerA, string containerB)
        {
            return JToken.DeepEquals(RemindersOnly(containerA), RemindersOnly(containerB));
        }

        /// <summary>
        /// Returns the reminders, minus local-only fields, sorted by Id so that order in the file
        /// does not affect equality. Blank, unparseable or missing "Reminders" all give an empty
        /// array, so such containers compare equal to each other.
        /// </summary>
        private static JToken RemindersOnly(string containerJson)
        {
            var empty = new JArray(); // no Reminders -> nothing to sync
            if (string.IsNullOrWhiteSpace(containerJson)) return empty;
            try
            {
                var parsed = JObject.Parse(containerJson);
                if (!(parsed["Reminders"] is JArray src)) return empty;
                var rems = new List<JObject>();
                foreach (var t in src)
                {
                    // Non-object array entries are dropped.
                    if (t is JObject o) rems.Add(StripLocalOnly(o)!);
                }
                // A reminder without an Id sorts as "", ahead of all others.
                rems.Sort((a, b) => string.CompareOrdinal(IdOf(a), IdOf(b)));
                foreach (var r in rems) empty.Add(r);
            }
            catch { /* unparseable -> empty */ }
            return empty;
        }

        /// <summary>
        /// "Id" wins over "id" when both are present.
        /// </summary>
        private static string IdOf(JObject? r) => r?["Id"]?.ToString() ?? r?["id"]?.ToString() ?? "";
    }
}
