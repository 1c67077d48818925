/*
 * Signs in to Google with an OAuth authorization-code flow and uploads backup archives to Google
 * Drive through an injected transport. Connect sends the browser to Google with a PKCE challenge
 * and state, receives the code on a loopback HttpListener, exchanges it for tokens, saves them
 * through the store, then finds or creates a marked backup folder. Upload hashes the archive,
 * opens a resumable session in that folder, sends fixed-size chunks, resumes from the position
 * Google reports, and checks the stored file's size and MD5. Every Drive call goes through
 * SendAuthorized, which refreshes tokens, retries a 401 once and backs off on transient failures.
 * The client and token fields are shared state, loaded lazily by EnsureCredentials and written
 * back to the store after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FenroVik
{
    internal sealed class GoogleService
    {
        /// <summary>
        /// Requested in Connect and required in any scope list returned by the token endpoint.
        /// </summary>
        internal const string Scope = "https://www.googleapis.com/auth/drive.file";
        private const string TokenUrl = "https://oauth2.googleapis.com/token";
        private const string FilesUrl = "https://www.googleapis.com/drive/v3/files";
        private const string Fields = "id,name,size,md5Checksum,mimeType,trashed,parents,appProperties";
        /// <summary>
        /// Key/value pair written into appProperties of the backup folder and of each uploaded
        /// file; IsOurFolder and the folder search query both depend on it.
        /// </summary>
        private const string MarkerKey = "fenrovikBackup";
        private const string MarkerValue = "v1";
        /// <summary>
        /// 8 MiB is 8,388,608 bytes, so a 20,000,000-byte archive goes as bytes 0-8388607,
        /// 8388608-16777215, then 16777216-19999999.
        /// </summary>
        internal const int ChunkSize = 8 * 1024 * 1024;
        private readonly GoogleState store;
        private readonly IGoogleTransport http;
        /// <summary>
        /// Takes milliseconds; Create passes Thread.Sleep, so Backoff blocks the calling thread.
        /// </summary>
        private readonly Action<int> delay;
        private readonly Action<string> progress;
        /// <summary>
        /// Both stay null until Connect or EnsureCredentials loads them; Refresh and EnsureFolder
        /// replace or modify the token in place.
        /// </summary>
        private GoogleClient client; private GoogleToken token;

        internal GoogleService(GoogleState store, IGoogleTransport http, Action<int> delay, Action<string> progress)
        { this.store=store; this.http=http; this.delay=delay; this.progress=progress ?? delegate{}; }
        internal static GoogleService Create(string root, Action<string> progress)
        { return new GoogleService(new GoogleState(root), new GoogleHttpTransport(), Thread.Sleep, progress); }
        internal static void ValidateEndpoint(string url, bool bearer) {
            Uri u;
            bool valid=Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme=="https" && u.Port==443 && u.UserInfo.Length==0 && u.Fragment.Length==0 && (u.Host.Equals("www.googleapis.com", StringComparison.OrdinalIgnoreCase) || (!bearer && u.Host.Equals("oauth2.googleapis.com", StringComparison.OrdinalIgnoreCase) && u.AbsolutePath=="/token"));
            if (!valid) throw new GoogleUserException("Google returned an unexpected upload address. The connection was stopped to protect your account.");
        }
        /// <summary>
        /// 32 random bytes encode to 44 Base64 characters, one of them padding, so the result is 43
        /// URL-safe characters; used for both the PKCE verifier and the state value.
        /// </summary>
        internal static string RandomText() { byte[] b=new byte[32]; using (RandomNumberGenerator r=RandomNumberGenerator.Create()) r.GetBytes(b); return Base64Url(b); }
        private static string Base64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// PKCE S256 challenge: the SHA-256 digest of the ASCII verifier, Base64Url-encoded, which
        /// for a 32-byte digest is again 43 characters.
        /// </summary>
        internal static string Challenge(string verifier) { using (SHA256 s=SHA256.Create()) return Base64Url(s.ComputeHash(Encoding.ASCII.GetBytes(verifier))); }
        /// <summary>
        /// Null, empty expected or unequal lengths fail at once. Otherwise every character pair is
        /// XORed and ORed into one value, so the loop runs the full length whatever the position of
        /// a mismatch, and any differing character leaves a non-zero result.
        /// </summary>
        internal static bool StateMatches(string expected, string actual) {
            if (expected==null || actual==null || expected.Length==0 || expected.Length!=actual.Length) return false;
            int difference=0; for (int i=0;i<expected.Length;i++) difference |= expected[i]^actual[i]; return difference==0;
        }
        /// <summary>
        /// Both keys and values are percent-encoded; used for the authorization URL query and for
        /// the token POST body.
        /// </summary>
        private static string Form(Dictionary<string, string> fields) { return string.Join("&", fields.Select(p => Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value)).ToArray()); }
        /// <summary>
        /// A null body yields a request without content type or body, which is how the GET calls
        /// are built.
        /// </summary>
        private static GoogleRequest JsonRequest(string method, string url, object body) {
            return new GoogleRequest { Method=method, Url=url, ContentType=body==null?null:"application/json; charset=UTF-8", Body=body==null?null:Encoding.UTF8.GetBytes(GoogleJson.Write(body)) };
        }
        internal void Connect()
        {
            // The verifier never leaves this method until the token exchange; only its challenge
            // goes into the browser URL.
            client=store.ReadClient(true); string verifier=RandomText(); string state=RandomText(); string redirect;
            // The listener lives only until the code has been exchanged; the Drive calls below run
            // after it is disposed.
            using (HttpListener listener=StartListener(out redirect)) {
                string url="https://accounts.google.com/o/oauth2/v2/auth?"+Form(new Dictionary<string, string>{
                    {"client_id",client.ClientId},{"redirect_uri",redirect},{"response_type","code"},{"scope",Scope},
                    {"access_type","offline"},{"prompt","consent select_account"},{"state",state},{"code_challenge",Challenge(verifier)},{"code_challenge_method","S256"}});
                progress("Complete Google sign-in in your browser. This window will continue automatically.");
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute=true }); }
                catch { throw new GoogleUserException("Windows could not open your default browser. Set a default browser and try Connect again."); }
                string code=WaitForCode(listener, state);
                // The redirect_uri here must equal the one sent in the authorization URL. Passing
                // null as previous starts Account and FolderId empty.
                token=ReadTokenResponse(SendToken(new Dictionary<string, string> { {"client_id",client.ClientId},{"client_secret",client.ClientSecret},{"code",code},{"code_verifier",verifier},{"redirect_uri",redirect},{"grant_type","authorization_code"}}), null);
                // Saved right away so the new tokens persist even if the folder setup below fails.
                token.ClientId=client.ClientId; store.WriteToken(token);
            }
            progress("Preparing your Google Drive backup folder...");
            GoogleResponse about=SendAuthorized(JsonRequest("GET", "https://www.googleapis.com/drive/v3/about?fields=user(displayName,emailAddress)", null), true);
            if (about.Status!=200) throw Failure(about, false);
            var root=GoogleJson.Read(about.Body); object raw;
            var user=root.TryGetValue("user", out raw) ? raw as Dictionary<string, object> : null;
            // The account label prefers the email address and falls back to the display name.
            if (user!=null) token.Account=GoogleJson.Text(user, "emailAddress").Length>0?GoogleJson.Text(user, "emailAddress"):GoogleJson.Text(user, "displayName");
            // EnsureFolder also saves the token; this final write keeps the Account set just
            // above.
            EnsureFolder(); store.WriteToken(token); progress("Google Drive is connected.");
        }
        /// <summary>
        /// A TcpListener on port 0 asks Windows for a free loopback port, which is released and
        /// then bound by HttpListener. Another process can take the port in between, so up to eight
        /// ports are tried before giving up.
        /// </summary>
        private static HttpListener StartListener(out string redirect)
        {
            for (int attempt=0; attempt<8; attempt++) {
                var probe=new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                var listener=new HttpListener(); redirect="http://127.0.0.1:"+port.ToString(CultureInfo.InvariantCulture)+"/"; listener.Prefixes.Add(redirect);
                try { listener.Start(); return listener; } catch (HttpListenerException) { listener.Close(); }
            }
            throw new GoogleUserException("Windows could not open the local Google sign-in callback. Check that local loopback connections are allowed and try again.");
        }
        private static string WaitForCode(HttpListener listener, string state)
        {
            Stopwatch timer=Stopwatch.StartNew();
            // One five-minute budget covers all requests; each wait uses only what remains, with
            // at least 1 ms so WaitOne never gets zero or a negative value.
            while (timer.Elapsed<TimeSpan.FromMinutes(5)) {
                IAsyncResult waiting=listener.BeginGetContext(null, null);
                using (WaitHandle handle=waiting.AsyncWaitHandle) {
                    int remaining=(int)Math.Max(1, (TimeSpan.FromMinutes(5)-timer.Elapsed).TotalMilliseconds);
                    if (!handle.WaitOne(remaining)) throw new GoogleUserException("Google sign-in timed out. Click Connect and complete sign-in within five minutes.");
                }
                HttpListenerContext c=listener.EndGetContext(waiting);
                // Requests other than GET on the root path, such as a browser's icon request, get
                // a 404 and the loop keeps waiting.
                if (c.Request.HttpMethod!="GET" || c.Request.Url.AbsolutePath!="/") { Reply(c, 404, "This address is only used for Google sign-in."); continue; }
                // State is checked before the error parameter, so even a cancellation response
                // must carry the matching state to be reported as a cancellation.
                if (!StateMatches(state, c.Request.QueryString["state"])) { Reply(c, 400, "This sign-in response could not be verified. Return to FenroVik and connect again."); throw new GoogleUserException("Google sign-in verification failed. Click Connect to start a fresh sign-in."); }
                if (!string.IsNullOrWhiteSpace(c.Request.QueryString["error"])) { Reply(c, 400, "Google sign-in was not completed. You can return to FenroVik."); throw new GoogleUserException("Google sign-in was cancelled or permission was not granted. Your local backups are still available."); }
                string code=c.Request.QueryString["code"];
                // An empty code or one over 8192 characters is rejected before it is sent to the
                // token endpoint.
                if (string.IsNullOrWhiteSpace(code) || code.Length>8192) { Reply(c, 400, "Google did not return a valid sign-in code."); throw new GoogleUserException("Google did not return a valid sign-in code. Please connect again."); }
                Reply(c, 200, "Sign-in received. You can close this tab and return to FenroVik while the connection is completed."); return code;
            }
            throw new GoogleUserException("Google sign-in timed out. Please connect again.");
        }
        /// <summary>
        /// A browser that has already disconnected makes the write throw; that error is swallowed
        /// and the response is still closed in the finally block.
        /// </summary>
        private static void Reply(HttpListenerContext c, int status, string message)
        {
            try {
                byte[] body=Encoding.UTF8.GetBytes("<!doctype html><html><head><meta charset=\"utf-8\"><title>FenroVik Google sign-in</title></head><body style=\"font-family:Segoe UI,Arial;padding:48px;background:#f5f7fb;color:#182b4a\"><h1>FenroVik</h1><p>"+message+"</p></body></html>");
                c.Response.StatusCode=status; c.Response.ContentType="text/html; charset=utf-8"; c.Response.Headers["Cache-Control"]="no-store"; c.Response.Headers["Referrer-Policy"]="no-referrer"; c.Response.ContentLength64=body.Length; c.Response.OutputStream.Write(body,0,body.Length);
            } catch (HttpListenerException) { } finally { c.Response.Close(); }
        }
        /// <summary>
        /// A 200 returns at once. A transient status is retried after up to four backoffs, so at
        /// most five sends; any other status, or a fifth transient failure, becomes an
        /// OAuth-flavoured Failure.
        /// </summary>
        private GoogleResponse SendToken(Dictionary<string, string> fields) {
            GoogleRequest request=new GoogleRequest { Method="POST", Url=TokenUrl, ContentType="application/x-www-form-urlencoded", Body=Encoding.UTF8.GetBytes(Form(fields)) }; int attempt=0;
            while (true) { GoogleResponse r=TrySend(request); if (r.Status==200) return r; if (Transient(r) && attempt<4) Backoff(attempt, r); else throw Failure(r, true); attempt++; }
        }
        /// <summary>
        /// Reads client.ClientId, so the client must be loaded first. The access token must be 1 to
        /// 16384 printable ASCII characters without spaces, and expires_in 1 to 31,536,000 seconds.
        /// A missing scope field is accepted; a present one must include Scope.
        /// </summary>
        internal GoogleToken ReadTokenResponse(GoogleResponse r, GoogleToken previous) {
            var j=GoogleJson.Read(r.Body); string access=GoogleJson.Text(j, "access_token"); string refresh=GoogleJson.Text(j, "refresh_token"); string scope=GoogleJson.Text(j,"scope"); long seconds;
            if (access.Length==0 || access.Length>16384 || access.Any(c => c<33 || c>126) || !long.TryParse(GoogleJson.Text(j, "expires_in"), out seconds) || seconds<=0 || seconds>31536000) throw new GoogleUserException("Google returned an incomplete sign-in response. Please connect again.");
            if (GoogleJson.Text(j, "token_type")!="Bearer") throw new GoogleUserException("Google returned an unsupported sign-in token. Please connect again.");
            if (scope.Length>0 && !scope.Split(' ').Contains(Scope)) throw new GoogleUserException("Google Drive file access was not granted. Connect again and allow the app to create backup files.");
            // Refresh responses may omit refresh_token; the previous one is then kept, and a first
            // sign-in without one is rejected.
            if (refresh.Length==0 && previous!=null) refresh=previous.RefreshToken;
            if (refresh.Length==0) throw new GoogleUserException("Google did not grant access for scheduled uploads. Connect again and approve access.");
            // Expiry is stored as a round-trip "o" string, which SendAuthorized parses back with
            // RoundtripKind.
            return new GoogleToken { ClientId=client.ClientId, AccessToken=access, RefreshToken=refresh, ExpiresUtc=DateTime.UtcNow.AddSeconds(seconds).ToString("o", CultureInfo.InvariantCulture), Account=previous==null?"":previous.Account, FolderId=previous==null?"":previous.FolderId };
        }
        /// <summary>
        /// A saved token is tied to the client ID it was issued for; after different client
        /// credentials are imported, uploads stop until Connect runs again.
        /// </summary>
        private void EnsureCredentials() { if (client==null) client=store.ReadClient(true); if (token==null) token=store.ReadToken(true); if (token.ClientId!=client.ClientId) throw new GoogleUserException("Google credentials have changed. Connect Google Drive again before uploading."); }
        private void Refresh() {
            progress("Refreshing the Google Drive connection...");
            // Passing the current token as previous carries its refresh token, Account and
            // FolderId into the new one.
            token=ReadTokenResponse(SendToken(new Dictionary<string, string> { {"client_id",client.ClientId},{"client_secret",client.ClientSecret},{"refresh_token",token.RefreshToken},{"grant_type","refresh_token"}}), token);
            store.WriteToken(token);
        }
        private GoogleResponse SendAuthorized(GoogleRequest request, bool retryTransient) {
            EnsureCredentials(); DateTime expiry;
            // Refreshes before sending when the expiry cannot be parsed or falls within 60
            // seconds; an expiry of 12:00:30 checked at 11:59:45 triggers a refresh.
            if (!DateTime.TryParse(token.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiry) || expiry.ToUniversalTime()<=DateTime.UtcNow.AddSeconds(60)) Refresh();
            bool refreshed=false; int attempt=0;
            while (true) {
                // The access token is reassigned on every pass so a refresh inside the loop takes
                // effect on the retry.
                ValidateEndpoint(request.Url, true); request.AccessToken=token.AccessToken; GoogleResponse r=TrySend(request);
                // Only the first 401 triggers a refresh; a second 401 is returned to the caller.
                // With retryTransient false, transient statuses are also returned so Upload can
                // handle them itself.
                if (r.Status==401 && !refreshed) { Refresh(); refreshed=true; }
                else if (retryTransient && Transient(r) && attempt<4) Backoff(attempt, r);
                else return r;
                // The refresh pass also counts here, so refresh and transient retries share one
                // attempt counter.
                attempt++;
            }
        }
        /// <summary>
        /// Network exceptions become status 0, which Transient treats as retryable. Requests
        /// without an access token, such as token exchanges, are validated as non-bearer and may
        /// target the token endpoint.
        /// </summary>
        private GoogleResponse TrySend(GoogleRequest request) { ValidateEndpoint(request.Url, request.AccessToken!=null); try { return http.Send(request); } catch (GoogleNetworkException) { return new GoogleResponse { Status=0 }; } }
        /// <summary>
        /// Status 0, 429 and every 5xx are transient, as are 403s whose reason is a rate limit.
        /// </summary>
        internal static bool Transient(GoogleResponse r) { if (r.Status==0 || r.Status==429 || r.Status>=500) return true; string reason=Reason(r); return r.Status==403 && (reason=="rateLimitExceeded" || reason=="userRateLimitExceeded"); }
        /// <summary>
        /// Handles the OAuth error shape, where "error" is a string, and the Drive shape, where the
        /// reason sits in error.errors[0]; any missing piece or parse failure gives an empty
        /// reason.
        /// </summary>
        private static string Reason(GoogleResponse r) { try { var j=GoogleJson.Read(r.Body); object e; if (!j.TryGetValue("error", out e)) return ""; if (e is string) return (string)e; var o=e as Dictionary<string, object>; if (o==null || !o.TryGetValue("errors", out e)) return ""; var list=e as object[]; if (list==null || list.Length==0) return ""; var first=list[0] as Dictionary<string, object>; return first==null?"":GoogleJson.Text(first, "reason"); } catch { return ""; } }
        /// <summary>
        /// Checks run in order: OAuth cases first, so a 401 from the token endpoint asks for a new
        /// sign-in, and the specific 403 reasons come before the generic 403 message.
        /// </summary>
        internal static GoogleUserException Failure(GoogleResponse r, bool oauth) {
            string reason=Reason(r);
            if (oauth && (reason=="invalid_grant" || r.Status==401)) return new GoogleUserException("Google sign-in has expired or was revoked. Connect Google Drive again. External OAuth apps left in Testing commonly require sign-in again after seven days.");
            if (oauth && (reason=="invalid_client" || reason=="unauthorized_client")) return new GoogleUserException("Google rejected the Desktop app credentials. Import the correct client JSON and connect again.");
            if (r.Status==401) return new GoogleUserException("Google could not authorize this upload. Connect Google Drive again.");
            if (r.Status==403 && reason=="storageQuotaExceeded") return new GoogleUserException("Google Drive is full. Free some space or increase storage, then retry. The local backup has been kept.");
            if (r.Status==403 && (reason=="accessNotConfigured" || reason=="serviceDisabled")) return new GoogleUserException("Enable the Google Drive API in the Google Cloud project used by your Desktop app credentials.");
            if (r.Status==403) return new GoogleUserException("Google Drive denied this request. Check the account's permissions, storage and Google Drive API settings. The local backup has been kept.");
            if (r.Status==404) return new GoogleUserException("Google could not find the backup folder or upload session. Try the upload again.");
            if (Transient(r)) return new GoogleUserException("Google Drive could not be reached after several attempts. Check the internet connection and retry. The local backup has been kept.");
            return new GoogleUserException("Google could not complete the request (HTTP "+r.Status.ToString(CultureInfo.InvariantCulture)+"). Check the connection settings and try again. The local backup has been kept.");
        }
        /// <summary>
        /// Uses an integer Retry-After when present, otherwise 2^min(attempt,5) seconds (1, 2, 4,
        /// 8, 16, 32), clamped to 1-60 seconds plus 50-349 ms of jitter. Attempt 2 without a header
        /// waits 4000 ms plus jitter.
        /// </summary>
        private void Backoff(int attempt, GoogleResponse r) { int seconds; if (!int.TryParse(r.Header("Retry-After"), out seconds)) seconds=1<<Math.Min(attempt, 5); seconds=Math.Max(1, Math.Min(seconds, 60)); progress("Google is temporarily unavailable. Retrying safely..."); delay(seconds*1000+new Random().Next(50,350)); }
        /// <summary>
        /// A 404 returns null, so callers treat a deleted file as not matching rather than as an
        /// error.
        /// </summary>
        private Dictionary<string, object> GetFile(string id) { GoogleResponse r=SendAuthorized(JsonRequest("GET", FilesUrl+"/"+Uri.EscapeDataString(id)+"?fields="+Uri.EscapeDataString(Fields), null), true); if (r.Status==404) return null; if (r.Status!=200) throw Failure(r, false); return GoogleJson.Read(r.Body); }
        /// <summary>
        /// Reserves exactly one ID; creating with a known ID lets a repeated create show up as a
        /// 409 instead of a second copy.
        /// </summary>
        private string GenerateId() { GoogleResponse r=SendAuthorized(JsonRequest("GET", FilesUrl+"/generateIds?count=1&space=drive&type=files", null), true); if (r.Status!=200) throw Failure(r, false); var j=GoogleJson.Read(r.Body); object raw; var ids=j.TryGetValue("ids", out raw) ? raw as object[] : null; if (ids==null || ids.Length!=1 || string.IsNullOrWhiteSpace(ids[0] as string)) throw new GoogleUserException("Google did not reserve a backup file ID. Please retry."); return (string)ids[0]; }
        /// <summary>
        /// Only a non-trashed folder carrying the marker pair counts as the backup folder.
        /// </summary>
        private static bool IsOurFolder(Dictionary<string, object> f) { if (f==null || GoogleJson.Text(f, "mimeType")!="application/vnd.google-apps.folder" || GoogleJson.Text(f, "trashed").Equals("true", StringComparison.OrdinalIgnoreCase)) return false; object raw; var p=f.TryGetValue("appProperties", out raw) ? raw as Dictionary<string, object> : null; return p!=null && GoogleJson.Text(p, MarkerKey)==MarkerValue; }
        private string EnsureFolder() {
            EnsureCredentials();
            // The saved folder ID is reused while it still points at a marked folder.
            if (!string.IsNullOrEmpty(token.FolderId) && IsOurFolder(GetFile(token.FolderId))) return token.FolderId;
            string query="trashed = false and mimeType = 'application/vnd.google-apps.folder' and appProperties has { key='"+MarkerKey+"' and value='"+MarkerValue+"' }";
            GoogleResponse r=SendAuthorized(JsonRequest("GET", FilesUrl+"?q="+Uri.EscapeDataString(query)+"&spaces=drive&pageSize=100&fields="+Uri.EscapeDataString("files("+Fields+")"), null), true);
            if (r.Status!=200) throw Failure(r, false);
            var root=GoogleJson.Read(r.Body); object raw; var files=root.TryGetValue("files", out raw) ? raw as object[] : null;
            if (files!=null) foreach (object entry in files) { var f=entry as Dictionary<string, object>; if (IsOurFolder(f)) { token.FolderId=GoogleJson.Text(f, "id"); break; } }
            // If the saved ID was stale and the search found no marked folder, FolderId still
            // holds the stale value; this check sees it is absent from the results and creates a
            // new folder.
            if (files==null || string.IsNullOrEmpty(token.FolderId) || !files.Any(v => IsOurFolder(v as Dictionary<string, object>) && GoogleJson.Text((Dictionary<string, object>)v, "id")==token.FolderId)) {
                string id=GenerateId();
                var metadata=new Dictionary<string, object> { {"id",id},{"name","FenroVik Pennylane Backups"},{"mimeType","application/vnd.google-apps.folder"},{"appProperties",new Dictionary<string, string>{{MarkerKey,MarkerValue}}} };
                r=SendAuthorized(JsonRequest("POST", FilesUrl+"?fields="+Uri.EscapeDataString(Fields), metadata), true);
                // 409 is accepted because the reserved ID may already exist from an earlier
                // attempt; the GetFile check below decides whether it is usable.
                if (r.Status!=200 && r.Status!=201 && r.Status!=409) throw Failure(r, false);
                if (!IsOurFolder(GetFile(id))) throw new GoogleUserException("Google could not confirm the backup folder. Please connect again.");
                token.FolderId=id;
            }
            store.WriteToken(token); return token.FolderId;
        }
        /// <summary>
        /// A Range of "bytes=0-N" means bytes 0 through N are stored, so the next offset is N+1; no
        /// header means nothing is stored yet. N at or beyond total or beyond the bytes ever sent
        /// is rejected. With total 20,000,000 and highestSent 8,388,608, "bytes=0-8388607" returns
        /// 8388608.
        /// </summary>
        internal static long ResumeOffset(GoogleResponse r, long total, long highestSent) {
            string raw=r.Header("Range");
            if (raw.Length==0) return 0;
            long received;
            if (!raw.StartsWith("bytes=0-", StringComparison.OrdinalIgnoreCase) || !long.TryParse(raw.Substring(8), NumberStyles.None, CultureInfo.InvariantCulture, out received) || received<0 || received>=total || received>=highestSent) throw new GoogleUserException("Google reported an invalid upload position. The local backup has been kept; retry the upload.");
            return received+1;
        }
        internal GoogleUploadResult Upload(string path)
        {
            if (!File.Exists(path)) throw new GoogleUserException("The local backup archive is missing. Create a backup before uploading.");
            // The file ID is reserved before any session, so every restart reuses it and the final
            // response and verification can be matched against it.
            EnsureCredentials(); string folder=EnsureFolder(); string id=GenerateId();
            using (FileStream file=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                long total=file.Length; if (total==0) throw new GoogleUserException("The backup archive is empty. Create a fresh backup before uploading.");
                progress("Checking the local backup before Google Drive upload...");
                string md5;
                // Hashing reads the stream to its end; chunks are described by path, offset and
                // length rather than by this stream's position.
                using (MD5 hash=MD5.Create()) md5=BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                string name=Path.GetFileName(path);
                // At most three upload sessions are opened; only a 404 on a session leads to
                // another one.
                for (int restart=0; restart<3; restart++) {
                    var metadata=new Dictionary<string, object> { {"id",id},{"name",name},{"mimeType","application/zip"},{"parents",new[]{folder}},{"appProperties",new Dictionary<string, string>{{MarkerKey,MarkerValue}}} };
                    GoogleRequest start=JsonRequest("POST", "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id", metadata);
                    start.Headers["X-Upload-Content-Type"]="application/zip"; start.Headers["X-Upload-Content-Length"]=total.ToString(CultureInfo.InvariantCulture);
                    GoogleResponse r=SendAuthorized(start, true);
                    // A 409 on session start means a file with this ID already exists, so it goes
                    // straight to verification.
                    if (r.Status==409) return Verify(id, folder, name, total, md5);
                    if (r.Status!=200 && r.Status!=201) throw Failure(r, false);
                    // The session URL returned by Google is checked before any data or access
                    // token is sent to it.
                    string session=r.Header("Location"); ValidateEndpoint(session, true);
                    long offset=0, highest=0; int retries=0; bool restartUpload=false;
                    while (true) {
                        long previousOffset=offset;
                        // When every byte has been sent but no final response came, the session is
                        // queried instead of sending more data.
                        if (offset<total) {
                            long length=Math.Min(ChunkSize, total-offset);
                            GoogleRequest part=new GoogleRequest { Method="PUT", Url=session, ContentType="application/zip", FilePath=path, Offset=offset, Length=length };
                            part.Headers["Content-Range"]="bytes "+offset.ToString(CultureInfo.InvariantCulture)+"-"+(offset+length-1).ToString(CultureInfo.InvariantCulture)+"/"+total.ToString(CultureInfo.InvariantCulture);
                            // Tracks the furthest byte boundary ever sent, the upper bound
                            // ResumeOffset checks Google's answer against.
                            highest=Math.Max(highest, offset+length);
                            // Transient retries are off here; the loop below handles them by
                            // asking the session where it stands instead of resending the same
                            // chunk.
                            r=SendAuthorized(part, false);
                        } else r=QueryUpload(session, total);
                        // After a transient failure and backoff, a status query learns the real
                        // position. More than five consecutive failures end the upload.
                        if (Transient(r)) { if (++retries>5) throw Failure(r, false); Backoff(retries-1, r); r=QueryUpload(session, total); }
                        if (r.Status==200 || r.Status==201) {
                            // The completed file must carry the reserved ID; a different one stops
                            // before verification.
                            if (GoogleJson.Text(GoogleJson.Read(r.Body), "id")!=id) throw new GoogleUserException("Google returned a different backup file ID. The local backup has been kept; check Drive before retrying.");
                            return Verify(id, folder, name, total, md5);
                        }
                        // A 404 means the session expired; the outer loop opens a new session for
                        // the same file ID.
                        if (r.Status==404) { restartUpload=true; break; }
                        if (r.Status!=308) throw Failure(r, false);
                        long confirmed=ResumeOffset(r, total, highest);
                        if (confirmed<previousOffset) throw new GoogleUserException("Google reported that previously received backup data was lost. The local backup has been kept; start a new upload.");
                        // Forward progress resets the counter; five answers in a row with no
                        // progress stop the upload.
                        if (confirmed>previousOffset) retries=0; else if (++retries>5) throw new GoogleUserException("Google stopped accepting backup data. The local backup has been kept; retry when the connection is stable.");
                        offset=confirmed;
                        // With 8,388,608 of 20,000,000 bytes confirmed, 838,860,800/20,000,000 is
                        // 41.9, shown as 41%.
                        progress("Uploading to Google Drive: "+Math.Min(100, (int)(offset*100d/total)).ToString(CultureInfo.InvariantCulture)+"%");
                    }
                    // The message appears only when another session will follow; after the third
                    // expiry the loop ends and the throw below runs.
                    if (restartUpload && restart<2) progress("The Google upload session expired. Restarting the upload safely...");
                }
            }
            throw new GoogleUserException("The Google upload session kept expiring. The local backup has been kept; retry later.");
        }
        private GoogleResponse QueryUpload(string session, long total) { GoogleRequest q=new GoogleRequest { Method="PUT", Url=session, Length=0 }; q.Headers["Content-Range"]="bytes */"+total.ToString(CultureInfo.InvariantCulture); return SendAuthorized(q, true); }
        private GoogleUploadResult Verify(string id, string folder, string name, long size, string md5)
        {
            progress("Verifying the uploaded Google Drive backup...");
            var f=GetFile(id); object raw; long remoteSize;
            var parents=f==null || !f.TryGetValue("parents", out raw) ? null : raw as object[];
            // The remote file must have the reserved ID, not be trashed, sit in the backup folder,
            // and match the local size and MD5 (case-insensitive); any mismatch throws.
            if (f==null || GoogleJson.Text(f, "id")!=id || GoogleJson.Text(f, "trashed").Equals("true", StringComparison.OrdinalIgnoreCase) || parents==null || !parents.Contains(folder) || !long.TryParse(GoogleJson.Text(f, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out remoteSize) || remoteSize!=size || !GoogleJson.Text(f, "md5Checksum").Equals(md5, StringComparison.OrdinalIgnoreCase)) throw new GoogleUserException("Google Drive's copy did not pass the size and checksum check. The local backup has been kept. Do not rely on the cloud copy; retry the upload.");
            progress("Google Drive backup uploaded and verified.");
            return new GoogleUploadResult { FileId=id, FolderId=folder, Name=name, Size=size, WebUrl="https://drive.google.com/file/d/"+Uri.EscapeDataString(id)+"/view" };
        }
    }
}
