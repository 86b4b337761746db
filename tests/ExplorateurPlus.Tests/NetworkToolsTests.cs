/*
 * Tests the MAC vendor lookup, the saving of network locations, the ping runner against loopback,
 * and the internet speed runner against a local HTTP server. SpeedServer stands in for the speed
 * test's remote end: it listens on a free loopback port and answers download requests with the
 * byte count asked and upload requests with a status code. Its faulty mode halves each download
 * and answers uploads with 500, so the second speed test can check the failure details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ExplorateurPlus;
using Xunit;

public class NetworkToolsTests
{
    /// <summary>Answers the speed test's download and upload requests on loopback only.</summary>
    sealed class SpeedServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        internal readonly string Root;
        readonly bool faulty;

        internal SpeedServer(bool faulty)
        {
            this.faulty = faulty;
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // that HttpListener can take the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContext throws, and returning here ends the
                // background thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                try
                {
                    var response = context.Response;
                    if (context.Request.Url.AbsolutePath == "/__up")
                    {
                        // The upload body is read to the end before the status is set, so the
                        // client's whole send completes.
                        context.Request.InputStream.CopyTo(System.IO.Stream.Null);
                        response.StatusCode = faulty ? 500 : 200;
                        response.ContentLength64 = 0;
                    }
                    else
                    {
                        // A request without a numeric "bytes" query throws here; the empty catch
                        // below drops only that request and keeps the loop serving.
                        int bytes = int.Parse(context.Request.QueryString["bytes"]);
                        // The faulty server sends half of what was asked.
                        if (faulty) bytes /= 2;
                        response.ContentLength64 = bytes;
                        response.OutputStream.Write(new byte[bytes], 0, bytes);
                    }
                    response.Close();
                }
                catch (Exception) { }
            }
        }

        internal InternetSpeedRunner Runner(Func<Action<PingLine>, CancellationToken, Task> ping)
        {
            // With these arguments the passing test expects 2 × (16384 + 65536) = 163840 bytes
            // each way.
            return new InternetSpeedRunner(new Uri(Root + "/__down"), new Uri(Root + "/__up"), 2, 8000, new[] { 16384, 65536 }, new[] { 16384, 65536 }, ping);
        }

        public void Dispose() { listener.Close(); }
    }

    [Fact]
    public void MacVendorComesFromTheShippedTable()
    {
        Assert.Equal("Apple, Inc.", MacVendors.Lookup("3C:07:54:12:34:56"));
    }

    [Fact]
    public void MacLookupIgnoresSeparatorsAndCaseAndKnowsPrivateShortAndUnknownAddresses()
    {
        Assert.Equal("Apple, Inc.", MacVendors.Lookup("3c-07-54"));
        // Dots and dashes are ignored too: this compact form gives the same first three octets,
        // 3C0754, as the colon form.
        Assert.Equal("Apple, Inc.", MacVendors.Lookup("3c07.54ab.cdef"));
        // Only five hex digits are given, one short of a full vendor prefix, so no vendor is
        // found.
        Assert.Equal("", MacVendors.Lookup("3C:07:5"));
        Assert.Equal("", MacVendors.Lookup(null));
        Assert.Equal("", MacVendors.Lookup("FC:FF:FF:00:00:01"));
        // The locally administered bit marks an address that the device made up.
        Assert.Contains(MacVendors.Lookup("3E:07:54:12:34:56"), new[] { "Adresse privée", "Private address" });
    }

    [Fact]
    public void ANetworkDeviceTypedWithForwardSlashesIsSavedUnderItsBackslashPath()
    {
        var preferences = new Preferences();
        preferences.SaveNetworkLocation(NetworkLocation.Create("//NAS-BUREAU", "Bureau"));
        Assert.Equal(@"\\NAS-BUREAU", preferences.NetworkLocations.Single().Path);
        // Forward slashes are turned into backslashes for deeper paths too, not only for a bare
        // device name.
        Assert.Equal(NetworkLocation.Create(@"\\NAS-BUREAU\Documents", "").Path, NetworkLocation.Create("//NAS-BUREAU/Documents", "").Path);
    }

    [Fact]
    public async Task PingOfThisMachineGivesFourAnsweredLines()
    {
        var lines = new List<PingLine>();
        await PingRunner.RunAsync("127.0.0.1", lines.Add, CancellationToken.None);
        Assert.Equal(new[] { 1, 2, 3, 4 }, lines.Select(l => l.Attempt));
        Assert.All(lines, l => { Assert.True(l.Success); Assert.Equal("127.0.0.1", l.Address); });
        // Text that is not a host name makes RunAsync throw instead of reporting failed lines.
        await Assert.ThrowsAsync<ArgumentException>(() => PingRunner.RunAsync("pas un hôte", lines.Add, CancellationToken.None));
    }

    [Fact]
    public async Task SpeedTestAgainstThisMachineMeasuresPingLatencyAndBothDirections()
    {
        using (var server = new SpeedServer(false))
        {
            var result = await server.Runner((report, token) => PingRunner.RunAsync("127.0.0.1", report, token)).RunAsync(null, CancellationToken.None);
            Assert.Equal(4, result.PingsReceived);
            Assert.NotNull(result.PingMs);
            Assert.NotNull(result.HttpsMs);
            Assert.True(result.DownloadMbps > 0);
            Assert.True(result.UploadMbps > 0);
            Assert.Equal(2 * (16384 + 65536), result.DownloadBytes);
            Assert.Equal(2 * (16384 + 65536), result.UploadBytes);
            Assert.False(result.TimedOut);
            Assert.NotNull(result.CompletedAtUtc);
        }
    }

    [Fact]
    public async Task SpeedTestReportsAShortDownloadARefusedUploadAndNoPingWithoutAFigure()
    {
        Assert.Throws<ArgumentException>(() => new InternetSpeedRunner(new Uri("http://speed.invalid/__down"), new Uri("http://speed.invalid/__up"), 1, 1000, new[] { 1 }, new[] { 1 }));
        using (var server = new SpeedServer(true))
        {
            // The ping delegate throws at once, so no ping is counted as sent and no latency is
            // given.
            var result = await server.Runner((report, token) => { throw new System.Net.NetworkInformation.PingException("refusé"); }).RunAsync(null, CancellationToken.None);
            Assert.Equal(0, result.PingsSent);
            Assert.Null(result.PingMs);
            Assert.Null(result.DownloadMbps);
            Assert.Null(result.UploadMbps);
            Assert.Contains("Réception : Téléchargement incomplet.", result.Details);
            // The faulty server's 500 answer to the upload appears in the upload line of the
            // details.
            Assert.Contains(result.Details, d => d.StartsWith("Envoi : ") && d.Contains("500"));
            Assert.NotNull(result.CompletedAtUtc);
        }
    }
}
