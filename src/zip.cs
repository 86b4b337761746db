/*
 * Holds several helpers: a shell Open With dialog call, rules for internal temporary files and
 * retried file operations, a scratch folder for edits, a pane loading bar animated on its own
 * thread, validation of saved pane layouts, a password box that can be revealed, and a PCIe link
 * reader for storage devices. OperationFiles is shared by the rest: MetadataWorkspace retries the
 * removal of its folder through OperationFiles.Retry, and RemoveOwnFile uses the same loop. Saved
 * pane state is checked top-down, with PanelStateArchive.Validate calling PanelState.Validate for
 * each side after its own checks.
 */
namespace ExplorateurPlus
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Input;
    using System.Windows.Media.Effects;
    using System.Xml.Linq;
    using UglyToad.PdfPig;
    using UglyToad.PdfPig.Content;
    using UglyToad.PdfPig.DocumentLayoutAnalysis;
    using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

    public static class OpenWith
    {
        // ── Invocation du vrai Open With ──

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHOpenWithDialog(IntPtr owner, ref OpenInfo info);

        // The path must be absolute: fragments starting with "\" or the "\\?\"
        // form handed over by File Explorer itself end up doubled and the
        // dialog opens on a C: that does not exist.
        public static void Show(Window owner, string path)
        {
            // The file is checked before the dialog opens, so a missing path fails with a
            // localized message instead of a shell error.
            if (!File.Exists(path))
                throw new FileNotFoundException(L10n.T("Fichier introuvable : ") + path);
            // Field order in OpenInfo follows the native struct the shell reads, and Class stays
            // zero.
            var info = new OpenInfo
            {
                File = Path.GetFullPath(path),
                Flags = 0x04u // OAIF_EXEC : open the file with the application the user picks
            };
            // The owner handle parents the modal dialog to the given window; the call blocks until
            // the dialog closes.
            int hresult = SHOpenWithDialog(new WindowInteropHelper(owner).Handle, ref info);
            // -2147023673 (0x800704C7) :
            // l'utilisateur a fermé/annulé la fenêtre — pas une erreur.
            // -2147467260 (0x80004004) :
            // the window closes itself when the user chooses an application to open
            if (hresult < 0 && hresult != unchecked((int)0x800704C7) && hresult != unchecked((int)0x80004004))
                Marshal.ThrowExceptionForHR(hresult);
        }

        // ── Structure pour l’API native ──

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OpenInfo
        {
            /// <summary>
            /// Marshalled as a pointer to a UTF-16 string, matching the Unicode entry point
            /// declared above.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string File;
            public IntPtr Class;
            public uint Flags;
        }
    }

    internal static class OperationFiles
    {
        /// <summary>
        /// Matches only a whole file or folder name: dot-prefixed names with a 32-digit hex token
        /// and a fixed prefix, or the temp folder pattern; letter case is ignored.
        /// </summary>
        static readonly Regex reserved = new Regex(
            @"^(?:\.explorateurplus-(?:(?:batch|edit)-[0-9a-f]{32}(?:\.[^\\/:*?""<>|]+)?|[0-9a-f]{32}\.tmp)|" +
            @"\.rbdb-(?:backup|zip|pdf)-[0-9a-f]{32}\.tmp|" +
            @"BraviNix-temp-[0-9a-f]{32})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Recovery files and internal backups. Their names are owned by Browser++.
        public static bool IsInternal(string path)
        {
            // Null or empty is never internal.
            if (string.IsNullOrEmpty(path)) return false;
            string current = path;
            // Walks from the path up through each ancestor, so a file nested anywhere below a
            // reserved folder is also reported as internal.
            while (!string.IsNullOrEmpty(current))
            {
                // Trailing separators are removed first, so "X\" yields the name "X" rather than
                // an empty string.
                if (reserved.IsMatch(Path.GetFileName(current.TrimEnd('\\', '/'))))
                    return true;
                // At a drive root GetDirectoryName returns null, which ends the loop through the
                // while condition.
                string parent = Path.GetDirectoryName(current);
                // A filesystem root is its own parent: stop in a network share too.
                if (parent == current) break;
                current = parent;
            }
            return false;
        }

        // Rename failure is not a publication race: never delete the old output.
        internal static string PublishUnique(string temporary, string folder,
                                             string stem, string extension,
                                             CancellationToken token)
        {
            // Tries "stem.ext", then "stem (2).ext", "stem (3).ext" and so on until a move
            // succeeds or the token is cancelled; there is no upper bound on attempts.
            for (int attempt = 1; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                string suffix = attempt == 1 ? extension
                    : " (" + attempt + ")" + extension;
                string candidate = Path.Combine(folder, stem + suffix);
                try
                {
                    // A move never overwrites an existing file, so an occupied name raises
                    // IOException instead of replacing earlier output.
                    File.Move(temporary, candidate);
                    return candidate;
                }
                catch (IOException)
                {
                    // Only a taken name moves on to the next attempt; any other IOException, such
                    // as a missing source, is rethrown unchanged.
                    if (!File.Exists(candidate) && !Directory.Exists(candidate)) throw;
                }
            }
        }

        /// <summary>
        /// Takes the low 16 bits of the HRESULT, which for Win32-derived HRESULTs hold the Win32
        /// error code.
        /// </summary>
        internal static bool IsTransient(Exception ex)
        {
            int native = Marshal.GetHRForException(ex) & 0xFFFF;
            // Both the exception type and one of the three codes 5, 32 or 33 must match; any other
            // failure counts as permanent.
            return (ex is IOException || ex is UnauthorizedAccessException || ex is COMException) &&
                (native == 5 || native == 32 || native == 33);
        }

        /// <summary>
        /// Runs the action until it succeeds, polling every 100 ms while the failure is transient
        /// and less than the given number of milliseconds has passed since the first attempt.
        /// </summary>
        internal static void Retry(Action action, CancellationToken token, int milliseconds = 2500)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // After the deadline, or for a non-transient error, the filter is false and the
                // exception leaves the loop unchanged.
                try { action(); return; }
                catch (Exception ex) when (IsTransient(ex) && clock.ElapsedMilliseconds < milliseconds)
                {
                    // The wait returns early when cancellation is signalled, and the next
                    // statement then throws OperationCanceledException instead of retrying.
                    if (token.WaitHandle.WaitOne(100)) token.ThrowIfCancellationRequested();
                }
            }
        }

        // Remove the original after it has been backed up. A final sharing
        // violation is therefore harmless and never an unwind.
        internal static bool RemoveOwnFile(string path)
        {
            // Nothing to remove counts as success.
            if (string.IsNullOrEmpty(path)) return true;
            try
            {
                Retry(() =>
                {
                    if (File.Exists(path))
                    {
                        // Resetting the attributes first clears read-only, which would otherwise
                        // make the delete fail.
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                    }
                }, CancellationToken.None, 1000);
                // Also true when the file was already gone.
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    internal sealed class MetadataWorkspace : IDisposable
    {
        /// <summary>
        /// Kept so Dispose removes the workspace under the same root it was created in.
        /// </summary>
        readonly string root;
        public readonly string Folder;
        /// <summary>
        /// Set when the folder could not be removed within the retry budget, so callers can tell it
        /// still exists.
        /// </summary>
        public bool Retained { get; private set; }
        public MetadataWorkspace()
        {
            root = TemporaryStorage.GeneralRoot;
            Folder = TemporaryStorage.CreateWorkspace(root);
        }
        /// <summary>
        /// Builds a unique path inside the workspace that keeps the original extension; for example
        /// "photo.jpg" gives "edit-&lt;32 hex digits&gt;.jpg". No file is created.
        /// </summary>
        public string Payload(string original)
        {
            return Path.Combine(Folder, "edit-" + Guid.NewGuid().ToString("N") +
                                         Path.GetExtension(original));
        }
        public void Dispose()
        {
            // Removal is retried for 1.5 seconds against transient locks; a lasting I/O or access
            // error is recorded in Retained instead of being thrown.
            try { OperationFiles.Retry(() => TemporaryStorage.RemoveWorkspace(root, Folder),
                                       CancellationToken.None, 1500); }
            catch (IOException) { Retained = true; }
            catch (UnauthorizedAccessException) { Retained = true; }
        }
    }

    internal sealed class PaneLoadingIndicator : Grid
    {
        // Long enough for the animation to be perceived.
        static readonly TimeSpan MinimumVisible = TimeSpan.FromMilliseconds(680);
        /// <summary>
        /// Measures how long the current sweep has been on screen; UpdateSweep starts it with each
        /// new sweep and resets it when hidden.
        /// </summary>
        readonly Stopwatch visibleTime = new Stopwatch();
        readonly System.Windows.Threading.DispatcherTimer hideTimer =
            new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Null while the indicator is not visible; UpdateSweep creates and discards it.
        /// </summary>
        Sweep sweep;
        internal PaneLoadingIndicator()
        {
            Height = 14;
            IsHitTestVisible = false;
            ClipToBounds = true;
            // Starts hidden until an operation calls ShowLoading.
            Visibility = Visibility.Collapsed;
            Children.Add(new Border
            {
                Height = 3,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = Ui.Brush("#32726E"),
                CornerRadius = new CornerRadius(1.5)
            });
            // Fires once after the remaining minimum display time computed by FinishLoading.
            hideTimer.Tick += delegate { Hide(); };
            IsVisibleChanged += delegate { UpdateSweep(); };
            // A new width is passed to the running sweep so its travel range follows the pane.
            SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                if (e.WidthChanged && IsVisible) UpdateSweep();
            };
        }
        // The side has an operation in flight: make the task visible now.
        internal void ShowLoading()
        {
            // A pending delayed hide is cancelled, so a new operation that starts during the wait
            // keeps the bar shown.
            hideTimer.Stop();
            Visibility = Visibility.Visible;
        }
        // Never replace a partly displayed task animation. While the control is
        // still visible, let the normal sweep complete and then disappear once.
        internal void FinishLoading()
        {
            // For example, if the sweep has shown for 200 ms, remaining is 480 ms and the hide is
            // delayed by that much; after 680 ms or more it hides at once.
            TimeSpan remaining = MinimumVisible - visibleTime.Elapsed;
            // When the indicator is not actually on screen, or no sweep has started, there is
            // nothing to let finish, so it hides immediately.
            if (IsVisible && visibleTime.IsRunning && remaining > TimeSpan.Zero)
            {
                hideTimer.Interval = remaining;
                hideTimer.Start();
            }
            else Hide();
        }
        internal void Hide()
        {
            hideTimer.Stop();
            Visibility = Visibility.Collapsed;
        }
        void UpdateSweep()
        {
            // On becoming invisible, the sweep thread is told to stop and the element is dropped,
            // so each showing starts a fresh thread and timer.
            if (!IsVisible)
            {
                if (sweep != null)
                {
                    sweep.Stop();
                    Children.Remove(sweep);
                    sweep = null;
                }
                visibleTime.Reset();
            }
            else if (ActualWidth > 0)
            {
                if (sweep == null)
                {
                    sweep = new Sweep(ActualWidth);
                    Children.Add(sweep);
                    visibleTime.Restart();
                }
                else sweep.Resize(ActualWidth);
            }
        }
        // The progress animation is driven by a separate dispatcher, so it does
        // not contend with the work running on the user interface thread.
        sealed class Sweep : System.Windows.FrameworkElement
        {
            /// <summary>
            /// Half the glow width; the glow spans 2 × 14 = 28 pixels, the figure subtracted from
            /// the width when positioning.
            /// </summary>
            const double GlowRadius = 14;
            /// <summary>
            /// Time for one pass from one end to the other; a full back-and-forth cycle lasts 0.64
            /// s.
            /// </summary>
            const double SweepSeconds = 0.32;
            double width;
            /// <summary>
            /// Written by the UI thread in Stop and read by the animation thread's timer.
            /// </summary>
            volatile bool stopped;
            /// <summary>
            /// The only visual child; its content is rendered by the animation thread through a
            /// VisualTarget.
            /// </summary>
            readonly System.Windows.Media.HostVisual host = new System.Windows.Media.HostVisual();

            internal Sweep(double initialWidth)
            {
                width = initialWidth;
                AddVisualChild(host);
                Thread animation = new Thread(Run) { IsBackground = true,
                    Name = "Browser++ panel loading animation" };
                // The thread is STA because it runs a WPF Dispatcher that owns the visuals it
                // draws.
                animation.SetApartmentState(ApartmentState.STA);
                animation.Start();
            }
            protected override int VisualChildrenCount { get { return 1; } }
            protected override Visual GetVisualChild(int index)
            {
                if (index != 0) throw new ArgumentOutOfRangeException("index");
                return host;
            }
            /// <summary>
            /// Volatile so the animation thread sees the new width on its next tick.
            /// </summary>
            internal void Resize(double value) { Volatile.Write(ref width, value); }
            internal void Stop() { stopped = true; }
            void Run()
            {
                // Skips all setup if Stop came before the thread started.
                if (stopped) return;
                System.Windows.Threading.Dispatcher dispatcher =
                    System.Windows.Threading.Dispatcher.CurrentDispatcher;
                try
                {
                    // Connects the host visual to content owned by this thread; disposal happens
                    // after Dispatcher.Run returns.
                    using (VisualTarget target = new VisualTarget(host))
                    {
                        DrawingVisual overlayVisual = new DrawingVisual();
                        RadialGradientBrush aura = new RadialGradientBrush(
                            Color.FromArgb(235, 32, 255, 215),
                            Color.FromArgb(0, 32, 255, 215));
                        SolidColorBrush core = new SolidColorBrush(Color.FromRgb(215, 255, 248));
                        Pen ring = new Pen(new SolidColorBrush(Color.FromRgb(36, 220, 194)), 1);
                        using (DrawingContext drawing = overlayVisual.RenderOpen())
                        {
                            // Draw the light as a 28×14 element centred on the current bar.
                            Point center = new Point(GlowRadius, 7);
                            drawing.DrawEllipse(aura, null, center, GlowRadius, 7);
                            drawing.DrawEllipse(core, ring, center, 4, 4);
                        }
                        TranslateTransform position = new TranslateTransform();
                        overlayVisual.Transform = position;
                        target.RootVisual = overlayVisual;
                        Stopwatch clock = Stopwatch.StartNew();
                        System.Windows.Threading.DispatcherTimer timer =
                            new System.Windows.Threading.DispatcherTimer(
                                System.Windows.Threading.DispatcherPriority.Render)
                            { Interval = TimeSpan.FromMilliseconds(16) };
                        // Ticks run on the animation thread, because the timer was created on its
                        // dispatcher.
                        timer.Tick += delegate
                        {
                            if (stopped)
                            {
                                // This animation thread alone stops its own
                                // Dispatcher; no private WPF state crosses a thread.
                                timer.Stop();
                                // Shutdown makes Dispatcher.Run return, which ends the thread and
                                // disposes the target.
                                dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                            }
                            else
                            {
                                // phase runs from 0 to 2 and ping goes 0→1→0, a triangle wave. For
                                // example, at 0.48 s phase is 1.5 and ping 0.5, so with a width of
                                // 228 the glow sits at X = 0.5 × 200 = 100.
                                double phase = (clock.Elapsed.TotalSeconds / SweepSeconds) % 2;
                                double ping = 1 - Math.Abs(phase - 1);
                                // The 28-pixel glow stays inside the bar; a bar narrower than that
                                // leaves it at 0.
                                position.X = ping * Math.Max(0, Volatile.Read(ref width) - 28);
                            }
                        };
                        timer.Start();
                        // Blocks, pumping this thread's messages until the shutdown above.
                        System.Windows.Threading.Dispatcher.Run();
                    }
                }
                // The host window may be closed while its last frame is painting.
                catch (InvalidOperationException) { }
            }
        }
    }

    internal sealed class PanelStateArchive
    {
        /// <summary>
        /// File name and format tag for saved pane layouts.
        /// </summary>
        internal const string FileName = "Browser++_panneaux.json";
        internal const string Identifier = "BraviNix.PanelState";
        public string Format { get; set; }
        public int Version { get; set; }
        public PanelState Left { get; set; }
        public PanelState Right { get; set; }
        public double LeftFraction { get; set; }
        public bool RightPaneActive { get; set; }
        /// <summary>
        /// Both sides must exist and the split must lie strictly between 0.1 and 0.9; the negated
        /// comparisons also reject NaN, which fails every comparison.
        /// </summary>
        internal void Validate()
        {
            if (Left == null || Right == null || !(LeftFraction > 0.1) || !(LeftFraction < 0.9))
                throw SettingsJson.InvalidFile();
            Left.Validate();
            Right.Validate();
        }
    }

    internal sealed class PanelState
    {
        /// <summary>
        /// Paths, Settings, Looks and Views are parallel lists: entry i of each belongs to tab i.
        /// </summary>
        public List<string> Paths { get; set; }
        public List<TabSessionSettings> Settings { get; set; }
        public List<TabAppearance> Looks { get; set; }
        public List<FileViewSettings> Views { get; set; }
        public int Selected { get; set; }
        internal void Validate()
        {
            // Requires 1 to 256 tabs, a selected index inside the list, and all four lists of the
            // same length.
            if (Paths == null || Paths.Count == 0 || Paths.Count > 256 || Selected < 0 ||
                Selected >= Paths.Count || Settings == null || Settings.Count != Paths.Count ||
                Looks == null || Looks.Count != Paths.Count || Views == null ||
                Views.Count != Paths.Count)
                throw SettingsJson.InvalidFile();
            foreach (string path in Paths)
            {
                // Each path must be non-blank, at most 32767 characters and free of control
                // characters.
                if (string.IsNullOrWhiteSpace(path) || path.Length > 32767 ||
                    path.Any(char.IsControl))
                    throw SettingsJson.InvalidFile();
                // Accepts drive-rooted paths such as "C:\" or "d:/"; anything else must yield a
                // host from NetworkPath.HostOf.
                bool local = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' &&
                    (path[2] == '\\' || path[2] == '/');
                if (!local && NetworkPath.HostOf(path) == null) throw SettingsJson.InvalidFile();
            }
            // Each entry must be non-null; tab names are limited to 120 characters without control
            // characters, colours must be empty or accepted by IsHex, and column widths must be
            // finite.
            if (Settings.Any(tab => tab == null || (tab.Name != null &&
                    (tab.Name.Length > 120 || tab.Name.Any(char.IsControl)))) ||
                Looks.Any(look => look == null || (!string.IsNullOrEmpty(look.Color) &&
                    !CustomThemeOptions.IsHex(look.Color))) ||
                Views.Any(view => view == null || view.Columns == null ||
                    view.Columns.Any(column => column == null || double.IsNaN(column.Width) ||
                        double.IsInfinity(column.Width))))
                throw SettingsJson.InvalidFile();
        }
        /// <summary>
        /// Snapshots a pane's tabs into the saved form.
        /// </summary>
        internal static PanelState Capture(TabbedPane pane)
        {
            return new PanelState
            {
                Paths = pane.Paths.ToList(),
                Settings = pane.SessionSettings,
                Looks = pane.Looks,
                Views = pane.Views,
                Selected = Math.Max(0, pane.SelectedIndex)
            };
        }
        /// <summary>
        /// One tab on the given path with default settings; Selected stays 0.
        /// </summary>
        internal static PanelState Default(string path)
        {
            return new PanelState
            {
                Paths = new List<string> { path },
                Settings = new List<TabSessionSettings> { new TabSessionSettings() },
                Looks = new List<TabAppearance> { new TabAppearance() },
                Views = new List<FileViewSettings> { FileViewSettings.Default() }
            };
        }
    }

    /// <summary>Password input whose content can be shown in plain text on demand;
    /// copy and cut are blocked while it is shown.</summary>
    internal sealed class PasswordEntry : Grid
    {
        /// <summary>
        /// Holds the text while hidden; the click handler moves it into revealed when shown, so
        /// only one of the two boxes has content at a time.
        /// </summary>
        readonly PasswordBox password;
        readonly TextBox revealed;
        readonly Action updateEye;
        bool visible;
        internal PasswordEntry(string inputName)
        {
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            password = new PasswordBox { Padding = new Thickness(8),
                VerticalContentAlignment = VerticalAlignment.Center };
            // With undo off, the plain text leaves no undo history in the visible box.
            revealed = new TextBox { Padding = password.Padding,
                IsUndoEnabled = false, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(password, inputName);
            AutomationProperties.SetName(revealed, inputName);
            // The input method is disabled for the plain-text box.
            InputMethod.SetIsInputMethodEnabled(revealed, false);
            // Copy and cut are marked unavailable and handled, so no shortcut or menu places the
            // shown password on the clipboard; other commands pass through.
            CommandManager.AddPreviewCanExecuteHandler(revealed,
                delegate(object s, CanExecuteRoutedEventArgs e)
                {
                    if (e.Command != ApplicationCommands.Copy &&
                        e.Command != ApplicationCommands.Cut) return;
                    e.CanExecute = false;
                    e.Handled = true;
                });
            Children.Add(password);
            Children.Add(revealed);
            Button eye = new Button { Width = 38, Padding = new Thickness(9),
                Margin = new Thickness(6,0,0,0) };
            Grid.SetColumn(eye, 1);
            Children.Add(eye);
            // Icon, tooltip and accessible name always describe the action the next click
            // performs.
            updateEye = delegate
            {
                string tip = visible ? BackupUi.T("Masquer le mot de passe", "Hide password")
                    : BackupUi.T("Afficher le mot de passe", "Show password");
                eye.Content = CommandIcons.Create(visible ? "eyeOff" : "eye", null);
                eye.ToolTip = tip;
                AutomationProperties.SetName(eye, tip);
            };
            eye.Click += delegate
            {
                visible = !visible;
                if (visible)
                {
                    // The text is moved rather than copied: the box being hidden is cleared.
                    revealed.Text = password.Password;
                    password.Clear();
                    password.Visibility = Visibility.Collapsed;
                    revealed.Visibility = Visibility.Visible;
                    revealed.Focus();
                    // Caret goes to the end so typing continues after the existing text.
                    revealed.CaretIndex = revealed.Text.Length;
                }
                else
                {
                    password.Password = revealed.Text;
                    revealed.Clear();
                    revealed.Visibility = Visibility.Collapsed;
                    password.Visibility = Visibility.Visible;
                    password.Focus();
                }
                updateEye();
            };
            updateEye();
        }
        internal string Value
        {
            // Reads whichever box currently holds the text.
            get { return visible ? revealed.Text : password.Password; }
            set
            {
                // Setting a value always returns to hidden mode and empties the plain-text box
                // first; null is stored as an empty string.
                visible = false;
                revealed.Clear();
                revealed.Visibility = Visibility.Collapsed;
                password.Visibility = Visibility.Visible;
                password.Password = value ?? "";
                updateEye();
            }
        }
        internal void Clear()
        {
            Value = "";
        }
    }

    internal static class PcieStorageLink
    {
        // DEVPKEY_PciDevice_CurrentLinkSpeed / CurrentLinkWidth, as exposed by
        // Windows' PCI child device instances.
        static readonly Guid PciDeviceProperties =
            new Guid("3ab22e31-8264-4b4e-9af5-a8d2d8e33e62");
        /// <summary>
        /// Property identifiers inside the property set above; 7 is the type code the reader
        /// requires for these values.
        /// </summary>
        const uint CurrentLinkSpeed = 9;
        const uint CurrentLinkWidth = 10;
        const uint UInt32Property = 7;

        struct PropertyKey
        {
            public Guid Format;
            public uint Id;
        }

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
        static extern uint Locate(out uint node, string id, uint flags);
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
        static extern uint Parent(out uint parent, uint node, uint flags);
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
        static extern uint DeviceId(uint node, StringBuilder id, int length, uint flags);
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW")]
        static extern uint DeviceProperty(
            uint node, ref PropertyKey key, out uint type, out uint value, ref uint length, uint flags);

        /// <summary>
        /// Returns 0 if the call fails, the type is not the expected one, or the size is not 4
        /// bytes; 0 then fails the range checks in Read.
        /// </summary>
        static uint ReadUInt32(uint node, uint id)
        {
            var key = new PropertyKey { Format = PciDeviceProperties, Id = id };
            uint type, value, length = sizeof(uint);
            return DeviceProperty(node, ref key, out type, out value, ref length, 0) == 0 &&
                   type == UInt32Property && length == sizeof(uint)
                   ? value : 0;
        }

        // The lane count belongs only to PCI Express links. A Parent-chain check
        // avoids displaying a missing, spoofed or non-PCI(e) storage controller.
        internal static string Read(string instanceId)
        {
            uint node;
            // Returns null for a missing ID or a device node that cannot be located.
            if (string.IsNullOrEmpty(instanceId) || Locate(out node, instanceId, 0) != 0) return null;
            var buffer = new StringBuilder(256);
            // Climbs at most 12 levels from the given device towards the root, stopping at the
            // first node whose device ID starts with "PCI\".
            for (int depth = 0; depth < 12; depth++)   // physical disk -> PCI device -> port
            {
                // A failing ID query ends the walk with null.
                if (DeviceId(node, buffer, buffer.Capacity, 0) != 0) break;
                if (buffer.ToString().StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                {
                    uint speed = ReadUInt32(node, CurrentLinkSpeed);
                    uint lanes = ReadUInt32(node, CurrentLinkWidth);
                    // Link speed must be 1–6 and width 1–32; anything else, including a failed
                    // read of 0, yields null.
                    if (speed < 1 || speed > 6 || lanes < 1 || lanes > 32) return null;
                    // For example, speed 4 and width 4 give "PCIe 4.0 ×4".
                    return "PCIe " + speed + ".0 ×" + lanes;
                }
                uint parent;
                // Reaching the root, where no parent exists, ends the walk.
                if (Parent(out parent, node, 0) != 0) break;
                node = parent;
            }
            return null;
        }
    }
}
