using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    /// <summary>The processes of the MP4 export: the chunk worker (<c>--rendu-mp4 job.xml index</c>) and the render
    /// agent (<c>--agent-rendu</c>) with its window, both started from this same executable.</summary>
    internal static partial class SlideshowVideo
    {
        /// <summary>This program, which the workers and the agent run.</summary>
        private static string WorkerExecutable
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(SlideshowVideo).Assembly).Location; }
        }

        /// <summary>The error text of a 107 message.</summary>
        private static string ReadText(WireMessage message)
        {
            try { using (BinaryReader reader = message.Read()) return reader.ReadString(); }
            catch (Exception) { return T("erreur inconnue", "unknown error"); }
        }

        /// <summary>
        /// Program.Main for <c>--rendu-mp4 job.xml index</c>: renders the chunks it can claim in the job's folder on
        /// an STA thread, then ends with 0; on failure the error goes to its error file and it ends with 1.
        /// </summary>
        internal static int RunChunkWorker(string[] args)
        {
            int index;
            if (args.Length < 3 || !int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) return 2;
            string jobFile = Path.GetFullPath(args[1]);
            string folder = Path.GetDirectoryName(jobFile);
            try
            {
                SlideshowChunkJob job;
                using (FileStream stream = File.OpenRead(jobFile))
                    job = (SlideshowChunkJob)new XmlSerializer(typeof(SlideshowChunkJob)).Deserialize(stream);
                if (job.Storage != null) TemporaryStorage.Configure(job.Storage);
                SetFrameRate(job.FrameRate);
                WatchParent(job.ParentId);
                RunOnStaThread(() => RenderParallelJob(job, folder, index)).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception error)
            {
                try { File.WriteAllText(ErrorFile(folder, index), error.Message); }
                catch (Exception) { }
                return 1;
            }
        }

        /// <summary>Ends this worker once the process that started it is gone.</summary>
        private static void WatchParent(int parentId)
        {
            if (parentId <= 0) return;
            Process parent;
            try { parent = Process.GetProcessById(parentId); }
            catch (ArgumentException) { Environment.Exit(3); return; }
            new Thread(() => { parent.WaitForExit(); Environment.Exit(3); }) { IsBackground = true, Name = "Parent du rendu" }.Start();
        }

        /// <summary>Starts the render agent of this PC in its own process.</summary>
        internal static void LaunchRenderAgent()
        {
            string executable = WorkerExecutable;
            Process.Start(new ProcessStartInfo(executable, "--agent-rendu") { UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable) });
        }

        /// <summary>
        /// Program.Main for <c>--agent-rendu</c>: the agent's window. It lends this PC's cores (and Blender) to the
        /// exports of the other PCs of the local network until the window is closed.
        /// </summary>
        internal static int RunRenderAgent(string[] args)
        {
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Window window = new Window { Title = "Browser++ · " + T("Agent de rendu MP4", "MP4 render agent"), Width = 760, Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterScreen };
            DockPanel root = new DockPanel { Margin = new Thickness(14) };
            TextBlock status = new TextBlock { FontSize = 15, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
                Text = T("En attente d’un PC…", "Waiting for a PC…") };
            TextBlock share = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            StackPanel coresRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            coresRow.Children.Add(new TextBlock { Text = T("Cœurs prêtés", "Cores lent"), VerticalAlignment = VerticalAlignment.Center });
            List<string> choices = new List<string> { string.Format(CultureInfo.CurrentCulture, T("Automatique ({0})", "Automatic ({0})"), MaxWorkers()) };
            for (int core = 1; core <= MaxRenderCores; core++) choices.Add(core.ToString(CultureInfo.CurrentCulture));
            // The agent's cores and Blender come from the program's preferences; unreadable ones give the defaults.
            LocalStore store = new LocalStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "preferences.xml"));
            Preferences preferences;
            try { preferences = store.Read(); } catch (Exception) { preferences = new Preferences(); }
            int cores = Math.Max(0, preferences.SlideshowRenderAgentCores);
            ComboBox coreChoice = new ComboBox { ItemsSource = choices, MinWidth = 130, Margin = new Thickness(8, 0, 0, 0),
                SelectedIndex = Math.Max(0, Math.Min(MaxRenderCores, cores)) };
            coreChoice.SelectionChanged += (s, e) =>
            {
                cores = Math.Max(0, coreChoice.SelectedIndex);
                try { store.Update(p => p.SlideshowRenderAgentCores = cores); } catch (Exception) { }
            };
            coresRow.Children.Add(coreChoice);
            CoreTiles tiles = new CoreTiles();
            ListBox log = new ListBox { Height = 150, Margin = new Thickness(0, 8, 0, 0) };
            StackPanel top = new StackPanel();
            top.Children.Add(status);
            top.Children.Add(coresRow);
            top.Children.Add(share);
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(log, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(log);
            root.Children.Add(new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            window.Content = root;
            root.ContextMenu = CopyMenu(null, () => VisibleTexts(root) + Environment.NewLine +
                string.Join(Environment.NewLine, log.Items.Cast<object>()));

            Action<string> addLog = text => window.Dispatcher.BeginInvoke(new Action(() =>
            {
                log.Items.Add(DateTime.Now.ToString("T", CultureInfo.CurrentCulture) + "  " + text);
                log.ScrollIntoView(log.Items[log.Items.Count - 1]);
            }));
            Action<string> setStatus = text => window.Dispatcher.BeginInvoke(new Action(() => status.Text = text));
            RenderAgent agent = new RenderAgent(addLog, setStatus, () => Volatile.Read(ref cores)) { BlenderPreferred = preferences.SlideshowBlenderPath };
            agent.Progress = snapshot => window.Dispatcher.BeginInvoke(new Action(() =>
            {
                tiles.Update(snapshot != null ? snapshot.Cores : null);
                share.Text = snapshot == null ? "" : string.Format(CultureInfo.CurrentCulture,
                    T("{0}{1} · {2:0} % de la vidéo ici · {3:0.0} images/s · {4}", "{0}{1} · {2:0}% of the video here · {3:0.0} frames/s · {4}"),
                    snapshot.From, snapshot.Requester != null ? " (" + snapshot.Requester + ")" : "", 100 * snapshot.Share, snapshot.Rate,
                    DurationText(snapshot.Elapsed.TotalSeconds)) +
                    (snapshot.End != null ? " · " + T("fin estimée ", "estimated finish ") + snapshot.End.Value.ToString("T", CultureInfo.CurrentCulture) : "");
            }));
            try { agent.Start(); }
            catch (SocketException error)
            {
                MessageBox.Show(T("L’agent de rendu ne peut pas écouter sur ce PC (déjà lancé ?) : ", "The render agent cannot listen on this PC (already running?): ") + error.Message,
                    "Browser++");
                return 1;
            }
            addLog(string.Format(CultureInfo.CurrentCulture, T("Agent prêt sur {0}, port {1} : Browser++ {2}.", "Agent ready on {0}, port {1}: Browser++ {2}."),
                Environment.MachineName, AgentPort, ApplicationVersion.Current));
            try { app.Run(window); }
            finally { agent.Dispose(); }
            return 0;
        }

        /// <summary>Whether the selection holds videos (files directly selected, and in the selected folders when
        /// deep is set).</summary>
        internal static bool ShouldRender(IEnumerable<string> paths, bool deep)
        {
            foreach (string path in paths)
            {
                try
                {
                    if (File.Exists(path) && MediaHints.Kind(path) == "Vidéo") return true;
                    if (deep && Directory.Exists(path) &&
                        Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any(f => MediaHints.Kind(f) == "Vidéo"))
                        return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }

        /// <summary>Before an archive of a selection with videos is made: when ffmpeg is missing, asks whether to go
        /// on with the videos as they are. False if the person declines.</summary>
        internal static bool AskBeforeLaunchIfNeeded(Window owner, IEnumerable<string> paths, string destination)
        {
            if (!ShouldRender(paths, false) || ThumbnailService.FindFFmpeg() != null) return true;
            return MessageBox.Show(owner, string.Format(T("ffmpeg est introuvable : les vidéos entreront telles quelles dans {0}. Continuer ?",
                    "ffmpeg was not found: the videos will go into {0} as they are. Continue?"), Path.GetFileName(destination)),
                "Browser++", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }
    }
}
