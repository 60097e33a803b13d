// Stands in for the servers the apps call and this machine can't reach: the OneDrive App Folder
// endpoints of Microsoft Graph that OneDriveClient uses, and the vendor's update, news, ad,
// support and feedback servers that Lorrabex.CloudServices.Wpf calls. It keeps its files in the
// folder it is given, so they survive a restart and can be edited, and answers from them; the
// OneDrive part accepts only bearer tokens it issued itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorrabexCloudStub
{
    public sealed class CloudStub : IDisposable
    {
        private const string ItemPath = "/me/drive/special/approot:/reminders.json";
        private const string ItemId = "approot-reminders-json";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _gate = new object();
        private readonly string _dataDir;

        /// <summary>Base address the apps are pointed at, e.g. http://127.0.0.1:5080/.</summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Statuses that the next OneDrive requests get instead of their answer, one each and in
        /// order (0 answers as usual): a test's throttled or failing Graph.
        /// </summary>
        public readonly ConcurrentQueue<int> Faults = new ConcurrentQueue<int>();

        public CloudStub(int port, string dataDir)
        {
            _dataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                // One request at a time: each answers from, and writes to, the data folder.
                lock (_gate)
                {
                    var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                    if (path.StartsWith(ItemPath, StringComparison.Ordinal)) OneDrive(ctx, path);
                    else Vendor(ctx, path);
                }
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, JsonConvert.SerializeObject(new { error = ex.Message })); } catch { }
            }
        }

        // ── OneDrive App Folder ───────────────────────────────────────────

        private void OneDrive(HttpListenerContext ctx, string path)
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !ReadTokens(_dataDir).ContainsKey(auth.Substring(7)))
            {
                Reply(ctx, 401, "{\"error\":{\"code\":\"InvalidAuthenticationToken\"}}");
                return;
            }
            if (Faults.TryDequeue(out var fault) && fault != 0)
            {
                Reply(ctx, fault, "{\"error\":{\"code\":\"serviceNotAvailable\"}}");
                return;
            }
            var file = Path.Combine(_dataDir, "reminders.json");
            var tagFile = file + ".ctag";
            bool exists = File.Exists(file);
            string cTag = exists && File.Exists(tagFile) ? File.ReadAllText(tagFile) : "";
            string method = ctx.Request.HttpMethod;

            if (path == ItemPath && method == "GET")
            {
                if (!exists) Reply(ctx, 404, "{\"error\":{\"code\":\"itemNotFound\"}}");
                else if (Unquote(ctx.Request.Headers["If-None-Match"]) == cTag) Reply(ctx, 304, null);
                else Reply(ctx, 200, JsonConvert.SerializeObject(new { id = ItemId, cTag = Quote(cTag) }));
            }
            else if (path == ItemPath + ":/content" && method == "GET")
            {
                if (!exists) Reply(ctx, 404, "{\"error\":{\"code\":\"itemNotFound\"}}");
                else Reply(ctx, 200, File.ReadAllText(file));
            }
            else if (path == ItemPath + ":/content" && method == "PUT")
            {
                var ifMatch = ctx.Request.Headers["If-Match"];
                if (ifMatch != null && Unquote(ifMatch) != cTag)
                {
                    Reply(ctx, 412, "{\"error\":{\"code\":\"preconditionFailed\"}}");
                    return;
                }
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    File.WriteAllText(file, reader.ReadToEnd());
                // Every write is a new version of the file.
                cTag = "c:" + Guid.NewGuid().ToString("N");
                File.WriteAllText(tagFile, cTag);
                Reply(ctx, exists ? 200 : 201, JsonConvert.SerializeObject(new { id = ItemId, cTag = Quote(cTag), eTag = Quote(cTag) }));
            }
            else Reply(ctx, 405, "{\"error\":\"method not allowed\"}");
        }

        // ── Vendor servers ───────────────────────────────────────────────
        // Data folder: products/<pid>/update.json, news.json, ads.json; support/<page>.html;
        // support/unread/<guid>.json; files/<name> (ad images, news pages); ratings.json, which
        // keeps the ratings received. "{server}" in a served text stands for this server.

        private void Vendor(HttpListenerContext ctx, string path)
        {
            var query = ctx.Request.QueryString;
            string to = query["to"];
            switch (path)
            {
                case "/software_update/getinfo.php":
                    ServeData(ctx, "products", Id(query["p_id"]), "update.json");
                    break;
                case "/messages/index.php" when to == "checknews":
                    ServeData(ctx, "products", Id(query["pid"]), "news.json");
                    break;
                case "/info_group/index.php" when to == "getinfonew":
                    ServeData(ctx, "products", Id(query["pid"]), "ads.json");
                    break;
                case "/drarorex_feedback/index.php" when to == "fetch-unread-message":
                    var unread = Path.Combine(_dataDir, "support", "unread", Path.GetFileName(query["guid"] ?? "") + ".json");
                    Reply(ctx, 200, File.Exists(unread) ? File.ReadAllText(unread) : "[]");
                    break;
                case "/drarorex_feedback/index.php" when to != null:
                    ServeData(ctx, "support", Path.GetFileName(to) + ".html");
                    break;
                case "/index.php" when to == "add" && ctx.Request.HttpMethod == "POST":
                    Rate(ctx);
                    break;
                default:
                    if (path.StartsWith("/files/", StringComparison.Ordinal)) ServeData(ctx, "files", Path.GetFileName(path));
                    else Reply(ctx, 404, "{\"error\":\"not found\"}");
                    break;
            }
        }

        private static string Id(string value) => int.TryParse(value, out var id) ? id.ToString() : "0";

        private void ServeData(HttpListenerContext ctx, params string[] parts)
        {
            var file = Path.Combine(_dataDir, Path.Combine(parts));
            if (!File.Exists(file)) { Reply(ctx, 404, "{\"error\":\"not found\"}"); return; }
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".json" || ext == ".html")
            {
                var text = File.ReadAllText(file).Replace("{server}", BaseUrl.TrimEnd('/'));
                Reply(ctx, 200, text, ext == ".json" ? "application/json" : "text/html");
                return;
            }
            var bytes = File.ReadAllBytes(file);
            ctx.Response.ContentType = ext == ".png" ? "image/png" : "application/octet-stream";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>Keeps a posted rating in ratings.json; a post without a rate is refused.</summary>
        private void Rate(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            if (string.IsNullOrEmpty(form["rate"]))
            {
                Reply(ctx, 200, "{\"err\":\"rate is missing\"}");
                return;
            }
            var file = Path.Combine(_dataDir, "ratings.json");
            var ratings = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
            var rating = new JObject { ["received"] = DateTime.UtcNow };
            foreach (string key in form.AllKeys) if (key != null) rating[key] = form[key];
            ratings.Add(rating);
            File.WriteAllText(file, ratings.ToString(Formatting.Indented));
            Reply(ctx, 200, "{\"err\":\"\"}");
        }

        private static string Quote(string tag) => "\"" + tag + "\"";

        private static string Unquote(string header) => header?.Trim().Trim('"');

        // ── Tokens ────────────────────────────────────────────────────────

        /// <summary>Issues a new bearer token for the user, kept in the data folder.</summary>
        public static string IssueToken(string dataDir, string user)
        {
            var tokens = ReadTokens(dataDir);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = user;
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "tokens.json"), JsonConvert.SerializeObject(tokens, Formatting.Indented));
            return token;
        }

        private static Dictionary<string, string> ReadTokens(string dataDir)
        {
            var file = Path.Combine(dataDir, "tokens.json");
            return File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        private static void Reply(HttpListenerContext ctx, int status, string body, string contentType = "application/json")
        {
            ctx.Response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = contentType + "; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            ctx.Response.Close();
        }
    }
}
