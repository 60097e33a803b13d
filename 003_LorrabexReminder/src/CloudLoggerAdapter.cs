/*
 * Adapts a library logging interface onto the app's Logger, so library messages land in the same
 * log.
 */
using Lorrabex.CloudServices.Wpf;

namespace LorrabexReminder
{
    /// <summary>Bridges Lorrabex.CloudServices.Wpf logging to the app logger.</summary>
    internal sealed class CloudLoggerAdapter : ILogger
    {
        public void Write(string source, string message)
        {
            Logger.Write(source, message);
        }

        /// <summary>
        /// Trace output is dropped.
        /// </summary>
        public void Trace(string source, string message)
        {
        }
    }
}
