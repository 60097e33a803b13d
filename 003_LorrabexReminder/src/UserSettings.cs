/*
 * Holds per-user preferences and bookkeeping values persisted as JSON in AppPaths.SettingsFile.
 * Current loads one shared instance on first access and returns that instance afterwards. Load
 * deserializes the file, normalizes the device id and stamps a missing install time. Save writes
 * the whole object back and swallows every exception, so callers never learn of a failed write.
 * Read news ids live in NewsMsgIds as one comma-delimited string, which MarkNewsRead extends and
 * IsNewsRead searches.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace LorrabexReminder
{
    public class UserSettings
    {
        private static UserSettings _current;

        public string DeviceId { get; set; }
        public string Theme { get; set; } = "Beige";
        public string Language { get; set; } = "en";
        public bool MinimizeToTrayOnClose { get; set; } = true;
        public bool AutoStartOnBoot { get; set; } = true;
        public bool EncryptLocalData { get; set; } = false;
        public bool LegacyDataHandled { get; set; }

        // popup state
        public bool PopupPositionRemembered { get; set; }
        public double PopupLeft { get; set; }
        public double PopupTop { get; set; }

        // main window
        public double MainWindowWidth { get; set; }
        public double MainWindowHeight { get; set; }
        /// <summary>
        /// Starts as NaN rather than 0, so a position never saved differs from a real position at
        /// 0.
        /// </summary>
        public double MainWindowLeft { get; set; } = double.NaN;
        public double MainWindowTop { get; set; } = double.NaN;
        public bool MainWindowMaximized { get; set; }

        // advertise
        public string AdMsgIds { get; set; } = "";
        /// <summary>
        /// Returns the first positive number in AdMsgIds, not the largest: "7,12" gives 7. A blank
        /// string, or entries that are all non-numeric or non-positive, give 0.
        /// </summary>
        public int GetLastAdId()
        {
            if (string.IsNullOrEmpty(AdMsgIds)) return 0;
            foreach (var idStr in AdMsgIds.Split(','))
            {
                if (int.TryParse(idStr, out var n) && n > 0) return n;
            }
            return 0;
        }
        public string AdTitle { get; set; } = "";
        public string AdTip { get; set; } = "";
        public string AdLink { get; set; } = "";
        public string AdLanguage { get; set; } = "";
        public long AdMetaCheckedUnix { get; set; }

        // news
        public string NewsMsgIds { get; set; } = "";

        // feedback prompt
        public bool RatingPromptShown { get; set; }
        public long InstallUnix { get; set; }

        // update scheduling
        public int UpdateFrequency { get; set; } = 1;
        public long UpdateLastCheck { get; set; }

        // quick snooze duration
        public int SnoozeAllMinutes { get; set; } = 5;

        // feedback prompt version gate
        public string FeedbackPromptShownVersion { get; set; } = "";

        // Max news id seen.
        public int MaxNewsId()
        {
            // Starting at 0 means negative ids never win. Empty parts from the leading and
            // trailing commas fail TryParse and are skipped, so ",3,9,5," gives 9.
            int m = 0;
            if (!string.IsNullOrEmpty(NewsMsgIds))
            {
                foreach (var s in NewsMsgIds.Split(','))
                    if (int.TryParse(s, out var n) && n > m) m = n;
            }
            return m;
        }

        /// <summary>
        /// Looks for the id with a comma on each side, so 1 is not found inside ",12,". This relies
        /// on the comma-wrapped form that the MarkNewsRead methods write.
        /// </summary>
        public bool IsNewsRead(int id) => NewsMsgIds.Contains("," + id.ToString() + ",");

        public void MarkNewsRead(int id)
        {
            if (id <= 0 || IsNewsRead(id)) return;
            // Adds a leading comma if absent, then the id and a trailing comma: "" with 4 becomes
            // ",4,", then 7 gives ",4,7,".
            NewsMsgIds = (NewsMsgIds.StartsWith(",") ? NewsMsgIds : "," + NewsMsgIds) + id + ",";
            Save();
        }

        /// <summary>
        /// Saves once for the whole batch, and only if some id was added. A repeated id in the
        /// input is skipped because IsNewsRead sees the earlier append.
        /// </summary>
        public void MarkNewsRead(System.Collections.Generic.IEnumerable<int> ids)
        {
            bool changed = false;
            foreach (var id in ids)
            {
                if (id <= 0 || IsNewsRead(id)) continue;
                NewsMsgIds = (NewsMsgIds.StartsWith(",") ? NewsMsgIds : "," + NewsMsgIds) + id + ",";
                changed = true;
            }
            if (changed) Save();
        }

        public static UserSettings Current => _current ?? (_current = Load());

        public static UserSettings Load()
        {
            try
            {
                if (File.Exists(AppPaths.SettingsFile))
                {
                    var json = File.ReadAllText(AppPaths.SettingsFile);
                    // A read or parse failure, or a null result, drops through to fresh defaults,
                    // which leave the existing file as it is.
                    var s = JsonConvert.DeserializeObject<UserSettings>(json, JsonDefaults.Settings);
                    if (s != null)
                    {
                        s.DeviceId = NormalizeDeviceId(s.DeviceId);
                        // A recorded feedback-prompt version forces RatingPromptShown true, so
                        // both flags agree after loading.
                        if (!string.IsNullOrEmpty(s.FeedbackPromptShownVersion)) s.RatingPromptShown = true;
                        // A missing or non-positive install time is set to now and saved at once,
                        // so later loads keep that first time.
                        if (s.InstallUnix <= 0)
                        {
                            s.InstallUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            try { s.Save(); } catch { }
                        }
                        return s;
                    }
                }
            }
            catch (Exception ex) { Logger.Write("Settings", "Load failed: " + ex.Message); }
            // Format B gives the GUID as hyphenated hex digits inside braces, the same form
            // NormalizeDeviceId produces.
            var fresh = new UserSettings { DeviceId = System.Guid.NewGuid().ToString("B"), Theme = "Beige", EncryptLocalData = false };
            fresh.InstallUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With no file yet, the defaults are written at once, which also persists the new
            // device id and install time.
            if (!File.Exists(AppPaths.SettingsFile)) try { fresh.Save(); } catch { }
            return fresh;
        }

        /// <summary>
        /// Empty input, or text that does not parse as a GUID, gets a new braced GUID. Trimmed text
        /// already wrapped in braces is kept without parsing. Any other parsable GUID, such as a
        /// plain hyphenated one, is rewritten with braces.
        /// </summary>
        private static string NormalizeDeviceId(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return Guid.NewGuid().ToString("B");
            var s = raw.Trim();
            if (s.StartsWith("{") && s.EndsWith("}")) return s;
            if (!Guid.TryParse(s, out var g)) return Guid.NewGuid().ToString("B");
            return g.ToString("B");
        }

        public void Save()
        {
            try
            {
                AppPaths.EnsureBaseDir();
                // Normalizing on every save stores the id in braced form even when code assigned
                // it in another format.
                if (string.IsNullOrEmpty(DeviceId)) DeviceId = System.Guid.NewGuid().ToString("B");
                else DeviceId = NormalizeDeviceId(DeviceId);
                var json = JsonConvert.SerializeObject(this, JsonDefaults.Settings);
                File.WriteAllText(AppPaths.SettingsFile, json);
            }
            catch { }
        }
    }
}
