/*
 * Keeps the saved Google Drive sign-in for the backup workspace and carries its HTTP traffic.
 * GoogleDrive is the entry point. It checks and describes the connection from two XML files that
 * GoogleState reads and writes in the state folder. It imports a Desktop OAuth client from its
 * JSON and hands Connect and Upload to GoogleService. GoogleHttpTransport sends each GoogleRequest
 * and returns every HTTP answer, error statuses included, as a GoogleResponse. Only a request that
 * gets no answer at all becomes a GoogleNetworkException. GoogleJson turns Google's JSON into
 * dictionaries and reads single values from them as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace FenroVik
{
    /// <summary>
    /// The Google Drive copy as the backup workspace and BackupTasks use it: the imported Desktop
    /// client, the saved sign-in, and uploads through GoogleService.
    /// </summary>
    internal static class GoogleDrive
    {
        /// <summary>
        /// Counts as connected only when both files exist, the token's ClientId matches the
        /// imported client and the refresh token is not empty. Importing a different client
        /// therefore disconnects an older token without deleting it. Any read error, including a
        /// damaged file, gives false instead of throwing.
        /// </summary>
        public static bool IsConnected(string root)
        {
            try { var state=new GoogleState(root); GoogleClient client=state.ReadClient(false); GoogleToken token=state.ReadToken(false); return client!=null && token!=null && token.ClientId==client.ClientId && token.RefreshToken.Length>0; }
            catch { return false; }
        }
        /// <summary>
        /// Text for the Google card. It never throws, so the card always shows.
        /// </summary>
        public static string GetConnectionSummary(string root)
        {
            try {
                // ReadClient(false) returns null for a missing file, but a damaged file still
                // throws a GoogleUserException, which the catch below turns into text.
                var state=new GoogleState(root); GoogleClient client=state.ReadClient(false);
                if (client==null) return "Google Drive is not set up yet. Import the Google setup JSON, then connect.";
                if (!IsConnected(root)) return "Google setup is imported. Connect Google Drive to sign in.";
                GoogleToken token=state.ReadToken(false);
                // The token cannot be null here because IsConnected just found it. Account and
                // FolderId read as empty strings when absent, so their parts are simply dropped:
                // Account "Shop" with no FolderId gives "Connected to Google Drive as Shop."
                return "Connected to Google Drive"+(token.Account.Length>0?" as "+token.Account:"")+"."+(token.FolderId.Length>0?" Backups go to the folder FenroVik Pennylane Backups.":"");
            } catch (Exception ex) { return "The Google Drive connection could not be read: "+ex.Message; }
        }
        /// <summary>
        /// Only a Desktop OAuth client ("installed", with client_id and client_secret) is accepted.
        /// </summary>
        public static void ImportClient(string file, string root)
        {
            Dictionary<string, object> json; object raw;
            // Only file errors and unreadable JSON are turned into this message. A file whose top
            // level is not a JSON object also lands here, because GoogleJson.Read refuses it.
            // Other exceptions pass through unchanged.
            try { json=GoogleJson.Read(File.ReadAllText(file)); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is GoogleUserException) { throw new GoogleUserException("This Google setup file could not be read. Choose the Desktop app client JSON from Google Cloud. "+ex.Message); }
            // A client JSON whose top key is not "installed" (for example "web") yields null and
            // is refused just below.
            var installed=json.TryGetValue("installed", out raw) ? raw as Dictionary<string, object> : null;
            // GoogleJson.Text gives "" for a missing or null key, so the length checks below catch
            // both cases.
            var client=installed==null ? null : new GoogleClient { ClientId=GoogleJson.Text(installed, "client_id"), ClientSecret=GoogleJson.Text(installed, "client_secret") };
            if (client==null || client.ClientId.Length==0 || client.ClientSecret.Length==0) throw new GoogleUserException("This is not a Google Desktop app client. In Google Cloud, create an OAuth client of type Desktop app and import its JSON.");
            // Replaces any earlier client but leaves the saved token in place; IsConnected then
            // decides through the ClientId comparison whether that token still counts.
            new GoogleState(root).WriteClient(client);
        }
        /// <summary>
        /// The returned summary is read back from the saved files after GoogleService has run, so
        /// it shows what was actually stored rather than what was attempted.
        /// </summary>
        public static string Connect(string root, Action<string> progress)
        {
            GoogleService.Create(root, progress).Connect();
            return GetConnectionSummary(root);
        }
        /// <summary>
        /// Removes only the token; the imported client stays, so the summary afterwards reads
        /// "Google setup is imported".
        /// </summary>
        public static void Disconnect(string root) { new GoogleState(root).DeleteToken(); }
        public static GoogleUploadResult Upload(string path, string root, Action<string> progress) { return GoogleService.Create(root, progress).Upload(path); }
    }
    /// <summary>
    /// The imported client and the saved sign-in, kept as XML in the state folder.
    /// </summary>
    internal sealed class GoogleState
    {
        private readonly string clientPath, tokenPath;
        /// <summary>
        /// Both files sit side by side in the folder that BackupEngine.FullPath makes of root.
        /// </summary>
        internal GoogleState(string root) { clientPath=Path.Combine(BackupEngine.FullPath(root), "GoogleClient.xml"); tokenPath=Path.Combine(BackupEngine.FullPath(root), "GoogleToken.xml"); }
        private static XElement Load(string path, bool required, string missing)
        {
            // A missing file is null when not required, or a GoogleUserException carrying the
            // caller's message when required. A file that exists but will not parse always throws
            // a GoogleUserException, so callers only ever see one exception type.
            if (!File.Exists(path)) { if (required) throw new GoogleUserException(missing); return null; }
            try { return BackupEngine.ReadXml(path).Root; }
            catch (Exception ex) { throw new GoogleUserException("The saved Google Drive settings could not be read. Import the Google setup and connect again. "+ex.Message); }
        }
        internal GoogleClient ReadClient(bool required)
        {
            XElement x=Load(clientPath, required, "Import the Google setup JSON before connecting Google Drive.");
            // Missing elements read as "" rather than null, so callers may test Length directly.
            return x==null ? null : new GoogleClient { ClientId=(string)x.Element("ClientId") ?? "", ClientSecret=(string)x.Element("ClientSecret") ?? "" };
        }
        internal GoogleToken ReadToken(bool required)
        {
            XElement x=Load(tokenPath, required, "Connect Google Drive before uploading backups.");
            return x==null ? null : new GoogleToken { ClientId=(string)x.Element("ClientId") ?? "", AccessToken=(string)x.Element("AccessToken") ?? "", RefreshToken=(string)x.Element("RefreshToken") ?? "", ExpiresUtc=(string)x.Element("ExpiresUtc") ?? "", Account=(string)x.Element("Account") ?? "", FolderId=(string)x.Element("FolderId") ?? "" };
        }
        internal void WriteClient(GoogleClient client) { BackupEngine.AtomicXml(clientPath, new XDocument(new XElement("GoogleClient", new XElement("ClientId", client.ClientId), new XElement("ClientSecret", client.ClientSecret)))); }
        /// <summary>
        /// Account and FolderId may be null on a new token and are written as empty elements, which
        /// read back as "".
        /// </summary>
        internal void WriteToken(GoogleToken token) { BackupEngine.AtomicXml(tokenPath, new XDocument(new XElement("GoogleToken", new XElement("ClientId", token.ClientId), new XElement("AccessToken", token.AccessToken), new XElement("RefreshToken", token.RefreshToken), new XElement("ExpiresUtc", token.ExpiresUtc), new XElement("Account", token.Account ?? ""), new XElement("FolderId", token.FolderId ?? "")))); }
        /// <summary>
        /// Nothing happens when there is no saved token.
        /// </summary>
        internal void DeleteToken() { if (File.Exists(tokenPath)) File.Delete(tokenPath); }
    }
    internal sealed class GoogleClient { public string ClientId { get; set; } public string ClientSecret { get; set; } }
    internal sealed class GoogleToken
    {
        /// <summary>
        /// ClientId records which imported client the token was issued to; IsConnected compares it
        /// with GoogleClient.ClientId.
        /// </summary>
        public string ClientId { get; set; } public string AccessToken { get; set; } public string RefreshToken { get; set; }
        /// <summary>
        /// Round-trip ("o") UTC time at which the access token expires.
        /// </summary>
        public string ExpiresUtc { get; set; }
        public string Account { get; set; } public string FolderId { get; set; }
    }
    internal sealed class GoogleUploadResult { public string FileId { get; set; } public string FolderId { get; set; } public string Name { get; set; } public long Size { get; set; } public string WebUrl { get; set; } }
    /// <summary>
    /// A message meant for the user, shown as it is.
    /// </summary>
    internal sealed class GoogleUserException : Exception { public GoogleUserException(string message) : base(message) { } }
    /// <summary>
    /// No HTTP answer came back at all. GoogleService treats it as status 0, which is retried.
    /// </summary>
    internal sealed class GoogleNetworkException : Exception { public GoogleNetworkException(string message, Exception inner) : base(message, inner) { } }
    /// <summary>
    /// The body is Body, or else Length bytes of FilePath from Offset; with neither it is empty.
    /// </summary>
    internal sealed class GoogleRequest
    {
        public string Method { get; set; } public string Url { get; set; } public string ContentType { get; set; } public byte[] Body { get; set; }
        public Dictionary<string, string> Headers { get; private set; }
        public string AccessToken { get; set; }
        public string FilePath { get; set; } public long Offset { get; set; } public long Length { get; set; }
        /// <summary>
        /// Header names compare without regard to case, so setting the same header under two
        /// spellings keeps one entry.
        /// </summary>
        public GoogleRequest() { Headers=new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }
    internal sealed class GoogleResponse
    {
        public int Status { get; set; } public string Body { get; set; }
        public Dictionary<string, string> Headers { get; private set; }
        /// <summary>
        /// Body starts as "" so a response is never left with a null body.
        /// </summary>
        public GoogleResponse() { Body=""; Headers=new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns "" both for an absent header and for one stored as null, so callers can test
        /// Length.
        /// </summary>
        public string Header(string name) { string value; return Headers.TryGetValue(name, out value) && value!=null ? value : ""; }
    }
    /// <summary>
    /// JSON through JavaScriptSerializer: objects read as Dictionary&lt;string, object&gt; and arrays
    /// as object[].
    /// </summary>
    internal static class GoogleJson
    {
        public static Dictionary<string, object> Read(string text)
        {
            object value;
            // Malformed text throws ArgumentException or InvalidOperationException from the
            // serializer and is treated like a non-object. Valid JSON that is not an object, such
            // as "[1,2]" (an object[]), also fails the cast below, so both end in the same
            // GoogleUserException.
            try { value=new JavaScriptSerializer().DeserializeObject(text); } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { value=null; }
            var map=value as Dictionary<string, object>;
            if (map==null) throw new GoogleUserException("Google returned an answer that could not be read. Please try again.");
            return map;
        }
        public static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            if (map==null || !map.TryGetValue(key, out value) || value==null) return "";
            if (value is string) return (string)value;
            if (value is bool) return (bool)value ? "true" : "false";
            var number=value as IFormattable;
            // Numbers use the invariant culture, so 1.5 is "1.5" on any machine and 3599 is
            // "3599". Booleans become lower-case "true" or "false" as in JSON. A nested object or
            // array is serialized back to JSON text.
            return number!=null ? number.ToString(null, CultureInfo.InvariantCulture) : Write(value);
        }
        public static string Write(object value) { return new JavaScriptSerializer().Serialize(value); }
    }
    /// <summary>
    /// Sends each request over HTTPS and returns every HTTP answer as it is, redirects included.
    /// FENROVIK_GOOGLE_ENDPOINT, when set to a base address such as http://127.0.0.1:8765, sends
    /// the requests meant for Google's two API hosts there instead, with the same path and query.
    /// </summary>
    internal sealed class GoogleHttpTransport : IGoogleTransport
    {
        /// <summary>
        /// The trailing slash is part of each prefix, so only whole host names match.
        /// </summary>
        private static readonly string[] Hosts={ "https://www.googleapis.com/", "https://oauth2.googleapis.com/" };
        private static string Address(string url)
        {
            // The variable is read on every send, so changing it takes effect without a restart.
            string endpoint=Environment.GetEnvironmentVariable("FENROVIK_GOOGLE_ENDPOINT");
            if (string.IsNullOrWhiteSpace(endpoint)) return url;
            string host=Hosts.FirstOrDefault(h => url.StartsWith(h, StringComparison.OrdinalIgnoreCase));
            return host==null ? url : endpoint.Trim().TrimEnd('/')+url.Substring(host.Length-1);
        }
        public GoogleResponse Send(GoogleRequest request)
        {
            try {
                var http=(HttpWebRequest)WebRequest.Create(Address(request.Url));
                // Redirects are not followed, so 3xx answers, such as a resumable upload's 308,
                // reach the caller with their headers.
                http.Method=request.Method; http.AllowAutoRedirect=false;
                // A null AccessToken sends no Authorization header.
                if (request.AccessToken!=null) http.Headers[HttpRequestHeader.Authorization]="Bearer "+request.AccessToken;
                if (request.ContentType!=null) http.ContentType=request.ContentType;
                // Extra headers go through the indexer after ContentType is set. HttpWebRequest
                // throws ArgumentException for restricted names there, and that exception is not
                // caught below.
                foreach (var header in request.Headers) http.Headers[header.Key]=header.Value;
                // Body takes precedence: FilePath is only used when Body is null, and only when
                // Length is positive.
                if (request.Body!=null) { http.ContentLength=request.Body.Length; using (Stream body=http.GetRequestStream()) body.Write(request.Body, 0, request.Body.Length); }
                else if (request.FilePath!=null && request.Length>0) {
                    http.ContentLength=request.Length;
                    using (var file=new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (Stream body=http.GetRequestStream()) {
                        // Reads at most the bytes still owed, so the file is never read past
                        // Offset+Length. Offset 262144 with Length 100000 reads 81920 bytes, then
                        // 18080.
                        file.Seek(request.Offset, SeekOrigin.Begin); byte[] buffer=new byte[81920]; long left=request.Length; int read;
                        while (left>0 && (read=file.Read(buffer, 0, (int)Math.Min(buffer.Length, left)))>0) { body.Write(buffer, 0, read); left-=read; }
                        // The file ended before Length bytes were sent. This
                        // InvalidOperationException is neither a WebException nor an IOException,
                        // so it leaves Send as it is rather than as a network error.
                        if (left>0) throw new InvalidOperationException("The backup archive is shorter than expected.");
                    }
                }
                else if (request.Method!="GET") http.ContentLength=0;
                using (var response=(HttpWebResponse)http.GetResponse()) return Read(response);
            } catch (WebException ex) when (ex.Response is HttpWebResponse) {
                using (var response=(HttpWebResponse)ex.Response) return Read(response);
            } catch (Exception ex) when (ex is WebException || ex is IOException) {
                throw new GoogleNetworkException("Google could not be reached: "+ex.Message, ex);
            }
        }
        private static GoogleResponse Read(HttpWebResponse response)
        {
            var result=new GoogleResponse { Status=(int)response.StatusCode };
            foreach (string name in response.Headers.AllKeys) result.Headers[name]=response.Headers[name];
            // The body is always decoded as UTF-8, whatever charset the response names.
            using (var reader=new StreamReader(response.GetResponseStream(), Encoding.UTF8)) result.Body=reader.ReadToEnd();
            return result;
        }
    }
}
