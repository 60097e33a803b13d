/*
 * Turns launch at logon on or off by writing or removing one value under the current user's Run
 * key. The value points at the running executable and adds a tray flag.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace LorrabexReminder
{
    /// <summary>Current user Run-key auto start.</summary>
    public static class AutoStartHelper
    {
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "LorrabexReminder";

        public static void Apply(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath, true);
                // A missing Run key is left alone rather than created.
                if (key == null) return;

                if (enable)
                {
                    var path = ProcessPath();
                    // Nothing is written when the executable path cannot be read. The quotes keep
                    // a path that contains spaces intact.
                    if (!string.IsNullOrEmpty(path))
                        key.SetValue(ValueName, $"\"{path}\" --tray");
                }
                else if (key.GetValue(ValueName) != null)
                {
                    key.DeleteValue(ValueName, false);
                }
            }
            catch (Exception ex)
            {
                // Registry errors are logged and swallowed, so the caller never sees them.
                Logger.Write("AutoStart", "Failed to apply autostart=" + enable + ": " + ex.Message);
            }
        }

        private static string ProcessPath()
        {
            try
            {
                return Process.GetCurrentProcess().MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }
    }
}
