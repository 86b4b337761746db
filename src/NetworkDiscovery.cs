/*
 * Builds a shared list of network hosts from three sources: the Explorer shell's network folder
 * (enumerated on its own STA thread), the NetServerEnum browser list, and the hosts behind mapped
 * network drives. It also lists each host's shares through NetShareEnum. DiscoverAsync starts at
 * most one shell and one server provider, and CollectAsync waits up to five seconds for the shell
 * and mapped-drive providers before returning a snapshot. Providers that finish later replace the
 * cached scan and raise Changed, but only while their generation is still current. Share lookups
 * are cached per host, throttled and bounded by timeouts, and DNS lookups give up after two
 * seconds.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus {
    /// <summary>Shared, non-blocking network topology: Explorer shell hosts are canonical,
    /// native browser/share enumeration fills gaps, and mapped drives cover silent nodes.</summary>
    public static class NetworkDiscovery {
        /// <summary>
        /// Guards scanTask, shellTask, serverTask, scanned, generation and the shares cache;
        /// shellProgress is deliberately written outside it.
        /// </summary>
        private static readonly object gate = new object();
        private static Task<string[]> shellTask, serverTask;
        private static Task<NetworkScan> scanTask;
        /// <summary>
        /// Records the last stage the shell thread reached, then "error: …" text on failure or
        /// "complete" on success.
        /// </summary>
        private static string shellStep = "";
        /// <summary>
        /// Always replaced by a fresh array and never modified in place, so readers can enumerate
        /// whatever reference they read without holding the lock.
        /// </summary>
        private static volatile string[] shellProgress = new string[0];
        /// <summary>
        /// UTC time of the last scan start or late update, used for the two-minute refresh
        /// throttle.
        /// </summary>
        private static DateTime scanned;
        /// <summary>
        /// Incremented by each new scan; late provider continuations compare their captured value
        /// with it and drop their update when a newer scan has started.
        /// </summary>
        private static int generation;

        /// <summary>Raised (on a worker thread) whenever newly discovered hosts land in the
        /// shared snapshot — incl. each late completion of a scan provider. Subscribers must
        /// Invoke onto their own STA thread.</summary>
        public static event Action Changed;
        /// <summary>
        /// Copies the delegate to a local so that an unsubscribe between the null check and the
        /// call cannot null it.
        /// </summary>
        internal static void NotifyChanged() { Action handler = Changed; if (handler != null) handler(); }
        /// <summary>
        /// Unions the hosts of the last completed scan with the live shell progress, de-duplicated
        /// case-insensitively; before any scan completes it holds only the shell progress.
        /// </summary>
        public static string[] CachedHosts {
            get { lock (gate) { return (scanTask != null && scanTask.Status == TaskStatus.RanToCompletion
                            ? scanTask.Result.Hosts : new string[0])
                        .Concat(shellProgress).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); } }
        }
        /// <summary>
        /// Late-bound COM access: a call with arguments, or a call to "Items", is invoked as a
        /// method, and anything else is read as a property. For example, Get(ns, "Items") calls
        /// Items(), while Get(item, "Path") reads the Path property.
        /// </summary>
        private static object Get(object target, string name, params object[] args) {
            bool element = args.Length > 0 || name == "Items";
            return target.GetType().InvokeMember(name,
                element ? System.Reflection.BindingFlags.InvokeMethod : System.Reflection.BindingFlags.GetProperty,
                null, target, args);
        }
        /// <summary>
        /// Fully releases the runtime callable wrapper and swallows failures, so the remaining
        /// releases in a finally block still run.
        /// </summary>
        private static void Release(object value) {
            try { if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
            catch (Exception) { }
        }
        /// <summary>
        /// Reading Exception marks a fault as observed, so an abandoned, timed-out task does not
        /// surface as an unobserved task exception.
        /// </summary>
        private static void Observe(Task task) {
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// The returned task never faults: any error is recorded in shellStep, and the task
        /// completes with whatever hosts were found before the error.
        /// </summary>
        private static Task<string[]> ShellHosts() {
            // Clears the previous run's hosts so they are not reported as progress of this run.
            shellProgress = new string[0];
            var completion = new TaskCompletionSource<string[]>();
            var thread = new Thread(() => {
                var hosts = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                object shell = null, ns = null, items = null;
                try {
                    shellStep = "activate";
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true));
                    shellStep = "namespace";
                    ns = Get(shell, "NameSpace", 18);
                    shellStep = "items";
                    items = Get(ns, "Items");
                    shellStep = "enumerate";
                    int seen = 0;
                    foreach (object item in (System.Collections.IEnumerable)items) {
                        try {
                            string path = Convert.ToString(Get(item, "Path"));
                            string host = NetworkPath.HostOf(path);
                            // Publishes only when a host is new, and passes a copy so
                            // shellProgress never aliases the mutable set.
                            if (NetworkPath.ValidHost(host) && hosts.Add(host)) PublishShell(hosts.ToArray());
                        } catch (Exception) { }
                        finally { Release(item); }
                        // Every item counts toward the 512 cap, including those whose Path failed,
                        // so the cap bounds the total enumeration.
                        if (++seen >= 512) break;
                    }
                } catch (Exception exception) {
                    shellStep = "error: " + exception.GetType().Name + " " + exception.Message;
                } finally { Release(items); Release(ns); Release(shell); }
                // TrySetResult runs on both the success and the error path, so callers waiting on
                // the shell task are always released.
                if (!shellStep.StartsWith("error:", StringComparison.Ordinal)) shellStep = "complete";
                completion.TrySetResult(hosts.ToArray());
            }) { IsBackground = true, Name = "Browser++ Network Shell" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// When a scan has already completed, replaces it with a merged, sorted snapshot marked
        /// Partial, so cached readers and DiscoverAsync see the new shell hosts immediately.
        /// </summary>
        private static void PublishShell(string[] hosts) {
            shellProgress = hosts;
            Action handler;
            lock (gate) {
                if (scanTask != null && scanTask.Status == TaskStatus.RanToCompletion)
                    scanTask = Task.FromResult(new NetworkScan {
                        Hosts = scanTask.Result.Hosts.Concat(hosts)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(h => h, StringComparer.CurrentCultureIgnoreCase).ToArray(),
                        Partial = true });
            }
            // Raised after the lock is released, so handlers that call back into gate-protected
            // members cannot block on it.
            handler = Changed; if (handler != null) handler();
        }

        [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetServerEnum(string server, int level, out IntPtr buffer, int preferred, out int read, out int total, uint type, string domain, ref int resume);
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetShareEnum(string server, int level, out IntPtr buffer, int preferred, out int read, out int total, ref int resume);
        [System.Runtime.InteropServices.DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
        /// <summary>
        /// Sequential layout matching the level-100 server entry: a platform id followed by a name
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServerInfo { public int Platform; [MarshalAs(UnmanagedType.LPWStr)] public string Name; }
        /// <summary>
        /// Sequential layout matching the level-1 share entry: name, type and remark.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShareInfo { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public uint Type; [MarshalAs(UnmanagedType.LPWStr)] public string Remark; }

        /// <summary>
        /// Resolves a local drive name such as "Z:" to the remote path it is connected to.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WNetGetConnection(string local, System.Text.StringBuilder remote, ref int size);

        /// <summary>
        /// Pages through NetServerEnum using the resume handle; each page's buffer is freed in
        /// finally, including when a break leaves the loop.
        /// </summary>
        private static string[] NativeHosts() {
            var hosts = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int resume = 0;
            // Caps the loop at eight calls so a resume handle that keeps returning more data
            // cannot loop forever.
            for (int guard = 0; guard < 8; guard++) {
                IntPtr buffer = IntPtr.Zero;
                try {
                    int read, total;
                    int status = NetServerEnum(null, 100, out buffer, 65536, out read, out total, 3, null, ref resume);
                    if (status != 0 && status != 234) break; // MORE_DATA continues from the resume handle.
                    int size = Marshal.SizeOf(typeof(ServerInfo));
                    for (int i = 0; i < read; i++) {
                        // Entries lie contiguously in the buffer, so entry i sits at offset i
                        // times the struct size.
                        var info = (ServerInfo)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(ServerInfo));
                        if (NetworkPath.ValidHost(info.Name)) hosts.Add(info.Name);
                    }
                    if (status == 0) break;
                } finally { if (buffer != IntPtr.Zero) NetApiBufferFree(buffer); }
            }
            return hosts.ToArray();
        }
        /// <summary>
        /// Hosts are only null-checked here; Snapshot applies ValidHost before they reach a result.
        /// </summary>
        private static string[] MappedHosts() {
            var hosts = new System.Collections.Generic.List<string>();
            foreach (var drive in System.IO.DriveInfo.GetDrives()) {
                try {
                    if (drive.DriveType != System.IO.DriveType.Network) continue;
                    int size = 2048; var remote = new System.Text.StringBuilder(size);
                    // TrimEnd turns "Z:\" into "Z:"; any non-zero return skips the drive.
                    if (WNetGetConnection(drive.Name.TrimEnd('\\'), remote, ref size) == 0) {
                        string host = NetworkPath.HostOf(remote.ToString());
                        if (host != null) hosts.Add(host);
                    }
                } catch (System.IO.IOException) { }
            }
            return hosts.ToArray();
        }

        /// <summary>Returns the current host/WAN snapshot immediately, refreshing at most
        /// once every two minutes unless explicitly forced.</summary>
        public static Task<NetworkScan> DiscoverAsync(bool force = false) {
            lock (gate) {
                // Returns the current task while a scan is running, or within two minutes of the
                // last one unless forced; force never interrupts a scan in flight.
                if (scanTask != null && (!scanTask.IsCompleted ||
                    (!force && DateTime.UtcNow - scanned < TimeSpan.FromMinutes(2)))) return scanTask;
                // Keep at most one provider per source kind alive.
                if (shellTask == null || shellTask.IsCompleted) shellTask = ShellHosts();
                if (serverTask == null || serverTask.IsCompleted)
                    serverTask = Task.Run(() => { try { return NativeHosts(); } catch (Exception) { return new string[0]; } });
                // The last completed host list is carried over, so a partial snapshot does not
                // drop hosts found earlier.
                var previous = scanTask != null && scanTask.Status == TaskStatus.RanToCompletion
                    ? scanTask.Result.Hosts : new string[0];
                // Incrementing generation here invalidates any late completions still pending from
                // earlier scans.
                scanTask = CollectAsync(shellTask, serverTask, previous, ++generation);
                scanned = DateTime.UtcNow; return scanTask;
            }
        }

        /// <summary>
        /// tasks is ordered shell, servers, mapped. The server provider never makes a snapshot
        /// partial, and the local machine name is always included.
        /// </summary>
        private static NetworkScan Snapshot(Task<string[]>[] tasks, string[] previous) {
            // The shell and mapped-drive providers decide whether the snapshot is final.
            bool partial = !tasks[0].IsCompleted || !tasks[2].IsCompleted;
            var hosts = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { Environment.MachineName };
            foreach (var host in shellProgress) hosts.Add(host);
            // Earlier hosts are kept only while the snapshot is partial; a final snapshot reflects
            // just the current providers.
            if (partial) foreach (var host in previous) hosts.Add(host);
            foreach (var source in tasks)
                if (source.Status == TaskStatus.RanToCompletion)
                    foreach (var host in source.Result)
                        if (NetworkPath.ValidHost(host)) hosts.Add(host);
            return new NetworkScan { Hosts = hosts.OrderBy(h => h, StringComparer.CurrentCultureIgnoreCase).ToArray(), Partial = partial };
        }
        /// <summary>
        /// Attaches one continuation per unfinished provider, so every late finisher rebuilds and
        /// republishes the snapshot. Because these rebuilds pass an empty previous list, hosts
        /// carried over from an earlier scan disappear at the first late update.
        /// </summary>
        private static void CompleteLater(Task<string[]>[] providers, int version) {
            foreach (var provider in providers.Where(p => !p.IsCompleted)) {
                var pending = provider;
                pending.ContinueWith(_ => {
                    Action handler;
                    lock (gate) { if (version != generation) return; scanTask = Task.FromResult(Snapshot(providers, new string[0])); scanned = DateTime.UtcNow; }
                    handler = Changed; if (handler != null) handler();
                }, TaskScheduler.Default);
            }
        }
        /// <summary>
        /// Example: if mapped drives finish at 1 s, the shell at 3 s and servers at 8 s, a
        /// non-partial snapshot is returned at 3 s. At 8 s the continuation swaps in a snapshot
        /// that includes the server hosts and raises Changed.
        /// </summary>
        private static async Task<NetworkScan> CollectAsync(Task<string[]> shell, Task<string[]> servers,
                                                            string[] previous, int version) {
            var mapped = Task.Run(() => { try { return MappedHosts(); } catch (Exception) { return new string[0]; } });
            var providers = new[] { shell, servers, mapped };
            var finite = Task.WhenAll(shell, mapped);
            // Only shell and mapped drives are awaited, for at most five seconds; the server list
            // is never waited for here.
            await Task.WhenAny(finite, Task.Delay(5000)).ConfigureAwait(false);
            if (providers.Any(t => !t.IsCompleted)) CompleteLater(providers, version);
            return Snapshot(providers, previous);
        }

        /// <summary>
        /// Holds one of the two shareSlots while enumerating, and releases it in finally even when
        /// the enumeration throws.
        /// </summary>
        private static async Task<System.Collections.Generic.List<FileItem>> QuerySharesAsync(string host) {
            await shareSlots.WaitAsync().ConfigureAwait(false);
            try {
                return await Task.Run(() => {
                    var shares = new System.Collections.Generic.List<FileItem>();
                    int resume = 0;
                    for (int guard = 0; guard < 32; guard++) {
                        IntPtr buffer = IntPtr.Zero;
                        try {
                            int read, total;
                            int status = NetShareEnum("\\\\" + host, 1, out buffer, 65536, out read, out total, ref resume);
                            if (status != 0 && status != 234) throw new System.IO.IOException(L10n.T("Partages réseau indisponibles : ") + new System.ComponentModel.Win32Exception(status).Message);
                            int size = Marshal.SizeOf(typeof(ShareInfo));
                            for (int i = 0; i < read; i++) {
                                var info = (ShareInfo)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(ShareInfo));
                                // Entries whose low 16 type bits are non-zero are skipped, so only
                                // type-0 entries remain, along with empty and dot names.
                                if ((info.Type & 0xffff) != 0 || string.IsNullOrEmpty(info.Name) || info.Name == "." || info.Name == "..") continue;
                                // Names containing path separators, and names ending in "$", are
                                // excluded from this browsing list.
                                if (info.Name.IndexOfAny(new[] { '\\', '/' }) >= 0 || info.Name.EndsWith("$", StringComparison.Ordinal)) continue;
                                shares.Add(new FileItem { FullPath = "\\\\" + host + "\\" + info.Name, Name = info.Name, IsDirectory = true, IsNetworkShare = true, IconColor = "#639DC6" });
                            }
                            if (status == 0) break;
                        } finally { if (buffer != IntPtr.Zero) NetApiBufferFree(buffer); }
                    }
                    return shares.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                }).ConfigureAwait(false);
            } finally { shareSlots.Release(); }
        }

        /// <summary>
        /// Unlike SharesAsync, this is neither cached nor throttled; it keeps "$" shares and marks
        /// them Hidden, and gives the server ten seconds.
        /// </summary>
        internal static async Task<System.Collections.Generic.List<NetworkShareEntry>> DeviceSharesAsync(string host) {
            if (!NetworkPath.ValidHost(host)) throw new ArgumentException("Invalid network host.");
            var request = Task.Run(() => {
                var shares = new System.Collections.Generic.List<NetworkShareEntry>();
                int resume = 0;
                for (int guard = 0; guard < 32; guard++) {
                    IntPtr buffer = IntPtr.Zero;
                    try {
                        int read, total;
                        int status = NetShareEnum("\\\\" + host, 1, out buffer, 65536, out read, out total, ref resume);
                        if (status != 0 && status != 234) throw new System.IO.IOException(new System.ComponentModel.Win32Exception(status).Message);
                        int size = Marshal.SizeOf(typeof(ShareInfo));
                        for (int i = 0; i < read; i++) {
                            var info = (ShareInfo)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(ShareInfo));
                            if ((info.Type & 0xffff) != 0 || string.IsNullOrEmpty(info.Name) || info.Name == "." || info.Name == "..") continue;
                            if (info.Name.IndexOfAny(new[] { '\\', '/' }) >= 0) continue;
                            // Hidden is set by a trailing "$" or by the high bit of the share
                            // type.
                            shares.Add(new NetworkShareEntry { Name = info.Name, Path = "\\\\" + host + "\\" + info.Name, Remark = info.Remark,Hidden = info.Name.EndsWith("$", StringComparison.Ordinal) || (info.Type & 0x80000000u) != 0 });
                        }
                        if (status == 0) break;
                    } finally { if (buffer != IntPtr.Zero) NetApiBufferFree(buffer); }
                }
                // false sorts before true, so visible shares come first, each group ordered by
                // name.
                return shares.OrderBy(s => s.Hidden)
                    .ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            });
            var done = await Task.WhenAny(request, Task.Delay(10000)).ConfigureAwait(false);
            // On timeout the enumeration keeps running in the background; only its eventual fault
            // is observed.
            if (!ReferenceEquals(done, request)) { Observe(request); throw new System.IO.IOException(L10n.T("Le serveur ne répond pas encore. Réessayez dans quelques instants.")); }
            return await request.ConfigureAwait(false);
        }

        /// <summary>Shares the remote LanmanServer actually exports.</summary>
        public static async Task<System.Collections.Generic.List<FileItem>> SharesAsync(string host, CancellationToken token) {
            // Rejects hosts that fail ValidHost before anything is cached or started.
            if (!NetworkPath.ValidHost(host)) throw new ArgumentException("Invalid network host.");
            Task<System.Collections.Generic.List<FileItem>> request;
            lock (gate) {
                // Join an enumeration still in flight; a completed one is always refreshed.
                if (!shares.TryGetValue(host, out request) || request.IsCompleted) { request = QuerySharesAsync(host); shares[host] = request; }
            }
            // Cancelling the token cancels only the delay; the enumeration stays in the cache,
            // where a later call can join it.
            var done = await Task.WhenAny(request, Task.Delay(6500, token)).ConfigureAwait(false);
            // Throws OperationCanceledException when the wait ended through cancellation rather
            // than a timeout.
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(done, request)) { Observe(request); throw new System.IO.IOException(L10n.T("Le serveur ne répond pas encore. Réessayez dans quelques instants.")); }
            return await request.ConfigureAwait(false);
        }

        /// <summary>
        /// Per-host enumeration tasks, keyed case-insensitively; an entry is replaced once its task
        /// has completed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Task<System.Collections.Generic.List<FileItem>>> shares = new System.Collections.Generic.Dictionary<string, Task<System.Collections.Generic.List<FileItem>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Limits QuerySharesAsync to two concurrent enumerations; DeviceSharesAsync does not use
        /// it.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim shareSlots = new System.Threading.SemaphoreSlim(2);

        /// <summary>
        /// A literal IP address skips DNS entirely, and an invalid host yields an empty result.
        /// Socket and argument errors also yield an empty result, while other exceptions propagate.
        /// </summary>
        private static async Task<System.Net.IPAddress[]> LookupAddressesAsync(string host) {
            System.Net.IPAddress address;
            if (System.Net.IPAddress.TryParse(host, out address)) return new[] { address };
            if (!NetworkPath.ValidHost(host)) return new System.Net.IPAddress[0];
            try {
                var lookup = System.Net.Dns.GetHostAddressesAsync(host);
                var done = await Task.WhenAny(lookup, Task.Delay(2000)).ConfigureAwait(false);
                if (!object.ReferenceEquals(done, lookup)) {
                    Observe(lookup); // Never stall on a slow DNS lookup.
                    return new System.Net.IPAddress[0];
                }
                return await lookup.ConfigureAwait(false);
            }
            catch (System.Net.Sockets.SocketException) { return new System.Net.IPAddress[0]; }
            catch (ArgumentException) { return new System.Net.IPAddress[0]; }
        }

        /// <summary>
        /// Converts IPv4-mapped IPv6 addresses back to IPv4 and returns the first IPv4 address, or
        /// null when there is none.
        /// </summary>
        internal static async Task<System.Net.IPAddress> Ipv4Async(string host) {
            var addresses = await LookupAddressesAsync(host).ConfigureAwait(false);
            return addresses.Select(address => address.IsIPv4MappedToIPv6
                ? address.MapToIPv4() : address).FirstOrDefault(address =>
                    address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }

        /// <summary>Every distinct resolved address, IPv4 first, at most eight.</summary>
        public static async Task<string[]> AddressesAsync(string host) {
            var addresses = await LookupAddressesAsync(host).ConfigureAwait(false);
            // InterNetwork has a lower enum value than InterNetworkV6, so IPv4 addresses sort
            // first; duplicates are removed by their text form before the limit of eight is
            // applied.
            return addresses.OrderBy(a => a.AddressFamily)
                .Select(address => address.ToString()).Distinct().Take(8).ToArray();
        }
    }
}
