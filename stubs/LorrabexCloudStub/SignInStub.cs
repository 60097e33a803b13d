// Stands in for the Microsoft sign-in service, which can't be reached here: it signs a named user
// in by writing SyncAuth's token cache file as MSAL's v3 cache JSON, holding an access token the
// OneDrive stand-in issued. The real Microsoft.Identity.Client then hands that token out silently.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lorrabex.Sync.Wpf;
using Newtonsoft.Json.Linq;

namespace LorrabexCloudStub
{
    public static class SignInStub
    {
        private const string Environment = "login.microsoftonline.com";
        private const string TenantId = "9188040d-6c67-4c5b-b112-36a304b66dad";
        private static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

        /// <summary>Where SyncAuth keeps its cache.</summary>
        public static string CacheFile => SyncAuth.CacheFile;

        /// <summary>Signs the user in with a token the OneDrive stand-in issued from its data folder.</summary>
        public static void SignIn(string dataDir, string user) => WriteCache(user, CloudStub.IssueToken(dataDir, user));

        /// <summary>Writes the cache: one account with a refresh token and an access token.</summary>
        public static void WriteCache(string user, string accessToken)
        {
            // The same user always gets the same account ids, so a new sign-in replaces the old one.
            var objectId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user.ToLowerInvariant()))).ToString();
            var homeId = objectId + "." + TenantId;
            var clientId = SyncAuth.ClientId;
            var target = string.Join(" ", SyncAuth.Scopes);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var expires = (now + (long)Lifetime.TotalSeconds).ToString();
            var prefix = (homeId + "-" + Environment + "-").ToLowerInvariant();

            var cache = new JObject
            {
                ["Account"] = new JObject
                {
                    [prefix + TenantId] = new JObject
                    {
                        ["home_account_id"] = homeId, ["environment"] = Environment, ["realm"] = TenantId,
                        ["local_account_id"] = objectId, ["username"] = user, ["authority_type"] = "MSSTS"
                    }
                },
                ["RefreshToken"] = new JObject
                {
                    [prefix + "refreshtoken-" + clientId + "--"] = new JObject
                    {
                        ["home_account_id"] = homeId, ["environment"] = Environment, ["client_id"] = clientId,
                        ["credential_type"] = "RefreshToken", ["secret"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24))
                    }
                },
                ["AccessToken"] = new JObject
                {
                    [(prefix + "accesstoken-" + clientId + "-" + TenantId + "-" + target).ToLowerInvariant()] = new JObject
                    {
                        ["home_account_id"] = homeId, ["environment"] = Environment, ["client_id"] = clientId,
                        ["credential_type"] = "AccessToken", ["secret"] = accessToken, ["realm"] = TenantId,
                        ["target"] = target, ["cached_at"] = now.ToString(), ["expires_on"] = expires,
                        ["extended_expires_on"] = expires
                    }
                },
                ["IdToken"] = new JObject(),
                ["AppMetadata"] = new JObject()
            };
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllText(CacheFile, cache.ToString());
        }
    }
}
