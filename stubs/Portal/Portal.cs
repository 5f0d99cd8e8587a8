// Stand-in for the cloud portal that DesktopServerPOC signs in to and syncs with: client
// registration, the sign-in page (a redirect back to the app's local listener with a code), the
// token exchange, the cloud changes, the upload of the compacted .cyvotor file and its status.
// It serves http://localhost:{port}/ only (8090 by default, as OAuthUris.TestUris2) and keeps
// everything in memory. Its requests and answers are shaped by SessionManager and Requests.
//   mono Portal.exe changes.xml uploads/ [--refuse] [--port N]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Mono.Data.Sqlite;

namespace Portal
{
    public class PortalServer
    {
        class Grant
        {
            public string ClientId;
            public string Challenge;
        }

        class Upload
        {
            public volatile string Status = "Waiting";
        }

        readonly string _changesFile;
        readonly string _uploadFolder;
        readonly int _port;
        HttpListener _listener;

        // client id -> secret; code -> grant; issued tokens; token -> its last upload
        readonly ConcurrentDictionary<string, string> _clients = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, Grant> _codes = new ConcurrentDictionary<string, Grant>();
        readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
        readonly ConcurrentDictionary<string, Upload> _uploads = new ConcurrentDictionary<string, Upload>();

        public PortalServer(string changesFile, string uploadFolder, int port = 8090)
        {
            _changesFile = changesFile;
            _uploadFolder = uploadFolder;
            _port = port;
        }

        /// <summary>
        /// When set, the sign-in page denies access (redirects with error=access_denied).
        /// </summary>
        public bool Refuse { get; set; }

        /// <summary>
        /// The path of the last upload stored, or null.
        /// </summary>
        public string LastUploadPath { get; private set; }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:" + _port + "/");
            _listener.Start();
            var listener = _listener;
            new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                    }
                }
                catch (Exception)
                {
                    // Stop makes GetContext throw.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (_listener == null)
                return;
            _listener.Stop();
            _listener.Close();
            _listener = null;
        }

        void Handle(HttpListenerContext ctx)
        {
            try
            {
                switch (ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath.Trim('/'))
                {
                    case "POST oauth/register": Register(ctx); break;
                    case "GET oauth/authorize": Authorize(ctx); break;
                    case "POST oauth/token": Token(ctx); break;
                    case "GET api/changes": Changes(ctx); break;
                    case "POST api/upload": Store(ctx); break;
                    case "GET api/status": Status(ctx); break;
                    default: Respond(ctx, 404, "Not found"); break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try
                {
                    Respond(ctx, 500, e.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        void Register(HttpListenerContext ctx)
        {
            string id = Guid.NewGuid().ToString("N");
            string secret = Guid.NewGuid().ToString("N");
            _clients[id] = secret;
            RespondJson(ctx, new Dictionary<string, string> { { "client_id", id }, { "client_secret", secret } });
        }

        /// <summary>
        /// The sign-in page: sends the browser straight back to the app's listener with a code, or
        /// with error=access_denied for an unknown client or when Refuse is set.
        /// </summary>
        void Authorize(HttpListenerContext ctx)
        {
            var query = ctx.Request.QueryString;
            int port;
            if (!int.TryParse(query["redirect_num"], out port))
            {
                Respond(ctx, 400, "redirect_num is missing");
                return;
            }

            string clientId = query["client_id"];
            string challenge = query["code_challenge"];
            string redirect = "http://localhost:" + port + "/redirect/?state=" + Uri.EscapeDataString(query["state"] ?? "");

            if (Refuse || clientId == null || !_clients.ContainsKey(clientId) || string.IsNullOrEmpty(challenge))
            {
                redirect += "&error=access_denied";
            }
            else
            {
                // SessionManager Base64Url-decodes the code to a string, so it encodes ASCII text.
                string code = Base64Url(Encoding.ASCII.GetBytes(Guid.NewGuid().ToString()));
                _codes[code] = new Grant { ClientId = clientId, Challenge = challenge };
                redirect += "&code=" + code;
            }

            ctx.Response.Redirect(redirect);
            ctx.Response.Close();
        }

        /// <summary>
        /// Client id and secret come as a Basic header in Base64Url; the code is good once, for the
        /// client it was issued to, and the verifier must give the challenge it was issued with.
        /// </summary>
        void Token(HttpListenerContext ctx)
        {
            string clientId = BasicClient(ctx.Request.Headers["Authorization"]);
            if (clientId == null)
            {
                Respond(ctx, 401, "Unknown client");
                return;
            }

            var form = HttpUtility.ParseQueryString(ReadBody(ctx.Request));
            string code = form["code"];
            string verifier = form["code_verifier"];
            Grant grant;
            if (code == null || verifier == null || !_codes.TryRemove(code, out grant)
                || grant.ClientId != clientId || grant.Challenge != Challenge(verifier))
            {
                Respond(ctx, 400, "invalid_grant");
                return;
            }

            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = true;
            RespondJson(ctx, new Dictionary<string, string> { { "token", token } });
        }

        void Changes(HttpListenerContext ctx)
        {
            if (BearerToken(ctx) == null)
                return;
            Respond(ctx, 200, File.ReadAllText(_changesFile), "text/xml");
        }

        /// <summary>
        /// Stores the body as a new file in the upload folder, then opens it with SQLite in the
        /// background; status answers Waiting until that is done.
        /// </summary>
        void Store(HttpListenerContext ctx)
        {
            string token = BearerToken(ctx);
            if (token == null)
                return;

            Directory.CreateDirectory(_uploadFolder);
            string path = Path.Combine(_uploadFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N") + ".cyvotor");
            using (var file = File.Create(path))
            {
                ctx.Request.InputStream.CopyTo(file);
            }

            var upload = new Upload();
            _uploads[token] = upload;
            LastUploadPath = path;
            Task.Run(() => upload.Status = Process(path));
            Respond(ctx, 200, "Stored");
        }

        /// <summary>
        /// Waiting or Complete (CyvotorFilePollResult); an upload that SQLite cannot open, or that
        /// holds no tables, gives 500 Failed.
        /// </summary>
        void Status(HttpListenerContext ctx)
        {
            string token = BearerToken(ctx);
            if (token == null)
                return;

            Upload upload;
            string status = _uploads.TryGetValue(token, out upload) ? upload.Status : "Waiting";
            Respond(ctx, status == "Failed" ? 500 : 200, status);
        }

        static string Process(string path)
        {
            try
            {
                var tables = new List<string>();
                using (var con = new SqliteConnection("Data Source=" + path))
                {
                    con.Open();
                    using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", con))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            tables.Add(reader.GetString(0));
                    }
                }
                Console.WriteLine("Upload " + path + ": tables " + string.Join(", ", tables));
                return tables.Count > 0 ? "Complete" : "Failed";
            }
            catch (Exception e)
            {
                Console.WriteLine("Upload " + path + " could not be opened: " + e.Message);
                return "Failed";
            }
        }

        /// <summary>
        /// The token of an "Authorization: Bearer" header if this portal issued it; else answers
        /// 401 and returns null.
        /// </summary>
        string BearerToken(HttpListenerContext ctx)
        {
            string header = ctx.Request.Headers["Authorization"];
            if (header != null && header.StartsWith("Bearer "))
            {
                string token = header.Substring(7).Trim();
                if (_tokens.ContainsKey(token))
                    return token;
            }
            Respond(ctx, 401, "Unauthorized");
            return null;
        }

        string BasicClient(string header)
        {
            if (header == null || !header.StartsWith("Basic "))
                return null;

            string[] pair;
            try
            {
                pair = Encoding.UTF8.GetString(FromBase64Url(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            }
            catch (FormatException)
            {
                return null;
            }

            string secret;
            if (pair.Length == 2 && _clients.TryGetValue(pair[0], out secret) && secret == pair[1])
                return pair[0];
            return null;
        }

        /// <summary>
        /// As SessionManager.CreateChallenge then Base64Url: SHA-512 of the UTF-8 verifier as
        /// upper-case hex without dashes.
        /// </summary>
        static string Challenge(string verifier)
        {
            using (var sha = SHA512.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(verifier))).Replace("-", "");
                return Base64Url(Encoding.UTF8.GetBytes(hex));
            }
        }

        static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }

        static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        static void RespondJson(HttpListenerContext ctx, Dictionary<string, string> values)
        {
            Respond(ctx, 200, new JavaScriptSerializer().Serialize(values), "application/json");
        }

        static void Respond(HttpListenerContext ctx, int status, string text, string contentType = "text/plain")
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = buffer.Length;
            ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
            ctx.Response.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: mono Portal.exe changes.xml uploads/ [--refuse] [--port N]");
                Environment.Exit(2);
            }

            int port = 8090;
            int portAt = Array.IndexOf(args, "--port");
            if (portAt >= 0 && portAt + 1 < args.Length)
                port = int.Parse(args[portAt + 1]);

            var server = new PortalServer(args[0], args[1], port) { Refuse = Array.IndexOf(args, "--refuse") >= 0 };
            server.Start();
            Console.WriteLine("Portal stand-in on http://localhost:" + port + "/ (Enter stops it)");

            // With no console input (started in the background) it runs until killed.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            server.Stop();
        }
    }
}
