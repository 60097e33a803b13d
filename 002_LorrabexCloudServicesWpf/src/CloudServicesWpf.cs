using System;
using System.Net;

namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// WebClient whose requests time out after TimeoutMs milliseconds. The constructor value
    /// replaces the 15000 default.
    /// </summary>
    internal sealed class TimedWebClient : WebClient
    {
        public int TimeoutMs { get; set; } = 15000;

        public TimedWebClient(int timeoutMs) { TimeoutMs = timeoutMs; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // Only a non-null request gets the timeout. Request settings made elsewhere are left
            // as they are.
            if (request != null) request.Timeout = TimeoutMs;
            return request;
        }
    }

    /// <summary>
    /// Plain result holder. Status takes the UpdateCheckStatus values, or 0 when neither applies.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public int Status;
        public string VerInfo;
        public string DownLink;
        public string BlogUrl;
        public int Build;
        public int ForceUpdate;
    }

    /// <summary>Values of <see cref="UpdateCheckResult.Status"/>, as CloudServices sets them (0: none).</summary>
    public static class UpdateCheckStatus
    {
        public const int HasUpdate = 1;   // newer build on the server
        public const int Latest = 2;      // same build on the server
    }

    public sealed class AdBannerResult
    {
        public int Id;
        public string Title;
        public string Tip;
        public string Link;
        public string Language;
        public byte[] Png;          // PNG bytes (may be null)
        public bool FromCache;
    }
}
