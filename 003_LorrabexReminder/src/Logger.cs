using System;
using System.IO;

namespace LorrabexReminder
{
    /// <summary>
    /// The app's log: one timestamped line per Write, appended to the day's AppPaths.LogFile. A
    /// logging failure never reaches the caller.
    /// </summary>
    internal static class Logger
    {
        private static readonly object Gate = new object();

        public static void Write(string source, string message)
        {
            try
            {
                AppPaths.EnsureLogDir();
                string line = DateTime.Now.ToString("o") + "  [" + source + "]  " + message;
                lock (Gate)
                {
                    File.AppendAllText(AppPaths.LogFile, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
