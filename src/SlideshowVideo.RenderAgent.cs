/*
 * Runs the receiving side of distributed video rendering: a loop accepts TCP connections from the
 * local network and hands at most one at a time to a background thread. Serve performs a handshake
 * and refuses peers whose protocol or application version differ. It then takes one of two job
 * kinds. A slideshow job syncs images into a size-and-timestamp cache and starts several ffmpeg
 * worker processes sharing an XML job file. A Blender job receives the scene files and drives a
 * single BlenderRunner. Both paths end in Work for progress and chunk delivery, and Serve's
 * finally block stops and deletes whatever the job left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;

namespace ExplorateurPlus {
    internal static partial class SlideshowVideo {
        private sealed partial class RenderAgent : IDisposable {
            /// <summary>
            /// Accepts connections until closing is set. The shared busy flag makes the agent serve
            /// a single peer at a time. Each accepted job runs on its own background thread, so
            /// this loop can keep answering and rejecting other callers.
            /// </summary>
            private void AcceptLoop() {
                while (!closing) {
                    TcpClient client;
                    // A failed accept while closing means the listener was shut down and ends the
                    // loop. Any other failure is retried after 200 ms, so a transient socket error
                    // does not kill the agent.
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { if (closing) break; Thread.Sleep(200); continue; }
                    var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                    // Peers outside the local network are logged and dropped before a single byte
                    // is exchanged.
                    if (!IsLocalNetwork(remote.Address)) {
                        log(string.Format(T("Connexion refusée depuis {0} (hors du réseau local).", "Connection refused from {0} (outside the local network)."), remote.Address));
                        client.Close();
                        continue;
                    }
                    // The CompareExchange claims the agent atomically by moving busy from 0 to 1.
                    // A second PC arriving mid-job gets a 107 message with a readable reason
                    // instead of a silent close.
                    if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) {
                        using (var wire = new Wire(client)) { try { wire.Send(107, w => w.Write(T("l’agent rend déjà une vidéo pour un autre PC", "the agent is already rendering a video for another PC"))); } catch (Exception) { } }
                        continue;
                    }
                    new Thread(() => {
                        try { Serve(client); }
                        finally {
                            // Runs whether Serve returns or throws, so busy is released, progress
                            // is cleared and the idle status is restored after every job.
                            Interlocked.Exchange(ref busy, 0);
                            if (Progress != null) Progress(null);
                            status(T("En attente d’un PC…", "Waiting for a PC…"));
                        }
                    }) { IsBackground = true, Name = "Agent de rendu (travail)" }.Start();
                }
            }

            /// <summary>
            /// Handles one peer from handshake to teardown. Messages 1 and 101 form the hello
            /// exchange, 2 or 10 carry the job, and 102 lists the wanted file indices. Files then
            /// arrive as 3 until 4 ends the transfer, while 7 abandons it. Failures are reported
            /// back as 107. jobFolder and workers are declared outside the try so the finally block
            /// can stop and remove them whatever point was reached.
            /// </summary>
            private void Serve(TcpClient client) {
                string jobFolder = null;
                var workers = new List<Process>();
                // Holds only the IP at first. After the hello it becomes "name (ip)" for every
                // later log and status line.
                var from = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                using (var wire = new Wire(client))
                try {
                    var hello = wire.Receive();
                    if (hello.Type != 1) return;
                    string version;
                    using (var read = hello.Read()) {
                        var protocol = read.ReadInt32();
                        version = read.ReadString();
                        from = read.ReadString() + " (" + from + ")";
                        // The requester string is optional: it is read only if bytes remain in the
                        // hello payload, so shorter hellos still parse.
                        requester = read.BaseStream.Position < read.BaseStream.Length ? read.ReadString() : null;
                        // The protocol number is checked only after all hello fields are read,
                        // keeping the stream position consistent.
                        if (protocol != 1) { wire.Send(107, w => w.Write(T("versions de Browser++ incompatibles", "incompatible Browser++ versions"))); return; }
                    }
                    log(string.Format(T("Connexion de {0}.", "Connection from {0}."), from) + (requester != null ? " " + requester : ""));
                    // The reply carries this PC's version, name, core count, slot count and
                    // hardware summary. It is sent before the version comparison, so a refused
                    // peer still learns which version this PC runs.
                    wire.Send(101, w => { w.Write(1); w.Write(ApplicationVersion.Current); w.Write(Environment.MachineName); w.Write(Environment.ProcessorCount); w.Write(AgentSlots(coresSetting())); w.Write(MachineInfo.Summary); });
                    if (version != ApplicationVersion.Current) { log(string.Format(T("Refusé : {0} a Browser++ {1}, ce PC {2}. Installez la même version sur les deux PC.", "Refused: {0} runs Browser++ {1}, this PC {2}. Install the same version on both PCs."), from, version, ApplicationVersion.Current)); return; }
                    var job0 = wire.Receive();
                    // jobFolder is assigned before ServeBlender runs, so the finally block below
                    // writes stop files into it and deletes it just as for slideshow jobs.
                    if (job0.Type == 10) { jobFolder = Path.Combine(AgentFolder, "Travail " + Guid.NewGuid().ToString("N")); ServeBlender(wire, job0, jobFolder, from); return; }
                    if (job0.Type != 2) return;
                    var names = new List<string>();
                    var sizes = new List<long>();
                    var stamps = new List<long>();
                    SlideshowChunkJob job;
                    int slots;
                    using (var read = job0.Read()) {
                        var jobXml = read.ReadString();
                        slots = read.ReadInt32();
                        var count = read.ReadInt32();
                        // Caps the declared file count before any per-file read, so a corrupt or
                        // hostile count cannot drive a huge allocation loop.
                        if (count < 0 || count > 200000) throw new IOException("Liste de fichiers invalide.");
                        for (var i = 0; i < count; i++) { names.Add(read.ReadString()); sizes.Add(read.ReadInt64()); stamps.Add(read.ReadInt64()); }
                        using (var reader = new StringReader(jobXml)) job = (SlideshowChunkJob)new XmlSerializer(typeof(SlideshowChunkJob)).Deserialize(reader);
                    }
                    if (job.Encoder == null || !AllowedEncoder.IsMatch(job.Encoder)) throw new IOException(T("réglage d’encodage refusé", "encoding setting refused"));
                    // Rejects jobs whose frame count or render size lies outside 1–2592000 frames
                    // and 1–8192 pixels per side before any file transfer starts.
                    if (job.Frames <= 0 || job.Frames > 2592000 || job.RenderWidth <= 0 || job.RenderWidth > 8192 || job.RenderHeight <= 0 || job.RenderHeight > 8192) throw new IOException(T("travail invalide", "invalid job"));
                    SetFrameRate(job.FrameRate);
                    // Ceiling division. For example, 250 frames with chunks of 100 frames gives
                    // (250 + 99) / 100 = 3 chunks, the last one partial.
                    var chunkCount = (job.Frames + ChunkFrames - 1) / ChunkFrames;

                    var local = Path.Combine(AgentFolder, "Copies");
                    Directory.CreateDirectory(local);
                    var copies = new string[names.Count];
                    var wanted = new List<int>();
                    for (var i = 0; i < names.Count; i++) {
                        // A cached copy is keyed by name, size and timestamp, so an edited source
                        // image maps to a new cache name rather than reusing a stale copy.
                        copies[i] = Path.Combine(local, CacheName(names[i], sizes[i], stamps[i]));
                        var info = new FileInfo(copies[i]);
                        // A copy that exists with the expected length is reused and only has its
                        // write time refreshed, with failures ignored. Anything else is requested
                        // from the peer.
                        if (info.Exists && info.Length == sizes[i]) { try { info.LastWriteTimeUtc = DateTime.UtcNow; } catch (Exception) { } } else wanted.Add(i);
                    }
                    wire.Send(102, w => { w.Write(wanted.Count); foreach (var i in wanted) w.Write(i); });
                    var bytes = wanted.Sum(i => sizes[i]);
                    status(string.Format(CultureInfo.CurrentCulture, T("{0} : réception de {1} images ({2:0} Mo, {3} déjà présentes)…", "{0}: receiving {1} images ({2:0} MB, {3} already here)…"), from, wanted.Count, bytes / 1048576.0, names.Count - wanted.Count));
                    // Tracks which requested indices are still outstanding. Duplicates and
                    // unrequested indices resolve to no target path in the ReadFile callback.
                    var expected = new HashSet<int>(wanted);
                    var copied = 0;
                    while (true) {
                        var message = wire.Receive();
                        if (message.Type == 4) break;
                        if (message.Type == 7) return;
                        if (message.Type != 3) continue;
                        var index = wire.ReadFile(message, i => expected.Contains(i) ? copies[i] : null);
                        expected.Remove(index);
                        // After each file is written, its length is compared with the announced
                        // size, so a truncated transfer fails the job instead of feeding a broken
                        // image to the encoder.
                        if (new FileInfo(copies[index]).Length != sizes[index]) throw new IOException("Copie incomplète : " + names[index]);
                        // Status is refreshed every tenth file and on the last one, limiting UI
                        // updates on large transfers.
                        if (++copied % 10 == 0 || expected.Count == 0) status(string.Format(CultureInfo.CurrentCulture, T("{0} : réception des images {1}/{2}…", "{0}: receiving images {1}/{2}…"), from, copied, wanted.Count));
                    }
                    // Message 4 may arrive before every requested file, so completeness is
                    // verified here.
                    if (expected.Count > 0) throw new IOException(T("images manquantes", "missing images"));
                    var ffmpeg = ThumbnailService.FindFFmpeg();
                    if (ffmpeg == null) throw new IOException(T("ffmpeg est introuvable sur ce PC (installez-le depuis la compression vidéo de Browser++)", "ffmpeg was not found on that PC (install it from Browser++ video compression)"));
                    // Memory per worker is sized on the larger of the render size and the
                    // normalized output size, so whichever is bigger drives the memory limit.
                    var memoryWidth = Math.Max(job.RenderWidth, VideoWidth(NormalizeResolution(job.Height)));
                    var memoryHeight = Math.Max(job.RenderHeight, NormalizeResolution(job.Height));
                    var memorySlots = MemoryWorkers(memoryWidth, memoryHeight);
                    const int NoSessionLimit = int.MaxValue;
                    var sessionSlots = NoSessionLimit;
                    var requestedSlots = slots;
                    // With an explicit request, slots are clamped to the cores and to memory, but
                    // never below 1. Otherwise the agent's own core setting and memory decide.
                    // Example: request 16, 8 cores, memory for 6 gives 6, then 4 chunks cut it to
                    // 4.
                    var slots2 = slots > 0
                        ? Math.Max(1, Math.Min(Math.Min(slots, Environment.ProcessorCount), memorySlots))
                        : Math.Min(AgentSlots(coresSetting()), memorySlots);
                    slots2 = Math.Min(chunkCount, slots2);
                    // NVIDIA encoders are further limited by the number of encode sessions the
                    // card accepts. Zero sessions means this PC cannot run the job at all.
                    if (job.Encoder.StartsWith(NvidiaEncoder, StringComparison.Ordinal)) {
                        var w = VideoWidth(NormalizeResolution(job.Height));
                        var sessions = NvidiaSessions(ffmpeg, w, NormalizeResolution(job.Height), slots2);
                        if (sessions == 0) throw new IOException(T("la carte NVIDIA de ce PC ne peut pas encoder la vidéo", "the NVIDIA card of that PC cannot encode the video"));
                        sessionSlots = sessions;
                        slots2 = Math.Min(slots2, sessions);
                    }
                    // A reason is produced only when fewer slots are granted than the peer asked
                    // for, counting at most one slot per chunk. It goes back in message 103 and
                    // into the log.
                    var fewer = requestedSlots > 0 && slots2 < Math.Min(requestedSlots, chunkCount) ? FewerCoresReason(Math.Min(requestedSlots, chunkCount), memorySlots, sessionSlots, slots2, CoreMemoryGb(memoryWidth, memoryHeight)) : null;
                    if (fewer == null && requestedSlots > Environment.ProcessorCount && slots2 < requestedSlots) fewer = string.Format(CultureInfo.CurrentCulture, T("{0} demandés : {1} processeurs logiques", "{0} requested: {1} logical processors"), requestedSlots, Environment.ProcessorCount);
                    else if (!HasEncoder(ffmpeg, "libx264")) throw new IOException(T("ffmpeg de ce PC n’a pas l’encodeur libx264", "ffmpeg on that PC has no libx264 encoder"));
                    // Each job gets a fresh GUID-named folder, so concurrent or leftover folders
                    // never collide.
                    jobFolder = Path.Combine(AgentFolder, "Travail " + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(jobFolder);
                    job.Ffmpeg = ffmpeg;
                    job.Storage = null;
                    job.ParentId = Process.GetCurrentProcess().Id;
                    job.Workers = slots2;
                    job.ClaimMode = 2;
                    // MapFrom and MapTo are parallel arrays pairing each sender-side name with its
                    // local cached copy at the same index.
                    job.MapFrom = names.ToArray();
                    job.MapTo = copies;
                    var jobFile = Path.Combine(jobFolder, "travail.xml");
                    using (var writer = File.Create(jobFile)) new XmlSerializer(typeof(SlideshowChunkJob)).Serialize(writer, job);
                    var executable = WorkerExecutable;
                    for (var i = 0; i < slots2; i++) {
                        // Each worker receives the shared job file plus its own index, from 0 to
                        // slots2 − 1. Workers run at below-normal priority, and a failure to set
                        // the priority is ignored.
                        var start = new ProcessStartInfo(executable, "--rendu-mp4 " + Quote(jobFile) + " " + i) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable) };
                        var worker = Process.Start(start);
                        try { worker.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
                        workers.Add(worker);
                    }
                    log(string.Format(CultureInfo.CurrentCulture, T("Rendu pour {0} : {1} cœurs, {2} × {3}.", "Rendering for {0}: {1} cores, {2} × {3}."), from, slots2, job.RenderWidth, job.RenderHeight) + (fewer != null ? " (" + fewer + ")" : ""));
                    wire.Send(103, w => { w.Write(slots2); w.Write(fewer ?? ""); });
                    // One 104 message is sent per started worker, after 103 has announced the
                    // worker count.
                    for (var i = 0; i < slots2; i++) wire.Send(104, null);
                    // Work is told the job is finished when every worker process has exited.
                    // Worker state and chunk output are read from per-index files under the job
                    // folder.
                    Work(wire, jobFolder, chunkCount, slots2, () => workers.All(w => w.HasExited),
                         from, job.Frames, ChunkFrames, i => File.ReadAllText(StateFile(jobFolder, i)), c => AgentChunkFile(jobFolder, c));
                }
                catch (Exception error) {
                    // An exception during shutdown is expected and is not logged or reported.
                    if (closing) return;
                    // Socket errors, end of stream and IO errors wrapping a socket error are all
                    // reported as a lost connection. Other errors pass their own message back to
                    // the peer.
                    var reason = error is SocketException || error is EndOfStreamException || (error is IOException && error.InnerException is SocketException) ? T("connexion perdue", "connection lost") : error.Message;
                    log(string.Format(T("Travail de {0} arrêté : {1}", "Job from {0} stopped: {1}"), from, reason));
                    try { wire.Send(107, w => w.Write(reason)); } catch (Exception) { }
                }
                finally {
                    // Stop files are written both in the job folder and in its render subfolder,
                    // the latter used by Blender jobs, before waiting on processes.
                    if (jobFolder != null) try { File.WriteAllText(StopFile(jobFolder), ""); } catch (Exception) { }
                    if (jobFolder != null) try { File.WriteAllText(StopFile(Path.Combine(jobFolder, "render")), ""); } catch (Exception) { }
                    // Each worker gets five seconds to exit after the stop file before it is
                    // killed. It is disposed either way, and then the folder is deleted
                    // recursively.
                    foreach (var worker in workers) { try { if (!worker.WaitForExit(5000)) worker.Kill(); } catch (Exception) { } worker.Dispose(); }
                    if (jobFolder != null) try { Directory.Delete(jobFolder, true); } catch (Exception) { }
                }
            }

            /// <summary>
            /// Serves a Blender job. The scene files are validated and received into folder, then
            /// one BlenderRunner renders segments into folder/render while Work relays progress.
            /// There is no cache here: every file is requested on each job.
            /// </summary>
            private void ServeBlender(Wire wire, WireMessage message, string folder, string from) {
                var names = new List<string>();
                var sizes = new List<long>();
                string version;
                int frames, height;
                using (var read = message.Read()) {
                    version = read.ReadString();
                    frames = read.ReadInt32();
                    height = read.ReadInt32();
                    var count = read.ReadInt32();
                    // At least two scene files are required, and at most 100000.
                    if (count < 2 || count > 100000) throw new IOException(T("travail invalide", "invalid job"));
                    for (var i = 0; i < count; i++) { names.Add(read.ReadString()); sizes.Add(read.ReadInt64()); }
                }
                // height is used as the number of frames per segment (see chunks below and the log
                // text). Every file name must match SceneFileName and be unique ignoring case, so
                // two names cannot land on the same local path.
                if (frames <= 0 || frames > 2592000 || height < 30 || height > 108000 || names.Any(n => !SceneFileName.IsMatch(n))
                    || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count || sizes.Any(s => s < 0))
                    throw new IOException(T("travail invalide", "invalid job"));
                var blender = SlideshowBlender.FindExecutable(BlenderPreferred);
                if (blender == null) throw new IOException(string.Format(T("Blender n’est pas installé sur ce PC (installez Blender {0})", "Blender is not installed on that PC (install Blender {0})"), version));
                var local = SlideshowBlender.VersionOf(blender);
                // The Blender version must equal the sender's exactly, otherwise the job is
                // refused before any transfer.
                if (local != version) throw new IOException(string.Format(T("Blender {0} sur ce PC, {1} sur le PC principal : installez la même version", "Blender {0} on that PC, {1} on the main PC: install the same version"), local, version));
                // Ceiling division. For example, 250 frames with segments of 100 gives (250 + 99)
                // / 100 = 3 segments.
                var chunks = (frames + height - 1) / height;
                Directory.CreateDirectory(folder);
                var render = Path.Combine(folder, "render");
                Directory.CreateDirectory(render);
                var locals = names.Select(n => Path.Combine(folder, n)).ToArray();
                // Requests indices 0 through count − 1, that is, every scene file.
                wire.Send(102, w => { w.Write(names.Count); for (var i = 0; i < names.Count; i++) w.Write(i); });
                status(string.Format(CultureInfo.CurrentCulture, T("{0} : réception de la scène Blender ({1:0} Mo)…", "{0}: receiving the Blender scene ({1:0} MB)…"), from, sizes.Sum() / 1048576.0));
                var expected = new HashSet<int>(Enumerable.Range(0, names.Count));
                while (true) {
                    message = wire.Receive();
                    if (message.Type == 4) break;
                    if (message.Type == 7) return;
                    if (message.Type != 3) continue;
                    var index = wire.ReadFile(message, i => expected.Contains(i) ? locals[i] : null);
                    expected.Remove(index);
                    if (new FileInfo(locals[index]).Length != sizes[index]) throw new IOException("Copie incomplète : " + names[index]);
                }
                if (expected.Count > 0) throw new IOException(T("scène incomplète", "incomplete scene"));
                var script = SlideshowBlender.WriteScript(folder);
                var engine = "";
                try {
                    // Width, height and quality are pulled from scene.json only to label the log
                    // and progress text. Any failure here leaves engine as far as it got and does
                    // not stop the render.
                    var json = File.ReadAllText(Path.Combine(folder, "scene.json"));
                    var mw = Regex.Match(json, "\"width\":(\\d+)");
                    var mh = Regex.Match(json, "\"height\":(\\d+)");
                    var mq = Regex.Match(json, "\"quality\":(\\d+)");
                    // A missing quality falls back to 0 for EngineName, and the "Blender " prefix
                    // is removed because the version is printed separately.
                    engine = SlideshowBlender.EngineName(mq.Success ? int.Parse(mq.Groups[1].Value, CultureInfo.InvariantCulture) : 0).Replace("Blender ", "");
                    if (mw.Success && mh.Success) engine += " · " + mw.Groups[1].Value + " × " + mh.Groups[1].Value;
                }
                catch (Exception) { }
                var runner = new SlideshowVideo.BlenderRunner(blender, folder, script, render, frames, height, true, log);
                runner.Start();
                log(string.Format(CultureInfo.CurrentCulture, T("Rendu Blender {0} ({4}) pour {1} : {2} tronçons de {3} images.", "Blender {0} rendering ({4}) for {1}: {2} segments of {3} frames."), local, from, chunks, height, engine));
                // Blender jobs always announce a single worker, followed by exactly one 104
                // message.
                wire.Send(103, w => w.Write(1));
                wire.Send(104, null);
                var encoder = ThumbnailService.FindFFmpeg();
                // Starting after 3 seconds and then every 4 seconds, a preview is produced from
                // the render folder while Work runs. The finally block disposes the timer before
                // stopping the runner.
                var preview = new Timer(_ => SlideshowVideo.BlenderPreview(encoder, render, 0), null, 3000, 4000);
                try {
                    // Segment files are named by zero-padded index, for example segment 7 maps to
                    // render/00007.mkv. The job is treated as finished once the runner reports
                    // Stopped.
                    Work(wire, render, chunks, 1, () => runner.Stopped, from, frames, height,
                        i => runner.State(), c => Path.Combine(render, c.ToString("D5", CultureInfo.InvariantCulture) + ".mkv"),
                        string.Format(T("Blender {0} · {1} sur {2}", "Blender {0} · {1} on {2}"), local, engine, MachineInfo.Graphics ?? T("la carte graphique", "the graphics card")));
                }
                finally { preview.Dispose(); runner.Stop(); }
            }
        }
    }
}
