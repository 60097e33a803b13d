/*
 * Sends log lines to the active configuration's logger and ignores any exception on the way; trace
 * lines are written only when an environment variable enables them.
 */
using System;
namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Central trace helper. TRACE lines are written ONLY when
    /// the LORRABEX_CLOUD_TRACE environment variable is set to 1/true.
    /// </summary>
    internal static class CloudLog
    {
        /// <summary>
        /// Once true it stays true; while false, each trace call reads the environment variable
        /// again.
        /// </summary>
        private static volatile bool _traceEnabled;
        private static readonly object _traceCheckLock = new object();

        public static void Trace(string source, string message)
        {
            try
            {
                if (!IsTraceEnabled()) return;
                // If Active or its Logger is null, the line is dropped.
                CloudServiceConfig.Active?.Logger?.Write(source, "[TRACE] " + message);
            }
            catch
            {
            }
        }

        public static void Write(string source, string message)
        {
            try
            {
                CloudServiceConfig.Active?.Logger?.Write(source, message);
            }
            catch
            {
            }
        }

        private static bool IsTraceEnabled()
        {
            if (_traceEnabled)
                return true;
            lock (_traceCheckLock)
            {
                // Checked again inside the lock so a waiting thread sees the value another thread
                // just set.
                if (_traceEnabled)
                    return true;
                var e = Environment.GetEnvironmentVariable("LORRABEX_CLOUD_TRACE");
                // Accepts "1" or "true" in any casing, e.g. "TRUE"; "yes" or "0" leave tracing
                // off.
                _traceEnabled = !string.IsNullOrEmpty(e) && (e == "1" || e.Equals("true", StringComparison.OrdinalIgnoreCase));
                return _traceEnabled;
            }
        }
    }
}
