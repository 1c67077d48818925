/*
 * Runs a backup upload end to end against GoogleEndpointStub, a local HTTP server on a loopback
 * port. The program is pointed at it through FENROVIK_GOOGLE_ENDPOINT. The test imports a client,
 * performs the browser side of the sign-in by hand and saves the resulting token. It then makes a
 * local backup with Google enabled, calls RetryPending, and checks that the stub holds the archive
 * byte for byte. BackupTasks.Root and the endpoint variable are process-wide, so their earlier
 * values are saved first and restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GoogleStub;
using Xunit;

namespace FenroVik.Tests
{
    public class RetryPendingTests
    {
        [Fact]
        public void RetryPendingUploadsAWaitingBackupThroughTheGoogleStandIn()
        {
            // Binding port 0 lets the system choose a free port. The listener is stopped at once
            // so the stub can bind that port number.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string root = BackupTasks.Root, endpoint = Environment.GetEnvironmentVariable("FENROVIK_GOOGLE_ENDPOINT");
            using (var folder = new TestFolder())
            using (var stub = new GoogleEndpointStub(port, "fenrovik-test.apps", "test-secret"))
            {
                stub.Start();
                try
                {
                    Environment.SetEnvironmentVariable("FENROVIK_GOOGLE_ENDPOINT", "http://127.0.0.1:" + port);
                    BackupTasks.Root = folder.Combine("state");
                    GoogleDrive.ImportClient(folder.Write("client.json", "{\"installed\":{\"client_id\":\"fenrovik-test.apps\",\"client_secret\":\"test-secret\"}}"), BackupTasks.Root);

                    // The browser's part of the sign-in: the stand-in's consent page answers with a
                    // code for the loopback address, which is exchanged with the PKCE verifier.
                    var http = new GoogleHttpTransport();
                    string verifier = GoogleService.RandomText(), redirect = "http://127.0.0.1:9/";
                    // The challenge is derived from the verifier with S256. The stub answers this
                    // consent request with a 302 redirect to the loopback address carrying the
                    // code and the state.
                    var consent = http.Send(new GoogleRequest { Method = "GET", Url = "http://127.0.0.1:" + port + "/o/oauth2/v2/auth?client_id=fenrovik-test.apps&redirect_uri=" + Uri.EscapeDataString(redirect) + "&response_type=code&scope=" + Uri.EscapeDataString(GoogleService.Scope) + "&state=s1&code_challenge=" + GoogleService.Challenge(verifier) + "&code_challenge_method=S256" });
                    Assert.Equal(302, consent.Status);
                    // Location is the redirect address, a question mark and the query. Skipping
                    // redirect.Length + 1 characters drops both before the pairs are split and
                    // unescaped.
                    var answer = consent.Header("Location").Substring(redirect.Length + 1).Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                    Assert.Equal("s1", answer["state"]);
                    var exchange = http.Send(new GoogleRequest { Method = "POST", Url = "https://oauth2.googleapis.com/token", ContentType = "application/x-www-form-urlencoded", Body = Encoding.UTF8.GetBytes("client_id=fenrovik-test.apps&client_secret=test-secret&grant_type=authorization_code&code=" + Uri.EscapeDataString(answer["code"]) + "&code_verifier=" + verifier + "&redirect_uri=" + Uri.EscapeDataString(redirect)) });
                    Assert.Equal(200, exchange.Status);
                    var token = GoogleJson.Read(exchange.Body);
                    // expires_in seconds are turned into an absolute UTC time, the form the saved
                    // token keeps.
                    new GoogleState(BackupTasks.Root).WriteToken(new GoogleToken { ClientId = "fenrovik-test.apps", AccessToken = GoogleJson.Text(token, "access_token"), RefreshToken = GoogleJson.Text(token, "refresh_token"), ExpiresUtc = DateTime.UtcNow.AddSeconds(long.Parse(GoogleJson.Text(token, "expires_in"))).ToString("o"), Account = "", FolderId = "" });

                    folder.Write("PLM/Data/sales.dat", new string('x', 5000) + "end of day");
                    var plan = new BackupPlan { Sources = new List<string> { folder.Combine("PLM") }, Destination = folder.Combine("Backups"), ClientName = "Corner Shop", GoogleEnabled = true };
                    // Local complete leaves the backup waiting for its Google upload, which
                    // RetryPending is expected to pick up.
                    var local = BackupEngine.Run(plan, BackupTasks.Root, null);
                    Assert.Equal("Local complete", local.Status);

                    string message = BackupTasks.RetryPending(null);

                    Assert.StartsWith("1 Google upload(s) completed; 0 pending.", message);
                    var uploaded = BackupEngine.History(BackupTasks.Root).Single(r => r.Id == local.Id);
                    Assert.Equal("Completed", uploaded.Status);
                    // The stub's stored bytes for the returned file ID must equal the local
                    // archive exactly.
                    Assert.Equal(File.ReadAllBytes(local.ArchivePath), stub.Content(uploaded.GoogleFileId));
                }
                finally
                {
                    BackupTasks.Root = root;
                    Environment.SetEnvironmentVariable("FENROVIK_GOOGLE_ENDPOINT", endpoint);
                }
            }
        }
    }
}
