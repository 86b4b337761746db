/*
 * Runs the agent side of a shared video render, trading messages with the requesting machine over
 * a Wire and steering the local render workers through marker files in a job folder. A reader
 * thread feeds incoming messages into a queue. The main loop turns segment offers into offer files
 * and sends finished segments back once their done files appear. It also turns error files and
 * per-core state strings into logs, a once-a-second progress report and the Progress event. Cached
 * input copies are named by a hash of path, size and date, and stale copies and leftover job
 * folders are swept. Dispose raises the shared closing flag that ends the loop.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Windows;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        // Takes part in a rendering requested by another machine of the network : renders the
        // segments it is handed and sends them back.
        private sealed partial class RenderAgent : IDisposable
        {
            /// <summary>
            /// Message type codes read from the wire; ReceivedStop ends the reader thread and is
            /// also queued locally when the connection fails.
            /// </summary>
            private const int ReceivedStop = 7, ReceivedJournalRequest = 6, ReceivedProgress = 9, ReceivedChunk = 5;
            /// <summary>
            /// Message type codes written by this agent: a finished segment, a ready signal, the
            /// periodic progress report and the final end notice.
            /// </summary>
            private const int SentResult = 106, SentReady = 104, SentProgress = 105, SentEnd = 108;

            /// <summary>
            /// Accepts only the scene description, the frame list, and texture or normal images
            /// numbered with one to six digits, in any letter case.
            /// </summary>
            private static readonly Regex SceneFileName = new Regex(
                "^(?:scene\\.json|frames\\.jsonl|(?:texture|normal)-[0-9]{1,6}\\.png)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            /// <summary>
            /// Captures the segment number from a line starting with this marker; the frame pattern
            /// below captures a frame number anywhere in a line.
            /// </summary>
            private static readonly Regex BlenderSegment = new Regex(
                @"^Browser\+\+ segment (\d+)", RegexOptions.CultureInvariant);
            private static readonly Regex BlenderFrame = new Regex(
                @"Video append frame (\d+)", RegexOptions.CultureInvariant);

            // The connection's reads run on a thread of its own : synchronous reads cannot be
            // cancelled, which made a lost worker hang the rendering and forbade closing the
            // manager. Messages reach this loop through a queue, with a timeout on each wait.
            private void Work(Wire wire, string folder, int chunks, int slots, Func<bool> allStopped,
                string from, int totalFrames, int chunkFrames, Func<int, string> readState,
                Func<int, string> resultFile, string workerLabel = null)
            {
                // Filled only by the reader thread and drained by the loop below, so the loop
                // never blocks on the socket itself.
                BlockingCollection<WireMessage> inbox = new BlockingCollection<WireMessage>();
                // Set before the reader queues its synthetic stop, so the loop finds the cause
                // when it takes that stop.
                Exception lost = null;
                Thread reader = new Thread(delegate()
                    {
                        try
                        {
                            WireMessage first;
                            do
                            {
                                // Reads until a stop arrives; any exception, a closed connection
                                // included, records the cause and queues a stop so the loop ends
                                // with an error instead of waiting forever.
                                first = wire.Receive();
                                inbox.Add(first);
                            } while (first.Type != ReceivedStop);
                        }
                        catch (Exception e) { lost = e; inbox.Add(new WireMessage { Type = ReceivedStop }); }
                    }) { IsBackground = true, Name = "Agent de rendu (lecture)" };
                reader.Start();
                // Segment indexes in arrival order; with sent, offered.Count - sent.Count is the
                // number still rendering.
                List<int> offered = new List<int>();
                HashSet<int> sent = new HashSet<int>();
                bool wantsJournal = false;
                DateTime lastStatus = DateTime.MinValue;
                // overall is the requester's whole-job fraction, -1 until reported; earliest and
                // earliestTime keep the first positive value and its time as the base for the end
                // estimate.
                double overall = -1, earliest = 0;
                DateTime started = DateTime.UtcNow,
                    earliestTime = DateTime.MinValue;
                Queue<Tuple<DateTime, int>> history = new Queue<Tuple<DateTime, int>>();
                // Latest artwork number per segment, resent in full with every progress report.
                Dictionary<int, int> chunkArtworks = new Dictionary<int, int>();
                // Cores whose error has been handled, so each failure is logged once.
                HashSet<int> dead = new HashSet<int>();
                int lastFrames = 0;
                while (!closing)
                {
                    WireMessage m;
                    // Waits up to 300 ms only when nothing is pending; with segments outstanding
                    // or the journal requested it just drains what is queued and goes on to poll
                    // files.
                    while (inbox.TryTake(out m, offered.Count == sent.Count && !wantsJournal ? 300 : 0))
                    {
                    if (m.Type == ReceivedStop)
                    {
                        // A stop caused by a read failure becomes an IOException carrying the
                        // cause; a real stop from the requester ends the work normally.
                        if (lost != null) throw new IOException(T("connexion perdue", "connection lost"), lost);
                        log(string.Format(T("{0} a arrêté l’export.", "{0} stopped the export."), from));
                        return;
                    }
                    if (m.Type == ReceivedJournalRequest) wantsJournal = true;
                    else if (m.Type == ReceivedProgress)
                    {
                        using (BinaryReader r = m.Read()) overall = r.ReadDouble();
                        // Only the first positive value fixes the baseline; later messages just
                        // update overall.
                        if (overall > 0 && earliestTime == DateTime.MinValue)
                        {
                            earliestTime = DateTime.UtcNow; earliest = overall;
                        }
                    }
                    else if (m.Type == ReceivedChunk)
                    {
                        int index;
                        using (BinaryReader r = m.Read()) index = r.ReadInt32();
                        // An index outside 0..chunks-1, or one offered twice, is a protocol error
                        // that ends the work.
                        if (index < 0 || index >= chunks || offered.Contains(index))
                            throw new IOException("Tronçon invalide.");
                        offered.Add(index);
                        // The empty offer file lets the local workers render this segment.
                        File.WriteAllText(OfferFile(folder, index), "");
                    }
                    }
                    // Copied with ToList because sent changes inside. A segment is returned once
                    // its done file exists; the send gives up when closing is set, and the result
                    // file is then deleted, a failed delete being ignored.
                    foreach (int index in offered.Where(delegate(int c) { return !sent.Contains(c); }).ToList())
                        if (File.Exists(DoneFile(folder, index)))
                        {
                            wire.SendFile(SentResult, index, resultFile(index), delegate() { return closing; });
                            try { File.Delete(resultFile(index)); }
                            catch (Exception ex) { }
                            sent.Add(index);
                            // After the journal request no ready signal follows a returned
                            // segment.
                            if (!wantsJournal) wire.Send(SentReady, null);
                        }
                    // An agent rendering on the machine that asked for it leaves no place to look
                    // at its grimaces during the export, with everything else closed ; the signal
                    // lets the manager say what happened to the person still at the controls.
                    for (int core = 0; core < slots; core++)
                        if (!dead.Contains(core) && File.Exists(ErrorFile(folder, core)))
                        {
                            string problem;
                            // An unreadable or empty error file is retried on the next pass, since
                            // the core is not yet marked dead.
                            try { problem = File.ReadAllText(ErrorFile(folder, core)); }
                            catch (Exception ex) { continue; }
                            if (string.IsNullOrEmpty(problem)) continue;
                            problem = problem.Split('\n')[0].Trim();
                            // Only the first line is kept; with workerLabel set, any error ends
                            // the whole work instead of letting other cores continue.
                            if (workerLabel != null) throw new IOException(problem);
                            dead.Add(core);
                            int chunk = -1;
                            // The segment is the first field of the core's state; if reading it
                            // throws, chunk stays -1 and nothing is reclaimed.
                            try { int.TryParse(readState(core).Split(';')[0], out chunk); } catch (Exception ex) { }
                            // Its half-finished chunk is reclaimed at once so that another core
                            // can take it.
                            if (chunk >= 0 && !File.Exists(DoneFile(folder, chunk)))
                                try { File.Delete(ClaimFile(folder, chunk)); }
                                catch (Exception ex) { }
                            // Core and segment numbers are shown from 1; with 4 slots, the second
                            // failure logs that 2 cores carry on.
                            log(string.Format(CultureInfo.CurrentCulture,
                                T("Cœur {0} arrêté ({1}){2} ; {3} cœurs continuent.", "Core {0} stopped ({1}){2}; {3} cores carry on."), core + 1, problem,
                                chunk >= 0 ? string.Format(CultureInfo.CurrentCulture, T(" : tronçon {0} repris par un autre cœur", ": segment {0} taken by another core"), chunk + 1) : "",
                                slots - dead.Count));
                            // Once every core has failed, the work ends with the last error.
                            if (dead.Count >= slots) throw new IOException(problem);
                        }
                    // Every worker is stopped and the closing message had no connection to be
                    // announced through : the agent learns it another way rather than staying on
                    // for a final encode that will never come.
                    if (offered.Count > sent.Count && allStopped()) throw new IOException(T("les processus de rendu se sont arrêtés", "the rendering processes stopped"));
                    // Status work runs at most once per second, though the loop turns every 300 ms
                    // or faster.
                    if (DateTime.UtcNow - lastStatus > TimeSpan.FromSeconds(1.0))
                    {
                        lastStatus = DateTime.UtcNow;
                        int framesDone = 0;
                        AgentCore[] cores = new AgentCore[slots];
                        for (int core = 0; core < slots; core++)
                        {
                            cores[core] = new AgentCore { Chunk = -1, Preview = Path.Combine(folder, "apercu-" + core + ".jpg"), Label = workerLabel };
                            try
                            {
                                // State fields are segment; frames done; artwork; frames done in
                                // the segment. Missing or unparsable fields are skipped, and an
                                // exception leaves the core shown as idle.
                                string[] state = (readState(core) ?? "").Split(';');
                                int done;
                                if (state.Length > 1 && int.TryParse(state[1], out done)) framesDone += done;
                                int chunk, artwork;
                                if (state.Length > 2 && int.TryParse(state[0], out chunk) && chunk >= 0 &&
                                    int.TryParse(state[2], out artwork)) chunkArtworks[chunk] = artwork;
                                int chunkDone;
                                if (state.Length > 3 && int.TryParse(state[0], out chunk) && int.TryParse(state[3], out chunkDone) &&
                                    chunk >= 0 && chunk < chunks && !File.Exists(DoneFile(folder, chunk)))
                                {
                                    // The last segment is cut at totalFrames: with 250 frames in
                                    // segments of 100, segment 2 spans min(250, 300) - 200 = 50
                                    // frames, so 25 done shows 0.5. A finished segment is not
                                    // shown in progress.
                                    int length = Math.Min(totalFrames, (chunk + 1) * chunkFrames) - chunk * chunkFrames;
                                    cores[core].Chunk = chunk;
                                    cores[core].Fraction = length > 0 ? Math.Min(1.0, chunkDone / (double)length) : 0;
                                }
                            }
                            catch (Exception ex) { }
                        }
                        lastFrames = framesDone;
                        // Payload: total frames done, then the artwork entry count and each
                        // segment and artwork pair.
                        wire.Send(SentProgress, delegate(BinaryWriter w)
                        {
                            w.Write(framesDone);
                            w.Write(chunkArtworks.Count);
                            foreach (var pair in chunkArtworks)
                            {
                                w.Write(pair.Key);
                                w.Write(pair.Value);
                            }
                        });
                        status(string.Format(CultureInfo.CurrentCulture,
                            T("Rendu pour {0} · {1} · {2} tronçons renvoyés · {3} en cours", "Rendering for {0} · {1} · {2} segments sent back · {3} in progress"), from,
                            workerLabel ?? string.Format(CultureInfo.CurrentCulture, T("{0} cœurs", "{0} cores"), slots), sent.Count, offered.Count - sent.Count));
                        DateTime now = DateTime.UtcNow;
                        // Entries older than 20 seconds are dropped but one always stays, so Peek
                        // cannot fail; rate is frames gained since that entry over the time
                        // between.
                        history.Enqueue(Tuple.Create(now, framesDone));
                        while (history.Count > 1 && now - history.Peek().Item1 > TimeSpan.FromSeconds(20)) history.Dequeue();
                        Tuple<DateTime, int> oldest = history.Peek();
                        double elapsed = (now - oldest.Item1).TotalSeconds;
                        DateTime? end = null;
                        // Extrapolates overall progress after more than 5 seconds: 0.1 at first
                        // and 0.4 sixty seconds later give 60 * 0.6 / 0.3 = 120 seconds more. The
                        // result is local time, unlike the UTC stamps.
                        if (overall > earliest && overall < 1 && earliestTime != DateTime.MinValue)
                        {
                            double window = (now - earliestTime).TotalSeconds;
                            if (window > 5) end = DateTime.Now.AddSeconds(window * (1 - overall) / (overall - earliest));
                        }
                        if (Progress != null) Progress(new AgentSnapshot
                        {
                            From = from, Requester = requester,
                            Share = totalFrames > 0 ? framesDone / (double)totalFrames : 0,
                            Cores = cores, Sent = sent.Count, Running = offered.Count - sent.Count,
                            Frames = framesDone,
                            Rate = elapsed > 0 ? (framesDone - oldest.Item2) / elapsed : 0,
                            Overall = overall, End = end, Elapsed = now - started
                        });
                    }
                    // Normal completion needs both the journal request and every offered segment
                    // returned; the end file is written first, a failure being ignored.
                    if (wantsJournal && offered.Count == sent.Count)
                    {
                        try { File.WriteAllText(Path.Combine(folder, EndFileName), ""); }
                        catch (Exception ex) { }
                        wire.Send(SentEnd, null);
                        // The frame count is capped at totalFrames: 300 of 1000 logs 30 %.
                        log(string.Format(CultureInfo.CurrentCulture, T("Terminé pour {0} : {1} tronçons rendus, {2:0} % de la vidéo, en {3}.", "Finished for {0}: {1} segments rendered, {2:0}% of the video, in {3}."),
                            from, sent.Count, totalFrames > 0 ? 100.0 * Math.Min(totalFrames, lastFrames) / totalFrames : 0, DurationText((DateTime.UtcNow - started).TotalSeconds)));
                        return;
                    }
                    // The take above did not wait while segments are outstanding, so this pause
                    // paces file polling to about 300 ms.
                    if (offered.Count > sent.Count) Thread.Sleep(300);
                }
            }

            // The download areas are kept between jobs, named by a fingerprint of the file's
            // path, size and date.
            private static string CacheName(string original, long size, long ticks)
            {
                // Extensions over 10 characters or with anything but a dot, letters and digits are
                // dropped, leaving a plain hash.
                string extension = Path.GetExtension(original) ?? "";
                if (extension.Length > 10 || !Regex.IsMatch(extension, "^[.A-Za-z0-9]*$")) extension = "";
                byte[] hash;
                using (SHA1 sha = SHA1.Create())
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(original.ToUpperInvariant() + "|" + size + "|" + ticks));
                // SHA-1 yields 20 bytes, so the name is 40 lowercase hex digits plus the kept
                // extension.
                return string.Concat(hash.Select(delegate(byte b) { return b.ToString("x2"); })) + extension;
            }

            /// <summary>
            /// Deletes cached copies unwritten for 30 days and every .part file, then removes every
            /// directory named "Travail *" whatever its age; each failure is ignored.
            /// </summary>
            private static void CleanCache()
            {
                try
                {
                    string copies = Path.Combine(AgentFolder, "Copies");
                    if (Directory.Exists(copies))
                        foreach (FileInfo file in new DirectoryInfo(copies).GetFiles())
                            if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30) ||
                                file.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                                try { file.Delete(); }
                                catch (Exception ex) { }
                    // A working directory whose agent died keeps its inputs indefinitely.
                    if (Directory.Exists(AgentFolder))
                        foreach (DirectoryInfo jobFolder in new DirectoryInfo(AgentFolder).GetDirectories("Travail *"))
                            try { jobFolder.Delete(true); }
                            catch (Exception ex) { }
                }
                catch (Exception ex) { }
            }

            // An agent's consent is also withdrawn elsewhere (unchecking the rendering setting),
            // which can happen while it waits for frames.
            public void Dispose()
            {
                // Raising closing first lets Work leave its loop on its next pass and makes a
                // running segment send give up; the listener and discovery are then shut, errors
                // ignored.
                closing = true;
                try { if (listener != null) listener.Stop(); }
                catch (Exception ex) { }
                try { if (discovery != null) discovery.Close(); }
                catch (Exception ex) { }
            }
        }
    }
}
