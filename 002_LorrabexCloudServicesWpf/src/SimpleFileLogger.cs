using System;
using System.IO;

namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Minimal append-only line logger: one daily file
    /// (<c>cloud-yyyy-MM-dd.log</c>) in the given directory, one timestamped
    /// line per <see cref="Write(string,string)"/>.
    /// All disk I/O is wrapped in try/catch: a logging failure must never
    /// throw into a caller.
    /// </summary>
    public sealed class SimpleFileLogger : ILogger
    {
        private readonly string _logDir;
        private readonly object _gate = new object();

        public SimpleFileLogger(string logDirectory)
        {
            // A null directory is rejected here, not at the first write.
            _logDir = logDirectory ?? throw new ArgumentNullException("logDirectory");
        }

        public void Write(string source, string message)
        {
            try
            {
                // Runs on every write, so a deleted log directory is created again. If the
                // directory already exists, nothing changes.
                Directory.CreateDirectory(_logDir);
                string file = Path.Combine(_logDir,
                    "cloud-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                string line = DateTime.Now.ToString("o") + "  [" + source + "]  " + message;
                // The lock only serializes writes made through this instance.
                lock (_gate)
                {
                    File.AppendAllText(file, line + Environment.NewLine);
                }
            }
            catch { }
        }

        public void Trace(string source, string message) => Write(source, message);
    }
}
