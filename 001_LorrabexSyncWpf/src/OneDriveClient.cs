/*
 * Reads and writes one reminders file in the OneDrive app folder through Microsoft Graph, using a
 * single HttpClient shared by every instance. A pull sends a metadata GET with If-None-Match to
 * get the item's cTag, then GETs the content; a push PUTs the content with If-Match set to the
 * last known cTag. The caller keeps the cTag from each result and passes it to the next call.
 * GraphGet turns thrown request errors into a 503 result, and MakeEtag gives both headers the same
 * quoted form.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Lorrabex.Sync.Wpf
{
    /// <summary>
    /// OneDrive data-transfer client for the App Folder file:<br/>
    /// <c>me/drive/special/approot:/reminders.json</c><br/>
    ///
    /// Pull: fetch the item's cTag (with If-None-Match), then the content. Push: PUT with
    /// If-Match using the last-known cTag; 412 is surfaced as an explicit conflict (we never
    /// auto-overwrite a newer server copy). Uses the Microsoft Graph REST endpoints directly.
    /// </summary>
    internal sealed class OneDriveClient
    {
        /// <summary>
        /// LORRABEX_GRAPH_URL, when set, replaces the Graph address, e.g. with a stand-in's
        /// http://127.0.0.1:5080/ on a machine that can't reach Graph.
        /// </summary>
        private static readonly string GraphBase = Environment.GetEnvironmentVariable("LORRABEX_GRAPH_URL") is string url && url.Length > 0
            ? url : "https://graph.microsoft.com/v1.0/";
        /// <summary>
        /// Relative with no leading slash, so it is appended to GraphBase; a base address without a
        /// trailing slash would lose its last segment when the URI is resolved.
        /// </summary>
        private const string ItemPath = "me/drive/special/approot:/reminders.json";

        /// <summary>
        /// The base address is fixed when the type initializes, so the environment variable is read
        /// only once per process.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { BaseAddress = new Uri(GraphBase) };

        public sealed class PullResult
        {
            public bool Exists;
            public bool NotModified;
            public string? Content;
            public string? CTag;
            public int StatusCode;
            public string? ErrorBody;
        }

        public async Task<PullResult> PullAsync(string accessToken, string? knownCTag = null)
        {
            // $select trims the metadata to cTag and id. Sending knownCTag as If-None-Match lets
            // the server answer 304 when nothing changed.
            var meta = await GraphGet(ItemPath + "?$select=cTag,id", accessToken, knownCTag).ConfigureAwait(false);
            // A 304 has no body, so the known cTag is echoed back as the current one.
            if (meta.Status == HttpStatusCode.NotModified)
                return new PullResult { Exists = true, NotModified = true, CTag = knownCTag, StatusCode = (int)meta.Status };
            // A null body is only the guard for parsing below.
            if (meta.Status == HttpStatusCode.NotFound || meta.Body == null)
                return new PullResult { Exists = false, StatusCode = (int)meta.Status, ErrorBody = meta.Body };
            // Reported as 401 with Exists false, so an expired token shows up as its own status
            // rather than as a generic failure.
            if (meta.Status == HttpStatusCode.Unauthorized)
                return new PullResult { Exists = false, StatusCode = 401, ErrorBody = meta.Body };
            // Any other failure (throttling, a server error, or a failed request, which GraphGet
            // returns as status 503) fails the pull, so no content goes out without its cTag.
            if (!meta.IsSuccess)
                return new PullResult { Exists = false, StatusCode = (int)meta.Status, ErrorBody = meta.Body };
            string? cTag = null;
            // Graph returns the tag quoted, so "x" becomes x. If the body does not parse, the cTag
            // stays null and a later push sends no If-Match.
            try { cTag = ((string?)JObject.Parse(meta.Body)["cTag"])?.Trim('"'); } catch { }
            // The cTag was read before this request. If the file changes in between, the stale
            // cTag makes the next push fail with 412 instead of overwriting the change.
            var content = await GraphGet(ItemPath + ":/content", accessToken).ConfigureAwait(false);
            if (!content.IsSuccess || content.Body == null)
                return new PullResult { Exists = false, StatusCode = (int)content.Status, ErrorBody = content.Body };
            return new PullResult { Exists = true, Content = content.Body, CTag = cTag, StatusCode = (int)content.Status };
        }

        public sealed class PushResult
        {
            public bool Ok;
            public bool Conflict;
            public string? NewCTag;
            public string? Error;
            public int StatusCode;
        }

        /// <summary>
        /// With a null or empty lastCTag, no If-Match is sent and the PUT overwrites whatever is on
        /// the server.
        /// </summary>
        public async Task<PushResult> PushAsync(string accessToken, string content, string? lastCTag)
        {
            string contentUrl = ItemPath + ":/content";
            var req = new HttpRequestMessage(HttpMethod.Put, contentUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
            var ifMatch = MakeEtag(lastCTag);
            if (ifMatch != null) req.Headers.IfMatch.Add(ifMatch);
            // A thrown exception returns Ok false, Conflict false and StatusCode 0, with the
            // exception message in Error.
            try
            {
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                // The 412 is checked before the generic failure branch, so a changed server copy
                // comes back as Conflict and not as a plain error.
                if (resp.StatusCode == HttpStatusCode.PreconditionFailed)
                    return new PushResult { Conflict = true, Error = "HTTP 412: the cloud copy changed", StatusCode = 412 };
                if (!resp.IsSuccessStatusCode)
                {
                    var errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new PushResult { Error = $"HTTP {(int)resp.StatusCode}: {errBody}", StatusCode = (int)resp.StatusCode };
                }
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                string? newCTag = null;
                // Prefers cTag and falls back to eTag. NewCTag stays null if neither is present or
                // the body is not JSON.
                try { var obj = JObject.Parse(body); newCTag = ((string?)obj["cTag"] ?? (string?)obj["eTag"])?.Trim('"'); } catch { }
                return new PushResult { Ok = true, NewCTag = newCTag, StatusCode = (int)resp.StatusCode };
            }
            catch (Exception ex) { return new PushResult { Error = ex.Message }; }
        }

        /// <summary>
        /// Strips then restores the quotes, so abc and "abc" both become "abc". Null, empty and ""
        /// give null, and then no header is added.
        /// </summary>
        private static EntityTagHeaderValue? MakeEtag(string? tag)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            var clean = tag!.Trim('"');
            return clean.Length == 0 ? null : new EntityTagHeaderValue("\"" + clean + "\"");
        }

        private sealed class RawResult { public HttpStatusCode Status; public bool IsSuccess; public string? Body; }

        private async Task<RawResult> GraphGet(string relativeUrl, string accessToken, string? ifNoneMatch = null)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, relativeUrl))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var noneMatch = MakeEtag(ifNoneMatch);
                if (noneMatch != null) req.Headers.IfNoneMatch.Add(noneMatch);
                try
                {
                    var resp = await _http.SendAsync(req).ConfigureAwait(false);
                    // The body is read even for failures, so Graph's error text reaches ErrorBody.
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new RawResult { Status = resp.StatusCode, IsSuccess = resp.IsSuccessStatusCode, Body = body };
                }
                catch (Exception ex) { return new RawResult { Status = HttpStatusCode.ServiceUnavailable, IsSuccess = false, Body = ex.Message }; }
            }
        }
    }
}
