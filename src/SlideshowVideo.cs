/*
 * Turns a slideshow into video and spreads the work across processes and machines. A gallery
 * renderer poses and draws each frame of one chunk, copies its BGRA pixels and streams them to an
 * ffmpeg process's standard input, returning false on cancellation and raising when ffmpeg fails.
 * A Blender runner starts Blender, follows the segment and frame markers in its output under one
 * lock, and after a non-zero exit deletes the crashed segment's part files and restarts it, until
 * one segment key has crashed three times or thirty restarts are spent. Wire frames a TCP stream
 * as a type byte, an eight-byte length and a body, and streams file bodies straight to disk
 * through a temporary .part file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        private sealed partial class GalleryChunkRenderer
        {
            /// <summary>
            /// Renders frames from chunk*ChunkFrames up to, but not including, the lesser of
            /// plan.Frames and the next chunk's start, so the last chunk can be shorter. Returns
            /// true once ffmpeg has written the chunk file, false after cancellation (the partial
            /// file is deleted), and throws when ffmpeg stops or fails.
            /// </summary>
            internal async Task<bool> RenderChunk(ChunkPlan plan, int chunk, CancellationToken token)
            {
                int start = chunk * ChunkFrames;
                int end = Math.Min(plan.Frames, start + ChunkFrames);
                bool stillShown;

                // Pose is run on up to WarmUpFrames frames before start without drawing or
                // encoding them; the range is clipped at frame 0, so chunk 0 skips this loop.
                for (int warm = Math.Max(0, start - WarmUpFrames); warm < start; ++warm)
                    Pose(warm, out stillShown);

                string file = plan.ChunkFile(chunk);
                StringBuilder errors = new StringBuilder();
                // ffmpeg reads raw BGRA frames of RenderWidth x RenderHeight from standard input
                // ("-i -"), drops audio, applies the plan's encoder options and writes yuv420p,
                // overwriting any existing file because of -y.
                string arguments = "-hide_banner -loglevel error -y -f rawvideo -pix_fmt bgra -s " + c.RenderWidth + "x" +
                                   c.RenderHeight + " -r " + FpsArg + " -i - -an " + plan.Encoder + " -pix_fmt yuv420p -r " +
                                   FpsArg + " " + Quote(file);
                // UseShellExecute must be false for standard input and standard error to be
                // redirected.
                Process process = Process.Start(new ProcessStartInfo(c.Ffmpeg, arguments) { UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true });
                try
                {
                    // Standard error arrives on another thread, so it is appended under a lock on
                    // the builder; the text ends up in the exception messages below.
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                            lock (errors) errors.AppendLine(e.Data);
                    };
                    process.BeginErrorReadLine();

                    Stream stream = process.StandardInput.BaseStream;
                    // Holds the pending write of the previous frame; it starts completed, so the
                    // first await returns at once.
                    Task previous = Task.FromResult(0);
                    // Four bytes per BGRA pixel, so a width of 1920 gives a stride of 7680.
                    int stride = c.RenderWidth * 4;
                    bool lastBlack = false;

                    for (int frame = start; !token.IsCancellationRequested && frame < end; ++frame)
                    {
                        // ffmpeg is checked before every frame, so an early exit surfaces with its
                        // error text rather than as a failed pipe write.
                        if (process.HasExited)
                            throw new IOException(T("ffmpeg s’est arrêté : ", "ffmpeg stopped: ") + errors.ToString().Trim());
                        // With Opening 3 and PictureTime 20, a frame at 24 s gives within 21 and
                        // intoEnding 1, so when Ending is positive the ending is drawn one second
                        // in; during the pictures intoEnding is negative and is what title.Render
                        // receives.
                        double seconds = frame / Fps;
                        double within = seconds - c.Opening;
                        bool stage = seconds < c.Opening;
                        bool showingEnding = c.Ending > 0 && within >= c.PictureTime;
                        double intoEnding = within - c.PictureTime;

                        if (showingEnding)
                            title.RenderGalleryEnding(c.Settings.Ending, intoEnding);
                        else
                            title.Render(stage ? c.Settings.Title : null, stage ? seconds : intoEnding);

                        // Pose reports the panel for this frame and whether the gallery is on
                        // screen; when it is, the panel is published to plan.Artwork with a
                        // volatile write.
                        int panel = Pose(frame, out stillShown);
                        gallery.Visibility = stillShown ? Visibility.Visible : Visibility.Hidden;
                        if (stillShown)
                        {
                            Volatile.Write(ref plan.Artwork[chunk], panel);

                            // Every panel the gallery asks for is filled before drawing; decoding
                            // runs through Task.Run, and the loop ends when NextPanel returns a
                            // negative index.
                            while ((panel = gallery.NextPanel()) >= 0)
                            {
                                string path = c.Settings.Paths[panel];
                                BitmapSource photo = await Task.Run(() => c.DecodePhoto(path));
                                await gallery.PrepareObjectAsync(panel, photo);
                                gallery.SetPhoto(panel, photo);
                            }
                        }

                        // Without an ending the black layer fades in over the last second: with
                        // Total 30, a frame at 29.5 s gets opacity 0.5 and one at 30 s gets 1;
                        // with an ending it stays clear.
                        black.Opacity = c.Ending == 0 ? Math.Max(0, Math.Min(1, (seconds - (c.Total - 1)) / 1)) : 0;
                        // Progress runs from 0 to 1 across c.Frames; with a single frame it is 0,
                        // which avoids dividing by zero.
                        if (camcorder != null)
                            camcorder.Update(seconds, c.Frames > 1 ? frame / (double)(c.Frames - 1) : 0);

                        scene.UpdateLayout();
                        target.Clear();
                        target.Render(scene);
                        // A preview image is saved at most once every 1.5 seconds.
                        if (PreviewFile != null && previewClock.ElapsedMilliseconds > 1500)
                        {
                            previewClock.Restart();
                            SavePreview();
                        }

                        // The two buffers alternate by frame parity, and awaiting the previous
                        // write before copying keeps at most one write pending, so the buffer
                        // reused two frames later is free.
                        byte[] buffer = buffers[frame % 2];

                        await previous;
                        target.CopyPixels(buffer, stride, 0);

                        // A black frame after one that was not black is drawn again, up to three times.
                        for (int attempt = 0; attempt < 3 && !lastBlack && IsBlackFrame(buffer); ++attempt)
                        {
                            // Between tries a full collection runs and the loop waits 50 ms before
                            // the scene is laid out and drawn again; a black frame that follows a
                            // black one is accepted at once, so real black passages cost no
                            // retries.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            await Task.Delay(50);
                            scene.UpdateLayout();
                            target.Clear();
                            target.Render(scene);
                            target.CopyPixels(buffer, stride, 0);
                        }
                        lastBlack = IsBlackFrame(buffer);
                        // The write is not awaited here, so it overlaps with drawing the next
                        // frame.
                        previous = stream.WriteAsync(buffer, 0, buffer.Length);
                        // Counted atomically because the plan's progress is read from elsewhere.
                        Interlocked.Increment(ref plan.FramesDone);
                    }

                    // The last write must finish before ffmpeg is either killed or told the input
                    // has ended.
                    await previous;

                    // On cancellation ffmpeg is killed, given up to three seconds to exit, and its
                    // unfinished output file is deleted.
                    if (token.IsCancellationRequested)
                    {
                        try { process.Kill(); }
                        catch (Exception) { }
                        process.WaitForExit(3000);
                        try { File.Delete(file); }
                        catch (Exception) { }
                        return false;
                    }

                    // Closing standard input marks the end of the frames so ffmpeg can finish the
                    // file; the wait for exit runs on a pool thread.
                    stream.Close();
                    await Task.Run(() => process.WaitForExit());

                    // A chunk counts as done only with exit code 0 and an existing output file.
                    if (process.ExitCode != 0 || !File.Exists(file))
                        throw new IOException(T("ffmpeg n’a pas pu créer un tronçon : ", "ffmpeg could not create a segment: ") + errors.ToString().Trim());
                    return true;
                }
                catch (Exception)
                {
                    // Any failure kills ffmpeg if it is still running before the exception is
                    // rethrown; the process object is disposed in every case.
                    try { if (!process.HasExited) process.Kill(); }
                    catch (Exception) { }
                    throw;
                }
                finally { process.Dispose(); }
            }
        }

        /// <summary>A Blender rendering shared out in pieces: its workspace, folder, version, frames and files.</summary>
        internal sealed class BlenderShare
        {
            internal string Workspace, Folder, Version;
            internal int Frames, ChunkSize, Chunks;
            internal string[] Files;
        }

        /// <summary>Runs Blender on this computer and watches it: follows the segment and frame it reports, restarts it
        /// after a crash, and gives up once a segment has crashed too often or the restarts have run out.</summary>
        internal sealed class BlenderRunner
        {
            private readonly string executable, workspace, script, folder;
            private readonly int frames, chunkSize;
            private readonly bool offered;
            private readonly Action<string> log;

            private readonly object gate = new object();
            private readonly Queue<string> lines = new Queue<string>();
            /// <summary>
            /// Crash counts keyed by segment; the key -1 collects exits with no reported segment or
            /// one whose done file already exists.
            /// </summary>
            private readonly Dictionary<int, int> crashes = new Dictionary<int, int>();
            private Process process;
            /// <summary>
            /// segment is -1 until Blender reports one; inSegment counts frames done in it, and
            /// finished sums the lengths of segments already left behind.
            /// </summary>
            private int segment = -1, inSegment, finished;
            private int restarts;
            private volatile bool stopped, stopping;
            private volatile string failure;

            internal BlenderRunner(string executable, string workspace, string script, string folder, int frames,
                int chunkSize, bool offered, Action<string> log)
            {
                this.executable = executable;
                this.workspace = workspace;
                this.script = script;
                this.folder = folder;
                this.frames = frames;
                this.chunkSize = chunkSize;
                this.offered = offered;
                this.log = log;
            }

            internal bool Stopped { get { return stopped; } }
            internal string Failure { get { return failure; } }
            internal int Restarts { get { lock (gate) return restarts; } }

            /// <summary>
            /// Frames in segment c, the last one shortened and never below 1: with 250 frames and a
            /// size of 100, segment 2 has 50 and segment 3 gets 1.
            /// </summary>
            internal int Length(int c) { return Math.Max(1, Math.Min(frames, (c + 1) * chunkSize) - c * chunkSize); }

            /// <summary>
            /// All three values come from one locked snapshot, so done always equals finished plus
            /// the current segment's progress.
            /// </summary>
            internal void Read(out int current, out int inCurrent, out int done)
            {
                lock (gate)
                {
                    current = segment;
                    inCurrent = segment >= 0 ? inSegment : 0;
                    done = finished + inCurrent;
                }
            }

            /// <summary>
            /// Returns "segment;done;0;inSegment" in invariant format, or an empty string before
            /// any segment has been reported.
            /// </summary>
            internal string State()
            {
                lock (gate)
                    return segment < 0 ? ""
                        : string.Format(CultureInfo.InvariantCulture, "{0};{1};0;{2}", segment, finished + inSegment, inSegment);
            }

            internal void Start()
            {
                // The chunk size and the claim mode, "offer" or "start", reach the Blender script
                // through environment variables.
                Dictionary<string, string> variables = new Dictionary<string, string>
                {
                    { "BROWSERPP_BLENDER_CHUNK", chunkSize.ToString(CultureInfo.InvariantCulture) },
                    { "BROWSERPP_BLENDER_CLAIM", offered ? "offer" : "start" }
                };
                Process started = SlideshowBlender.StartProcess(executable, workspace, script, variables, OnLine);
                // Lowering the priority is best effort; a failure leaves the process running at
                // its default priority.
                try { started.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
                started.EnableRaisingEvents = true;
                // The handler is attached before HasExited is checked below, so an exit that
                // happened before attachment is still handled.
                started.Exited += delegate { OnExit(started); };
                bool late;
                // The process is stored and the stop flag read under the same lock that Stop
                // takes.
                lock (gate) { process = started; late = stopping; }
                // A Stop that came while no process was stored ends this one at once.
                if (late) { try { started.Kill(); } catch (Exception) { } return; }
                if (started.HasExited) OnExit(started);
            }

            private void OnLine(string line)
            {
                // A segment marker closes the previous segment by adding its full length to
                // finished, then starts counting the new one from zero.
                Match match = LocalBlenderSegment.Match(line);
                int current;
                if (match.Success && int.TryParse(match.Groups[1].Value, out current))
                {
                    lock (gate)
                    {
                        if (segment >= 0) finished += Length(segment);
                        segment = current;
                        inSegment = 0;
                    }
                    return;
                }
                match = LocalBlenderFrame.Match(line);
                if (match.Success && int.TryParse(match.Groups[1].Value, out current))
                {
                    lock (gate)
                        if (segment >= 0) inSegment = Math.Max(0, Math.Min(Length(segment), current - segment * chunkSize));
                    return;
                }
                if (string.IsNullOrWhiteSpace(line)) return;
                lock (gate)
                {
                    // Keeps the last ten non-blank lines, each cut to 300 characters, as detail
                    // for crash reports.
                    if (lines.Count == 10) lines.Dequeue();
                    lines.Enqueue(line.Length > 300 ? line.Substring(0, 300) : line);
                }
            }

            private void OnExit(Process exited)
            {
                int code;
                // An unreadable exit code is treated as -1, which counts as a crash.
                try { code = exited.ExitCode; }
                catch (Exception) { code = -1; }

                int crashed;
                string detail;
                int crashes;
                lock (gate)
                {
                    // Exits of a replaced process, or after the runner has stopped, are ignored.
                    if (!object.ReferenceEquals(process, exited) || stopped) return;
                    // A clean exit, or any exit once Stop has begun, ends the runner without a
                    // restart.
                    if (code == 0 || stopping) { stopped = true; return; }
                    // The current segment is blamed only when its done file is missing; otherwise
                    // the crash falls under key -1.
                    crashed = segment >= 0 && !File.Exists(DoneFile(folder, segment)) ? segment : -1;
                    detail = string.Join(" · ", lines);
                    lines.Clear();
                    segment = -1;
                    inSegment = 0;
                    this.crashes.TryGetValue(crashed, out crashes);
                    this.crashes[crashed] = ++crashes;
                    // The third crash under one key, or any crash after thirty restarts, is final:
                    // the short failure goes to error file 0 and the runner stops.
                    if (crashes > 2 || restarts >= 30)
                    {
                        log(T("Blender s’est arrêté : ", "Blender stopped: ") + detail);
                        failure = ShortBlenderFailure(code, detail);
                        try { File.WriteAllText(ErrorFile(folder, 0), failure); }
                        catch (Exception) { }
                        stopped = true;
                        return;
                    }
                    ++restarts;
                    // Clearing the process lets a Stop that arrives during the restart find
                    // nothing to kill; Start then sees the stopping flag.
                    process = null;
                }
                log(string.Format(CultureInfo.CurrentCulture, T("{0}{1} : relance. Détail : {2}", "{0}{1}: restarting. Details: {2}"),
                    ShortBlenderFailure(code, detail),
                    crashed >= 0 ? string.Format(CultureInfo.CurrentCulture, T(" sur le tronçon {0}", " on segment {0}"), crashed + 1) : "",
                    detail));
                if (crashed >= 0)
                {
                    // Only the crashed segment's files go; the other segments Blender wrote are kept.
                    try
                    {
                        // Part files are matched by the segment number padded to five digits, such
                        // as part-00007-*.mkv.
                        foreach (string part in Directory.GetFiles(folder,
                            "part-" + crashed.ToString("D5", CultureInfo.InvariantCulture) + "-*.mkv"))
                            File.Delete(part);
                    }
                    catch (Exception) { }
                    try { File.Delete(ClaimFile(folder, crashed)); }
                    catch (Exception) { }
                }
                try { exited.Dispose(); }
                catch (Exception) { }
                // A failure to restart is recorded like a final crash.
                try { Start(); }
                catch (Exception e) { failure = e.Message; try { File.WriteAllText(ErrorFile(folder, 0), failure); } catch (Exception) { } stopped = true; }
            }

            /// <summary>
            /// Setting stopping first makes OnExit treat the coming exit as a stop; Blender gets a
            /// stop file and three seconds before it is killed.
            /// </summary>
            internal void Stop()
            {
                Process running;
                lock (gate) { stopping = true; running = process; }
                try
                {
                    if (running != null && !running.HasExited)
                    {
                        File.WriteAllText(StopFile(folder), "");
                        if (!running.WaitForExit(3000)) running.Kill();
                    }
                }
                catch (Exception) { }
                stopped = true;
            }
        }

        /// <summary>One message of the wire protocol. For file messages the body is left on the stream, to be read
        /// with <see cref="Wire.ReadFile"/>.</summary>
        private sealed class WireMessage
        {
            internal byte Type;
            internal long Length;
            internal byte[] Body;

            internal BinaryReader Read()
            {
                // A message without a body reads as empty.
                return new BinaryReader(new MemoryStream(Body ?? new byte[0]), Encoding.UTF8);
            }
        }
    }
}

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        /// <summary>One TCP connection carrying typed, length-prefixed messages and files. Sends are serialised by a
        /// lock so that two of them cannot tangle the byte stream.</summary>
        private sealed class Wire : IDisposable
        {
            /// <summary>
            /// Caps only bodies read into memory; file messages bypass it.
            /// </summary>
            private const long MaxMessage = 64 * 1024 * 1024;

            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private readonly BinaryReader reader;
            private readonly object gate = new object();

            internal Wire(TcpClient client)
            {
                this.client = client;
                client.NoDelay = true;
                // Receives time out after 60 seconds and sends after 120 seconds.
                client.ReceiveTimeout = 60000;
                client.SendTimeout = 120000;
                stream = client.GetStream();
                reader = new BinaryReader(stream, Encoding.UTF8);
            }

            internal IPEndPoint Remote
            {
                get { try { return (IPEndPoint)client.Client.RemoteEndPoint; } catch (Exception) { return null; } }
            }

            /// <summary>
            /// The body is built in memory outside the lock, so only the header and the copy are
            /// serialised.
            /// </summary>
            internal void Send(byte type, Action<BinaryWriter> body = null)
            {
                MemoryStream content = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(content, Encoding.UTF8, true))
                    if (body != null) body(writer);
                lock (gate)
                {
                    byte[] header = new byte[9];
                    header[0] = type;
                    BitConverter.GetBytes(content.Length).CopyTo(header, 1);
                    stream.Write(header, 0, header.Length);
                    // GetBuffer can be longer than the data, so only content.Length bytes are
                    // sent.
                    stream.Write(content.GetBuffer(), 0, (int)content.Length);
                    stream.Flush();
                }
            }

            /// <summary>Sends a message without a body, unless the connection stays busy for more than 300 ms.</summary>
            internal void TrySend(byte type)
            {
                if (!Monitor.TryEnter(gate, 300)) return;
                try
                {
                    // Bytes 1 to 8 stay zero, so the header announces an empty body.
                    byte[] header = new byte[9];
                    header[0] = type;
                    stream.Write(header, 0, header.Length);
                    stream.Flush();
                }
                catch (Exception) { }
                finally { Monitor.Exit(gate); }
            }

            internal void SendFile(byte type, int id, string path, Func<bool> stop)
            {
                // The share flags let other code write or delete the file while it is being sent.
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                {
                    lock (gate)
                    {
                        long length = file.Length;
                        byte[] header = new byte[13];
                        header[0] = type;
                        // The announced length includes the four-byte id that follows the type and
                        // length.
                        BitConverter.GetBytes(length + 4).CopyTo(header, 1);
                        BitConverter.GetBytes(id).CopyTo(header, 9);
                        stream.Write(header, 0, header.Length);

                        byte[] buffer = new byte[64 * 1024];
                        while (length > 0)
                        {
                            // The stop check runs before each 64 KiB block; a file that shrinks
                            // during sending raises, and growth past its starting length is not
                            // sent.
                            if (stop != null && stop()) throw new OperationCanceledException();
                            int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                            if (read <= 0) throw new IOException("Fichier raccourci pendant l’envoi : " + path);
                            stream.Write(buffer, 0, read);
                            length -= read;
                        }
                        stream.Flush();
                    }
                }
            }

            internal WireMessage Receive()
            {
                WireMessage message = new WireMessage { Type = reader.ReadByte(), Length = reader.ReadInt64() };
                // Types 3 and 106 are file messages and are returned with their body still unread;
                // other bodies above 64 MiB are refused.
                if (message.Length < 0) throw new IOException("Message réseau invalide.");
                // File messages keep their body on the stream for ReadFile.
                if (message.Type == 3 || message.Type == 106) return message;
                if (message.Length > MaxMessage) throw new IOException("Message réseau trop long.");
                message.Body = ReadExactly((int)message.Length);
                return message;
            }

            /// <summary>
            /// Loops because one Read can return fewer bytes than asked; a zero read means the peer
            /// closed early.
            /// </summary>
            private byte[] ReadExactly(int count)
            {
                byte[] result = new byte[count];
                int done = 0;
                while (done < count)
                {
                    int read = stream.Read(result, done, count - done);
                    if (read <= 0) throw new EndOfStreamException();
                    done += read;
                }
                return result;
            }

            /// <summary>Reads a file message's body into the place the file will later be taken from, and returns the
            /// id which the message carries; skips the body and raises if the length is out of range or there is no place.</summary>
            internal int ReadFile(WireMessage message, Func<int, string> path, long maxLength = 68719476736L)
            {
                // The body starts with the four-byte id, so the file data is four bytes shorter
                // than the message; the default limit is 64 GiB.
                int file = reader.ReadInt32();
                long length = message.Length - 4;
                string destination = path(file);
                if (length < 0 || length > maxLength || destination == null)
                {
                    // The rejected body is read and thrown away so the next message starts at the
                    // right byte; a negative length skips nothing.
                    Skip(length);
                    throw new IOException("Fichier inattendu (" + file + ").");
                }
                string temporary = destination + ".part";
                using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    byte[] buffer = new byte[64 * 1024];
                    while (length > 0)
                    {
                        int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (read <= 0) throw new EndOfStreamException();
                        output.Write(buffer, 0, read);
                        length -= read;
                    }
                }
                // The file is written under .part and only moved into place once complete,
                // replacing any earlier copy.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
                return file;
            }

            private void Skip(long length)
            {
                byte[] buffer = new byte[64 * 1024];
                while (length > 0)
                {
                    int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read <= 0) throw new EndOfStreamException();
                    length -= read;
                }
            }

            public void Dispose()
            {
                // Each close is best effort, so a failure in the first cannot prevent the second.
                try { stream.Dispose(); }
                catch (Exception) { }
                try { client.Close(); }
                catch (Exception) { }
            }
        }
    }
}
