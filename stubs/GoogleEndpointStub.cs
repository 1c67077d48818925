// STAND-IN, NOT GOOGLE: a small local replacement for Google's OAuth token endpoint, its browser
// sign-in step and the few Drive API calls that FenroVik's GoogleService makes, written from what
// GoogleService sends. It serves HTTP on 127.0.0.1 only, knows one Desktop client, and keeps its
// tokens and files in memory until it stops.
//
// Start:  GoogleEndpointStub.exe <port> <client_id> <client_secret>   (under Mono: mono GoogleEndpointStub.exe ...)
// Then point FenroVik at it:  FENROVIK_GOOGLE_ENDPOINT=http://127.0.0.1:<port>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace GoogleStub
{
    public sealed class GoogleEndpointStub : IDisposable
    {
        private const string Scope = "https://www.googleapis.com/auth/drive.file";
        private sealed class Grant { public string Redirect; public string Challenge; }
        private sealed class Session { public Dictionary<string, object> Metadata; public byte[] Data; public long Received; public bool Done; }

        private readonly HttpListener listener = new HttpListener();
        private readonly string clientId, clientSecret;
        private readonly object gate = new object();
        private readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>(), accessTokens = new HashSet<string>(), reserved = new HashSet<string>();
        private readonly Dictionary<string, Dictionary<string, object>> files = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        public GoogleEndpointStub(int port, string clientId, string clientSecret)
        {
            this.clientId = clientId; this.clientSecret = clientSecret;
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        }

        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length != 3 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("Usage: GoogleEndpointStub.exe <port> <client_id> <client_secret>"); Environment.Exit(2); }
            var stub = new GoogleEndpointStub(port, args[1], args[2]);
            stub.Start();
            Console.WriteLine("Google stand-in on http://127.0.0.1:" + args[0] + "/ - set FENROVIK_GOOGLE_ENDPOINT=http://127.0.0.1:" + args[0] + ". Stop it with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() { listener.Start(); new Thread(Serve) { IsBackground = true }.Start(); }
        public void Dispose() { listener.Close(); }
        /// <summary>The bytes held for a finished upload, or null.</summary>
        public byte[] Content(string id) { lock (gate) { byte[] data; return contents.TryGetValue(id, out data) ? data : null; } }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                try { lock (gate) Handle(c); }
                catch (Exception ex) { try { Json(c, 500, Error(500, "backendError", ex.Message)); } catch (Exception) { } }
            }
        }

        private void Handle(HttpListenerContext c)
        {
            string method = c.Request.HttpMethod, path = c.Request.Url.AbsolutePath;
            var query = c.Request.QueryString;
            byte[] body; using (var memory = new MemoryStream()) { c.Request.InputStream.CopyTo(memory); body = memory.ToArray(); }
            if (method == "GET" && path == "/o/oauth2/v2/auth") { Authorize(c, query["client_id"], query["redirect_uri"], query["response_type"], query["state"], query["code_challenge"], query["code_challenge_method"]); return; }
            if (method == "POST" && path == "/token") { Token(c, Form(Encoding.UTF8.GetString(body))); return; }
            string auth = c.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !accessTokens.Contains(auth.Substring(7))) { Json(c, 401, Error(401, "authError", "Invalid Credentials")); return; }
            // Always reports the same fixed user whichever token is presented, unlike Drive, which
            // returns the account the token belongs to.
            if (method == "GET" && path == "/drive/v3/about") Json(c, 200, new Dictionary<string, object> { { "user", new Dictionary<string, object> { { "displayName", "Stand-in user" }, { "emailAddress", "stand-in@example.com" } } } });
            else if (method == "GET" && path == "/drive/v3/files/generateIds") GenerateIds(c, query["count"]);
            else if (method == "GET" && path == "/drive/v3/files") Json(c, 200, new Dictionary<string, object> { { "files", Find(query["q"] ?? "").Take(PageSize(query["pageSize"])).ToArray() } });
            else if (method == "POST" && path == "/drive/v3/files") Create(c, Read(body));
            else if (method == "GET" && path.StartsWith("/drive/v3/files/", StringComparison.Ordinal)) { Dictionary<string, object> file; if (files.TryGetValue(Uri.UnescapeDataString(path.Substring(16)), out file)) Json(c, 200, file); else Json(c, 404, Error(404, "notFound", "File not found.")); }
            else if (method == "POST" && path == "/upload/drive/v3/files" && query["uploadType"] == "resumable") StartUpload(c, Read(body), c.Request.Headers["X-Upload-Content-Length"]);
            else if (method == "PUT" && path == "/upload/drive/v3/files" && query["upload_id"] != null) Chunk(c, query["upload_id"], c.Request.Headers["Content-Range"] ?? "", body);
            else Json(c, 404, Error(404, "notFound", "This stand-in does not serve " + method + " " + path + "."));
        }

        private void Authorize(HttpListenerContext c, string client, string redirect, string responseType, string state, string challenge, string challengeMethod)
        {
            Uri target;
            if (client != clientId || responseType != "code" || challengeMethod != "S256" || string.IsNullOrEmpty(challenge) || !Uri.TryCreate(redirect, UriKind.Absolute, out target) || !target.IsLoopback)
            { Text(c, 400, "The sign-in request is not valid for this client."); return; }
            string code = Random();
            codes[code] = new Grant { Redirect = redirect, Challenge = challenge };
            // Redirects straight back with a code, with no sign-in or consent page. Google first
            // has the user sign in and approve the scope in the browser.
            c.Response.StatusCode = 302;
            c.Response.AddHeader("Location", redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state ?? ""));
            c.Response.Close();
        }

        private void Token(HttpListenerContext c, Dictionary<string, string> form)
        {
            string Field(string key) { string value; return form.TryGetValue(key, out value) ? value : ""; }
            string refresh = null;
            if (Field("client_id") == clientId && Field("client_secret") == clientSecret)
            {
                Grant grant;
                if (Field("grant_type") == "authorization_code" && codes.TryGetValue(Field("code"), out grant))
                {
                    codes.Remove(Field("code"));
                    string challenge; using (var sha = SHA256.Create()) challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(Field("code_verifier")))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (grant.Redirect == Field("redirect_uri") && grant.Challenge == challenge) { refresh = Random(); refreshTokens.Add(refresh); }
                }
                else if (Field("grant_type") == "refresh_token" && refreshTokens.Contains(Field("refresh_token"))) refresh = Field("refresh_token");
            }
            if (refresh == null) { Json(c, 400, new Dictionary<string, object> { { "error", "invalid_grant" } }); return; }
            // Access tokens stay valid until the stub stops, whatever expires_in says, unlike
            // Google's, which stop working once that time has passed.
            string access = Random(); accessTokens.Add(access);
            // For a refresh grant this echoes the same refresh_token back, while Google's answer
            // to a refresh grant normally carries no refresh_token.
            Json(c, 200, new Dictionary<string, object> { { "access_token", access }, { "refresh_token", refresh }, { "expires_in", 3599 }, { "token_type", "Bearer" }, { "scope", Scope } });
        }

        private void GenerateIds(HttpListenerContext c, string count)
        {
            int n; if (!int.TryParse(count ?? "10", out n) || n < 1 || n > 1000) { Json(c, 400, Error(400, "invalid", "count must be 1 to 1000.")); return; }
            var ids = Enumerable.Range(0, n).Select(i => Random()).ToArray();
            foreach (var id in ids) reserved.Add(id);
            Json(c, 200, new Dictionary<string, object> { { "kind", "drive#generatedIds" }, { "space", "drive" }, { "ids", ids } });
        }

        /// <summary>
        /// Understands the clauses of a Drive query that GoogleService sends: trashed, mimeType and
        /// appProperties has { key and value }, joined by "and".
        /// </summary>
        private IEnumerable<Dictionary<string, object>> Find(string q)
        {
            var trashed = Regex.Match(q, @"trashed\s*=\s*(true|false)");
            var mime = Regex.Match(q, @"mimeType\s*=\s*'([^']*)'");
            var property = Regex.Match(q, @"appProperties\s+has\s*\{\s*key\s*=\s*'([^']*)'\s+and\s+value\s*=\s*'([^']*)'\s*\}");
            return files.Values.Where(f =>
                (!trashed.Success || (bool)f["trashed"] == (trashed.Groups[1].Value == "true")) &&
                (!mime.Success || (string)f["mimeType"] == mime.Groups[1].Value) &&
                (!property.Success || Property(f, property.Groups[1].Value) == property.Groups[2].Value));
        }
        private static string Property(Dictionary<string, object> file, string key)
        {
            object raw, value; var properties = file.TryGetValue("appProperties", out raw) ? raw as Dictionary<string, object> : null;
            return properties != null && properties.TryGetValue(key, out value) ? value as string : null;
        }
        private static int PageSize(string value) { int size; return int.TryParse(value, out size) && size > 0 ? Math.Min(size, 1000) : 100; }

        /// <summary>
        /// A new item must take an id from generateIds that no item holds yet.
        /// </summary>
        private string NewId(HttpListenerContext c, Dictionary<string, object> metadata)
        {
            string id = metadata.ContainsKey("id") ? metadata["id"] as string : Random();
            if (files.ContainsKey(id ?? "")) { Json(c, 409, Error(409, "duplicate", "A file already exists with the provided ID.")); return null; }
            if (metadata.ContainsKey("id") && !reserved.Contains(id ?? "")) { Json(c, 400, Error(400, "invalid", "The provided file ID is not usable.")); return null; }
            return id;
        }
        private static Dictionary<string, object> Item(string id, Dictionary<string, object> metadata)
        {
            object parents, properties;
            return new Dictionary<string, object> {
                { "id", id }, { "name", metadata.ContainsKey("name") ? metadata["name"] : "Untitled" }, { "mimeType", metadata.ContainsKey("mimeType") ? metadata["mimeType"] : "application/octet-stream" }, { "trashed", false },
                { "parents", metadata.TryGetValue("parents", out parents) && parents is object[] ? parents : new object[] { "root" } },
                { "appProperties", metadata.TryGetValue("appProperties", out properties) && properties is Dictionary<string, object> ? properties : new Dictionary<string, object>() } };
        }
        private void Create(HttpListenerContext c, Dictionary<string, object> metadata)
        {
            string id = NewId(c, metadata); if (id == null) return;
            files[id] = Item(id, metadata);
            Json(c, 200, files[id]);
        }

        private void StartUpload(HttpListenerContext c, Dictionary<string, object> metadata, string length)
        {
            long total; if (!long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out total)) { Json(c, 400, Error(400, "badRequest", "X-Upload-Content-Length is required.")); return; }
            string id = NewId(c, metadata); if (id == null) return;
            string session = Random();
            sessions[session] = new Session { Metadata = Item(id, metadata), Data = new byte[total] };
            c.Response.StatusCode = 200;
            c.Response.AddHeader("Location", "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=" + session);
            c.Response.Close();
        }

        /// <summary>
        /// "bytes a-b/total" stores the chunk at its offset, which must not leave a gap; "bytes
        /// */total" only asks how much is held. 308 with Range until the file is whole, then 200.
        /// </summary>
        private void Chunk(HttpListenerContext c, string id, string range, byte[] body)
        {
            Session s;
            if (!sessions.TryGetValue(id, out s)) { Json(c, 404, Error(404, "notFound", "Upload session not found.")); return; }
            var part = Regex.Match(range, @"^bytes (\*|(\d+)-(\d+))/(\d+)$");
            if (!part.Success || long.Parse(part.Groups[4].Value) != s.Data.LongLength) { Json(c, 400, Error(400, "badContentRange", "Content-Range does not fit this upload.")); return; }
            if (part.Groups[2].Success && !s.Done)
            {
                long first = long.Parse(part.Groups[2].Value), last = long.Parse(part.Groups[3].Value);
                if (first > s.Received || last < first || last >= s.Data.LongLength || body.LongLength != last - first + 1) { Json(c, 400, Error(400, "badContentRange", "The chunk does not continue the data held.")); return; }
                Buffer.BlockCopy(body, 0, s.Data, (int)first, body.Length);
                s.Received = Math.Max(s.Received, last + 1);
            }
            if (s.Received == s.Data.LongLength)
            {
                if (!s.Done)
                {
                    string fileId = (string)s.Metadata["id"];
                    using (var md5 = MD5.Create()) s.Metadata["md5Checksum"] = BitConverter.ToString(md5.ComputeHash(s.Data)).Replace("-", "").ToLowerInvariant();
                    s.Metadata["size"] = s.Data.LongLength.ToString(CultureInfo.InvariantCulture);
                    files[fileId] = s.Metadata; contents[fileId] = s.Data; s.Done = true;
                }
                Json(c, 200, s.Metadata);
                return;
            }
            c.Response.StatusCode = 308; c.Response.StatusDescription = "Resume Incomplete";
            if (s.Received > 0) c.Response.AddHeader("Range", "bytes=0-" + (s.Received - 1).ToString(CultureInfo.InvariantCulture));
            c.Response.ContentLength64 = 0; c.Response.Close();
        }

        private static string Random()
        {
            byte[] bytes = new byte[24]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        private static Dictionary<string, string> Form(string text)
        {
            var form = new Dictionary<string, string>();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = equals < 0 ? pair : pair.Substring(0, equals), value = equals < 0 ? "" : pair.Substring(equals + 1);
                form[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }
        private static Dictionary<string, object> Read(byte[] body)
        {
            try { return new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch (ArgumentException) { return new Dictionary<string, object>(); }
        }
        private static Dictionary<string, object> Error(int code, string reason, string message)
        {
            return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", message }, { "errors", new object[] { new Dictionary<string, object> { { "reason", reason }, { "message", message } } } } } } };
        }
        private static void Json(HttpListenerContext c, int status, object value) { Send(c, status, "application/json; charset=UTF-8", new JavaScriptSerializer().Serialize(value)); }
        private static void Text(HttpListenerContext c, int status, string text) { Send(c, status, "text/plain; charset=UTF-8", text); }
        private static void Send(HttpListenerContext c, int status, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status; c.Response.ContentType = type; c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
        }
    }
}
