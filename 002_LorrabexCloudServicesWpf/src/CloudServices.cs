/*
 * Talks to a remote HTTP service for a WPF host window: it checks for a newer build, picks an ad
 * banner and downloads its image, and shows news and support pages in WebPopupWindow dialogs.
 * Update checks and ad fetches start on the thread pool and return an IntPtr made from a GCHandle
 * to a private state object. When the work finishes, the worker posts a window message; the host
 * reads the result with GetUpdateResult or GetAdBanner and must then pass the same handle to
 * ReleaseUpdate or ReleaseAdBanner. News and support fetch their JSON and page content in loaders
 * handed to the popup window. Every network or parse failure is logged and becomes "no result"
 * rather than an exception for the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace Lorrabex.CloudServices.Wpf
{
    /// <summary>
    /// Pure managed implementation of the CloudServices HTTP API: update check, ad banner,
    /// news and support popups. Completion is reported back to the owner window via PostMessage.
    /// </summary>
    public static class CloudServices
    {
        /// <summary>
        /// Re-exposes the message id from CloudMessages so hosts can reach it through this class.
        /// </summary>
        public const int MM_UPDATECHECK = CloudMessages.MM_UPDATECHECK;

        // ---------------------------------------------------------------------
        // URL constants — must match main server hostnames.
        // ---------------------------------------------------------------------
        private static readonly string VerCheckUrlFmt = CloudServiceConfig.ServerUrl("https://www.drarorex.com/software_update/getinfo.php?p_id={0}");
        /// <summary>
        /// Each *Fmt string has one {0} slot, filled with the product id in invariant culture
        /// before the request.
        /// </summary>
        private static readonly string NewsUrlFmt = CloudServiceConfig.ServerUrl("https://info.drarorex.com/messages/index.php?to=checknews&pid={0}");
        private static readonly string AdUrlFmt = CloudServiceConfig.ServerUrl("https://info.drarorex.com/info_group/index.php?to=getinfonew&pid={0}");
        // Support feedback (Help → Support).
        private static readonly string SupportUrlHome = CloudServiceConfig.ServerUrl("http://www.drarorex.net/drarorex_feedback/index.php?to=home");
        private static readonly string SupportUrlQuestion = CloudServiceConfig.ServerUrl("http://www.drarorex.net/drarorex_feedback/index.php?to=question");
        private static readonly string SupportUrlMyFb = CloudServiceConfig.ServerUrl("http://www.drarorex.net/drarorex_feedback/index.php?to=my-feedback");
        private static readonly string SupportUrlUnread = CloudServiceConfig.ServerUrl("http://www.drarorex.net/drarorex_feedback/index.php?to=fetch-unread-message");
        /// <summary>
        /// Text requests get 15 000 ms and image downloads 10 000 ms; AdMaxBytes works out to 8 ×
        /// 1024 × 1024 = 8 388 608 bytes.
        /// </summary>
        private const int HttpTimeoutMs = 15000;
        private const int AdImgTimeoutMs = 10000;   // hard cap on image download
        private const int AdMaxBytes = 8 * 1024 * 1024;

        // Ad banner slices of the horizontal sprite strip, one per DPI factor tier.
        // W/H are at 96 DPI.
        private sealed class AdSlice
        {
            public float X;   // horizontal offset in the strip (0/200/450/750/1100)
            public float W;   // slice width  @96dpi          (200/250/300/350/400)
            public float H;   // slice height @96dpi          (120/150/180/210/240)
        }
        // [index] = DPI-factor tier 0..4.
        private static readonly AdSlice[] AdSlices = {
            new AdSlice { X = 0f,    W = 200f,  H = 120f },  // 1.0
            new AdSlice { X = 200f,  W = 250f,  H = 150f },  // 1.25
            new AdSlice { X = 450f,  W = 300f,  H = 180f },  // 1.5
            new AdSlice { X = 750f,  W = 350f,  H = 210f },  // 1.75
            new AdSlice { X = 1100f, W = 400f,  H = 240f },  // 2.0+
        };
        // DPI scale factors of the tiers above.
        private static readonly float[] AdFactors = { 1f, 1.25f, 1.5f, 1.75f, 2f };

        /// <summary>
        /// The type initializer runs once, before the first use of any member, so the first call
        /// into this class also writes the per-process browser-emulation registry value.
        /// </summary>
        static CloudServices()
        {
            EnsureBrowserEmulation();
        }

        // ---------------------------------------------------------------------
        // HTTP helpers — synchronous; callers already run on a thread-pool thread.
        // ---------------------------------------------------------------------
        private static string HttpGetString(string url)
        {
            // Any exception, including a timeout or an HTTP error status, is logged and becomes
            // null, so every caller treats null or empty as "nothing from the server".
            try
            {
                using (var c = new TimedWebClient(HttpTimeoutMs))
                {
                    // Sets UTF-8 as the client's text encoding and asks the server for UTF-8
                    // through Accept-Charset.
                    c.Encoding = Encoding.UTF8;
                    c.Headers[HttpRequestHeader.AcceptCharset] = "utf-8";
                    return c.DownloadString(Win7SafeUrl(url));
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CloudServices] HttpGetString failed: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Same failure contract as HttpGetString: null on any exception, and also null when the
        /// body is larger than AdMaxBytes; the whole body is downloaded before its size is checked.
        /// </summary>
        private static byte[] HttpGetBytes(string url)
        {
            try
            {
                // short timeout on binary downloads (ad banner PNGs etc.)
                using (var c = new TimedWebClient(AdImgTimeoutMs))
                {
                    var data = c.DownloadData(Win7SafeUrl(url));
                    // A payload of exactly AdMaxBytes is still accepted; only a larger one returns
                    // null, and RunAdFetch then neither caches nor shows an image.
                    if (data != null && data.Length > AdMaxBytes) return null; // size guard
                    return data;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CloudServices] HttpGetBytes failed: " + ex.Message);
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // On Win7 and earlier, protocol-relative URLs are fetched over https://; any other URL
        // is passed through unchanged.
        // ---------------------------------------------------------------------
        private static string Win7SafeUrl(string url)
        {
            // Null and empty URLs are returned unchanged, before the OS version is queried.
            if (string.IsNullOrEmpty(url)) return url;
            if (!IsWin7OrEarlier()) return url;
            if (url.StartsWith("//", StringComparison.Ordinal)) return "https:" + url;
            return url;
        }

        /// <summary>
        /// The sequential Unicode layout with a 128-char inline string lets the marshaller pass the
        /// struct by reference to RtlGetVersion, which fills in the version fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOEX
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }
        /// <summary>
        /// Called directly from ntdll; it returns an NTSTATUS, and 0 means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEX lpVersionInformation);
        /// <summary>
        /// Any failure, including a nonzero status or a missing entry point, counts as "not Windows
        /// 7 or earlier", so URLs are then passed through unchanged. Example: 6.1 gives true, 6.2
        /// gives false, 5.x gives true.
        /// </summary>
        private static bool IsWin7OrEarlier()
        {
            // NT 6.1 = Win7 / Server 2008 R2; anything below is older.
            try
            {
                // The size field tells RtlGetVersion how much of the struct it may fill;
                // Marshal.SizeOf gives the marshalled size, not the managed one.
                var os = new RTL_OSVERSIONINFOEX { dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOEX)) };
                if (RtlGetVersion(ref os) != 0) return false;
                return os.dwMajorVersion < 6 || (os.dwMajorVersion == 6 && os.dwMinorVersion <= 1);
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------------
        // Update check — runs on the thread pool, posts a status of 0 (none), 1 (newer) or 2 (same)
        // ---------------------------------------------------------------------
        public static IntPtr CheckForUpdate(int pid, int curBuild, string lang,
                                            IntPtr ownerHwnd, int notifyMsg, bool forceCheck = false)
        {
            // Returns IntPtr.Zero without starting work or posting anything when pid is not
            // positive or there is no window to notify; lang is not used by this method.
            if (pid <= 0 || ownerHwnd == IntPtr.Zero) return IntPtr.Zero;

            var state = new UpdateState { OwnerHwnd = ownerHwnd, NotifyMsg = notifyMsg, ClientBuild = curBuild };
            // A Normal GCHandle keeps the state object alive while the host holds only the IntPtr;
            // it stays allocated until ReleaseUpdate frees it, even if the host never handles the
            // message.
            state.Gc = GCHandle.Alloc(state, GCHandleType.Normal);
            state.Handle = GCHandle.ToIntPtr(state.Gc);

            // The handle is returned before the worker finishes, so the host must wait for
            // notifyMsg before reading the result; forceCheck is not read here, because the
            // interval decision is made in ShouldCheckUpdate.
            Task.Run(() => RunUpdateCheck(state, pid));
            return state.Handle;
        }

        /// <summary>
        /// Decides from Unix seconds whether an update check is due. frequency is in days: 0 or
        /// less disables checks, and 30 means one calendar month rather than 30 × 86400 s. Example:
        /// frequency 7 and last check 1 000 000 make the check due at 1 000 000 + 604 800 = 1 604
        /// 800, so a current time of 1 600 000 returns false.
        /// </summary>
        public static bool ShouldCheckUpdate(int frequency, long installUnix, long lastCheckUnix, long nowUnix)
        {
            if (frequency <= 0) return false;
            bool isMonth = frequency == 30;
            long periodSec = isMonth ? 0 : frequency * 86400L;
            // The last check time takes priority over the install time; when neither is known
            // (both ≤ 0), a check is always due.
            long anchor = lastCheckUnix > 0 ? lastCheckUnix : installUnix;
            if (anchor <= 0) return true;

            long nextDue = isMonth ? AddCalendarMonth(anchor) : anchor + periodSec;
            return nowUnix >= nextDue;
        }

        /// <summary>
        /// Moves a Unix time forward one calendar month in UTC and keeps the time of day. The day
        /// is clamped: day 31 followed by a 30-day month becomes day 30, and December rolls into
        /// January of the next year. Non-positive input, or a value outside DateTimeOffset's range,
        /// comes back unchanged.
        /// </summary>
        private static long AddCalendarMonth(long unixUtc)
        {
            if (unixUtc <= 0) return unixUtc;
            DateTime dt;
            try { dt = DateTimeOffset.FromUnixTimeSeconds(unixUtc).UtcDateTime; }
            catch { return unixUtc; }
            int y = dt.Year;
            int m = dt.Month + 1;
            if (m > 12) { m = 1; y++; }
            int days = DateTime.DaysInMonth(y, m);
            // Clamping avoids the ArgumentOutOfRangeException the DateTime constructor throws for
            // a day the target month does not have.
            int day = Math.Min(dt.Day, days);
            var next = new DateTime(y, m, day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Utc);
            return new DateTimeOffset(next).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Shared by the worker and the host through the GCHandle; Handle stores the IntPtr so the
        /// worker can post it as lParam and the host can hand it back.
        /// </summary>
        private sealed class UpdateState
        {
            public IntPtr OwnerHwnd;
            public int NotifyMsg;
            public int ClientBuild;
            public GCHandle Gc;
            public IntPtr Handle;
            /// <summary>
            /// Created together with the state, so GetUpdateResult never returns null for a live
            /// handle even when the check failed; Status is then 0 and the other fields keep their
            /// defaults.
            /// </summary>
            public readonly UpdateCheckResult Result = new UpdateCheckResult();
        }

        /// <summary>
        /// Runs once per CheckForUpdate call on a pool thread, and always ends by storing the
        /// status and posting exactly one message, whatever happened before.
        /// </summary>
        private static void RunUpdateCheck(UpdateState state, int pid)
        {
            int status = 0;
            try
            {
                string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, VerCheckUrlFmt, pid);
                string json = HttpGetString(url);
                // A null or empty body, such as after a network failure, leaves status at 0.
                if (!string.IsNullOrEmpty(json))
                {
                    // JObject.Parse throws on a body that is not a JSON object; the outer catch
                    // turns that into status 0.
                    var jo = JObject.Parse(json);

                    // Only a response carrying "stopped" is evaluated; stopped != 0 keeps the
                    // client's own build, so no newer version is reported.
                    var stoppedTok = jo["stopped"];
                    // A missing or JSON-null "stopped" leaves status 0 and the result fields
                    // unset.
                    if (stoppedTok != null && stoppedTok.Type != JTokenType.Null)
                    {
                        // The explicit cast throws for a non-numeric value, which also ends in
                        // status 0.
                        int stopped = (int)stoppedTok;
                        int servBuild = ((int?)jo["build"]).GetValueOrDefault();
                        // Example with client build 100 and server build 120: stopped 0 gives
                        // build 120 and HasUpdate; stopped 1 gives build 100, which is not
                        // greater, so the status is Latest as long as a download link exists.
                        int build = stopped == 0 ? servBuild : state.ClientBuild;
                        state.Result.Build       = build;
                        // Only the exact value 1 counts as forced; a missing field or any other
                        // number gives 0.
                        state.Result.ForceUpdate = ((int?)jo["forceupdate"]).GetValueOrDefault() == 1 ? 1 : 0;
                        state.Result.BlogUrl     = (string)jo["blog_url"];
                        state.Result.DownLink    = (string)jo["url"];
                        state.Result.VerInfo     = (string)jo["update_info"];

                        string downLink = state.Result.DownLink ?? "";

                        // A newer build without a download link is not reported as an update,
                        // because the empty-link branch gives status 0.
                        if (!string.IsNullOrEmpty(downLink) && build > state.ClientBuild)
                            status = UpdateCheckStatus.HasUpdate;
                        else if (!string.IsNullOrEmpty(downLink))
                            status = UpdateCheckStatus.Latest;
                        else
                            status = 0;      // no download URL → nothing to upgrade to
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CloudServices] RunUpdateCheck failed: " + ex.Message);
                status = 0; // "no update"
            }
            // The status is stored before posting, so the window that handles the message reads a
            // completed result.
            state.Result.Status = status;

            // wParam carries the status and lParam the handle; the handle is not freed here,
            // because that stays the host's job after reading.
            try { PostMessage(state.OwnerHwnd, state.NotifyMsg, (IntPtr)status, state.Handle); }
            catch { /* swallow, we must not throw into the pool thread */ }
        }

        /// <summary>Returns the result packet; valid only as long as handle is alive. Do NOT free it yourself
        /// — call ReleaseUpdate when you're done with it (which delegates to GCHandle.Free).</summary>
        public static UpdateCheckResult GetUpdateResult(IntPtr handle)
        {
            // A zero handle, or an exception while resolving it, returns null instead of throwing.
            if (handle == IntPtr.Zero) return null;
            try
            {
                var gc = GCHandle.FromIntPtr(handle);
                // The "as" cast keeps a handle from FetchAdBanner from being read as an update
                // result.
                var s = gc.Target as UpdateState;
                return s?.Result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Frees the GCHandle made by CheckForUpdate; after this the IntPtr must not be passed to
        /// GetUpdateResult again. Exceptions from Free are ignored.
        /// </summary>
        public static void ReleaseUpdate(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            try { GCHandle.FromIntPtr(handle).Free(); }
            catch { /* already freed / bogus handle, ignore */ }
        }

        // ---------------------------------------------------------------------
        // Ad banner — runs on the thread pool; result is PNG bytes + metadata
        // ---------------------------------------------------------------------
        public static IntPtr FetchAdBanner(int pid, string lang, IntPtr notifyHwnd, int notifyMsg,
                                           IntPtr ownerData = default,
                                           int lastKnownAdId = 0, long lastCheckedUnix = 0, int metaTtlSeconds = 86400)
        {
            // Only pid is validated. A zero notifyHwnd still starts the fetch, but no message is
            // ever posted, so the host has to poll GetAdBanner. A null lang becomes "", which
            // matches every ad language.
            if (pid <= 0) return IntPtr.Zero;
            var state = new AdState { NotifyHwnd = notifyHwnd, NotifyMsg = notifyMsg,
                                      OwnerData = ownerData, Lang = lang ?? "",
                                      LastKnownAdId = lastKnownAdId,
                                      LastCheckedUnix = lastCheckedUnix,
                                      MetaTtlSeconds = metaTtlSeconds };
            // As with updates, the state stays pinned until ReleaseAdBanner frees the handle.
            state.Gc = GCHandle.Alloc(state, GCHandleType.Normal);
            state.Handle = GCHandle.ToIntPtr(state.Gc);
            Task.Run(() => RunAdFetch(state, pid));
            return state.Handle;
        }

        /// <summary>
        /// Tries three sources in order: the cached image for the id the host already knows (no
        /// request at all), then the server's ad list with the image cache, then an image download.
        /// A message is posted only when an ad is chosen; an empty body, no matching ad or an
        /// exception ends silently with HasAd false.
        /// </summary>
        private static void RunAdFetch(AdState state, int pid)
        {
            try
            {
                // ---- SHORT-CIRCUIT: avoid the network when we have a cached banner for the
                //      ad ID the host already learned within the TTL window. ----
                if (state.LastKnownAdId > 0)
                {
                    // Example: with MetaTtlSeconds 86400 and a last check 3 600 s ago, elapsed is
                    // 3 600 < 86 400, so the disk copy is tried. A LastCheckedUnix of 0 makes
                    // elapsed the whole current time and forces the network path.
                    long nowUnix = NowUnix();
                    long elapsed  = nowUnix - state.LastCheckedUnix;
                    if (elapsed < state.MetaTtlSeconds)
                    {
                        string cachedPath = AdCacheFile(state.LastKnownAdId);
                        if (cachedPath != null && File.Exists(cachedPath))
                        {
                            try
                            {
                                byte[] cb = File.ReadAllBytes(cachedPath);
                                if (cb != null && cb.Length > 0)
                                {
                                    // A cache hit carries only the id and the image bytes; title,
                                    // tip, link and language stay null, so the host must keep
                                    // those from an earlier fetch.
                                    state.Ad = new AdBannerResult {
                                        Id = state.LastKnownAdId,
                                        Png = cb,
                                        FromCache = true
                                    };
                                    state.HasAd = true;

                                    CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: CACHE HIT id=" + state.LastKnownAdId + " bytes=" + cb.Length + " (no network)");

                                    if (state.NotifyHwnd != IntPtr.Zero)
                                        PostMessage(state.NotifyHwnd, state.NotifyMsg, state.Handle, state.OwnerData);
                                    // Returning here skips the network entirely; an empty file or
                                    // a read error falls through to the server request instead.
                                    return;
                                }
                            }
                            catch (Exception cex)
                            {
                                CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: cache read failed, fall through to network: " + cex.Message);
                            }
                        }
                    }
                }

                string metaUrl = string.Format(System.Globalization.CultureInfo.InvariantCulture, AdUrlFmt, pid);
                CloudLog.Trace("Ad", "[CloudServices] RunAdFetch start: url=" + metaUrl + " lang=" + state.Lang);
                // metaUrl above is built only for the log; FetchAdBody formats the same URL again.
                string body = FetchAdBody(pid);
                if (string.IsNullOrEmpty(body))
                {
                    // No ad server reachable / no body: stay silent, no message is posted.
                    CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: empty response body");
                    return;
                }
                // Logs at most the first 200 characters of the body.
                CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: body length=" + body.Length + " first=" + body.Substring(0, Math.Min(200, body.Length)));

                AdBannerInfo ad;
                // PickAd returns the first acceptable ad in list order, so the server's ordering
                // decides which banner wins.
                if (!PickAd(body, state.Lang, out ad))
                {
                    CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: PickAd returned no match");
                    return;
                }
                CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: picked id=" + ad.Id + " title=" + ad.Title + " img=" + ad.Img + " link=" + ad.Link + " lang=" + ad.Language);

                // ---- IMAGE CACHE CHECK: ad_<id>.png in cache dir. On a hit we read the
                //      bytes straight off disk (no network). On a miss we download then
                //      write the bytes to the cache.
                byte[] img = null;
                if (!string.IsNullOrEmpty(ad.Img))
                {
                    // The cache is keyed by ad id only, so a changed image URL for the same id is
                    // not downloaded again while ad_<id>.png exists.
                    string cachePath = AdCacheFile(ad.Id);
                    if (cachePath != null && File.Exists(cachePath))
                    {
                        try
                        {
                            img = File.ReadAllBytes(cachePath);
                            CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: ad cache hit id=" + ad.Id + " bytes=" + (img != null ? img.Length : 0));
                        }
                        catch (Exception cex)
                        {
                            img = null;
                            CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: cache read failed, will re-download: " + cex.Message);
                        }
                    }
                    // An empty cached file is treated like a miss and downloaded again.
                    if (img == null || img.Length == 0)
                    {
                        try
                        {
                            img = HttpGetBytes(ad.Img); // short 10s timeout + size guard
                            // cache the downloaded bytes
                            string dir = AdCacheDir();
                            // Writing needs a configured cache directory and a non-empty download;
                            // oversized or failed downloads arrive as null and are never written.
                            if (cachePath != null && img != null && img.Length > 0 && !string.IsNullOrEmpty(dir))
                            {
                                try
                                {
                                    // CreateDirectory does nothing when the folder already exists,
                                    // so the first download creates it.
                                    Directory.CreateDirectory(dir);
                                    File.WriteAllBytes(cachePath, img);
                                    CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: ad cached id=" + ad.Id + " -> " + cachePath);
                                }
                                catch (Exception cex)
                                {
                                    CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: cache write failed (ignored): " + cex.Message);
                                }
                            }
                        }
                        catch (Exception iex)
                        {
                            img = null;
                            CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: image download failed: " + iex.Message);
                        }
                    }
                }
                CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: png bytes=" + (img != null ? img.Length : 0));

                // The ad is still reported when no image could be loaded; Png is then null and the
                // host must handle a banner without an image.
                state.Ad = new AdBannerResult
                {
                    Id = ad.Id,
                    Title = ad.Title,
                    Tip = ad.Tip,
                    Link = ad.Link,
                    Language = ad.Language,
                    Png = img,
                    FromCache = false,         // network fetch succeeded
                };
                state.HasAd = true;
                CloudLog.Trace("Ad", "[CloudServices] RunAdFetch: posting WM_ADBANNER_READY hwnd=0x" + state.NotifyHwnd.ToString("X"));
                // The message layout differs from the update check: wParam is the handle and
                // lParam is the caller's ownerData, passed back unchanged.
                if (state.NotifyHwnd != IntPtr.Zero)
                    PostMessage(state.NotifyHwnd, state.NotifyMsg, state.Handle, state.OwnerData);
            }
            catch (Exception ex)
            {
                // Covers exceptions outside the inner catches, such as a failed format; they are
                // logged to both debug output and CloudLog, and no message is posted.
                Debug.WriteLine("[CloudServices] RunAdFetch failed: " + ex.Message);
                CloudLog.Write("Ad", "[CloudServices] RunAdFetch failed: " + ex.Message);
                // silent, no banner this run
            }
        }

        /// <summary>
        /// Returns null until the worker has chosen an ad, for runs that ended without one, and for
        /// zero or unreadable handles; the "as" cast rejects update handles.
        /// </summary>
        public static AdBannerResult GetAdBanner(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return null;
            try
            {
                var gc = GCHandle.FromIntPtr(handle);
                var s = gc.Target as AdState;
                if (s != null && s.HasAd) return s.Ad;
            }
            catch { /* already freed / bogus handle, ignore */ }
            return null;
        }

        /// <summary>
        /// Owned by the GCHandle; the worker sets Ad before HasAd, and hosts read it only through
        /// GetAdBanner.
        /// </summary>
        private sealed class AdState
        {
            public IntPtr NotifyHwnd;
            public int NotifyMsg;
            public IntPtr OwnerData;
            public string Lang;
            public GCHandle Gc;
            public IntPtr Handle;
            public bool HasAd;
            public AdBannerResult Ad;
            // Disk-cache inputs carried in from the caller.
            public int LastKnownAdId;
            /// <summary>
            /// LastCheckedUnix is in Unix seconds and is compared with NowUnix (UTC);
            /// MetaTtlSeconds is the window in seconds, 86400 by default in FetchAdBanner.
            /// </summary>
            public long LastCheckedUnix;
            public int MetaTtlSeconds;
        }

        /// <summary>
        /// Parsed form of one entry in the server's "ads" array, used only by PickAd and
        /// RunAdFetch.
        /// </summary>
        private sealed class AdBannerInfo
        {
            public int Id;
            public string Title;
            public string Tip;
            public string Link;
            public string Img;
            public string Language;
            public int StartDate;   // YYYYMMDD
            public int Expire;      // YYYYMMDD
            /// <summary>
            /// Lifetime is read from the JSON but not used when picking an ad.
            /// </summary>
            public int Lifetime;
            public int Status;      // only 1 == enabled
        }

        /// <summary>Returns the per-DPI horizontal slice (@96dpi units) for the given DPI factor, and the fixed vertical baseline.</summary>
        public static void GetAdBannerSliceRect(float dpi, out float x, out float y, out float w, out float h)
        {
            // Example: dpi 1.5 gives tier 2, so x is 450, w 300 and h 180; y is always 0.
            AdSlice s = AdSlices[TierForDpi(dpi)];
            x = s.X;   // slice X offset in the sprite strip
            y = 0f;
            w = s.W;   // slice width  @96 DPI
            h = s.H;   // slice height @96 DPI
        }

        // DPI factor tier 0..4: 1.0/1.25/1.5/1.75/2.0+ (nearest factor).
        private static int TierForDpi(float dpi)
        {
            // Non-positive input maps to tier 0, and anything from 2.0 up maps to tier 4, without
            // searching.
            if (dpi <= 0f) return 0;
            if (dpi >= 2f) return 4;
            // Picks the factor with the smallest distance. Ties go to the lower tier because only
            // a strictly smaller distance replaces best. Example: 1.3 is 0.05 from 1.25, giving
            // tier 1; 1.125 is 0.125 from both 1.0 and 1.25, giving tier 0.
            int best = 0;
            float bestDiff = float.MaxValue;
            for (int i = 0; i < AdFactors.Length; i++)
            {
                float d = Math.Abs(dpi - AdFactors[i]);
                if (d < bestDiff) { bestDiff = d; best = i; }
            }
            return best;
        }

        // ---------------------------------------------------------------------
        // Ad banner image cache: ad_<id>.png in the configured cache directory.
        // ---------------------------------------------------------------------
        private static string AdCacheFile(int adId)
        {
            // Ids of 0 or less (the default when "id" is missing) have no cache file, which turns
            // off both cache lookups for such ads.
            if (adId <= 0) return null;
            string dir = AdCacheDir();
            if (string.IsNullOrEmpty(dir)) return null;
            return Path.Combine(dir, "ad_" + adId + ".png");
        }
        /// <summary>
        /// Null when there is no active config or no CacheDir; every cache path is then null and
        /// caching is skipped.
        /// </summary>
        private static string AdCacheDir() => CloudServiceConfig.Active?.CacheDir;

        // Fetch the ad meta-info JSON. Returns the RAW JSON body (or null on network failure).
        // The caller is responsible for the pick (PickAd) and image handling.
        private static string FetchAdBody(int pid)
        {
            string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, AdUrlFmt, pid);
            return HttpGetString(url);
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, truncated toward zero by the long cast.
        /// </summary>
        private static long NowUnix()
            => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>Delete stale ad_meta_*.json cache files. Safe to call at startup.</summary>
        public static void CleanStaleAdMetaCache()
        {
            // Removes only files named ad_meta_*.json; the ad_<id>.png images do not match the
            // pattern and are kept. Each failed delete is skipped on its own, so one locked file
            // does not stop the rest.
            try
            {
                string dir = AdCacheDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, "ad_meta_*.json"))
                {
                    try { File.Delete(f); CloudLog.Trace("Ad", "[CloudServices] CleanStaleAdMetaCache: deleted " + Path.GetFileName(f)); }
                    catch { /* in use / no permission — skip */ }
                }
            }
            catch { /* best-effort */ }
        }

        // Pick the current ad from the ads[] array: enabled, within its date range,
        // with an image or title, and matching the current language.
        private static bool PickAd(string body, string lang, out AdBannerInfo outAd)
        {
            // outAd is null whenever false is returned, including after a parse exception.
            outAd = null;
            try
            {
                var root = JObject.Parse(body);
                // "today" comes from the server's servertime when it parses, otherwise from the
                // local clock, so date filtering follows the server's calendar when one is sent.
                int today = ParseDate((string)root["servertime"]);
                if (today <= 0) today = TodayDate();
                // A missing or non-array "ads" makes the "as" cast null and the method returns
                // false.
                var ads = root["ads"] as JArray;
                CloudLog.Trace("Ad", "[CloudServices] PickAd: today=" + today + " ads=" + (ads?.Count ?? -1) + " curLang=" + lang);
                if (ads == null || ads.Count == 0) return false;
                foreach (var t in ads)
                {
                    // Non-object entries are skipped, but a field of the wrong type makes a cast
                    // throw, which ends the whole pick in the catch below rather than skipping
                    // just that ad.
                    if (t.Type != JTokenType.Object) continue;
                    var ad = new AdBannerInfo
                    {
                        Id        = (int?)t["id"] ?? 0,
                        Title     = (string)t["title"],
                        Tip       = (string)t["tip"],
                        Link      = (string)t["link"],
                        Img       = (string)t["img"],
                        Language  = (string)t["language"],
                        StartDate = ParseDate((string)t["startdate"]),
                        Expire    = ParseDate((string)t["expire"]),
                        Lifetime  = (int?)t["lifetime"] ?? 0,
                        Status    = (int?)t["status"] ?? 0,
                    };
                    CloudLog.Trace("Ad", "[CloudServices] PickAd candidate: id=" + ad.Id + " status=" + ad.Status + " start=" + ad.StartDate + " expire=" + ad.Expire + " lang=" + ad.Language + " title=" + ad.Title);
                    if (ad.Status != 1) continue;
                    // Dates are YYYYMMDD integers, which compare in calendar order; a missing or
                    // unparseable start or expiry becomes 0 and places no limit. An ad that
                    // expires today is still shown, while one that starts tomorrow is not.
                    if (ad.StartDate > 0 && today < ad.StartDate) continue;
                    if (ad.Expire > 0 && ad.Expire < today) continue;
                    // Only skip on title if Img is ALSO empty — several records rely on Img only.
                    if (string.IsNullOrEmpty(ad.Img) && string.IsNullOrEmpty(ad.Title)) continue;
                    // An ad without a language is shown for every language; otherwise LangMatches
                    // decides.
                    if (!string.IsNullOrEmpty(ad.Language) && !LangMatches(ad.Language, lang)) continue;
                    CloudLog.Trace("Ad", "[CloudServices] PickAd matched id=" + ad.Id);
                    outAd = ad;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CloudServices] PickAd failed: " + ex.Message);
                CloudLog.Write("Ad", "[CloudServices] PickAd failed: " + ex.Message);
            }
            return false;
        }

        // cur may be a list separated by ',' or '|'; a language field made only of hex digits
        // also matches on the current culture's LCID in hex.
        private static bool LangMatches(string langField, string cur)
        {
            // An empty current language, or an empty ad language, matches everything.
            if (string.IsNullOrEmpty(cur)) return true;
            if (string.IsNullOrEmpty(langField)) return true;
            // allLang is true when the ad field, with commas, bars and spaces removed, holds only
            // hex digits; a field made only of separators also counts, because All is true for an
            // empty sequence.
            bool allLang = System.Linq.Enumerable.All(langField.Trim().Replace(",", "").Replace("|", "").Replace(" ", ""), c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
            // The LCID is formatted as four uppercase hex digits and compared case-insensitively
            // below.
            string hexLcid = System.Globalization.CultureInfo.CurrentCulture.LCID.ToString("X4");
            int start = 0;
            // Walks cur one part at a time, cutting at each ',' or '|'; a trailing or doubled
            // separator yields an empty part, which is skipped.
            while (start < cur.Length)
            {
                int comma = cur.IndexOfAny(new[] { ',', '|' }, start);
                if (comma < 0) comma = cur.Length;
                string part = cur.Substring(start, comma - start).Trim();
                if (!string.IsNullOrEmpty(part))
                {
                    // This is a substring test, not an exact match: with cur "en|de" and field
                    // "de,fr", "en" fails and "de" matches. The hex-LCID test runs only for
                    // non-empty parts of cur.
                    if (langField.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (allLang && langField.IndexOf(hexLcid, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                start = comma + 1;
            }
            return false;
        }

        /// <summary>
        /// Frees the handle from FetchAdBanner; an AdBannerResult already obtained through
        /// GetAdBanner remains reachable only through the host's own reference.
        /// </summary>
        public static void ReleaseAdBanner(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            try { GCHandle.FromIntPtr(handle).Free(); }
            catch { /* already freed / bogus handle, ignore */ }
        }

        // ---------------------------------------------------------------------
        // News, Support — WebPopupWindow instances
        // ---------------------------------------------------------------------
        public static int ShowNews(int pid, bool isPro, string lang = null, int lastNewsId = 0, IntPtr owner = default)
        {
            // With no language given, the configured provider is asked. If that is also missing,
            // lang stays null, and every news item with a lang tag is skipped, leaving only
            // untagged ones.
            if (lang == null) lang = CloudServiceConfig.Active?.LanguageProvider?.Invoke();
            // The loader captures wnd before it is assigned; until the dispatcher creates the
            // window it is null, and the "?." skips the title, size and color step.
            WebPopupWindow wnd = null;
            CloudLog.Trace("News", "[CloudServices] ShowNews start pid=" + pid + " isPro=" + isPro + " lang=" + (lang ?? "(null)") + " lastNewsId=" + lastNewsId);

            // Fetch the news list and pick the first item matching language, id and expiry.
            Func<Task<string>> loader = async () =>
            {
                // Runs synchronously inside the async lambda, so the loader does its HTTP work on
                // whatever thread invokes it.
                var item = FetchFirstNews(pid, isPro, lang, lastNewsId);
                CloudLog.Trace("News", "[CloudServices] FetchFirstNews result: id=" + (item?.Id.ToString() ?? "null")
                    + " url=" + (item?.Url ?? "(null)") + " title=" + (item?.Title ?? "(null)")
                    + " width=" + item?.Width + " height=" + item?.Height + " color=" + item?.Color);
                // Returning null leaves the window without server content.
                if (item == null || string.IsNullOrEmpty(item.Url)) return null;
                // Apply the server-supplied dialog title / size / bg color before the
                // content loads.
                wnd?.Dispatcher.Invoke(() =>
                {
                    // These window properties must be set on the dispatcher thread, hence
                    // Dispatcher.Invoke; width or height values of 0 keep the default 490 × 240.
                    if (!string.IsNullOrEmpty(item.Title)) wnd.Title = item.Title;
                    if (item.Width  > 0) wnd.ContentBorder.Width  = item.Width;
                    if (item.Height > 0) wnd.ContentBorder.Height = item.Height;
                    if (item.Color > 0)
                    {
                        try
                        {
                            // Server color is packed BGR (low byte=R ... high byte=B).
                            byte bB = (byte)((item.Color & 0xFF0000) >> 16);
                            // Example: color 0x0000FF gives R 255, G 0, B 0, a red background; 0
                            // is never applied, so black cannot be requested this way.
                            byte bG = (byte)((item.Color & 0x00FF00) >> 8);
                            byte bR = (byte)(item.Color & 0x0000FF);
                            wnd.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(bR, bG, bB));
                        }
                        catch { /* malformed color from server, leave XAML default */ }
                    }
                });
                // Fetch body + prepare it here, off the UI thread.
                string html = null;
                try
                {
                    // The page is downloaded here and returned as a string, because
                    // LoaderReturnsHtml is set on the window below.
                    html = HttpGetString(item.Url);
                    CloudLog.Trace("News", "[CloudServices] HttpGetString length=" + (html?.Length ?? 0) + " for " + item.Url);
                    if (!string.IsNullOrEmpty(html))
                    {
                        // Returns the HTML with the base tag and CSS already inserted; if
                        // preparation throws, the catch returns null rather than the raw page.
                        html = PrepareNewsHtml(item.Url, html);
                        CloudLog.Trace("News", "[CloudServices] PrepareNewsHtml succeeded, length=" + (html?.Length ?? 0));
                    }
                }
                catch (Exception ex)
                {
                    CloudLog.Write("News", "[CloudServices] PrepareNewsHtml failed: " + ex.Message);
                    html = null;
                }
                return html;
            };

            // Dispatcher.Invoke is synchronous and ShowDialog blocks, so ShowNews returns only
            // after the user closes the dialog; without a current Application nothing is shown.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    CloudLog.Trace("News", "[CloudServices] ShowNews creating WebPopupWindow (async content)");
                    // Starts at 490 × 240 with the default title; the loader may change both once
                    // the news item is known.
                    wnd = new WebPopupWindow(loader, DefaultTitle(), owner, 490, 240);
                    wnd.LoaderReturnsHtml = true;
                    CloudLog.Trace("News", "[CloudServices] ShowNews ShowDialog entering");
                    wnd.ShowDialog();
                    CloudLog.Trace("News", "[CloudServices] ShowNews ShowDialog returned");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[CloudServices] ShowNews dialog failed: " + ex.Message);
                    CloudLog.Write("News", "[CloudServices] ShowNews dialog failed: " + ex.Message);
                }
            });
            // Always returns 1, even when nothing could be shown.
            return 1; // non-zero handle so callers proceed
        }

        // ---------------------------------------------------------------------
        // Prepares news HTML: sets the page's <base href> and injects CSS that hides the
        // page-level scrollbar.
        // ---------------------------------------------------------------------
        private static string PrepareNewsHtml(string url, string html)
        {
            // Empty or null HTML is returned unchanged.
            if (string.IsNullOrEmpty(html)) return html;
            string effective = Win7SafeUrl(url);
            // The URL is HTML-encoded so that quotes or ampersands in it cannot end the href
            // attribute early.
            string enc = System.Net.WebUtility.HtmlEncode(effective);
            string baseTag = "<base href=\"" + enc + "\">";
            // Rewrite the server's own <base href> to the same URL; a <base> without href gets ours too.
            int baseIdx = html.IndexOf("<base", StringComparison.OrdinalIgnoreCase);
            if (baseIdx >= 0)
            {
                int hrefIdx = html.IndexOf("href=", baseIdx, StringComparison.OrdinalIgnoreCase);
                // If no href appears before that tag's closing '>', the tag is treated as absent,
                // and a fresh base tag is inserted later.
                if (hrefIdx < 0 || hrefIdx > html.IndexOf('>', baseIdx)) baseIdx = -1;
                else
                {
                    // The character after "href=" decides the form. Quoted values are replaced
                    // between the quotes; unquoted ones are replaced up to the next whitespace or
                    // '>' and wrapped in double quotes. Example: <base href='x/'> becomes <base
                    // href='URL'>.
                    char q = html[hrefIdx + 5];
                    if (q == '"' || q == '\'')
                    {
                        int endQ = html.IndexOf(q, hrefIdx + 6);
                        if (endQ > 0) html = html.Substring(0, hrefIdx + 6) + enc + html.Substring(endQ);
                    }
                    else
                    {
                        int endWs = html.IndexOfAny(new[] { ' ', '>', '\t', '\n', '\r' }, hrefIdx + 5);
                        if (endWs > 0) html = html.Substring(0, hrefIdx + 5) + "\"" + enc + "\"" + html.Substring(endWs);
                    }
                }
            }
            // Force the page to fit the popup slot (no page-level scrollbar).
            var css = "<style>html,body{overflow:hidden!important;margin:0!important;padding:0!important;width:100%!important;height:100%!important;}</style>";
            // The additions go right after the opening <head ...> tag when there is one; otherwise
            // a new head goes after <html ...>, and with neither, a head is placed at the very
            // start.
            int headIdx = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headIdx >= 0)
            {
                int headEnd = html.IndexOf('>', headIdx);
                if (headEnd > 0)
                {
                    // A base tag is added only when no server <base href> was rewritten, so the
                    // page never ends up with two.
                    string toInsert = (baseIdx < 0 ? baseTag : string.Empty) + css;
                    return html.Insert(headEnd + 1, toInsert);
                }
            }
            int htmlIdx = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            if (htmlIdx >= 0)
            {
                int tagEnd = html.IndexOf('>', htmlIdx);
                if (tagEnd > 0)
                {
                    string headContent = "<head>" + (baseIdx < 0 ? baseTag : string.Empty) + css + "</head>";
                    return html.Insert(tagEnd + 1, headContent);
                }
            }
            return "<head>" + (baseIdx < 0 ? baseTag : string.Empty) + css + "</head>" + html;
        }

        // Fetch + filter news. Returns the FIRST item that passes (type/lang/id/expired)
        // or null if none.
        private sealed class NewsItem
        {
            /// <summary>
            /// Width, Height and Color come from FormWidth, FormHeight and color; 0 means "not
            /// given" and keeps the window default.
            /// </summary>
            public int Id;
            public string Url;
            public string Title;
            public int Width;
            public int Height;
            public int Color;   // server BGR color packed into one int
        }
        /// <summary>
        /// Returns the first news entry, in server order, that is newer than lastNewsId, not
        /// expired, in the current language and allowed for this edition; any parse or network
        /// failure gives null.
        /// </summary>
        private static NewsItem FetchFirstNews(int pid, bool isPro, string lang, int lastNewsId)
        {
            try
            {
                string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, NewsUrlFmt, pid);
                string body = HttpGetString(url);
                if (string.IsNullOrEmpty(body)) return null;
                var root = JObject.Parse(body);
                // The server date is preferred over the local clock, as in PickAd.
                int serverTime = ParseDate((string)root["servertime"]);
                if (serverTime == 0) serverTime = TodayDate();
                var arr = root["news"] as JArray;
                if (arr == null) return null;
                string curLangUpper = (lang ?? "").ToUpperInvariant();
                foreach (var t in arr)
                {
                    if (t.Type != JTokenType.Object) continue;
                    // A missing id becomes -1, which is always skipped once lastNewsId is
                    // positive.
                    int id  = (int?)t["id"] ?? -1;
                    // Example with lastNewsId 15: ids 15 and below are skipped and 16 passes; with
                    // lastNewsId 0, nothing is filtered by id.
                    if (lastNewsId > 0 && id <= lastNewsId) continue;  // already seen
                    int exp = ParseDate((string)t["expired"]);
                    // Unlike ads, an entry without a parseable expiry is never shown.
                    if (exp == 0) continue;
                    // An item that expires today is still shown, because only a strictly later
                    // server date rejects it.
                    if (serverTime > exp) continue;                      // has expired
                    // Entries with an empty or missing lang are shown for every language.
                    string rowLang = (string)t["lang"] ?? "";
                    if (!string.IsNullOrEmpty(rowLang))
                    {
                        if (!IsCurrentLang(rowLang, curLangUpper)) continue;
                    }
                    // type 0 items are not shown to Pro users
                    int ntype = (int?)t["type"] ?? 0;
                    // A missing type reads as 0, so such items are also hidden from Pro users.
                    if (ntype == 0 && isPro) continue;
                    var item = new NewsItem
                    {
                        Id     = id,
                        Url    = (string)t["url"],
                        Title  = (string)t["title"],
                        Width  = (int?)t["FormWidth"]  ?? 0,
                        Height = (int?)t["FormHeight"] ?? 0,
                        Color  = (int?)t["color"]      ?? 0,
                    };
                    CloudLog.Trace("News", "[CloudServices] FetchFirstNews matched id=" + item.Id + " w=" + item.Width + " h=" + item.Height + " color=" + item.Color + " url=" + item.Url);
                    return item;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CloudServices] FetchFirstNews failed: " + ex.Message);
            }
            return null;
        }

        // The current language list is split by '|' and each part is matched exactly (case-insensitive).
        private static bool IsCurrentLang(string code, string curLangUpper)
        {
            // Unlike LangMatches, a part must equal the code exactly: "EN" matches "en|de" but not
            // "en-us". Only '|' splits, so a comma-separated current list never matches.
            string upper = code.ToUpperInvariant();
            foreach (var part in curLangUpper.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                if (part == upper) return true;
            return false;
        }

        /// <summary>
        /// Builds the window on the calling thread and queues ShowDialog with BeginInvoke, so
        /// unlike ShowNews this returns 1 at once while the dialog opens later; without a current
        /// Application the dialog is never shown.
        /// </summary>
        public static int ShowSupport(string guid, int productId, string version, bool vip, IntPtr owner, string title)
        {
            // tail is the same parameter string that BuildSupportUrl appends; the window receives
            // it through SupportEnrichParams.
            string tail = SupportTail(guid, productId, version, vip);
            // The loader resolves the target URL synchronously inside Task.FromResult, on
            // whichever thread invokes it.
            var wnd = new WebPopupWindow(() => System.Threading.Tasks.Task.FromResult(FetchSupportUrl(guid, productId, version, vip)), title ?? DefaultTitle(), owner);
            wnd.SupportEnrichParams = tail;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { wnd.ShowDialog(); }
                catch (Exception ex)
                {
                    Debug.WriteLine("[CloudServices] ShowSupport dialog failed: " + ex.Message);
                    CloudLog.Write("Support", "[CloudServices] ShowSupport dialog failed: " + ex.Message);
                }
            }));
            return 1;
        }

        // Support URL resolution: ask fetch-unread-message first (same guid/vip params); with exactly
        // one unread thread, open it directly via &id=N, with several open my-feedback, else home.
        private static string FetchSupportUrl(string guid, int productId, string version, bool vip)
        {
            try
            {
                string unreadUrl = BuildSupportUrl(SupportUrlUnread, guid, productId, version, vip);
                CloudLog.Trace("Support", "[CloudServices] FetchSupportUrl unread: " + unreadUrl);
                string jsonTxt = HttpGetString(unreadUrl);
                int unreadCount = 0;
                if (!string.IsNullOrEmpty(jsonTxt))
                {
                    try
                    {
                        // The unread endpoint must return a JSON array; an object or invalid JSON
                        // throws, is logged, and leaves unreadCount at 0, which leads to home.
                        var arr = JArray.Parse(jsonTxt);
                        var ids = new List<int>();
                        foreach (var t in arr)
                        {
                            var idTok = t["id"];
                            // Entries with a missing or null id are not counted. Example:
                            // [{"id":42}] gives one id, and the URL ends "...&vip=0&id=42".
                            if (idTok != null && idTok.Type != JTokenType.Null)
                            {
                                ids.Add((int)idTok);
                            }
                        }
                        // The count is assigned only after the whole loop, so an id cast that
                        // throws partway leaves it at 0.
                        unreadCount = ids.Count;
                        CloudLog.Trace("Support", "[CloudServices] FetchSupportUrl unread count=" + unreadCount);
                        if (unreadCount == 1)
                        {
                            // Direct link to this one unread thread.
                            string questionUrl = BuildSupportUrl(SupportUrlQuestion, guid, productId, version, vip)
                                                 + "&id=" + ids[0];
                            CloudLog.Trace("Support", "[CloudServices] FetchSupportUrl navigate question: " + questionUrl);
                            return questionUrl;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[CloudServices] FetchSupportUrl parse failed: " + ex.Message);
                        CloudLog.Write("Support", "[CloudServices] FetchSupportUrl parse failed: " + ex.Message);
                    }
                }
                // None, multiple, or parse failure → full support UI.
                string landing = BuildSupportUrl(unreadCount > 1 ? SupportUrlMyFb : SupportUrlHome,
                                                 guid, productId, version, vip);
                CloudLog.Trace("Support", "[CloudServices] FetchSupportUrl navigate " + (unreadCount > 1 ? "my-feedback" : "home") + ": " + landing);
                return landing;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CloudServices] FetchSupportUrl failed: " + ex.Message);
                CloudLog.Write("Support", "[CloudServices] FetchSupportUrl failed: " + ex.Message);
                // Even after an unexpected failure a home URL is returned, so the window always
                // has somewhere to navigate.
                return BuildSupportUrl(SupportUrlHome, guid, productId, version, vip);
            }
        }

        // Common params tail shared by every support/feedback URL.
        private static string SupportTail(string guid, int productId, string version, bool vip)
        {
            // Parameter order is guid, product_id, version, system_info, vip; text values are
            // percent-encoded with Uri.EscapeDataString, null becomes empty, and vip is 1 or 0.
            var sb = new StringBuilder();
            sb.Append("&guid=").Append(Uri.EscapeDataString(guid ?? ""));
            sb.Append("&product_id=").Append(productId);
            sb.Append("&version=").Append(Uri.EscapeDataString(version ?? ""));
            // The registry is read again on every call.
            sb.Append("&system_info=").Append(Uri.EscapeDataString(GetOsVerString()));
            sb.Append("&vip=").Append(vip ? 1 : 0);
            return sb.ToString();
        }

        /// <summary>
        /// Plain concatenation: the base must already contain a query string for the leading
        /// '&amp;' to be valid, which holds for all support bases here.
        /// </summary>
        private static string BuildSupportUrl(string baseUrl, string guid, int productId, string version, bool vip)
        {
            // keep original base's query string as-is
            return baseUrl + SupportTail(guid, productId, version, vip);
        }

        /// <summary>
        /// Builds a readable OS label from the registry: ProductName "X" and CurrentBuildNumber "N"
        /// give "X Build N", and a build alone gives "Build N". When both are missing, or the key
        /// cannot be read, the fixed "Windows" is returned.
        /// </summary>
        private static string GetOsVerString()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (k != null)
                    {
                        string productName = k.GetValue("ProductName") as string;
                        string build       = k.GetValue("CurrentBuildNumber") as string;
                        string s = productName ?? "";
                        if (!string.IsNullOrEmpty(build)) s = (s + " Build " + build).Trim();
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                }
            }
            catch { /* fall through */ }
            return "Windows";
        }

        // Parses a date string (invariant culture); returns YYYYMMDD int or 0.
        private static int ParseDate(string s)
        {
            // The time of day is dropped. Example: year Y, month 3, day 5 gives Y*10000 + 300 + 5.
            // Null or unparseable input gives 0, which callers treat as "no date".
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return d.Year * 10000 + d.Month * 100 + d.Day;
            return 0;
        }
        /// <summary>
        /// Local date in the same YYYYMMDD layout as ParseDate, used only when the server sends no
        /// usable servertime.
        /// </summary>
        private static int TodayDate() { var d = DateTime.Now; return d.Year * 10000 + d.Month * 100 + d.Day; }

        /// <summary>Debug helper describing which implementation is loaded.</summary>
        public static string GetLoadedDllPath() => "[managed] Lorrabex.CloudServices.Wpf (no native DLL)";

        // ---------------------------------------------------------------------
        // HKCU FEATURE_BROWSER_EMULATION for this host exe.
        // ---------------------------------------------------------------------
        private static void EnsureBrowserEmulation()
        {
            try
            {
                // When the main module cannot be read, a fixed exe name is used as the value name.
                string exe = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName
                                              ?? "CyraRia.exe");
                // CreateSubKey opens or creates the key under HKCU, so no admin rights are needed;
                // the value applies only to processes whose exe file name matches.
                using (var k = Registry.CurrentUser.CreateSubKey(
                           @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                {
                    if (k != null)
                    {
                        var cur = k.GetValue(exe);
                        // Registry DWORDs come back as a boxed int, so Equals matches a stored
                        // 11001; a missing value, or one of another type, is overwritten.
                        if (!Equals(cur, 11001))
                        {
                            // IE11 edge mode (11001), DWORD per process.
                            k.SetValue(exe, 11001, RegistryValueKind.DWord);
                            CloudLog.Write("WebPopup", "[CloudServices] EnsureBrowserEmulation: set " + exe + "=11001 (was " + cur + ")");
                        }
                        else
                        {
                            CloudLog.Write("WebPopup", "[CloudServices] EnsureBrowserEmulation: " + exe + " already 11001");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CloudLog.Write("WebPopup", "[CloudServices] EnsureBrowserEmulation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Falls back to a fixed title when there is no active config or no product name.
        /// </summary>
        private static string DefaultTitle() => CloudServiceConfig.Active?.ProductName ?? "Lorrabex Reminder";

        // WM_USER postback
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
    }
}
