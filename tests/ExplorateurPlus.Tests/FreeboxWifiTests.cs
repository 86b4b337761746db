/*
 * Tests the client's pairing and Wi-Fi station listing against an in-process HTTP server on
 * loopback that answers the box's login and Wi-Fi endpoints. Pairing asks for an app token, polls
 * its track id until the verdict is no longer pending, and keeps the token in a file for each
 * test. A session is then opened by sending an HMAC-SHA1 of the challenge keyed with that token,
 * and every Wi-Fi request must carry the session token header. Fields on the server let a test
 * change the verdict, revoke the token or change the box uid partway through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public class FreeboxWifiTests
{
    /// <summary>A plain stand-in for the box's HTTP API, answering on loopback only.</summary>
    sealed class BoxStandIn : IDisposable
    {
        /// <summary>
        /// Polls counts status requests, since the first one answers pending. Revoked makes every
        /// session login fail. Uid is what the stored pairing is tied to.
        /// </summary>
        readonly HttpListener listener = new HttpListener();
        readonly Thread thread;
        internal readonly string Root;
        internal string Uid = "box-1", Verdict = "granted", AppToken = "app-token";
        internal int Polls;
        internal bool Revoked;
        const string Challenge = "challenge-42", SessionToken = "session-7";

        /// <summary>
        /// Binding a TcpListener to port 0 picks a free port, which is then released for
        /// HttpListener to use.
        /// </summary>
        internal BoxStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            // A background thread, so a server left running does not keep the test process alive.
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath;
                int status = 200;
                // The X-Fbx-App-Auth header is passed as the session to check.
                string answer = Answer(context.Request.HttpMethod, path, body, context.Request.Headers["X-Fbx-App-Auth"], ref status);
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Wraps a result in the success envelope that every successful answer uses.
        /// </summary>
        static string Ok(string result) { return "{\"success\":true,\"result\":" + result + "}"; }

        string Answer(string method, string path, string body, string session, ref int status)
        {
            // The uid reported here lets the client tell whether a stored token was issued by this
            // box.
            if (path == "/api_version") return "{\"uid\":\"" + Uid + "\",\"api_version\":\"8.2\",\"api_base_url\":\"/api/\",\"device_name\":\"Freebox Server\"}";
            // Authorization needs app_id and device_name in the body and returns track 7, which
            // the status polls use.
            if (method == "POST" && path == "/api/v8/login/authorize/" && body.Contains("\"app_id\"") && body.Contains("\"device_name\""))
                return Ok("{\"app_token\":\"" + AppToken + "\",\"track_id\":7}");
            // The first poll always answers pending and later polls answer Verdict, so a granted
            // pairing takes exactly two polls.
            if (path == "/api/v8/login/authorize/7") return Ok("{\"status\":\"" + (Polls++ == 0 ? "pending" : Verdict) + "\",\"challenge\":\"" + Challenge + "\"}");
            if (path == "/api/v8/login/") return Ok("{\"logged_in\":false,\"challenge\":\"" + Challenge + "\"}");
            if (method == "POST" && path == "/api/v8/login/session/")
            {
                string expected;
                // The expected password is the lowercase hex HMAC-SHA1 of the challenge keyed with
                // the app token. Anything else, or a revoked token, gets 403 invalid_token.
                using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(AppToken)))
                    expected = string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(Challenge)).Select(b => b.ToString("x2")));
                if (!Revoked && body.Contains("\"password\":\"" + expected + "\"")) return Ok("{\"session_token\":\"" + SessionToken + "\"}");
                status = 403;
                return "{\"success\":false,\"error_code\":\"invalid_token\",\"msg\":\"Invalid token\"}";
            }
            // Every path past login needs the session token, or the answer is 403 auth_required.
            if (session != SessionToken) { status = 403; return "{\"success\":false,\"error_code\":\"auth_required\",\"msg\":\"Auth required\"}"; }
            if (path == "/api/v8/wifi/ap/") return Ok("[{\"id\":0,\"name\":\"2.4G\"},{\"id\":1,\"name\":\"5G\"}]");
            // One authorized station with a primary name and active IPv6 and IPv4 addresses, one
            // station not authorized, and one still associating.
            if (path == "/api/v8/wifi/ap/0/stations/")
                return Ok("[" +
                    "{\"mac\":\"AA:BB:CC:00:00:01\",\"hostname\":\"android-1\",\"state\":\"authenticated\",\"flags\":{\"authorized\":true},\"host\":{\"primary_name\":\"Pixel de Léa\",\"l3connectivities\":[{\"addr\":\"2001:db8::1\",\"af\":\"ipv6\",\"active\":true},{\"addr\":\"192.0.2.20\",\"af\":\"ipv4\",\"active\":true}]}}," +
                    "{\"mac\":\"AA:BB:CC:00:00:02\",\"hostname\":\"intrus\",\"state\":\"authenticated\",\"flags\":{\"authorized\":false}}," +
                    "{\"mac\":\"AA:BB:CC:00:00:03\",\"hostname\":\"en-cours\",\"state\":\"associating\"}]");
            // The first MAC appears again, one station has only an inactive IPv4 and an active
            // IPv6, and one has neither a hostname nor a host.
            if (path == "/api/v8/wifi/ap/1/stations/")
                return Ok("[" +
                    "{\"mac\":\"AA:BB:CC:00:00:01\",\"hostname\":\"android-1\",\"state\":\"associated\"}," +
                    "{\"mac\":\"AA:BB:CC:00:00:04\",\"hostname\":\"portable\",\"state\":\"associated\",\"host\":{\"l3connectivities\":[{\"addr\":\"192.0.2.30\",\"af\":\"ipv4\",\"active\":false},{\"addr\":\"2001:db8::4\",\"af\":\"ipv6\",\"active\":true}]}}," +
                    "{\"mac\":\"AA:BB:CC:00:00:05\",\"state\":\"authenticated\"}]");
            status = 404;
            return "{\"success\":false,\"error_code\":\"invalid_request\",\"msg\":\"Not found\"}";
        }

        /// <summary>
        /// Closing the listener also stops the serving thread.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// A new folder name on each call, so no test sees another test's token.
    /// </summary>
    static string TokenFile() { return Path.Combine(Path.GetTempPath(), "freebox-" + Guid.NewGuid().ToString("N"), "freebox.xml"); }

    [Fact]
    public void PairingThenReadingListsTheAuthorizedDevicesOncePerMac()
    {
        using (var box = new BoxStandIn())
        {
            var file = TokenFile();
            var client = new FreeboxWifi(box.Root, file);
            Assert.False(client.Associated);
            var messages = new List<string>();
            // Pairing polls twice (pending, then granted) and reports progress along the way.
            client.Associate(new Progress(messages), CancellationToken.None);
            Assert.True(client.Associated);
            Assert.Equal(2, box.Polls);
            Assert.NotEmpty(messages);
            // The stored token is sealed, not written in clear.
            Assert.DoesNotContain(box.AppToken, File.ReadAllText(file));

            // A new client on the same file shows that the pairing persists.
            var found = new FreeboxWifi(box.Root, file).Stations(CancellationToken.None);
            // The unauthorized and associating stations are left out, the repeated MAC is listed
            // once, and the name falls back from primary name to hostname to MAC.
            Assert.Equal(new[] { "Pixel de Léa", "portable", "AA:BB:CC:00:00:05" }, found.Select(s => s.Name).ToArray());
            // An active IPv4 is preferred even when listed second; otherwise an active IPv6 is
            // used, and a station with no address gets null.
            Assert.Equal(new[] { "192.0.2.20", "2001:db8::4", null }, found.Select(s => s.Address).ToArray());
            Assert.Equal("AA:BB:CC:00:00:01", found[0].Mac);
        }
    }

    [Fact]
    public void RefusedExpiredOrRevokedPairingAsksForANewOne()
    {
        using (var box = new BoxStandIn())
        {
            var file = TokenFile();
            var client = new FreeboxWifi(box.Root, file);
            // With no stored token, listing asks for pairing.
            var missing = Assert.Throws<FreeboxException>(() => client.Stations(CancellationToken.None));
            Assert.True(missing.NeedsAssociation);

            box.Verdict = "denied";
            // A denied verdict after pending fails the pairing and leaves the client unpaired.
            Assert.True(Assert.Throws<FreeboxException>(() => client.Associate(null, CancellationToken.None)).NeedsAssociation);
            Assert.False(client.Associated);

            box.Verdict = "granted";
            // Resetting the poll count makes the next pairing see pending again, then granted.
            box.Polls = 0;
            client.Associate(null, CancellationToken.None);
            box.Revoked = true;
            // A revoked token makes session login fail with 403, which asks for a new pairing.
            Assert.True(Assert.Throws<FreeboxException>(() => client.Stations(CancellationToken.None)).NeedsAssociation);

            // The token belongs to the box that issued it.
            box.Revoked = false;
            // A different uid makes the stored token unusable even though the box still accepts
            // it.
            box.Uid = "box-2";
            Assert.True(Assert.Throws<FreeboxException>(() => client.Stations(CancellationToken.None)).NeedsAssociation);
        }
    }

    sealed class Progress : IProgress<string>
    {
        readonly List<string> messages;
        internal Progress(List<string> messages) { this.messages = messages; }
        /// <summary>
        /// The lock guards the list in case progress is reported from another thread.
        /// </summary>
        public void Report(string value) { lock (messages) messages.Add(value); }
    }
}
