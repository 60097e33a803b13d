using System;
namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Per-product configuration for the shared Lorrabex cloud services. The shared code reads
    /// its configuration via the static Active
    /// </summary>
    public sealed class CloudServiceConfig
    {
        /// <summary>
        /// These defaults stay in effect unless a product assigns its own values.
        /// </summary>
        public string ProductName { get; set; } = "Lorrabex Reminder";
        public int RatingProductId { get; set; } = 5;
        public string CacheDir { get; set; }
        public string DeviceId { get; set; }
        public string Version { get; set; }
        public bool IsPro { get; set; }
        public ILogger Logger { get; set; }
        /// <summary>Current UI language code (e.g. "en").</summary>
        public Func<string> LanguageProvider { get; set; }
        /// <summary>
        /// Swapping Active redirects all shared code at once. A null Logger or a null Active makes
        /// CloudLog drop its messages without error.
        /// </summary>
        public static CloudServiceConfig Active { get; set; } = new CloudServiceConfig();

        /// <summary>
        /// LORRABEX_SERVER_URL, when set (e.g. http://127.0.0.1:5080), replaces the scheme and host
        /// of a vendor server URL, so the services can be pointed at a stand-in.
        /// </summary>
        internal static string ServerUrl(string url)
        {
            var server = Environment.GetEnvironmentVariable("LORRABEX_SERVER_URL");
            if (string.IsNullOrEmpty(server)) return url;
            int path = url.IndexOf('/', url.IndexOf("//", StringComparison.Ordinal) + 2);
            return server.TrimEnd('/') + url.Substring(path);
        }
    }
}
