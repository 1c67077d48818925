/*
 * Tests the Google Drive upload service against an in-memory transport that follows Drive's
 * resumable upload exchange. The cases cover chunk sizes, resuming after a server error, reopening
 * a lost session, checking the stored file against the archive, token refresh, failure messages,
 * endpoint checks and client import. FakeGoogle records every request and answers by URL and
 * method; tests inject failures through Fault and change the reported file through Remote. Service
 * writes a client and a token into a fresh GoogleState before building the service, so each test
 * starts signed in. Passing expired forces a refresh first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FenroVik.Tests
{
    /// <summary>
    /// Answers as Google would: folder "folder-1", reserved ID "reserved-1" (the only one a session
    /// takes), sessions keeping the bytes each Content-Range places. Fault, when not null, wins.
    /// </summary>
    internal sealed class FakeGoogle : IGoogleTransport
    {
        /// <summary>
        /// Session URLs are Upload followed by upload_id=s and the session count, so each new
        /// session gets a different address.
        /// </summary>
        private const string Files = "https://www.googleapis.com/drive/v3/files/", Upload = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&";
        /// <summary>
        /// Holds the bytes the current session has received, each write placed at the start offset
        /// of its Content-Range. A new session replaces it, so a reopened session starts empty and
        /// the whole file must be sent again.
        /// </summary>
        private MemoryStream kept = new MemoryStream();
        /// <summary>
        /// Every request in arrival order, including those answered by Fault; tests read the PUT
        /// Content-Range headers from it.
        /// </summary>
        public readonly List<GoogleRequest> Requests = new List<GoogleRequest>();
        /// <summary>
        /// Entries overwrite fields of the generated file description after it is built, so a test
        /// can make Drive report a wrong size, checksum or ID.
        /// </summary>
        public readonly Dictionary<string, object> Remote = new Dictionary<string, object>();
        /// <summary>
        /// Consulted before anything else. A non-null answer is returned unchanged and skips all
        /// session bookkeeping, so nothing is kept unless the hook calls Keep itself.
        /// </summary>
        public Func<GoogleRequest, GoogleResponse> Fault = r => null;
        /// <summary>
        /// Every call except the token endpoint must carry Access, or it gets 401. TokenBody is
        /// returned with status 200 for every token request.
        /// </summary>
        public string Access = "old", TokenBody = "";
        public int Sessions;
        public string Session { get { return Upload + "upload_id=s" + Sessions; } }

        public GoogleResponse Send(GoogleRequest r)
        {
            Requests.Add(r);
            GoogleResponse answer = Fault(r);
            if (answer != null) return answer;
            if (r.Url == "https://oauth2.googleapis.com/token") return Answer(200, TokenBody);
            // The token endpoint is answered before the access-token check, so a refresh works
            // even while the stored access token is rejected.
            if (r.AccessToken != Access) return Answer(401, "");
            if (r.Url.StartsWith(Files + "generateIds?")) return Answer(200, "{'ids':['reserved-1']}");
            if (r.Url.StartsWith(Files + "folder-1?")) return Answer(200, "{'id':'folder-1','mimeType':'application/vnd.google-apps.folder','appProperties':{'fenrovikBackup':'v1'}}");
            if (r.Url.StartsWith(Files + "reserved-1?")) return Answer(200, Resource());
            if (r.Method == "POST" && r.Url.StartsWith(Upload))
            {
                // The session opens only if the metadata body contains the reserved ID in compact
                // JSON form. Anything else gets 400, so an upload that skipped the reservation
                // fails.
                if (!Encoding.UTF8.GetString(r.Body).Contains("\"id\":\"reserved-1\"")) return Answer(400, "");
                Sessions++; kept = new MemoryStream();
                answer = Answer(200, ""); answer.Headers["Location"] = Session; return answer;
            }
            // After a session is reopened, PUTs to the old session address fall through to this
            // 404.
            if (r.Method != "PUT" || r.Url != Session) return Answer(404, "");
            if (r.Length > 0) Keep(r, r.Length);
            string range = r.Headers["Content-Range"];
            // kept.Length is the end of the furthest write, not a sum of chunks. For a 9 MiB file
            // it reaches 9437184 after the second chunk, which matches the total after the slash,
            // so the answer is 200 with the file description.
            if (kept.Length == long.Parse(range.Substring(range.IndexOf('/') + 1))) return Answer(200, Resource());
            answer = Answer(308, "");
            // Otherwise the 308 reports the kept prefix: after 4194304 bytes the header is
            // bytes=0-4194303. No Range header is sent when nothing is kept.
            if (kept.Length > 0) answer.Headers["Range"] = "bytes=0-" + (kept.Length - 1);
            return answer;
        }
        /// <summary>
        /// Copies count bytes of the request's file starting at r.Offset and writes them at the
        /// Content-Range start. The start is found by splitting on space and hyphen: bytes
        /// 8388608-9437183/9437184 gives 8388608 at index 1. Tests also call this from Fault so
        /// that a failed chunk leaves part of its data behind.
        /// </summary>
        public void Keep(GoogleRequest r, long count)
        {
            var bytes = new byte[count];
            using (var file = File.OpenRead(r.FilePath)) { file.Seek(r.Offset, SeekOrigin.Begin); file.Read(bytes, 0, bytes.Length); }
            kept.Position = long.Parse(r.Headers["Content-Range"].Split(' ', '-')[1]);
            kept.Write(bytes, 0, bytes.Length);
        }
        private string Resource()
        {
            // The description is computed from kept: size as a decimal string and the MD5 as
            // lowercase hex without hyphens. It therefore matches only when the bytes held equal
            // the archive.
            var file = new Dictionary<string, object> { { "id", "reserved-1" }, { "trashed", false }, { "parents", new[] { "folder-1" } }, { "size", kept.Length.ToString() } };
            using (var md5 = MD5.Create()) file["md5Checksum"] = BitConverter.ToString(md5.ComputeHash(kept.ToArray())).Replace("-", "").ToLowerInvariant();
            foreach (var p in Remote) file[p.Key] = p.Value;
            return GoogleJson.Write(file);
        }
        /// <summary>
        /// Single quotes become double quotes, so tests and this fake can write JSON inside C#
        /// strings without escaping.
        /// </summary>
        private static GoogleResponse Answer(int status, string body) { return new GoogleResponse { Status = status, Body = body.Replace('\'', '"') }; }
    }

    public class GoogleTests
    {
        /// <summary>
        /// 9 &lt;&lt; 20 is 9437184 bytes. With 8 MiB chunks the first range is 0-8388607 and the
        /// second is the remaining 1 MiB, 8388608-9437183.
        /// </summary>
        private const string First = "bytes 0-8388607/9437184", Second = "bytes 8388608-9437183/9437184";

        private static GoogleService Service(TestFolder folder, FakeGoogle fake, bool expired = false, string refresh = "r0")
        {
            var state = new GoogleState(folder.Path);
            state.WriteClient(new GoogleClient { ClientId = "desk.apps", ClientSecret = "secret" });
            // expired puts the expiry an hour in the past, so the service must refresh before
            // uploading. refresh sets the stored refresh token; an empty one exercises the
            // missing-token case.
            state.WriteToken(new GoogleToken { ClientId = "desk.apps", AccessToken = "old", RefreshToken = refresh, ExpiresUtc = DateTime.UtcNow.AddHours(expired ? -1 : 1).ToString("o"), Account = "shop@example.com", FolderId = "folder-1" });
            return new GoogleService(state, fake, ms => { }, null);
        }

        private static string Archive(TestFolder folder, int size)
        {
            // The fixed seed 7 produces the same bytes on every run.
            var bytes = new byte[size]; new Random(7).NextBytes(bytes);
            string path = folder.Combine("backup.zip"); File.WriteAllBytes(path, bytes); return path;
        }

        private static string[] Ranges(FakeGoogle fake) { return fake.Requests.Where(r => r.Method == "PUT").Select(r => r.Headers["Content-Range"]).ToArray(); }

        [Fact]
        public void UploadSendsEightMiBChunksAndReturnsTheReservedId()
        {
            using (var folder = new TestFolder())
            {
                var fake = new FakeGoogle();
                var result = Service(folder, fake).Upload(Archive(folder, 9 << 20));

                Assert.Equal(new[] { First, Second }, Ranges(fake));
                Assert.Equal("reserved-1", result.FileId);
            }
        }

        [Fact]
        public void UploadResumesFromTheRangeGoogleKeptAfterA503()
        {
            using (var folder = new TestFolder())
            {
                var fake = new FakeGoogle(); bool failed = false;
                fake.Fault = r => { if (failed || r.Length == 0) return null; failed = true; fake.Keep(r, 4 << 20); return new GoogleResponse { Status = 503 }; };
                Service(folder, fake).Upload(Archive(folder, 9 << 20));

                Assert.Equal(new[] { First, "bytes */9437184", "bytes 4194304-9437183/9437184" }, Ranges(fake));
            }
        }

        [Fact]
        public void UploadOpensANewSessionForTheSameReservedIdAfterA404()
        {
            using (var folder = new TestFolder())
            {
                var fake = new FakeGoogle();
                // Fails the second chunk, the only data PUT past offset 0, while the first session
                // is current. The service must open a second session, which the fake allows only
                // for the same reserved ID. It must then resend both chunks, because the new
                // session starts empty.
                fake.Fault = r => r.Length > 0 && r.Offset > 0 && fake.Sessions == 1 ? new GoogleResponse { Status = 404 } : null;
                Service(folder, fake).Upload(Archive(folder, 9 << 20));

                Assert.Equal(new[] { First, Second, First, Second }, Ranges(fake));
                Assert.Equal(2, fake.Sessions);
            }
        }

        [Theory]
        [InlineData("size", "1001", "size and checksum check")]
        [InlineData("md5Checksum", "0", "size and checksum check")]
        [InlineData("id", "someone-else", "different backup file ID")]
        public void UploadRefusesAFileGoogleDescribesDifferently(string field, string value, string message)
        {
            using (var folder = new TestFolder())
            {
                // Each case spoils one field: size 1001 for a 1000-byte archive, checksum 0, or
                // another file ID. In each case the service must refuse the finished upload.
                var fake = new FakeGoogle(); fake.Remote[field] = value;
                var error = Assert.Throws<GoogleUserException>(() => Service(folder, fake).Upload(Archive(folder, 1000)));
                Assert.Contains(message, error.Message);
            }
        }

        [Theory]
        [InlineData("'scope':'openid https://www.googleapis.com/auth/drive.file'", "r0")]
        [InlineData("'refresh_token':'r1'", "r1")]
        public void AnExpiredTokenIsRefreshedAndSavedBeforeUploading(string extra, string refresh)
        {
            using (var folder = new TestFolder())
            {
                // With Access set to new, the stored old token gets 401, so the upload succeeds
                // only with the refreshed token. The first case's answer has no refresh_token, so
                // r0 must be kept; the second returns r1, which must replace it.
                var fake = new FakeGoogle { Access = "new", TokenBody = "{'access_token':'new','expires_in':3600,'token_type':'Bearer'," + extra + "}" };
                Service(folder, fake, true).Upload(Archive(folder, 1000));

                var token = new GoogleState(folder.Path).ReadToken(true);
                Assert.Equal(new[] { "desk.apps", "new", refresh, "shop@example.com", "folder-1" }, new[] { token.ClientId, token.AccessToken, token.RefreshToken, token.Account, token.FolderId });
                // expires_in 3600 must become an absolute UTC expiry about an hour from now,
                // checked within 59 to 61 minutes.
                Assert.InRange(DateTime.Parse(token.ExpiresUtc, null, DateTimeStyles.RoundtripKind), DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            }
        }

        [Theory]
        [InlineData("r0", "{'expires_in':60,'token_type':'Bearer'}", "incomplete sign-in")]
        [InlineData("r0", "{'access_token':'a b','expires_in':60,'token_type':'Bearer'}", "incomplete sign-in")]
        [InlineData("r0", "{'access_token':'a','expires_in':0,'token_type':'Bearer'}", "incomplete sign-in")]
        [InlineData("r0", "{'access_token':'a','expires_in':31536001,'token_type':'Bearer'}", "incomplete sign-in")]
        [InlineData("r0", "{'access_token':'a','expires_in':60,'token_type':'mac'}", "unsupported sign-in token")]
        [InlineData("r0", "{'access_token':'a','expires_in':60,'token_type':'Bearer','scope':'openid email'}", "access was not granted")]
        [InlineData("", "{'access_token':'a','expires_in':60,'token_type':'Bearer'}", "scheduled uploads")]
        public void RefreshAnswersMissingWhatUploadsNeedAreRefused(string storedRefresh, string body, string message)
        {
            using (var folder = new TestFolder())
            {
                // Each answer lacks something a later unattended upload needs. The cases are: no
                // access token, one containing a space, an expiry of zero or 31536001 seconds, a
                // non-Bearer type, a scope without Drive access, or no stored refresh token.
                var fake = new FakeGoogle { TokenBody = body };
                var error = Assert.Throws<GoogleUserException>(() => Service(folder, fake, true, storedRefresh).Upload(Archive(folder, 10)));
                Assert.Contains(message, error.Message);
            }
        }

        [Theory]
        [InlineData(400, "invalid_grant", true, "expired or was revoked")]
        [InlineData(401, "", true, "expired or was revoked")]
        [InlineData(400, "invalid_client", true, "rejected the Desktop app")]
        [InlineData(400, "unauthorized_client", true, "rejected the Desktop app")]
        [InlineData(400, "invalid_grant", false, "(HTTP 400)")]
        [InlineData(401, "", false, "could not authorize")]
        [InlineData(403, "storageQuotaExceeded", false, "Google Drive is full")]
        [InlineData(403, "accessNotConfigured", false, "Enable the Google Drive")]
        [InlineData(403, "serviceDisabled", false, "Enable the Google Drive")]
        [InlineData(403, "forbidden", false, "denied this request")]
        [InlineData(404, "", false, "could not find the backup folder")]
        [InlineData(503, "", false, "could not be reached")]
        public void FailureNamesTheCauseForEachStatusAndReason(int status, string reason, bool oauth, string message)
        {
            // OAuth errors carry the reason as a flat error string; Drive API errors put it in
            // error.errors[0].reason. An empty reason sends an empty body. The oauth flag changes
            // the meaning: 400 invalid_grant is an expired sign-in on the token endpoint, but
            // elsewhere only the status code is reported.
            string body = reason.Length == 0 ? "" : oauth ? "{'error':'" + reason + "'}" : "{'error':{'errors':[{'reason':'" + reason + "'}]}}";
            Assert.Contains(message, GoogleService.Failure(new GoogleResponse { Status = status, Body = body.Replace('\'', '"') }, oauth).Message);
        }

        [Theory]
        [InlineData("https://www.googleapis.com/upload?id=x", true, true)]
        [InlineData("https://oauth2.googleapis.com/token", false, true)]
        [InlineData("https://oauth2.googleapis.com/token", true, false)]
        [InlineData("https://oauth2.googleapis.com/revoke", false, false)]
        [InlineData("http://www.googleapis.com:443/x", true, false)]
        [InlineData("https://www.googleapis.com:8443/x", true, false)]
        [InlineData("https://user@www.googleapis.com/x", true, false)]
        [InlineData("https://www.googleapis.com/x#top", true, false)]
        [InlineData("https://www.googleapis.com.evil/x", false, false)]
        [InlineData("x", false, false)]
        public void ValidateEndpointAcceptsOnlyGoogleApiAddresses(string url, bool bearer, bool accepted)
        {
            // Record.Exception returns null when nothing is thrown. Accepted addresses use https
            // on the default port, with no user info or fragment and an exact host. The token
            // address passes only when no bearer token is sent, and the revoke address never
            // passes.
            var error = Record.Exception(() => GoogleService.ValidateEndpoint(url, bearer));
            if (accepted) Assert.Null(error); else Assert.IsType<GoogleUserException>(error);
        }

        [Theory]
        [InlineData("{'web':{'client_id':'desk.apps','client_secret':'secret'}}")]
        [InlineData("{'installed':{'client_id':'desk.apps'}}")]
        public void ImportClientRefusesAnythingButADesktopClient(string json)
        {
            using (var folder = new TestFolder())
            {
                // A web client and a Desktop client without a secret are both refused, and nothing
                // is saved.
                var error = Assert.Throws<GoogleUserException>(() => GoogleDrive.ImportClient(folder.Write("client.json", json.Replace('\'', '"')), folder.Path));
                Assert.Contains("not a Google Desktop app client", error.Message);
                Assert.Null(new GoogleState(folder.Path).ReadClient(false));
            }
        }

        [Fact]
        public void ConnectionStateFollowsTheImportedClientAndSavedToken()
        {
            using (var folder = new TestFolder())
            {
                string root = folder.Path; var state = new GoogleState(root);
                // Writes a token with the given client ID and refresh token, then asks
                // IsConnected. Only a token for the imported client with a non-empty refresh token
                // counts as connected.
                Func<string, string, bool> connected = (client, refresh) => { state.WriteToken(new GoogleToken { ClientId = client, RefreshToken = refresh, Account = "shop@example.com", FolderId = "folder-1" }); return GoogleDrive.IsConnected(root); };
                Assert.False(GoogleDrive.IsConnected(root));
                Assert.StartsWith("Google Drive is not set up yet.", GoogleDrive.GetConnectionSummary(root));

                GoogleDrive.ImportClient(folder.Write("client.json", "{\"installed\":{\"client_id\":\"desk.apps\",\"client_secret\":\"secret\"}}"), root);
                Assert.Equal("secret", state.ReadClient(true).ClientSecret);
                Assert.False(GoogleDrive.IsConnected(root));
                Assert.StartsWith("Google setup is imported.", GoogleDrive.GetConnectionSummary(root));

                Assert.False(connected("other.apps", "r0"));
                Assert.False(connected("desk.apps", ""));
                Assert.True(connected("desk.apps", "r0"));
                Assert.Equal("Connected to Google Drive as shop@example.com. Backups go to the folder FenroVik Pennylane Backups.", GoogleDrive.GetConnectionSummary(root));
            }
        }
    }
}
