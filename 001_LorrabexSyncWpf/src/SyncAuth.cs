using System;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using System.IO;
using System.Linq;

namespace Lorrabex.Sync.Wpf
{
    /// <summary>
    /// Public MSAL client for personal and work accounts; one lazily built app instance serves
    /// every sign-in and token call.
    /// </summary>
    public static class SyncAuth
    {
        // The registered Azure app. Its redirect URI is http://localhost, and
        // WithUseEmbeddedWebView(false) launches the system browser.
        // Public client, no client secret (public clients can't keep one).
        internal const string ClientId = "00000000-0000-0000-0000-000000000000";
        internal const string RedirectUri = "http://localhost";

        internal static readonly string[] Scopes = { "Files.ReadWrite.AppFolder" };

        /// <summary>Optional diagnostic sink wired by the host app.</summary>
        public static Action<string>? Diagnostic;

        private static IPublicClientApplication? _app;
        private static IPublicClientApplication App
        {
            get
            {
                // Built only on first use, so the cache callbacks are attached before any account
                // or token lookup reaches MSAL. The lock lets concurrent first callers build one.
                lock (CacheLock)
                if (_app is null)
                {
                    _app = PublicClientApplicationBuilder.Create(ClientId)
                        .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                        .WithRedirectUri(RedirectUri)
                        .Build();
                    // Without this the cache lives only in memory, and every launch would need an
                    // interactive sign-in.
                    EnableTokenCacheSerialization(_app);
                }
                return _app;
            }
        }

        /// <summary>Acquire a token for interactive sign-in: silent first, then interactive.</summary>
        public static async Task<string> AcquireTokenForSignInAsync()
        {
            // ConfigureAwait(true) resumes on the caller's context, so the interactive step below
            // starts from the UI thread when called from there.
            var accounts = await App.GetAccountsAsync().ConfigureAwait(true);
            // Only the first cached account is used; other cached accounts are ignored.
            var account = accounts.FirstOrDefault();
            if (account != null)
            {
                try
                {
                    var r = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync().ConfigureAwait(true);
                    return r.AccessToken;
                }
                catch (MsalUiRequiredException) { /* fall through to interactive */ }
            }
            // Reached when no account is cached or the silent call needs user interaction.
            var interactive = await App.AcquireTokenInteractive(Scopes)
                .WithParentActivityOrWindow(GetMainWindowHandle())
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync().ConfigureAwait(true);
            return interactive.AccessToken;
        }

        /// <summary>
        /// Silent-only path for background sync. It throws InvalidOperationException when nothing
        /// is cached, and MsalUiRequiredException when the refresh token can no longer be used.
        /// </summary>
        public static async Task<string> AcquireTokenAsync()
        {
            var accounts = await App.GetAccountsAsync().ConfigureAwait(false);
            var account = accounts.FirstOrDefault()
                ?? throw new InvalidOperationException("No cached account; interactive re-sign-in required.");
            var r = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync().ConfigureAwait(false);
            return r.AccessToken;
        }

        public static async Task ClearTokenCacheAsync()
        {
            var accounts = await App.GetAccountsAsync().ConfigureAwait(false);
            foreach (var acc in accounts) await App.RemoveAsync(acc).ConfigureAwait(false);
        }

        public static async Task SignOutAsync()
        {
            var accounts = await App.GetAccountsAsync().ConfigureAwait(false);
            foreach (var acc in accounts) await App.RemoveAsync(acc).ConfigureAwait(false);
        }

        /// <summary>The signed-in account's username, or null if there are no cached accounts.</summary>
        public static string? GetAccountUsername()
        {
            // Blocks on the async account lookup, so any failure is reported through Diagnostic
            // and returned as null rather than thrown.
            try
            {
                var accounts = App.GetAccountsAsync().GetAwaiter().GetResult();
                Diagnostic?.Invoke($"GetAccountUsername: {accounts.Count()} account(s) in cache");
                return accounts.FirstOrDefault()?.Username;
            }
            catch (Exception ex) { Diagnostic?.Invoke("GetAccountUsername FAILED: " + ex.GetType().Name + ": " + ex.Message); return null; }
        }

        private static IntPtr GetMainWindowHandle()
        {
            return IntPtr.Zero;
        }

        // Persist the serialized MSAL v3 cache to %APPDATA%, load it before access and save it
        // after any change, so the refresh token survives restarts.
        internal static readonly string CacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorrabex Reminder", "msal_cache.bin");
        /// <summary>
        /// Serializes file reads and writes between the before-access and after-access callbacks,
        /// and the first build of the app.
        /// </summary>
        private static readonly object CacheLock = new object();

        private static void EnableTokenCacheSerialization(IPublicClientApplication app)
        {
            var cache = app.UserTokenCache;
            cache.SetBeforeAccess(args =>
            {
                lock (CacheLock)
                {
                    if (File.Exists(CacheFile))
                    {
                        try
                        {
                            var data = File.ReadAllBytes(CacheFile);
                            // Merges with the in-memory state instead of replacing it. A corrupt
                            // file is logged and skipped, which leaves an empty cache and forces
                            // sign-in.
                            args.TokenCache.DeserializeMsalV3(data, shouldClearExistingCache: false);
                            Diagnostic?.Invoke($"cache load: ok ({data.Length} bytes)");
                        }
                        catch (Exception ex) { Diagnostic?.Invoke("cache load FAILED: " + ex.GetType().Name + ": " + ex.Message); }
                    }
                    else Diagnostic?.Invoke("cache load: no file at " + CacheFile);
                }
            });
            cache.SetAfterAccess(args =>
            {
                // Writes only when MSAL reports a change, so plain token reads cause no disk I/O.
                if (args.HasStateChanged)
                {
                    lock (CacheLock)
                    {
                        try
                        {
                            // Creates the app-data subfolder on first save; WriteAllBytes does not
                            // create missing folders.
                            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
                            File.WriteAllBytes(CacheFile, args.TokenCache.SerializeMsalV3());
                            Diagnostic?.Invoke("cache save: ok");
                        }
                        catch (Exception ex) { Diagnostic?.Invoke("cache save FAILED: " + ex.GetType().Name + ": " + ex.Message); }
                    }
                }
            });
        }
    }
}
