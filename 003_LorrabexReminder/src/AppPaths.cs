/*
 * Builds every storage location under one folder in the user's roaming application data, and
 * creates the base and log folders on demand.
 */
using System;
using System.IO;

namespace LorrabexReminder
{
    internal static class AppPaths
    {
        public static readonly string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lorrabex Reminder");

        public static readonly string DataFile = Path.Combine(BaseDir, "reminders.json");
        public static readonly string BakFile = Path.Combine(BaseDir, "reminders.json.bak");
        public static readonly string SettingsFile = Path.Combine(BaseDir, "settings.json");
        public static readonly string LogDir = Path.Combine(BaseDir, "logs");
        public static readonly string UpdateInfoDir = Path.Combine(BaseDir, "UpdateInfo");

        public static string LogFile
        {
            get
            {
                // Computed on each read from the local date, so a process that runs past midnight
                // starts writing a new daily file.
                var date = System.DateTime.Now.ToString("yyyy-MM-dd");
                return Path.Combine(LogDir, $"wr-{date}.log");
            }
        }

        public static void EnsureBaseDir()
        {
            // CreateDirectory does nothing when the folder already exists, so this can be called
            // before every write.
            Directory.CreateDirectory(BaseDir);
        }

        public static void EnsureLogDir()
        {
            Directory.CreateDirectory(LogDir);
        }
    }
}
