/*
 * Measures connection quality against the speed endpoints in four steps: a ping through an
 * injected delegate, HTTPS latency from zero-byte downloads, then download throughput and upload
 * throughput. Every transfer goes through TransferAsync, and parallel workers add their byte
 * counts to a shared counter with Interlocked. Throughput is measured in one of two modes: stepped
 * rounds of growing sizes, or, when sampling settings exist, a sustained timed window with
 * adaptive chunks. A loop polls every 180 ms and publishes result snapshots. A cancelled caller
 * token is propagated, while internal timeouts are written into the result as details or TimedOut.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>
    /// Configuration is fixed after construction; only the constructors assign sampling, which
    /// chooses the measuring mode.
    /// </summary>
    public sealed class InternetSpeedRunner
    {
        public const string Service = "Cloudflare";
        public const string PingHost = "1.1.1.1";
        public static readonly Uri DownloadEndpoint = new Uri("https://speed.cloudflare.com/__down");
        public static readonly Uri UploadEndpoint = new Uri("https://speed.cloudflare.com/__up");
        /// <summary>
        /// Download round sizes ascend 16 KiB, 256 KiB, 2 MiB, 8 MiB; stepped mode stops at the
        /// first round lasting at least 1.2 s.
        /// </summary>
        private static readonly int[] DownSizes = { 16 * 1024, 256 * 1024, 2048 * 1024, 8192 * 1024 };
        /// <summary>
        /// Upload round sizes: 16 KiB, 128 KiB, 1 MiB, 3 MiB.
        /// </summary>
        private static readonly int[] UpSizes = { 16 * 1024, 128 * 1024, 1024 * 1024, 3 * 1024 * 1024 };
        private readonly Uri download, upload; private readonly int parallel, requestTimeoutMs; private readonly int[] downSizes, upSizes; private readonly Func<Action<PingLine>, System.Threading.CancellationToken, Task> checkPing;
        /// <summary>
        /// Null selects stepped measuring (MeasureAsync); non-null selects MeasureSustainedAsync.
        /// </summary>
        private SustainedSpeedSettings sampling;
        /// <summary>
        /// Defaults to 4 workers and an 8000 ms timeout per request or round.
        /// </summary>
        public InternetSpeedRunner() : this(DownloadEndpoint, UploadEndpoint, 4, 8000, DownSizes, UpSizes) { }
        public InternetSpeedRunner(bool thorough) : this() { if (thorough) sampling = new SustainedSpeedSettings(); }
        internal InternetSpeedRunner(Uri down, Uri up, int workers, int timeoutMs, int[] downloads, int[] uploads, Func<Action<PingLine>, System.Threading.CancellationToken, Task> ping = null)
        {
            // A null endpoint fails, and plain HTTP is accepted only for loopback hosts.
            if (!Allowed(down) || !Allowed(up)) throw new ArgumentException("HTTPS endpoints are required.");
            // Workers are clamped to 1..4 (0 becomes 1, 10 becomes 4). Without an injected ping,
            // PingRunner targets 1.1.1.1.
            download = down; upload = up; parallel = Math.Max(1, Math.Min(4, workers)); requestTimeoutMs = timeoutMs; downSizes = downloads; upSizes = uploads; checkPing = ping ?? ((report, token) => PingRunner.RunAsync(PingHost, report, token));
        }
        private static bool Allowed(Uri endpoint) { return endpoint != null && (endpoint.Scheme == "https" || (endpoint.Scheme == "http" && endpoint.IsLoopback)); }

        public static double? Mbps(long bytes, double seconds)
        {
            // Returns null for non-positive bytes or for seconds that are not a finite positive
            // number. Example: 10,000,000 bytes in 2 s gives 80,000,000 bits / 2 / 1e6 = 40 Mbps.
            if (bytes <= 0L || !(seconds > 0d) || double.IsNaN(seconds) || double.IsInfinity(seconds)) return null;
            return (((double)bytes) * 8d) / seconds / 1000000d;
        }

        private HttpWebRequest Request(Uri endpoint, string method)
        {
            var request = (HttpWebRequest)(WebRequest.Create(endpoint));
            request.Method = method;
            // No redirects, decompression or caching, so the counted body bytes match exactly what
            // was requested.
            request.AllowAutoRedirect = false;
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.None;
            // Unbuffered writes require the ContentLength set in TransferAsync, and they stream
            // the upload instead of holding it in memory.
            request.AllowWriteStreamBuffering = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "Browser++/" + ApplicationVersion.Current;
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            // The ServicePoint is shared per host, so allowing `parallel` connections lets every
            // worker run at once.
            request.ServicePoint.ConnectionLimit = parallel;
            // Disabling Expect: 100-continue sends the body without first waiting for the server's
            // interim reply.
            request.ServicePoint.Expect100Continue = false;
            if (endpoint.IsLoopback) request.Proxy = null;
            return request;
        }

        /// <summary>
        /// On success returns the requested byte count, not the count read. progress receives each
        /// written chunk when uploading and each read chunk when downloading.
        /// </summary>
        internal async Task<long> TransferAsync(bool sending, int bytes, byte[] payload, Action<int> progress, System.Threading.CancellationToken token)
        {
            // Adds bytes= and a random r= value so each download URL is distinct, using "?" or "&"
            // depending on an existing query, e.g. __down?bytes=262144&r=<guid>.
            var url = sending ? upload : new Uri(download + (download.Query.Length == 0 ? "?" : "&") + "bytes=" + bytes + "&r=" + Guid.NewGuid().ToString("N"));
            var request = Request(url, sending ? "POST" : "GET");
            // GetResponseAsync takes no token, so registering Abort is what makes cancellation
            // interrupt pending request I/O.
            using (token.Register(request.Abort))
            {
                try
                {
                    if (sending)
                    {
                        request.ContentType = "application/octet-stream";
                        request.ContentLength = bytes;
                        using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            // Repeats the 64 KiB payload until the requested size is written; 1
                            // MiB takes 16 writes, and 16 KiB takes one partial write.
                            for (var done = 0; done < bytes;)
                            {
                                token.ThrowIfCancellationRequested();
                                var count = Math.Min(payload.Length, bytes - done);
                                await stream.WriteAsync(payload, 0, count, token).ConfigureAwait(false);
                                done += count; if (progress != null) progress(count);
                            }
                            await stream.FlushAsync(token).ConfigureAwait(false);
                        }
                    }
                    var resultAsync = request.GetResponseAsync().ConfigureAwait(false);
                    var response = (HttpWebResponse)(await resultAsync);
                    using (response)
                    {
                        token.ThrowIfCancellationRequested();
                        // Any status outside 200–299 that reaches here becomes an IOException, so
                        // the caller's network-error handling applies.
                        if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new IOException("HTTP " + (int)response.StatusCode);
                        using (var responseStream = response.GetResponseStream())
                        {
                            var total = 0L;
                            var block = new byte[32 * 1024];
                            for (int count; (count = await responseStream.ReadAsync(block, 0, block.Length, token).ConfigureAwait(false)) > 0;)
                            {
                                total += count;
                                if (!sending && progress != null) progress(count);
                                // Upload responses may be at most 64 KiB, and a download may not
                                // exceed the size it asked for.
                                if (total > (sending ? 65536 : bytes)) throw new IOException("Réponse du service trop volumineuse.");
                            }
                            // A short download fails; an upload succeeds whatever its small
                            // response body holds.
                            if (!sending && total != bytes) throw new IOException("Téléchargement incomplet.");
                            return bytes;
                        }
                    }
                }
                catch (WebException ex)
                {
                    // Closes the error response to release its connection. If the token was
                    // cancelled, including by an internal timeout, an OperationCanceledException
                    // replaces the abort-induced error; otherwise the original is rethrown.
                    if (ex != null && ex.Response != null) ex.Response.Close();
                    token.ThrowIfCancellationRequested();
                    throw;
                }
                catch (IOException)
                {
                    token.ThrowIfCancellationRequested();
                    throw;
                }
                catch (ObjectDisposedException)
                {
                    token.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }

        private static void Publish(IProgress<InternetSpeedProgress> progress, string phase, InternetSpeedResult result, long bytes = 0L)
        {
            // Does nothing when progress is null; each report carries result.Snapshot() rather
            // than the live object.
            if (progress != null) progress.Report(new InternetSpeedProgress { Phase = phase, Result = result.Snapshot(), BytesInPhase = bytes });
        }
        private static void Observe(Task task)
        {
            // The continuation reads Exception only for a faulted task, so a fault in a task
            // abandoned after an early exit is still observed.
            task.ContinueWith(t => { var _ = t.Exception; }, System.Threading.CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Each round runs `parallel` transfers of the same size and replaces the previous speed
        /// with summed bytes over the round's wall time. Example: 4 × 2 MiB = 8,388,608 bytes in
        /// 1.5 s gives 44.7 Mbps and ends the loop. The whole direction is capped at 20 s.
        /// </summary>
        private async Task MeasureAsync(bool sending, InternetSpeedResult result, byte[] payload, IProgress<InternetSpeedProgress> progress, System.Threading.CancellationToken token)
        {
            var label = sending ? "Envoi" : "Réception";
            using (var wave = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                wave.CancelAfter(20000);
                foreach (var size in sending ? upSizes : downSizes)
                {
                    // Checks only the caller token here; the 20 s cap surfaces through limitedWave
                    // inside the round.
                    token.ThrowIfCancellationRequested();
                    long transferred = 0;
                    using (var limitedWave = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(wave.Token))
                    {
                        limitedWave.CancelAfter(requestTimeoutMs);
                        var clock = Stopwatch.StartNew();
                        var transfers = Enumerable.Range(0, parallel).Select(index => TransferAsync(sending, size, payload, count => Interlocked.Add(ref transferred, count), limitedWave.Token)).ToArray();
                        var all = Task.WhenAll(transfers);
                        Observe(all);
                        try
                        {
                            // Publishes the live byte count every 180 ms, or sooner when all
                            // transfers finish.
                            while (!all.IsCompleted)
                            {
                                // Leaves the loop as soon as the round or wave deadline passes,
                                // even if the transfers have not yet observed the abort.
                                limitedWave.Token.ThrowIfCancellationRequested();
                                Publish(progress, label, result, Interlocked.Read(ref transferred));
                                await Task.WhenAny(all, Task.Delay(180)).ConfigureAwait(false);
                            }
                            var results = await all.ConfigureAwait(false);
                            var bytes = results.Sum(); clock.Stop();
                            var speed = Mbps(bytes, clock.Elapsed.TotalSeconds);
                            if (sending) result.UploadMbps = speed; else result.DownloadMbps = speed;
                            Publish(progress, label, result, transferred);
                            if (clock.ElapsedMilliseconds >= 1200) break;
                        }
                        catch (OperationCanceledException)
                        {
                            // A caller cancel propagates. An internal timeout keeps the last
                            // round's speed and records a detail.
                            token.ThrowIfCancellationRequested();
                            result.Details.Add(label + " : délai de mesure dépassé.");
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Only network and I/O failures end the direction quietly; any other
                            // exception propagates.
                            if (!(ex is WebException) && !(ex is IOException)) throw;
                            result.Details.Add(label + " : " + ex.Message);
                            break;
                        }
                        finally { if (sending) result.UploadBytes += Interlocked.Read(ref transferred); else result.DownloadBytes += Interlocked.Read(ref transferred); }
                    }
                }
            }
        }

        /// <summary>
        /// Caps the whole run at 60 s. An internal timeout sets TimedOut and still returns the
        /// partial result; a caller cancel throws instead.
        /// </summary>
        public async Task<InternetSpeedResult> RunAsync(IProgress<InternetSpeedProgress> progress, System.Threading.CancellationToken token)
        {
            var result = new InternetSpeedResult { Thorough = sampling != null };
            // The random payload is filled once and reused by every upload write.
            var payload = new byte[65536]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(payload);
            using (var wave = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                wave.CancelAfter(60000);
                try
                {
                    Publish(progress, "Ping", result);
                    var pings = new List<long>();
                    try
                    {
                        // Each line increments the counters. A success also updates the running
                        // average, e.g. 12, 14 and 16 ms give 14 ms.
                        await checkPing(line => { result.PingsSent++; if (line.Success) { result.PingsReceived++; pings.Add(line.Milliseconds); result.PingMs = pings.Average(); } result.Details.Add(line.ToString()); Publish(progress, "Ping", result); }, wave.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        wave.Token.ThrowIfCancellationRequested();
                        // Only these ping failures are tolerated and recorded; any other exception
                        // ends the run.
                        if (!(ex is System.Net.NetworkInformation.PingException || ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is System.Net.Sockets.SocketException)) throw;
                        result.Details.Add(L10n.T("Ping indisponible : ") + ex.Message);
                    }
                    var latencies = new List<double>();
                    // Four sequential zero-byte downloads, each capped at 3 s, measure HTTPS round
                    // trips; the first failure stops the series.
                    for (var index = 0; index < 4; index++)
                    {
                        using (var limitedWave = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(wave.Token))
                        {
                            limitedWave.CancelAfter(3000);
                            var clock = Stopwatch.StartNew();
                            try { await TransferAsync(false, 0, payload, null, limitedWave.Token).ConfigureAwait(false); latencies.Add(clock.Elapsed.TotalMilliseconds); }
                            catch (Exception ex)
                            {
                                wave.Token.ThrowIfCancellationRequested();
                                if (!(ex is WebException) && !(ex is IOException) && !(ex is OperationCanceledException)) throw;
                                result.Details.Add("Latence HTTPS : " + ex.Message);
                                break;
                            }
                        }
                    }
                    // Median of the sorted values: with four it averages indices 1 and 2 (30, 35,
                    // 40, 90 gives 37.5); with three, both indices are 1.
                    if (latencies.Count > 0) { var n = latencies.OrderBy(v => v).ToArray(); result.HttpsMs = (n[(n.Length - 1) / 2] + n[n.Length / 2]) / 2d; }
                    if (sampling == null)
                    {
                        await MeasureAsync(false, result, payload, progress, wave.Token).ConfigureAwait(false);
                        await MeasureAsync(true, result, payload, progress, wave.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        await MeasureSustainedAsync(false, result, payload, progress, wave.Token).ConfigureAwait(false);
                        await MeasureSustainedAsync(true, result, payload, progress, wave.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Same split as in MeasureAsync: a caller cancel throws, and the 60 s cap
                    // marks the result as timed out.
                    token.ThrowIfCancellationRequested();
                    result.TimedOut = true;
                }
            }
            // The result is stamped and published even after a timeout.
            result.CompletedAtUtc = DateTime.UtcNow;
            Publish(progress, "Terminé", result);
            return result;
        }

        /// <summary>
        /// Uses the default size tables; settings becomes sampling, and a null value leaves stepped
        /// mode.
        /// </summary>
        internal InternetSpeedRunner(Uri down, Uri up, int workers, int timeoutMs, SustainedSpeedSettings settings, Func<Action<PingLine>, System.Threading.CancellationToken, Task> ping) : this(down, up, workers, timeoutMs, DownSizes, UpSizes, ping) { sampling = settings; }
        /// <summary>
        /// Workers reserve chunks from a shared byte budget and loop until warm-up plus sample time
        /// has elapsed or the budget runs out. Only bytes moved inside the [warmup, end) window by
        /// requests that completed count toward speed, and chunk sizes adapt after each request.
        /// </summary>
        internal async Task MeasureSustainedAsync(bool sending, InternetSpeedResult result, byte[] payload, IProgress<InternetSpeedProgress> progress, System.Threading.CancellationToken token)
        {
            var label = sending ? "Envoi" : "Réception";
            var settings = sampling;
            var clock = Stopwatch.StartNew(); var end = settings.WarmupSeconds + settings.SampleSeconds;
            long reserved = 0L, transferred = 0L, confirmedWindowBytes = 0L; int confirmed = 0;
            var reserveGate = new object(); var errors = new ConcurrentQueue<string>();
            Func<Task> worker = async () =>
            {
                // Downloads are further capped by MaximumDownloadBytes.
                var maximum = sending ? settings.MaximumBytes : Math.Min(settings.MaximumBytes, settings.MaximumDownloadBytes);
                var chunk = Math.Min(settings.InitialBytes, maximum);
                while (clock.Elapsed.TotalSeconds < end)
                {
                    token.ThrowIfCancellationRequested(); int size; bool lockTaken = false;
                    // Reserving under the lock keeps the total within BytesPerDirection across
                    // workers. Example: with a 10 MiB budget and 9.5 MiB reserved, a 1 MiB chunk
                    // shrinks to 0.5 MiB; the next reservation gets 0 and the worker stops.
                    try { Monitor.Enter(reserveGate, ref lockTaken); size = (int)Math.Min(chunk, settings.BytesPerDirection - reserved); if (size <= 0) break; reserved += size; }
                    finally { if (lockTaken) Monitor.Exit(reserveGate); }
                    // windowBytes belongs to this request and joins confirmedWindowBytes only if
                    // the transfer succeeds, so failed requests never raise the speed.
                    var windowBytes = 0L; var requestClock = Stopwatch.StartNew();
                    using (var limited = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        limited.CancelAfter(requestTimeoutMs);
                        try
                        {
                            await TransferAsync(sending, size, payload, count =>
                            {
                                Interlocked.Add(ref transferred, count);
                                var sampleSecond = clock.Elapsed.TotalSeconds;
                                if (sampleSecond >= settings.WarmupSeconds && sampleSecond < end) windowBytes += count;
                            }, limited.Token).ConfigureAwait(false);
                            Interlocked.Add(ref confirmedWindowBytes, windowBytes); Interlocked.Increment(ref confirmed);
                            // The next chunk targets about one second at the last request's rate,
                            // grows at most fourfold, and stays within MinimumBytes..maximum.
                            // Example: 256 KiB in 0.5 s gives 524,288 B/s, so the next chunk is
                            // 512 KiB.
                            var throughput = size / Math.Max(0.001, requestClock.Elapsed.TotalSeconds);
                            chunk = (int)Math.Max(settings.MinimumBytes, Math.Min(maximum, Math.Min(chunk * 4d, throughput)));
                        }
                        catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); errors.Enqueue(L10n.T("délai de mesure dépassé.")); break; }
                        catch (Exception ex) { if (!(ex is WebException) && !(ex is IOException)) throw; errors.Enqueue(ex.Message); break; }
                    }
                }
            };
            // All workers share the clock, the counters and the reservation lock through the
            // closure.
            var workers = Task.WhenAll(Enumerable.Range(0, parallel).Select(i => worker()).ToArray());
            Observe(workers);
            while (!workers.IsCompleted)
            {
                var second = clock.Elapsed.TotalSeconds;
                // The phase label follows elapsed time: warm-up, stable measuring, then waiting
                // for transfers still in flight after the window ends.
                var phase = second < settings.WarmupSeconds ? "Montée en débit" : second < end ? "Mesure stabilisée" : "Confirmation des transferts";
                // Live speed stays null until the measured span reaches MinimumSeconds. With
                // warm-up 2 and sample 10, at 5 s the span is 3.
                var measured = Math.Min(settings.SampleSeconds, second - settings.WarmupSeconds);
                double? live = measured >= settings.MinimumSeconds ? Mbps(Interlocked.Read(ref confirmedWindowBytes), measured) : null;
                if (sending) result.UploadMbps = live; else result.DownloadMbps = live;
                Publish(progress, L10n.T(label) + " · " + L10n.T(phase) + " " + Math.Min(settings.SampleSeconds, Math.Max(0d, measured)).ToString("0.0") + "/" + settings.SampleSeconds.ToString("0.#") + " s", result, Interlocked.Read(ref transferred));
                await Task.WhenAny(workers, Task.Delay(180)).ConfigureAwait(false);
            }
            await workers.ConfigureAwait(false);
            // After the workers finish, a caller cancel still aborts before results are written.
            token.ThrowIfCancellationRequested();
            // Elapsed time is clamped to the window: with warm-up 2 and sample 10, finishing at 14
            // s measures 10 s, and finishing at 8 s after exhausting the budget measures 6 s.
            clock.Stop(); var measuredEnd = Math.Max(0d, Math.Min(clock.Elapsed.TotalSeconds, end) - settings.WarmupSeconds);
            double? mbps = measuredEnd >= settings.MinimumSeconds ? Mbps(Interlocked.Read(ref confirmedWindowBytes), measuredEnd) : null;
            var bytes = Interlocked.Read(ref transferred); var requests = Volatile.Read(ref confirmed);
            if (sending) { result.UploadMbps = mbps; result.UploadBytes += bytes; result.UploadSeconds = measuredEnd; result.UploadRequests = requests; }
            else { result.DownloadMbps = mbps; result.DownloadBytes += bytes; result.DownloadSeconds = measuredEnd; result.DownloadRequests = requests; }
            result.Details.Add(string.Format(L10n.T("{0} : {1:0.0} s mesurées · {2} requêtes confirmées · {3} transférés."), L10n.T(label), measuredEnd, requests, Ui.FormatBytes(bytes)));
            // Allows 0.05 s of slack. A shorter window marks the result incomplete and says
            // whether the byte budget caused it.
            if (measuredEnd + .05 < settings.SampleSeconds) { result.Incomplete = true; result.Details.Add(L10n.T(label) + " : " + L10n.T(reserved >= settings.BytesPerDirection ? "Volume maximal atteint : durée de mesure raccourcie." : "Durée de mesure insuffisante.")); }
            // Distinct collapses identical messages from several workers into one detail each.
            foreach (var error in errors.Distinct()) { result.Incomplete = true; result.Details.Add(L10n.T(label) + " : " + error); }
            Publish(progress, label, result, bytes);
        }
    }
}
