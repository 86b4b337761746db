/*
 * Runs a render across the network from both ends. On the sending side, a RemoteRenderSession
 * connects to a render agent over TCP and checks that both run the same version. It describes a
 * slideshow or Blender job, uploads the files the agent asks for, and then hands out chunks
 * claimed from the end of the plan while receiving rendered chunk files back. Chunk ownership is
 * shared with other claimants through claim and done files in a common folder. When the session
 * ends, End releases claims on chunks that never came back so they can be rendered here. CoreTiles
 * draws per-core progress tiles, and RenderAgent is the receiving side: it listens for sessions,
 * answers UDP discovery and detects Blender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    static partial class SlideshowVideo
    {
        /// <summary>
        /// One connection to one remote PC, driven by a single background thread (Run) while the UI
        /// thread polls its status through Describe, ProgressText, Frames and Artworks.
        /// </summary>
        sealed class RemoteRenderSession : IDisposable
        {
            readonly string host;
            readonly int cores;
            readonly string jobFile;
            readonly BlenderShare blender;
            readonly string claimFolder;
            /// <summary>
            /// Chunks are numbered 0..chunkCount-1; the remote may only claim indexes from
            /// firstRemote upward, and chunkFrames is used in End to cap the frame count after a
            /// failure.
            /// </summary>
            readonly int chunkCount, firstRemote, chunkFrames;
            readonly Func<int, string> resultFile;
            readonly Func<bool> stopRequested;
            /// <summary>
            /// Written by the Run thread and read by UI callers without a lock, hence volatile; a
            /// non-null failure is what marks the session as failed.
            /// </summary>
            volatile string machine, state, failure, hardware, fewerCores;
            volatile bool ended, disposed;
            /// <summary>
            /// Written with Volatile.Write or Interlocked on the Run thread and read with
            /// Volatile.Read elsewhere.
            /// </summary>
            int frames, slots, chunksDone;
            /// <summary>
            /// Guards outstanding and ended together, so HasOutstanding never sees chunks left over
            /// after End has cleared them.
            /// </summary>
            readonly object gate = new object();
            /// <summary>
            /// Chunks sent to the remote (message 5) whose result file has not yet arrived; End
            /// deletes their claim files unless a done marker exists.
            /// </summary>
            readonly HashSet<int> outstanding = new HashSet<int>();
            /// <summary>
            /// The overall progress double is kept as its 64-bit pattern so the ping timer thread
            /// can read it atomically with Interlocked.Read; until Overall is set, the value sent
            /// is -1.
            /// </summary>
            long overallBits = BitConverter.DoubleToInt64Bits(-1);
            /// <summary>
            /// Core number to value pairs from message 105, written by Run and copied by Artworks
            /// on another thread, hence concurrent.
            /// </summary>
            readonly ConcurrentDictionary<int, int> artworks = new ConcurrentDictionary<int, int>();
            Wire wire;
            /// <summary>
            /// Sends progress pings every two seconds once the upload is done; End disposes it.
            /// </summary>
            Timer ping;

            internal string Hardware { get { return hardware; } }
            internal string Machine { get { return machine; } }
            internal bool Failed { get { return failure != null; } }

            /// <summary>
            /// The display name starts as the trimmed host text and is replaced by the name the
            /// agent reports in its handshake reply.
            /// </summary>
            RemoteRenderSession(string host, int cores, string jobFile, BlenderShare blender,
                                string claimFolder, int chunkCount, int firstRemote, int chunkFrames,
                                Func<int, string> resultFile, Func<bool> stopRequested)
            {
                this.host = host.Trim();
                this.cores = cores;
                this.jobFile = jobFile;
                this.blender = blender;
                this.claimFolder = claimFolder;
                this.chunkCount = chunkCount;
                this.firstRemote = firstRemote;
                this.chunkFrames = chunkFrames;
                this.resultFile = resultFile;
                this.stopRequested = stopRequested;
                machine = this.host;
                state = T("connexion…", "connecting…");
            }

            /// <summary>
            /// The plan's worker count becomes firstRemote, so the remote only claims chunks from
            /// that index to the last.
            /// </summary>
            internal static RemoteRenderSession Start(string host, int cores, ChunkPlan plan, string jobFile,
                                                      Func<bool> stopRequested)
            {
                return Launch(new RemoteRenderSession(host, cores, jobFile, null, plan.Folder, plan.Chunks,
                    plan.Workers, ChunkFrames, plan.ChunkFile, stopRequested));
            }

            /// <summary>
            /// A Blender share is rendered with one slot and firstRemote 1, so chunk 0 is never
            /// claimed remotely; results land in the share folder, for example chunk 7 becomes
            /// 00007.mkv.
            /// </summary>
            internal static RemoteRenderSession StartBlender(string host, BlenderShare share, Func<bool> stopRequested)
            {
                return Launch(new RemoteRenderSession(host, 1, null, share, share.Folder, share.Chunks, 1,
                    share.ChunkSize,
                    delegate(int c) { return Path.Combine(share.Folder, c.ToString("D5", CultureInfo.InvariantCulture) + ".mkv"); },
                    stopRequested));
            }

            /// <summary>
            /// The session runs on a background thread that does not keep the process alive; the
            /// caller gets the object at once and follows it by polling.
            /// </summary>
            static RemoteRenderSession Launch(RemoteRenderSession session)
            {
                Thread thread = new Thread(session.Run);
                thread.IsBackground = true;
                thread.Name = "Browser++ PC du réseau";
                thread.Start();
                return session;
            }

            internal int Frames { get { return Volatile.Read(ref frames); } }
            /// <summary>
            /// Returns a plain copy, so the caller can enumerate it while Run keeps updating the
            /// concurrent dictionary.
            /// </summary>
            internal Dictionary<int, int> Artworks()
            {
                return artworks.ToDictionary(delegate(KeyValuePair<int, int> p) { return p.Key; },
                                             delegate(KeyValuePair<int, int> p) { return p.Value; });
            }
            /// <summary>
            /// Stored only for the ping timer, which forwards the latest value to the agent in
            /// message 9.
            /// </summary>
            internal double Overall { set { Interlocked.Exchange(ref overallBits, BitConverter.DoubleToInt64Bits(value)); } }
            /// <summary>
            /// True while the remote holds chunks it has not returned; always false after End,
            /// which clears the set and sets ended under the same lock.
            /// </summary>
            internal bool HasOutstanding
            {
                get
                {
                    lock (gate)
                    {
                        return !ended && outstanding.Count > 0;
                    }
                }
            }

            /// <summary>
            /// Builds a longer status line in one of three forms: failure text cut to 160
            /// characters plus an ellipsis, the reported slots (for example "+ 4 cores on PC
            /// (reason) (12 segments rendered)" once ended), or the current connection state.
            /// </summary>
            internal string Describe()
            {
                if (failure != null)
                    return string.Format(T("{0} : {1} · tronçons repris ici", "{0}: {1} · segments taken back here"),
                                         machine, failure.Length > 160 ? failure.Substring(0, 160) + "…" : failure);
                int count = Volatile.Read(ref slots);
                if (count > 0)
                    return (blender != null ? string.Format(T("+ Blender sur {0}", "+ Blender on {0}"), machine)
                            : string.Format(CultureInfo.CurrentCulture,
                                            T("+ {0} cœurs sur {1}", "+ {0} cores on {1}"), count, machine)
                            + (fewerCores != null ? " (" + fewerCores + ")" : ""))
                           + (ended ? string.Format(CultureInfo.CurrentCulture,
                                                    T(" ({0} tronçons rendus)", " ({0} segments rendered)"),
                                                    Volatile.Read(ref chunksDone)) : "");
                return string.Format(T("PC du réseau {0} : {1}", "network PC {0}: {1}"), machine, state);
            }

            /// <summary>
            /// Builds a short suffix for the progress line; it becomes empty once the session has
            /// ended without failing.
            /// </summary>
            internal string ProgressText()
            {
                if (failure != null)
                    return string.Format(T(" · {0} indisponible, rendu ici", " · {0} unavailable, rendering here"), machine);
                int count = Volatile.Read(ref slots);
                if (count > 0 && !ended)
                    return string.Format(CultureInfo.CurrentCulture,
                                         T(" + {0} sur {1}", " + {0} on {1}"),
                                         blender != null ? "Blender" : count.ToString(CultureInfo.CurrentCulture),
                                         machine);
                return !ended ? " · " + machine + " : " + state : "";
            }

            /// <summary>
            /// Runs the whole protocol on the session thread. Any exception leaves through the
            /// catch, which decides whether it counts as a failure, and the finally always calls
            /// End.
            /// </summary>
            void Run()
            {
                try
                {
                    IPAddress address = ResolveAgent(host);
                    TcpClient client = new TcpClient(address.AddressFamily);
                    Task connecting = client.ConnectAsync(address, AgentPort);
                    // The connection is abandoned if it is not established within 6 seconds.
                    if (!connecting.Wait(6000) || !client.Connected)
                    {
                        client.Close();
                        throw new IOException(T("l’agent de rendu ne répond pas (lancé ? pare-feu ?)",
                                                "the render agent does not answer (running? firewall?)"));
                    }
                    wire = new Wire(client);

                    // Hello (type 1) carries the protocol number 1, this version, this machine's
                    // name and its hardware summary.
                    wire.Send(1, delegate(BinaryWriter w)
                    {
                        w.Write(1);
                        w.Write(ApplicationVersion.Current);
                        w.Write(Environment.MachineName);
                        w.Write(MachineInfo.Summary);
                    });
                    // Type 107 always carries an error text from the agent; 101 is the only
                    // accepted greeting.
                    WireMessage response = wire.Receive();
                    if (response.Type == 107) throw new IOException(ReadText(response));
                    if (response.Type != 101) throw new IOException(T("réponse inattendue", "unexpected answer"));
                    using (BinaryReader r = response.Read())
                    {
                        // The reply holds an int, the agent's version and machine name; the two
                        // ints and the hardware string after them are optional, and a reply that
                        // stops early leaves hardware null.
                        r.ReadInt32();
                        string version = r.ReadString();
                        machine = r.ReadString();
                        try
                        {
                            r.ReadInt32();
                            r.ReadInt32();
                            hardware = r.ReadString();
                        }
                        catch (EndOfStreamException) { }
                        // Versions must match exactly; a mismatch becomes the failure text shown
                        // to the user.
                        if (version != ApplicationVersion.Current)
                            throw new IOException(string.Format(
                                T("Browser++ {0} sur ce PC, {1} ici : installez la même version",
                                  "Browser++ {0} on that PC, {1} here: install the same version"),
                                version, ApplicationVersion.Current));
                    }

                    List<FileInfo> files;
                    // Blender files are named relative to the share's workspace; message 10 sends
                    // the Blender version, frame count, chunk size and each file's name and
                    // length.
                    if (blender != null)
                    {
                        files = blender.Files.Select(delegate(string f)
                            { return new FileInfo(Path.Combine(blender.Workspace, f)); }).ToList();
                        wire.Send(10, delegate(BinaryWriter w)
                        {
                            w.Write(blender.Version ?? "");
                            w.Write(blender.Frames);
                            w.Write(blender.ChunkSize);
                            w.Write(files.Count);
                            foreach (FileInfo f in files)
                            {
                                w.Write(f.Name);
                                w.Write(f.Length);
                            }
                        });
                    }
                    else
                    {
                        // The job XML is deserialized only to learn its ffmpeg setting for
                        // ReferencedFiles; the raw text is what is sent in message 2, followed by
                        // the core count and each file's full path, length and UTC write ticks.
                        SlideshowChunkJob job = new SlideshowChunkJob();
                        using (FileStream stream = File.OpenRead(jobFile))
                            job = (SlideshowChunkJob)new XmlSerializer(typeof(SlideshowChunkJob)).Deserialize(stream);
                        files = SlideshowVideo.ReferencedFiles(jobFile, job.Ffmpeg)
                            .Select(delegate(string f) { return new FileInfo(f); }).ToList();
                        string xml = File.ReadAllText(jobFile, Encoding.UTF8);
                        wire.Send(2, delegate(BinaryWriter w)
                        {
                            w.Write(xml);
                            w.Write(cores);
                            w.Write(files.Count);
                            foreach (FileInfo f in files)
                            {
                                w.Write(f.FullName);
                                w.Write(f.Length);
                                w.Write(f.LastWriteTimeUtc.Ticks);
                            }
                        });
                    }

                    // Type 102 lists the indexes, into the files list just sent, that the agent
                    // wants uploaded; a negative count or an out-of-range index ends the session
                    // with an error.
                    WireMessage asked = wire.Receive();
                    if (asked.Type == 107) throw new IOException(ReadText(asked));
                    if (asked.Type != 102) throw new IOException(T("réponse inattendue", "unexpected answer"));
                    int[] missing;
                    using (BinaryReader r = asked.Read())
                    {
                        int requested = r.ReadInt32();
                        if (requested < 0) throw new IOException(T("demande de fichier invalide", "invalid file request"));
                        List<int> indexes = new List<int>();
                        for (int i = 0; i < requested; i++) indexes.Add(r.ReadInt32());
                        missing = indexes.ToArray();
                    }
                    for (int i = 0; i < missing.Length; i++)
                    {
                        // Stop is checked between files, and the SendFile callback also lets a
                        // transfer in progress abort on stop or Dispose.
                        if (stopRequested()) throw new OperationCanceledException();
                        state = string.Format(CultureInfo.CurrentCulture,
                            blender != null ? T("envoi de la scène Blender {0}/{1}", "sending the Blender scene {0}/{1}")
                            : T("envoi des images {0}/{1}", "sending images {0}/{1}"), i + 1, missing.Length);
                        int index = missing[i];
                        if (index < 0 || index >= files.Count) throw new IOException(T("demande de fichier invalide", "invalid file request"));
                        wire.SendFile(3, index, files[index].FullName, delegate { return disposed || stopRequested(); });
                    }

                    // Message 4 marks the end of the upload, after which the agent drives the
                    // exchange.
                    wire.Send(4, null);
                    state = T("préparation…", "preparing…");
                    // First fires after 2 seconds, then every 2 seconds; send errors are ignored
                    // here, and a broken connection surfaces through Receive in the loop below.
                    ping = new Timer(delegate(object _)
                    {
                        try
                        {
                            double overall = BitConverter.Int64BitsToDouble(Interlocked.Read(ref overallBits));
                            wire.Send(9, delegate(BinaryWriter w) { w.Write(overall); });
                        }
                        catch (Exception) { }
                    }, null, 2000, 2000);

                    // Stop is only checked after a message arrives; it then sends 7 on a
                    // best-effort basis and returns without marking a failure.
                    for (;;)
                    {
                        WireMessage message = wire.Receive();
                        if (stopRequested())
                        {
                            try { wire.Send(7, null); } catch (Exception) { }
                            return;
                        }
                        switch (message.Type)
                        {
                            case 107:
                                throw new IOException(ReadText(message));
                            case 108:
                                return;
                            // Message 103 sets the slot count and an optional reason for using
                            // fewer cores; an empty reason clears it, and a message without the
                            // string is accepted.
                            case 103:
                                using (BinaryReader r = message.Read())
                                {
                                    Volatile.Write(ref slots, r.ReadInt32());
                                    try
                                    {
                                        string reason = r.ReadString();
                                        fewerCores = reason.Length > 0 ? reason : null;
                                    }
                                    catch (Exception) { }
                                }
                                break;
                            // Message 104 asks for work. When every chunk from firstRemote up is
                            // done or claimed, message 6 answers; otherwise the chunk is recorded
                            // as outstanding before message 5 names it, so its result is already
                            // expected when it arrives.
                            case 104:
                            {
                                int chunk = ClaimFromEnd();
                                if (chunk < 0)
                                {
                                    wire.Send(6, null);
                                    break;
                                }
                                lock (gate) outstanding.Add(chunk);
                                wire.Send(5, delegate(BinaryWriter w) { w.Write(chunk); });
                                break;
                            }
                            // Message 105 replaces the frame total and updates the per-core
                            // values, one pair per core.
                            case 105:
                                using (BinaryReader r = message.Read())
                                {
                                    Volatile.Write(ref frames, r.ReadInt32());
                                    int count = r.ReadInt32();
                                    for (int j = 0; j < count; j++)
                                    {
                                        int core = r.ReadInt32();
                                        artworks[core] = r.ReadInt32();
                                    }
                                }
                                break;
                            // Message 106 carries a chunk result; the callback gives a destination
                            // path only for a chunk this session handed out and returns null for
                            // any other. After writing, the done marker makes End keep the claim
                            // and ClaimFromEnd skip the chunk.
                            case 106:
                            {
                                int chunk = wire.ReadFile(message, delegate(int c)
                                    { lock (gate) { return outstanding.Contains(c) ? resultFile(c) : null; } },
                                    68719476736L);
                                File.WriteAllText(DoneFile(claimFolder, chunk), "");
                                lock (gate) outstanding.Remove(chunk);
                                Interlocked.Increment(ref chunksDone);
                                break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors after Dispose, after a stop or from cancellation are not failures;
                    // socket and end-of-stream errors are reported as a lost connection, and any
                    // other error keeps its own message.
                    if (!disposed && !stopRequested() && !(exception is OperationCanceledException))
                        failure = exception is SocketException || exception is EndOfStreamException || (exception is IOException && exception.InnerException is SocketException)
                            ? T("connexion perdue", "connection lost") : exception.Message;
                }
                finally
                {
                    End();
                }
            }

            /// <summary>
            /// Claims from the end so remote work meets local work from the other side. For
            /// example, with 10 chunks and firstRemote 3 it tries 9, 8 and so on down to 3,
            /// skipping done ones, and returns -1 if none can be claimed.
            /// </summary>
            int ClaimFromEnd()
            {
                for (int i = chunkCount - 1; i >= firstRemote; i--)
                    if (!File.Exists(DoneFile(claimFolder, i)) && TryClaim(claimFolder, i, null))
                        return i;
                return -1;
            }

            /// <summary>
            /// Called once from Run's finally block. The ping timer is stopped first so it no
            /// longer writes to the wire that is disposed last.
            /// </summary>
            void End()
            {
                if (ping != null) ping.Dispose();
                // After a failure, only whole returned chunks count: with 3 chunks done at 50
                // frames each, frames becomes at most 150 even if the agent had reported 180.
                if (failure != null)
                    Volatile.Write(ref frames, Math.Min(Volatile.Read(ref frames), Volatile.Read(ref chunksDone) * chunkFrames));
                lock (gate)
                {
                    // Deleting the claim file of each unfinished outstanding chunk lets it be
                    // claimed again and rendered here.
                    foreach (int chunk in outstanding)
                        if (!File.Exists(DoneFile(claimFolder, chunk)))
                            try { File.Delete(ClaimFile(claimFolder, chunk)); }
                            catch (Exception) { }
                    outstanding.Clear();
                    ended = true;
                }
                if (wire != null) wire.Dispose();
            }

            /// <summary>
            /// Sets disposed first so that an error this causes in Run is not recorded as a
            /// failure; the cancel message 7 is only attempted while the session is still running.
            /// </summary>
            public void Dispose()
            {
                disposed = true;
                Wire current = wire;
                if (current != null && !ended) current.TrySend(7);
                if (current != null) current.Dispose();
            }
        }

        /// <summary>
        /// One core's state on a render agent; a negative Chunk means the core is idle.
        /// </summary>
        internal sealed class AgentCore
        {
            internal int Chunk;
            internal double Fraction;
            internal string Preview;
            internal string Label;
        }

        /// <summary>
        /// Wrap panel with one tile per core, each holding a 160×90 preview, a progress bar and a
        /// caption.
        /// </summary>
        internal sealed class CoreTiles : WrapPanel
        {
            internal void Update(AgentCore[] cores)
            {
                // A null array removes all tiles and forgets the preview timestamps.
                if (cores == null)
                {
                    Children.Clear();
                    views.Clear();
                    stamps.Clear();
                    return;
                }
                // Tiles are only ever added; if fewer cores are passed later, the extra tiles keep
                // their last content.
                while (views.Count < cores.Length)
                {
                    Image image = new Image { Width = 160, Height = 90, Stretch = Stretch.UniformToFill };
                    Border screen = new Border { Background = Brushes.Black, Child = image, Width = 160, Height = 90 };
                    ProgressBar progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1,
                        Margin = new Thickness(0, 3, 0, 1) };
                    TextBlock caption = new TextBlock { FontSize = 11 };
                    StackPanel tile = new StackPanel { Width = 160, Margin = new Thickness(0, 0, 8, 8) };
                    tile.Children.Add(screen);
                    tile.Children.Add(progress);
                    tile.Children.Add(caption);
                    Children.Add(tile);
                    views.Add(Tuple.Create(image, progress, caption));
                }
                for (int i = 0; i < cores.Length; i++)
                {
                    AgentCore core = cores[i];
                    Tuple<Image, ProgressBar, TextBlock> tile = views[i];
                    // Idle cores show an empty bar and a dimmed preview.
                    tile.Item2.Value = core.Chunk >= 0 ? core.Fraction : 0;
                    tile.Item1.Opacity = core.Chunk >= 0 ? 1 : 0.35;
                    // Falls back to a 1-based name such as "Core 3" when the core has no label.
                    string core_label = core.Label ?? (string.Format(CultureInfo.CurrentCulture, T("Cœur {0}", "Core {0}"), i + 1));
                    tile.Item3.Text = core.Chunk >= 0
                        ? string.Format(CultureInfo.CurrentCulture,
                              T("{0} · tronçon {1} · {2:0} %", "{0} · segment {1} · {2:0}%"),
                              core_label, core.Chunk + 1, 100.0 * core.Fraction)
                        : string.Format(CultureInfo.CurrentCulture, T("{0} · en attente", "{0} · waiting"), core_label);
                    tile.Item3.TextWrapping = TextWrapping.Wrap;
                    // Any error while loading a preview, such as a missing path or a half-written
                    // image, is ignored and the old image stays.
                    try
                    {
                        FileInfo preview = new FileInfo(core.Preview);
                        if (!preview.Exists) continue;
                        DateTime seen;
                        // The preview is reloaded only when its file's write time differs from the
                        // one stored for this tile index.
                        if (stamps.TryGetValue(i, out seen) && seen == preview.LastWriteTimeUtc) continue;
                        BitmapImage image = new BitmapImage();
                        // Sharing ReadWrite and Delete lets the renderer keep rewriting the file;
                        // OnLoad reads the image fully before the stream closes, and it is decoded
                        // at 320 pixels wide, twice the tile width.
                        using (FileStream stream = new FileStream(core.Preview, FileMode.Open,
                                   FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            image.BeginInit();
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.DecodePixelWidth = 320;
                            image.StreamSource = stream;
                            image.EndInit();
                        }
                        // Freezing makes the bitmap immutable, so it can be used from other
                        // threads.
                        image.Freeze();
                        tile.Item1.Source = image;
                        stamps[i] = preview.LastWriteTimeUtc;
                    }
                    catch (Exception) { }
                }
            }

            readonly List<Tuple<Image, ProgressBar, TextBlock>> views = new List<Tuple<Image, ProgressBar, TextBlock>>();
            /// <summary>
            /// The last loaded preview write time for each tile index.
            /// </summary>
            readonly Dictionary<int, DateTime> stamps = new Dictionary<int, DateTime>();
        }

        /// <summary>
        /// One progress report from a render agent, passed to RenderAgent.Progress.
        /// </summary>
        sealed class AgentSnapshot
        {
            internal string From, Requester;
            internal double Share;
            internal AgentCore[] Cores;
            internal int Sent, Running, Frames;
            internal double Rate, Overall;
            internal DateTime? End;
            internal TimeSpan Elapsed;
        }

        sealed partial class RenderAgent : IDisposable
        {
            readonly Action<string> log, status;
            internal Action<AgentSnapshot> Progress;
            readonly Func<int> coresSetting;
            internal string BlenderPreferred;
            /// <summary>
            /// Empty until the background Blender detection in Start finishes; it is sent in
            /// discovery replies.
            /// </summary>
            volatile string blenderVersion = "";
            volatile string requester;
            TcpListener listener;
            UdpClient discovery;
            int busy;
            /// <summary>
            /// Set to stop the discovery loop; errors seen while closing end the loop instead of
            /// being retried.
            /// </summary>
            volatile bool closing;

            internal RenderAgent(Action<string> log, Action<string> status, Func<int> coresSetting)
            {
                this.log = log;
                this.status = status;
                this.coresSetting = coresSetting;
            }

            /// <summary>
            /// Opens the TCP listener on all interfaces, with an accept thread. Discovery setup may
            /// fail without stopping the agent, in which case it is only logged. Blender detection
            /// runs on its own thread so Start does not wait for it.
            /// </summary>
            internal void Start()
            {
                listener = new TcpListener(IPAddress.Any, AgentPort);
                listener.Start();
                Thread thread = new Thread(AcceptLoop);
                thread.IsBackground = true;
                thread.Name = "Agent de rendu";
                thread.Start();
                try
                {
                    discovery = new UdpClient();
                    // Address reuse is set before Bind, as the option only applies to binding.
                    discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                    IgnoreUdpResets(discovery);
                    Thread finder = new Thread(DiscoveryLoop);
                    finder.IsBackground = true;
                    finder.Name = "Agent de rendu (recherche)";
                    finder.Start();
                }
                catch (Exception error)
                {
                    log(T("Recherche automatique indisponible : ", "Automatic discovery unavailable: ") + error.Message);
                }
                CleanCache();
                Thread blender = new Thread(delegate()
                {
                    string executable = SlideshowBlender.VersionOf(SlideshowBlender.FindExecutable(BlenderPreferred));
                    blenderVersion = executable ?? "";
                    log(executable != null
                        ? string.Format(T("Blender {0} disponible pour les exports Blender.",
                                         "Blender {0} available for Blender exports."), executable)
                        : T("Blender n’est pas installé : seuls les exports avec le moteur Browser++ sont possibles.",
                            "Blender is not installed: only Browser++ engine exports are possible."));
                });
                blender.IsBackground = true;
                blender.Name = "Agent de rendu (Blender)";
                blender.Start();
            }

            /// <summary>
            /// Answers discovery requests only from the local network and only when the payload
            /// matches exactly. The reply fields are joined with "|", and "|" is stripped from the
            /// Blender version so it cannot add a field. After an error the loop pauses 200 ms
            /// unless the agent is closing.
            /// </summary>
            void DiscoveryLoop()
            {
                while (!closing)
                {
                    try
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = discovery.Receive(ref remote);
                        if (!IsLocalNetwork(remote.Address) || Encoding.UTF8.GetString(data) != DiscoveryRequest) continue;
                        byte[] reply = Encoding.UTF8.GetBytes(string.Join("|",
                            new string[] { DiscoveryReply, 1.ToString(CultureInfo.InvariantCulture),
                                Environment.MachineName, ApplicationVersion.Current,
                                Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture),
                                AgentSlots(coresSetting()).ToString(CultureInfo.InvariantCulture),
                                blenderVersion.Replace("|", "") }));
                        discovery.Send(reply, reply.Length, remote);
                    }
                    catch (Exception)
                    {
                        if (closing) break;
                        Thread.Sleep(200);
                    }
                }
            }
        }
    }
}
