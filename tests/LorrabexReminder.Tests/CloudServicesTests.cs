/*
 * Drives the cloud-services library's update check, update schedule and ad banner against a local
 * stub server. The stub starts lazily and is shared by all cases. Its data folder is filled by
 * WriteData with per-product JSON or raw bytes. The library finds it through LORRABEX_SERVER_URL
 * and a cache folder of its own. Asynchronous calls hand back a handle; Eventually polls the
 * result until a condition holds, and the handle is released afterwards. ShouldCheckUpdate is
 * tested as a plain function of its arguments.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Lorrabex.CloudServices.Wpf;
using Newtonsoft.Json;
using Xunit;

namespace LorrabexReminder.Tests
{
    /// <summary>The library's public calls against the vendor stand-in, each case its own product id.</summary>
    public class CloudServicesTests
    {
        /// <summary>
        /// Runs once, on the first Value access. Besides starting the stub it sets the server URL
        /// and the active config, so each test that calls the library reads Value first. It returns
        /// the stub's data folder.
        /// </summary>
        private static readonly Lazy<string> StubData = new Lazy<string>(() =>
        {
            var stub = TestPaths.StartStub(out var data);
            Environment.SetEnvironmentVariable("LORRABEX_SERVER_URL", stub.BaseUrl);
            CloudServiceConfig.Active = new CloudServiceConfig { CacheDir = TestPaths.NewFolder() };
            return data;
        });

        private static void WriteData(string path, object content)
        {
            // Paths are relative to the stub's data folder; missing subfolders are created before
            // writing.
            var file = Path.Combine(StubData.Value, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Byte arrays are written unchanged, any other object as its JSON.
            if (content is byte[] bytes) File.WriteAllBytes(file, bytes);
            else File.WriteAllText(file, JsonConvert.SerializeObject(content));
        }

        private static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done)
        {
            // Polls up to 200 times, 50 ms apart, so it gives up with TimeoutException after about
            // ten seconds.
            for (int i = 0; i < 200; i++)
            {
                var value = read();
                if (done(value)) return value;
                await Task.Delay(50);
            }
            throw new TimeoutException("no result from the cloud services");
        }

        private static async Task<UpdateCheckResult> CheckUpdate(int pid, int clientBuild, Func<UpdateCheckResult, bool> done)
        {
            // Nothing receives the posted message here; the result is read from the handle.
            var handle = CloudServices.CheckForUpdate(pid, clientBuild, "en", new IntPtr(1), CloudMessages.MM_UPDATECHECK, true);
            // The handle is released in finally, so it is freed even when polling times out.
            try { return await Eventually(() => CloudServices.GetUpdateResult(handle), r => done(r)); }
            finally { CloudServices.ReleaseUpdate(handle); }
        }

        [Fact]
        public async Task UpdateCheckStatusFollowsTheServersBuildLinkAndStop()
        {
            _ = StubData.Value;
            object Info(int stopped, int build, string url) =>
                new { stopped, build, forceupdate = 0, blog_url = "", url, update_info = "notes " + build };
            WriteData("products/11/update.json", Info(0, 120, "{server}/files/setup.exe"));
            WriteData("products/12/update.json", Info(0, 100, "{server}/files/setup.exe"));
            WriteData("products/13/update.json", Info(0, 120, ""));
            WriteData("products/14/update.json", Info(1, 120, "{server}/files/setup.exe"));

            // Product 11 has server build 120 against client build 100, so it reports HasUpdate
            // with the server's build and download link.
            var newer = await CheckUpdate(11, 100, r => r.Status != 0);
            Assert.Equal(UpdateCheckStatus.HasUpdate, newer.Status);
            Assert.Equal(120, newer.Build);
            Assert.EndsWith("/files/setup.exe", newer.DownLink);

            // Product 12 has equal builds, 100 and 100, which report Latest.
            Assert.Equal(UpdateCheckStatus.Latest, (await CheckUpdate(12, 100, r => r.Status != 0)).Status);

            // Product 13 has a newer build but an empty link. The wait ends once VerInfo is set,
            // and Status is still 0 after the pause: no update status is given.
            var noLink = await CheckUpdate(13, 100, r => r.VerInfo != null);
            await Task.Delay(100);
            Assert.Equal(0, noLink.Status);

            // Product 14 is marked stopped, so despite build 120 it reports Latest and keeps the
            // client's own build of 100.
            var stopped = await CheckUpdate(14, 100, r => r.Status != 0);
            Assert.Equal(UpdateCheckStatus.Latest, stopped.Status);
            Assert.Equal(100, stopped.Build);
        }

        [Fact]
        public void UpdateCheckFallsDueDailyMonthlyOrNever()
        {
            // Seconds since the Unix epoch for the given UTC day and hour, noon by default.
            long At(int year, int month, int day, int hour = 12) =>
                new DateTimeOffset(year, month, day, hour, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
            var last = At(2026, 1, 31);

            // Daily interval: 86399 s after the last check is one second early, while 86400 s is
            // due.
            Assert.False(CloudServices.ShouldCheckUpdate(1, 0, last, last + 86399));
            Assert.True(CloudServices.ShouldCheckUpdate(1, 0, last, last + 86400));
            // Never checked yet: the install time is the anchor.
            Assert.False(CloudServices.ShouldCheckUpdate(1, last, 0, last + 3600));
            // The 30-day setting is a calendar month, clamped to February's last day.
            Assert.False(CloudServices.ShouldCheckUpdate(30, 0, last, At(2026, 2, 28, 11)));
            // Jan 31 at 12:00 plus one month lands on Feb 28 at 12:00, so an hour earlier is not
            // yet due and noon is.
            Assert.True(CloudServices.ShouldCheckUpdate(30, 0, last, At(2026, 2, 28, 12)));
            // An interval of 0 never falls due, even years on and with no check on record.
            Assert.False(CloudServices.ShouldCheckUpdate(0, 0, 0, At(2030, 1, 1)));
        }

        [Fact]
        public async Task AdPickSkipsDisabledOutOfDateAndOtherLanguageAds()
        {
            _ = StubData.Value;
            // Arbitrary image bytes the stub serves; both the result and the cache must hold them
            // unchanged.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };
            WriteData("files/banner-21.png", png);
            object Ad(int id, int status, string start = "", string expire = "", string language = "") =>
                new { id, status, title = "ad " + id, tip = "tip " + id, link = "https://example.org/" + id,
                      img = "{server}/files/banner-21.png", language, startdate = start, expire, lifetime = 0 };
            // Measured against the servertime, ad 1 is disabled (status 0), ad 2 has not started
            // and ad 3 has expired. Ad 4 is French while "en" is requested, so only ad 5 passes
            // every filter.
            WriteData("products/21/ads.json", new
            {
                servertime = "2026-06-15",
                ads = new[]
                {
                    Ad(1, 0), Ad(2, 1, start: "2026-07-01"), Ad(3, 1, expire: "2026-06-01"),
                    Ad(4, 1, language: "fr"), Ad(5, 1, "2026-06-01", "2026-06-30", "en")
                }
            });

            var handle = CloudServices.FetchAdBanner(21, "en", IntPtr.Zero, CloudMessages.WM_ADBANNER_READY);
            var ad = await Eventually(() => CloudServices.GetAdBanner(handle), a => a != null);
            CloudServices.ReleaseAdBanner(handle);

            Assert.Equal(5, ad.Id);
            Assert.Equal("ad 5", ad.Title);
            Assert.False(ad.FromCache);
            Assert.Equal(png, ad.Png);
            // The fetched image is also stored in the cache folder as ad_<id>.png, the naming the
            // next test seeds by hand.
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(CloudServiceConfig.Active.CacheDir, "ad_5.png")));
        }

        [Fact]
        public async Task CachedBannerAnswersWithinItsTtlWithoutTheServer()
        {
            _ = StubData.Value;
            // Product 22 has no ads on the stand-in: only the disk cache can answer.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 9, 9 };
            // Seeds the cache with ad 7's image under that same naming, before any fetch.
            File.WriteAllBytes(Path.Combine(CloudServiceConfig.Active.CacheDir, "ad_7.png"), png);

            // The last check was 60 s ago and ad 7 is the last known ad, so the library answers
            // from the cached file.
            var handle = CloudServices.FetchAdBanner(22, "en", IntPtr.Zero, CloudMessages.WM_ADBANNER_READY, IntPtr.Zero,
                lastKnownAdId: 7, lastCheckedUnix: DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60);
            var ad = await Eventually(() => CloudServices.GetAdBanner(handle), a => a != null);
            CloudServices.ReleaseAdBanner(handle);

            Assert.Equal(7, ad.Id);
            Assert.True(ad.FromCache);
            Assert.Equal(png, ad.Png);
        }
    }
}
