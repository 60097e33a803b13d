/*
 * Talks to web services for a desktop app: a background update check, an ad banner pick with a
 * disk-cached image, a news popup, and a support page whose address depends on unread replies. The
 * update and ad calls pin a state object with a GCHandle and run the HTTP work on the thread pool.
 * They then post the handle to a window with PostMessage, and the caller reads the result with
 * GetUpdateResult or GetAdBanner and frees it with ReleaseUpdate or ReleaseAdBanner. News and
 * support windows are built from JSON from the same services and shown through the WPF dispatcher,
 * after a static constructor has set browser emulation in the registry and, on Windows 7 or
 * earlier, added TLS 1.1/1.2. Network, JSON and registry errors are caught and turned into null,
 * zero, a log line or a fallback URL.
 */
namespace BelmeVik
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using LorrabexReminder;

    /// <summary>
    /// AlveVia managed equivalent, direct HTTP.
    ///   CheckForUpdate   -> drarorex.com/software_update/getinfo.php?p_id={pid}
    ///   FetchAdBanner    -> info.drarorex.com/info_group/index.php?to=getinfonew&amp;pid={pid}
    ///   Banner PNG       -> download img URL, cache in updateInfo
    ///   ShowNews         -> info.drarorex.com/messages/index.php?to=checknews&amp;pid={pid}
    /// </summary>
    public static class AlveVia
    {
        /// <summary>
        /// Same value as the CloudMessages constant, so code using this class can pass it as the
        /// notifyMsg of CheckForUpdate without naming that type.
        /// </summary>
        public const int MM_UPDATECHECK = Lorrabex.CloudServices.Wpf.CloudMessages.MM_UPDATECHECK;
        /// <summary>
        /// Filled in place by the background update task and handed out by reference through
        /// GetUpdateResult; read it only after the posted notification, since the fields are
        /// written one by one.
        /// </summary>
        public sealed class UpdateCheckResult
        {
            /// <summary>
            /// Written last: 1 when a download link exists and the effective build is newer than
            /// the client's, 2 when a link exists but the build is not newer, and 0 when there is
            /// no link, no usable reply or any error.
            /// </summary>
            public int Status;
            public string VerInfo;
            public string DownLink;
            public string BlogUrl;
            /// <summary>
            /// The server build when the server's stopped flag is 0; otherwise the client's own
            /// build, so a stopped release never counts as newer.
            /// </summary>
            public int Build;
            /// <summary>
            /// 1 only when the server's forceupdate is exactly 1; a missing field or any other
            /// value gives 0.
            /// </summary>
            public int ForceUpdate;
        }

        /// <summary>
        /// Pinned by a normal GCHandle from CheckForUpdate until ReleaseUpdate; the handle's IntPtr
        /// is the token posted in lParam and passed back by the caller.
        /// </summary>
        private sealed class UpdateState
        {
            public IntPtr OwnerHwnd;
            public int NotifyMsg;
            /// <summary>
            /// The build the caller is running, compared with the server build to choose status 1.
            /// </summary>
            public int ClientBuild;
            public GCHandle Gc;
            public IntPtr Handle;
            public readonly UpdateCheckResult Result = new UpdateCheckResult();
        }

        public sealed class AdBannerResult
        {
            public string Title;
            public string Tip;
            public string Link;
            public string Language;
            /// <summary>
            /// Banner bytes from the cache file or a download; null when the ad has no img URL or
            /// both sources fail, in which case only the text fields are set.
            /// </summary>
            public byte[] Png;
        }

        /// <summary>
        /// Ad-fetch continuation state. The background task pins this object so
        /// the caller can hand back a fetch handle via <see cref="GetAdBanner"/>.
        /// </summary>
        private sealed class AdState
        {
            public IntPtr NotifyHwnd;
            public int NotifyMsg;
            public IntPtr OwnerData;
            public string Lang;
            public GCHandle Gc;
            public IntPtr Handle;
            /// <summary>
            /// Set after Ad is assigned; GetAdBanner returns nothing until it is true, so polling
            /// the handle before the task ends gives null.
            /// </summary>
            public bool HasAd;
            public AdBannerResult Ad;
        }

        /// <summary>
        /// {0} receives the product id, formatted with the invariant culture by the callers.
        /// </summary>
        private const string VerCheckUrlFmt =
            "https://www.drarorex.com/software_update/getinfo.php?p_id={0}";
        private const string NewsUrlFmt =
            "https://info.drarorex.com/messages/index.php?to=checknews&pid={0}";
        private const string AdUrlFmt =
            "https://info.drarorex.com/info_group/index.php?to=getinfonew&pid={0}";

        /// <summary>
        /// Each support page already carries a query string, so the '&amp;'-prefixed tail from
        /// SupportTail is appended directly.
        /// </summary>
        private const string SupportUrlHome =
            "http://www.drarorex.net/drarorex_feedback/index.php?to=home";
        private const string SupportUrlQuestion =
            "http://www.drarorex.net/drarorex_feedback/index.php?to=question";
        private const string SupportUrlMyFb =
            "http://www.drarorex.net/drarorex_feedback/index.php?to=my-feedback";
        private const string SupportUrlUnread =
            "http://www.drarorex.net/drarorex_feedback/index.php?to=fetch-unread-message";

        /// <summary>
        /// Timeout for JSON and HTML requests; banner images use the shorter AdImgTimeoutMs.
        /// </summary>
        private const int HttpTimeoutMs = 15000;
        private const int AdImgTimeoutMs = 10000;
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes; a downloaded image larger than this is discarded as
        /// if the download had failed.
        /// </summary>
        private const int AdMaxBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Banner slices on the horizontal strip, one per DPI tier.
        /// </summary>
        private sealed class AdSlice { public float X, W, H; }
        /// <summary>
        /// Each slice starts where the previous one ends (0, 200, 450, 750, 1100), so the strip is
        /// 1500 wide. Each width is 200 times the matching AdFactors entry, and every slice keeps a
        /// 5:3 width-to-height ratio.
        /// </summary>
        private static readonly AdSlice[] AdSlices = {
            new AdSlice { X =    0f, W = 200f, H = 120f },
            new AdSlice { X =  200f, W = 250f, H = 150f },
            new AdSlice { X =  450f, W = 300f, H = 180f },
            new AdSlice { X =  750f, W = 350f, H = 210f },
            new AdSlice { X = 1100f, W = 400f, H = 240f },
        };
        // Scale factor of each slice tier.
        private static readonly float[] AdFactors =
            { 1.00f, 1.25f, 1.50f, 1.75f, 2.00f };

        /// <summary>
        /// Returns an NTSTATUS, 0 on success, and fills the struct, whose size field must be set
        /// before the call.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = false)]
        private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEX lpVersionInformation);

        /// <summary>
        /// Queues the notification on the window's thread and returns at once, so the background
        /// task never waits for the message to be handled.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sequential Unicode layout with 128 inline characters for szCSDVersion, so the struct
        /// marshals with the size the native call expects.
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

        static AlveVia()
        {
            // Emulation runs before the TLS setup. Both run once, before any member of AlveVia is
            // first used, and each logs its own failure without stopping the class from loading.
            EnsureBrowserEmulation();
            EnsureModernTls();
        }

        // Windows 7 and earlier do not offer TLS 1.1/1.2 to .NET by default.
        private static void EnsureModernTls()
        {
            try
            {
                // The flags are OR-ed into the existing set, so protocols that are already enabled
                // stay on; on newer systems the setting is left untouched.
                if (IsWin7OrEarlier())
                    ServicePointManager.SecurityProtocol |=
                        SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                Logger.Write("Http", "[AlveVia] EnsureModernTls failed: " + ex.Message);
            }
        }

        // ---- HTTP helpers ----

        private static string HttpGetString(string url)
        {
            // Returns null on any failure, such as a timeout, an HTTP error status or a name
            // lookup error, so every caller treats null and empty alike as nothing from the
            // server.
            try
            {
                using (var wc = new TimedWebClient(HttpTimeoutMs))
                {
                    // Encoding is used to decode the body, and the header asks the server for
                    // UTF-8.
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.AcceptCharset] = "utf-8";
                    return wc.DownloadString(Win7SafeUrl(url));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads banner image bytes with the image timeout; returns null on failure or when the
        /// body is larger than AdMaxBytes.
        /// </summary>
        private static byte[] HttpGetBytes(string url)
        {
            try
            {
                using (var wc = new TimedWebClient(AdImgTimeoutMs))
                {
                    byte[] data = wc.DownloadData(Win7SafeUrl(url));
                    // The size check runs after the whole body is in memory, so it limits what is
                    // returned and cached, not what is downloaded.
                    if (data != null && data.Length > AdMaxBytes)
                    {
                        return null;
                    }
                    return data;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// On Windows 7 and earlier, protocol-relative URLs are resolved to
        /// https://; TLS 1.2 is enabled for these systems at startup.
        /// </summary>
        private static string Win7SafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            if (!IsWin7OrEarlier()) return url;

            if (url.StartsWith("//", StringComparison.Ordinal))
                return "https:" + url;
            return url;
        }

        /// <summary>
        /// Queries the kernel on every call, with no caching. Version 6.1 and below count as
        /// Windows 7 or earlier: 6.1 gives true, while 6.2 and 10.0 give false. A failed call or an
        /// exception gives false, so newer-system behavior is the default.
        /// </summary>
        private static bool IsWin7OrEarlier()
        {
            try
            {
                var info = new RTL_OSVERSIONINFOEX
                {
                    dwOSVersionInfoSize = (uint)Marshal.SizeOf(
                        typeof(RTL_OSVERSIONINFOEX))
                };
                if (RtlGetVersion(ref info) != 0) return false;
                return info.dwMajorVersion < 6u
                    || (info.dwMajorVersion == 6u && info.dwMinorVersion <= 1u);
            }
            catch { return false; }
        }

        // Silent check in the background; the result is posted to ownerHwnd
        // with the handle in lParam.
        public static IntPtr CheckForUpdate(int pid, int curBuild, string lang,
                                            IntPtr ownerHwnd, int notifyMsg,
                                            bool forceCheck = false)
        {
            // Rejects a missing product id or window up front: the caller gets IntPtr.Zero and no
            // message is ever posted.
            if (pid <= 0 || ownerHwnd == IntPtr.Zero) return IntPtr.Zero;

            var state = new UpdateState
            {
                OwnerHwnd = ownerHwnd,
                NotifyMsg = notifyMsg,
                ClientBuild = curBuild
            };

            // A normal handle keeps state alive while only the task and the IntPtr refer to it;
            // the caller must pass the handle to ReleaseUpdate after reading the result, or the
            // state stays allocated.
            state.Gc = GCHandle.Alloc(state, GCHandleType.Normal);
            state.Handle = GCHandle.ToIntPtr(state.Gc);

            // Returns before the request starts; every outcome, errors included, ends in one
            // PostMessage to the owner.
            Task.Run(() => RunUpdateCheck(state, pid));
            return state.Handle;
        }

        private static void RunUpdateCheck(UpdateState state, int pid)
        {
            // 0 none / 1 update / 2 available.
            int status = 0;
            try
            {
                string url = string.Format(CultureInfo.InvariantCulture, VerCheckUrlFmt, pid);
                string body = HttpGetString(url);
                if (!string.IsNullOrEmpty(body))
                {
                    var root = JObject.Parse(body);
                    JToken stoppedTok = root["stopped"];
                    // A body without a non-null "stopped" field leaves status 0 and the result
                    // fields unset.
                    if (stoppedTok != null && stoppedTok.Type != JTokenType.Null)
                    {
                        // A token that can't be cast to int throws here and is caught below as
                        // status 0.
                        int stopped = (int)stoppedTok;
                        int build = (int?)root["build"] ?? 0;
                        // Example with client build 100 and server build 105: stopped 0 gives 105
                        // and, with a url, status 1; stopped 1 gives 100, so the same reply yields
                        // status 2.
                        int effBuild = stopped == 0 ? build : state.ClientBuild;

                        state.Result.Build = effBuild;
                        state.Result.ForceUpdate = (int?)root["forceupdate"] == 1 ? 1 : 0;
                        state.Result.BlogUrl = (string)root["blog_url"];
                        state.Result.DownLink = (string)root["url"];
                        state.Result.VerInfo = (string)root["update_info"];

                        string downLink = state.Result.DownLink ?? "";
                        if (downLink.Length > 0 && effBuild > state.ClientBuild)
                            status = 1;
                        else if (downLink.Length > 0)
                            status = 2;
                        else
                            status = 0;
                    }
                }
            }
            catch (Exception)
            {
                status = 0;
            }

            // Stored before posting, so GetUpdateResult already sees it when the message arrives.
            state.Result.Status = status;

            try
            {
                // wParam carries the status and lParam the handle, so the window can act on the
                // status and still fetch the full result.
                PostMessage(state.OwnerHwnd, state.NotifyMsg,
                            (IntPtr)status, state.Handle);
            }
            catch { }
        }

        /// <summary>
        /// Decides whether a periodic check is due from a frequency in days and times in Unix
        /// seconds. Frequency 30 means one calendar month, and other positive values are fixed day
        /// counts. Example: frequency 7 with the last check at 1,000,000 gives a next check at
        /// 1,000,000 + 604,800 = 1,604,800, so the method returns true once now reaches that.
        /// </summary>
        public static bool ShouldCheckUpdate(int frequency, long installUnix, long lastCheckUnix, long nowUnix)
        {
            if (frequency <= 0) return false; // close/manual
            bool isMonth = frequency == 30;
            long addFreq = frequency * 86400L;
            // The install time is the base only until a check has been recorded; with neither time
            // known, a check is due at once.
            long checkBase = lastCheckUnix > 0 ? lastCheckUnix : installUnix;
            if (checkBase <= 0) return true;

            long nextCheck = isMonth
                ? AddCalendarMonth(checkBase)
                : checkBase + addFreq;
            return nowUnix >= nextCheck;
        }

        /// <summary>
        /// Moves to the same day and time next month in UTC, clamping the day to that month's
        /// length. Day 31 before a 30-day month gives day 30, and December rolls into January of
        /// the next year. Non-positive or out-of-range input comes back unchanged.
        /// </summary>
        private static long AddCalendarMonth(long unixUtc)
        {
            if (unixUtc <= 0) return unixUtc;
            DateTime t;
            try { t = DateTimeOffset.FromUnixTimeSeconds(unixUtc).UtcDateTime; }
            catch { return unixUtc; }

            int y = t.Year, m = t.Month + 1;
            if (m > 12) { m = 1; y++; }
            int maxDay = DateTime.DaysInMonth(y, m);
            int day = Math.Min(t.Day, maxDay);
            return new DateTimeOffset(y, m, day, t.Hour, t.Minute, t.Second,
                TimeSpan.Zero).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns the live result object that the task writes into. Gives null for zero, for a
        /// handle whose target is not update state, or when the handle lookup throws.
        /// </summary>
        public static UpdateCheckResult GetUpdateResult(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return null;
            try
            {
                var gh = GCHandle.FromIntPtr(handle);
                if (gh.Target is UpdateState s)
                    return s.Result;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Frees the GCHandle so the state can be collected. Call it once, after the notification
        /// has been handled, and don't pass this handle to GetUpdateResult afterwards.
        /// </summary>
        public static void ReleaseUpdate(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            try { GCHandle.FromIntPtr(handle).Free(); } catch { }
        }

        // ---- Ad banner (plain HTTP) ----

        /// <summary>
        /// Fetches the ad list in the background; when an ad is picked, the
        /// handle is posted to notifyHwnd with ownerData in lParam.
        /// </summary>
        public static IntPtr FetchAdBanner(int pid, string lang,
                                           IntPtr notifyHwnd, int notifyMsg,
                                           IntPtr ownerData = default(IntPtr))
        {
            // Only the product id is checked. A zero notifyHwnd is allowed: no message is posted,
            // and the caller has to poll GetAdBanner.
            if (pid <= 0)
            {
                return IntPtr.Zero;
            }

            // A null language becomes empty, which LangMatches treats as matching every ad.
            var state = new AdState
            {
                NotifyHwnd = notifyHwnd,
                NotifyMsg = notifyMsg,
                OwnerData = ownerData,
                Lang = lang ?? ""
            };
            state.Gc = GCHandle.Alloc(state, GCHandleType.Normal);
            state.Handle = GCHandle.ToIntPtr(state.Gc);

            // No message is posted when the request fails or no ad qualifies, so the caller still
            // has to release the handle in those cases.
            Task.Run(() => RunAdFetch(state, pid));
            return state.Handle;
        }

        private static void RunAdFetch(AdState state, int pid)
        {
            try
            {
                string url = string.Format(CultureInfo.InvariantCulture, AdUrlFmt, pid);
                string body = HttpGetString(url);
                if (string.IsNullOrEmpty(body))
                {
                    return;
                }

                AdBannerInfo info;
                // PickAd returns the first qualifying ad; false also covers malformed JSON.
                if (!PickAd(body, state.Lang, out info))
                {
                    return;
                }

                byte[] png = null;
                if (!string.IsNullOrEmpty(info.Img))
                {
                    // Check cache updateInfo/ad_<id>.png first, fetch by img URL
                    // on miss and write back.
                    string imgCacheFile = AdCacheFile(info.Id);
                    // The cache path is null for ids of zero or below, which skips both the read
                    // and the write-back, so such images are downloaded on every fetch.
                    if (imgCacheFile != null && File.Exists(imgCacheFile))
                    {
                        try { png = File.ReadAllBytes(imgCacheFile); }
                        catch (Exception) {
                            png = null; }
                    }
                    // An empty or unreadable cache file counts as a miss. The cache is keyed by id
                    // only, so once the file exists the img URL is not consulted.
                    if (png == null || png.Length == 0)
                    {
                        try
                        {
                            png = HttpGetBytes(info.Img);
                            if (imgCacheFile != null && png != null && png.Length > 0)
                            {
                                try
                                {
                                    // Creates the folder on first use. A failed write is ignored,
                                    // and the downloaded bytes are still used.
                                    Directory.CreateDirectory(AppPaths.UpdateInfoDir);
                                    File.WriteAllBytes(imgCacheFile, png);
                                }
                                catch (Exception) { }
                            }
                        }
                        catch (Exception)
                        {
                            png = null;
                        }
                    }
                }

                // The ad is reported even when png stays null; the title, tip and link still reach
                // the caller.
                state.Ad = new AdBannerResult
                {
                    Title = info.Title,
                    Tip = info.Tip,
                    Link = info.Link,
                    Language = info.Language,
                    Png = png
                };
                state.HasAd = true;
                // The handle goes in wParam and the caller's ownerData in lParam, unlike the
                // update notification, which puts the handle in lParam.
                if (state.NotifyHwnd != IntPtr.Zero)
                    PostMessage(state.NotifyHwnd, state.NotifyMsg,
                                state.Handle, state.OwnerData);
            }
            catch (Exception ex)
            {
                Logger.Write("Ad", "[AlveVia] RunAdFetch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Null until the background task has set HasAd, and also for zero or non-ad handles.
        /// </summary>
        public static AdBannerResult GetAdBanner(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return null;
            try
            {
                var gh = GCHandle.FromIntPtr(handle);
                if (gh.Target is AdState s && s.HasAd) return s.Ad;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Slice rect [x,0,w,h] on the horizontal banner strip for the given DPI.
        /// </summary>
        public static void GetAdBannerSliceRect(float dpi, out float x, out float y, out float w, out float h)
        {
            // Example: dpi 1.3 picks tier 1, so the rect is x 200, y 0, w 250, h 150.
            AdSlice s = AdSlices[TierForDpi(dpi)];
            x = s.X; y = 0f; w = s.W; h = s.H;
        }

        /// <param name="dpi">Screen scale ratio, window_dpi / 96 (e.g. 2.0 for a
        /// 200%-scale screen, 1.75 for 175%).</param>
        private static int TierForDpi(float dpi)
        {
            // NaN also fails dpi > 0f and gets slice 0.
            if (!(dpi > 0f)) return 0;      // "unknown"/non-positive => slice 0
            // Anything at or above 2 takes the largest slice without a search; 2.5, for example,
            // gives tier 4.
            if (dpi >= 2f) return 4;
            // Nearest scale factor picks the slice.
            int best = 0; float bestDelta = float.MaxValue;
            // Example: 1.3 is 0.05 from 1.25 and at least 0.2 from every other factor, so it gets
            // tier 1. Strict < keeps the earlier index on ties, so 1.375, which is 0.125 from both
            // 1.25 and 1.5, also gets tier 1.
            for (int i = 0; i < AdFactors.Length; i++)
            {
                float d = Math.Abs(dpi - AdFactors[i]);
                if (d < bestDelta) { bestDelta = d; best = i; }
            }
            return best;
        }

        // ---- Ad helpers ----

        private static string AdCacheFile(int adId)
        {
            // Example: id 42 maps to ad_42.png inside AppPaths.UpdateInfoDir.
            return adId <= 0 ? null
                : Path.Combine(AppPaths.UpdateInfoDir, "ad_" + adId + ".png");
        }

        /// <summary>
        /// One parsed entry of the ads array; its dates are yyyymmdd integers from ParseDate, 0
        /// when missing or unparseable.
        /// </summary>
        private sealed class AdBannerInfo
        {
            public int Id;
            public string Title;
            public string Tip;
            public string Link;
            public string Img;
            public string Language;
            public int StartDate;
            public int Expire;
            public int Lifetime;
            public int Status;
        }

        /// <summary>
        /// Walks the ads array in order and returns the first entry that passes every filter, so
        /// server order decides priority. Non-object entries are skipped. Any parse or cast
        /// exception is logged and gives false, with outAd left null.
        /// </summary>
        private static bool PickAd(string body, string lang, out AdBannerInfo outAd)
        {
            outAd = null;
            try
            {
                JObject root = JObject.Parse(body);
                // servertime becomes yyyymmdd, so it compares directly with each ad's dates.
                int serverTime = ParseDate((string)root["servertime"]);
                // Fall back to today's date when servertime can't be parsed.
                if (serverTime <= 0) serverTime = TodayDate();

                JArray ads = root["ads"] as JArray;
                if (ads == null || ads.Count == 0) return false;

                foreach (JToken item in ads)
                {
                    if (item.Type != JTokenType.Object) continue;
                    var ad = new AdBannerInfo
                    {
                        Id = (int?)item["id"] ?? 0,
                        Title = (string)item["title"],
                        Tip = (string)item["tip"],
                        Link = (string)item["link"],
                        Img = (string)item["img"],
                        Language = (string)item["language"],
                        StartDate = ParseDate((string)item["startdate"]),
                        Expire = ParseDate((string)item["expire"]),
                        Lifetime = (int?)item["lifetime"] ?? 0,
                        Status = (int?)item["status"] ?? 0
                    };

                    // Active ad within its date window, with an image or title,
                    // in a matching language.
                    if (ad.Status != 1) continue;
                    // Date bounds are inclusive: an ad that starts or expires on the server date
                    // passes. A start or expiry of 0 means that bound is absent.
                    if (ad.StartDate > 0 && serverTime < ad.StartDate) continue;
                    if (ad.Expire > 0 && ad.Expire < serverTime) continue;

                    if (string.IsNullOrEmpty(ad.Img) && string.IsNullOrEmpty(ad.Title))
                        continue;
                    // An ad without a language matches every user.
                    if (!string.IsNullOrEmpty(ad.Language) && !LangMatches(ad.Language, lang))
                        continue;

                    outAd = ad;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Ad", "[AlveVia] PickAd failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Splits cur on ',' and '|' and, for each non-empty trimmed part, tests whether langField
        /// contains it as a case-insensitive substring. Example: langField "en-US,zh-CN" with cur
        /// "fr|zh" fails on "fr" and succeeds on "zh". An empty cur or an empty langField matches.
        /// </summary>
        private static bool LangMatches(string langField, string cur)
        {
            if (string.IsNullOrEmpty(cur)) return true;
            if (string.IsNullOrEmpty(langField)) return true;

            // A language field made only of hex digits is matched against the
            // current culture's LCID as well.
            bool hexDigits = langField.Trim().Replace(",", "").Replace("|", "")
                .Replace(" ", "").All(c =>
                    (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
            // The LCID as four zero-padded upper-case hex digits; the comparison below ignores
            // case.
            string curHex = CultureInfo.CurrentCulture.LCID.ToString("X4");

            int start = 0;
            while (start < cur.Length)
            {
                int comma = cur.IndexOfAny(new[] { ',', '|' }, start);
                if (comma < 0) comma = cur.Length;
                string part = cur.Substring(start, comma - start).Trim();
                if (!string.IsNullOrEmpty(part))
                {
                    if (langField.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    // This test depends only on langField and the current culture, so it succeeds
                    // at the first non-empty part, whatever that part says.
                    if (hexDigits && langField.IndexOf(curHex, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                start = comma + 1;
            }
            return false;
        }

        /// <summary>
        /// Same contract as ReleaseUpdate: call it once, after the ad has been read or when the
        /// notification is no longer expected.
        /// </summary>
        public static void ReleaseAdBanner(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            try { GCHandle.FromIntPtr(handle).Free(); } catch { }
        }

        // ---- ShowNews: show the news URL in a popup window ----

        private sealed class NewsItem
        {
            public int Id;
            public string Url;
            public string Title;
            /// <summary>
            /// Width, Height and Color are 0 when the JSON field is missing; ShowNews then uses its
            /// default size and passes no color.
            /// </summary>
            public int Width;
            public int Height;
            public int Color;
        }

        /// <summary>
        /// Returns 1 at once, and the fetch, HTML preparation and window creation all happen later,
        /// so the return value says nothing about whether news was shown. lastNewsId filters out
        /// news already seen, and isPro hides type-0 items.
        /// </summary>
        public static int ShowNews(int pid, bool isPro, string lang = null,
                                   int lastNewsId = 0, IntPtr owner = default(IntPtr))
        {
            Task.Run(() =>
            {
                NewsItem item = FetchFirstNews(pid, isPro, lang, lastNewsId);
                // When no news qualifies, or the item has no url, the task ends without showing
                // anything.
                if (item == null || string.IsNullOrEmpty(item.Url)) return;

                // Pre-fetch the page and inject <base href> and layout styles;
                // null falls back to plain URL navigation.
                string preppedHtml = null;
                try
                {
                    preppedHtml = HttpGetString(item.Url);
                    if (!string.IsNullOrEmpty(preppedHtml))
                        preppedHtml = PrepareNewsHtml(item.Url, preppedHtml);
                }
                catch (Exception ex)
                {
                    Logger.Write("News", "[AlveVia] PrepareNewsHtml failed: " + ex.Message);
                    preppedHtml = null;
                }

                // The window is created and shown on the WPF UI thread; without a current
                // Application nothing is shown. ShowDialog holds this dispatcher callback until
                // the popup closes.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    (Action)(() =>
                {
                    // Default outer window size 490x240.
                    int w = item.Width > 0 ? item.Width : 490;
                    int h = item.Height > 0 ? item.Height : 240;
                    try
                    {
                        // The color is passed only when it is positive; 0 or a negative value
                        // becomes null.
                        var win = new WebPopupWindow(
                            item.Url, w, h,
                            item.Title ?? "Lorrabex Reminder", owner,
                            item.Color > 0 ? (uint?)item.Color : null,
                            preppedHtml);
                        win.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("News", "[AlveVia] ShowNews dialog failed: " + ex.Message);
                    }
                }));
            });
            return 1;
        }

        /// <summary>
        /// Points an existing &lt;base href&gt; at the page URL (or adds one) and
        /// injects a style that hides scrollbars and fills the window.
        /// </summary>
        private static string PrepareNewsHtml(string url, string html)
        {
            if (string.IsNullOrEmpty(html)) return html;

            // HTML-encoding keeps quotes and ampersands in the URL from breaking the attribute it
            // is written into.
            string encodedUrl = WebUtility.HtmlEncode(url);
            string baseTag = "<base href=\"" + encodedUrl + "\">";

            int baseIdx = html.IndexOf("<base", StringComparison.OrdinalIgnoreCase);
            if (baseIdx >= 0)
            {
                // Only the first "<base" in the page is examined.
                int hrefEq = html.IndexOf("href=", baseIdx, StringComparison.OrdinalIgnoreCase);
                // An href past the end of the base tag is another element's: such a base gets ours too.
                if (hrefEq < 0 || hrefEq > html.IndexOf('>', baseIdx)) baseIdx = -1;
                else
                {
                    // href possible forms: href="..." / href='...' / href=unquoted
                    char q = html[hrefEq + 5];
                    // For a quoted value, the text between the quotes is replaced and the original
                    // quote character kept; without a closing quote the page is left as it is.
                    if (q == '"' || q == '\'')
                    {
                        int q2 = html.IndexOf(q, hrefEq + 6);
                        if (q2 > 0)
                            html = html.Substring(0, hrefEq + 6) + encodedUrl + html.Substring(q2);
                    }
                    else
                    {
                        // Unquoted href: end at first of space/>/\t\n\r.
                        int endIdx = html.IndexOfAny(new[] { ' ', '>', '\t', '\n', '\r' }, hrefEq + 5);
                        // Example: <base href=x> becomes <base href="encoded-url">. If no
                        // terminator is found, the tag is left as it is.
                        if (endIdx > 0)
                            html = html.Substring(0, hrefEq + 5) + "\"" + encodedUrl + "\"" +
                                   html.Substring(endIdx);
                    }
                }
            }

            // Insertion falls back in order: right after the opening head tag, then a new head
            // right after the html tag, then a head put before the whole page. Example:
            // "<html><head><title>" with no base gets the base and style between "<head>" and
            // "<title>".
            int headIdx = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headIdx >= 0)
            {
                int headGt = html.IndexOf('>', headIdx);
                if (headGt >= 0)
                {
                    // A new base tag is added only when the page had none with an href; an existing
                    // one was rewritten above.
                    string inject = (baseIdx < 0 ? baseTag : string.Empty) +
                        "<style>html,body{overflow:hidden!important;margin:0!important;padding:0!important;width:100%!important;height:100%!important;}</style>";
                    return html.Insert(headGt + 1, inject);
                }
            }

            int htmlIdx = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            if (htmlIdx >= 0)
            {
                int htmlGt = html.IndexOf('>', htmlIdx);
                if (htmlGt >= 0)
                {
                    string newHead = "<head>" + (baseIdx < 0 ? baseTag : string.Empty) +
                        "<style>html,body{overflow:hidden!important;margin:0!important;padding:0!important;width:100%!important;height:100%!important;}</style></head>";
                    return html.Insert(htmlGt + 1, newHead);
                }
            }

            return "<head>" + (baseIdx < 0 ? baseTag : string.Empty) +
                   "<style>html,body{overflow:hidden!important;margin:0!important;padding:0!important;width:100%!important;height:100%!important;}</style></head>" + html;
        }

        /// <summary>
        /// Returns the first news entry, in server order, that is newer than lastNewsId, not
        /// expired, in a listed language and allowed for the edition; null when none qualifies or
        /// on any error.
        /// </summary>
        private static NewsItem FetchFirstNews(int pid, bool isPro, string lang, int lastNewsId)
        {
            try
            {
                string url = string.Format(CultureInfo.InvariantCulture, NewsUrlFmt, pid);
                string body = HttpGetString(url);
                if (string.IsNullOrEmpty(body)) return null;

                JObject root = JObject.Parse(body);
                int serverTime = ParseDate((string)root["servertime"]);
                // ParseDate never returns a negative value, so this is the same fallback as in
                // PickAd.
                if (serverTime == 0) serverTime = TodayDate();

                JArray news = root["news"] as JArray;
                if (news == null) return null;

                string curLang = (lang ?? "").ToUpperInvariant();

                foreach (JToken item in news)
                {
                    if (item.Type != JTokenType.Object) continue;
                    // A missing id becomes -1, which the next test drops whenever lastNewsId is
                    // positive.
                    int id = (int?)item["id"] ?? -1;
                    if (lastNewsId > 0 && id <= lastNewsId) continue;

                    int expired = ParseDate((string)item["expired"]);
                    // Unlike ads, news without a parseable expiry date is skipped; the expiry day
                    // itself still counts as valid.
                    if (expired == 0 || serverTime > expired) continue;

                    string langField = (string)item["lang"] ?? "";
                    if (!string.IsNullOrEmpty(langField) && !IsCurrentLang(langField, curLang))
                        continue;

                    int type = (int?)item["type"] ?? 0;
                    // Type-0 items are shown only to non-Pro users, and other types go to
                    // everyone.
                    if (type == 0 && isPro) continue;

                    return new NewsItem
                    {
                        Id = id,
                        Url = (string)item["url"],
                        Title = (string)item["title"],
                        Width = (int?)item["FormWidth"] ?? 0,
                        Height = (int?)item["FormHeight"] ?? 0,
                        Color = (int?)item["color"] ?? 0
                    };
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive exact match against each '|' piece of the current language list; commas
        /// are not separators here. Example: code "en-us" with "ZH-CN|EN-US" gives true, while "EN"
        /// alone would not match "EN-US".
        /// </summary>
        private static bool IsCurrentLang(string code, string curLangUpper)
        {
            string want = code.ToUpperInvariant();
            // curLang may be "ZH-CN|EN-US|..." or single
            string[] parts = curLangUpper.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
                if (p == want) return true;
            return false;
        }

        // ---- ShowSupport: unread messages -> question / my-feedback / home URL ----

        public static int ShowSupport(string guid, int productId, string version,
                                      bool vip, IntPtr owner, string title)
        {
            // The same query tail is handed to the window as SupportEnrichParams.
            string enrichTail = SupportTail(guid, productId, version, vip);
            // The window gets a delegate, not a URL: FetchSupportUrl, HTTP request included, runs
            // synchronously whenever the window invokes it, and Task.FromResult only wraps the
            // finished string.
            var win = new WebPopupWindow(
                () => Task.FromResult(FetchSupportUrl(guid, productId, version, vip)),
                title ?? "Lorrabex Reminder",
                owner);
            win.SupportEnrichParams = enrichTail;
            // The window is constructed on the calling thread but shown through the dispatcher;
            // the method returns 1 without waiting for it.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { win.ShowDialog(); }
                catch (Exception ex) { Logger.Write("Support", "[AlveVia] ShowSupport dialog failed: " + ex.Message); }
            }));
            return 1;
        }

        /// <summary>
        /// Chooses the support page from the unread-message list. One unread id opens that
        /// question, more than one opens the feedback list, and none, an empty reply or a parse
        /// error opens the home page. Example: [{"id":5}] gives the question URL plus "&amp;id=5".
        /// </summary>
        private static string FetchSupportUrl(string guid, int productId,
                                              string version, bool vip)
        {
            try
            {
                string api = BuildSupportUrl(SupportUrlUnread, guid, productId, version, vip);
                string body = HttpGetString(api);
                int unreadCount = 0;
                if (!string.IsNullOrEmpty(body))
                {
                    try
                    {
                        JArray arr = JArray.Parse(body);
                        var ids = new List<int>();
                        foreach (JToken t in arr)
                        {
                            JToken idTok = t["id"];
                            if (idTok != null && idTok.Type != JTokenType.Null)
                            {
                                // An id that can't be converted to int throws, is logged below,
                                // and leaves unreadCount at 0.
                                ids.Add((int)idTok);
                            }
                        }
                        // Entries whose id is missing or null are not counted.
                        unreadCount = ids.Count;
                        if (unreadCount == 1)
                        {
                            return BuildSupportUrl(SupportUrlQuestion, guid, productId,
                                                   version, vip) + "&id=" + ids[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Support", "[AlveVia] FetchSupportUrl parse failed: " + ex.Message);
                    }
                }

                string baseUrl = unreadCount > 1 ? SupportUrlMyFb : SupportUrlHome;
                return BuildSupportUrl(baseUrl, guid, productId, version, vip);
            }
            catch (Exception ex)
            {
                Logger.Write("Support", "[AlveVia] FetchSupportUrl failed: " + ex.Message);
                // Even on failure, a home URL with the full query tail is returned.
                return BuildSupportUrl(SupportUrlHome, guid, productId, version, vip);
            }
        }

        // Query tail: guid / product_id / version / system_info / vip.
        private static string SupportTail(string guid, int productId, string version, bool vip)
        {
            // Text values are escaped with Uri.EscapeDataString, while the product id and vip (1
            // or 0) are numeric. The tail begins with '&', so it must follow a URL that already
            // has a query.
            var sb = new StringBuilder();
            sb.Append("&guid=").Append(Uri.EscapeDataString(guid ?? ""));
            sb.Append("&product_id=").Append(productId);
            sb.Append("&version=").Append(Uri.EscapeDataString(version ?? ""));
            sb.Append("&system_info=").Append(Uri.EscapeDataString(GetOsVerString()));
            sb.Append("&vip=").Append(vip ? 1 : 0);
            return sb.ToString();
        }

        private static string BuildSupportUrl(string baseUrl, string guid,
                                              int productId, string version, bool vip)
        {
            return baseUrl + SupportTail(guid, productId, version, vip);
        }

        /// <summary>
        /// "ProductName Build CurrentBuildNumber" from HKLM CurrentVersion;
        /// "Windows" when unavailable.
        /// </summary>
        private static string GetOsVerString()
        {
            // Example: ProductName "X" and build "N" give "X Build N"; a build alone gives "Build
            // N" after Trim, and neither value gives the fallback.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (k != null)
                    {
                        string name = k.GetValue("ProductName") as string;
                        string build = k.GetValue("CurrentBuildNumber") as string;
                        if (name == null) name = "";
                        if (!string.IsNullOrEmpty(build)) name = (name + " Build " + build).Trim();
                        if (!string.IsNullOrEmpty(name)) return name;
                    }
                }
            }
            catch { }
            return "Windows";
        }

        // ---- Date helpers ----

        private static int ParseDate(string s)
        {
            // Encodes a date as yyyymmdd so that plain integer comparison orders dates: month 12
            // day 31 of one year is below month 1 day 1 of the next. The time of day is dropped.
            // Null, empty or unparseable text gives 0, which callers read as absent.
            DateTime dt;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                  DateTimeStyles.None, out dt))
                return dt.Year * 10000 + dt.Month * 100 + dt.Day;
            return 0;
        }

        private static int TodayDate()
        {
            // Uses the machine's local date, while a parsed servertime carries the server's date.
            DateTime now = DateTime.Now;
            return now.Year * 10000 + now.Month * 100 + now.Day;
        }

        /// <summary>
        /// Returns fixed text reporting that no native library is loaded.
        /// </summary>
        public static string GetLoadedDllPath()
        {
            return "[managed] AlveVia (no native DLL)";
        }

        /// <summary>
        /// WebBrowser defaults to IE 7 emulation; write FEATURE_BROWSER_EMULATION
        /// for the current exe as IE 11 (11001) under HKCU. Runs from the static
        /// constructor so it is set before any WebBrowser is created.
        /// </summary>
        private static void EnsureBrowserEmulation()
        {
            try
            {
                // Uses only the file name of the main module, or the fixed exe name when that is
                // unavailable.
                string exe = System.IO.Path.GetFileName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule
                        ?.FileName ?? "LorrabexReminder.exe");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION",
                    true))
                {
                    // Writes only when the stored value differs, so later starts leave the key
                    // untouched.
                    if (k != null && !Equals(k.GetValue(exe), 11001))
                        k.SetValue(exe, 11001, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("WebPopup", "[AlveVia] EnsureBrowserEmulation failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// WebClient that sets Timeout on every request it creates.
    /// </summary>
    internal sealed class TimedWebClient : WebClient
    {
        /// <summary>
        /// The initializer value is always replaced by the constructor argument.
        /// </summary>
        public int TimeoutMs { get; set; } = 15000;
        public TimedWebClient(int timeoutMs) { TimeoutMs = timeoutMs; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = base.GetWebRequest(address);
            // Applied to each request the base class creates, so every download through this
            // client gets the same timeout.
            if (req != null) req.Timeout = TimeoutMs;
            return req;
        }
    }
}
