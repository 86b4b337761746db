/*
 * Shows a video player window over an owner window and drives a shared AudioPreview engine: the
 * Play and PlaySequence entry points record a navigation list and the last path, build the window
 * on first use and start playback. Frames come either from WPF Image elements fed by VideoDrawing
 * pictures of the Windows decks, with the incoming image's opacity following the engine's
 * transition progress, or from pooled VlcSurface controls when VLC is chosen. A 100 ms
 * DispatcherTimer, engine events and status callbacks all funnel into Render, UpdateControls and
 * UpdateCaption. Each of these returns at once while the window is null, and closing the window
 * clears every UI reference so the next Show rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public sealed class VideoPreview : IDisposable
    {
        private readonly Window owner;
        /// <summary>
        /// Supplies the Windows source preparation, frame rates and file information that
        /// UpdateControls reads by path.
        /// </summary>
        private readonly VideoCompatibility compatibility = new VideoCompatibility();
        private Window window;
        private Image outgoing, incoming;
        private TextBlock caption, timecode, videoSummary, detailsText, detailsTitle;
        private ToolTip summaryHelp;
        private Popup informationPopup;
        private VideoInfo shownInformation;
        private string informationPath;
        private Button play, pause, previous, next;
        private Slider seek;
        /// <summary>
        /// Started by Show and stopped when the window closes; each tick redraws the frame and
        /// refreshes timecode, slider and buttons.
        /// </summary>
        private readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// Set while UpdateControls writes the seek slider so the slider's ValueChanged handler
        /// does not send that programmatic value back to Engine.Seek.
        /// </summary>
        private bool updating;
        private string lastPath;
        /// <summary>
        /// Video paths the previous and next buttons step through, deduplicated case-insensitively;
        /// empty until Play or PlaySequence runs.
        /// </summary>
        private string[] navigation = new string[0];
        private Action<string> selectTrack;
        private string message = "";
        /// <summary>
        /// Last decks turned into Image sources, compared by reference in Render so a picture is
        /// rebuilt only when the engine swaps decks.
        /// </summary>
        private IMediaDeck shownOutgoing, shownIncoming;
        private Grid surface;
        private ComboBox engineChoice;
        private ComboBoxItem vlcItem;
        private Button installVlc;
        /// <summary>
        /// Pool of VLC drawing surfaces added to the video grid on demand; a surface is reused when
        /// it reports Free, and the pool is cleared when the window closes.
        /// </summary>
        private readonly List<VlcSurface> vlcSurfaces = new List<VlcSurface>();
        /// <summary>
        /// Kept so ApplyEngine can put the Windows resolver back after VLC mode removed it from the
        /// engine.
        /// </summary>
        private readonly Func<string, bool, CancellationToken, Task<string>> windowsResolver;
        public readonly AudioPreview Engine;
        /// <summary>
        /// Read only when Show builds a new window; later changes have no effect until the window
        /// is closed and reopened.
        /// </summary>
        public string DefaultEngine { get; set; }
        private string engine = "Windows";
        public string CurrentEngine { get { return engine; } }

        public VideoPreview(Window parent, Action<string> status)
        {
            owner = parent;
            // The engine's status text becomes the caption message and is forwarded to the
            // caller's status callback.
            Engine = new AudioPreview(text =>
            {
                message = text; status(text); UpdateCaption();
            }, "Vid\u00e9o");
            // Progress text from source preparation is marshalled onto the owner's dispatcher, and
            // reports that arrive after their token was cancelled are dropped so a stale file's
            // progress cannot overwrite the caption.
            Engine.SourceResolver = windowsResolver = (path, force, token) => compatibility.PrepareAsync(path, force, token,
                text => ((DispatcherObject)owner).Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (token.IsCancellationRequested) return;
                    message = text; status(text); UpdateCaption();
                }), new object[0]));
            Engine.FrameChanged += Render;
            // Clearing the message once playback is no longer running lets UpdateCaption fall back
            // to the paused, stopped or error text.
            Engine.Changed += () =>
            {
                if (!Engine.IsPlaying) message = "";
                UpdateCaption();
            };
            clock.Tick += (s, e) => { Render(); UpdateControls(); };
        }

        /// <summary>
        /// A single-path call makes that file the whole navigation list, so previous and next stay
        /// disabled, and gives no selection callback.
        /// </summary>
        public void Play(string path) { Play(path, new[] { path }, null); }
        public void Play(string path, IEnumerable<string> displayed, Action<string> select)
        {
            // Only entries MediaHints classifies as video are kept, so audio or other files in the
            // displayed list are skipped by navigation.
            navigation = displayed.Where(p => MediaHints.Kind(p) == "Vid\u00e9o")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            selectTrack = select;
            lastPath = path;
            message = "";
            Show();
            Engine.Play(path);
            // The selection callback runs after playback starts so the caller can highlight the
            // file in its own list.
            if (select != null) select(path);
        }

        public void PlaySequence(IEnumerable<string> paths, Action<string> select)
        {
            PlaySequence(paths, select, null);
        }

        public void PlaySequence(IEnumerable<string> paths, Action<string> select, IEnumerable<string> displayed)
        {
            var list = paths.ToArray();
            // When no displayed list is given the sequence itself becomes the navigation list; an
            // empty sequence leaves lastPath null.
            navigation = (displayed ?? list).Where(p => MediaHints.Kind(p) == "Vid\u00e9o")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            selectTrack = select;
            lastPath = list.FirstOrDefault();
            message = "";
            Show();
            Engine.PlaySequence(list, select);
        }

        /// <summary>
        /// Finds the current file (the playing path, else lastPath) in the navigation list and
        /// moves by step. Example: with [a, b, c] and b playing, step 1 plays c, while step 1 from
        /// c gives target 3, which is out of range, so nothing happens; a current file not in the
        /// list also does nothing.
        /// </summary>
        public void Move(int step)
        {
            int i = Array.FindIndex(navigation, p =>
                string.Equals(p, Engine.PlayingPath ?? lastPath, StringComparison.OrdinalIgnoreCase));
            int target = i + step;
            if (i < 0 || target < 0 || target >= navigation.Length) return;
            bool wasSequence = Engine.IsSequence;
            lastPath = navigation[target];
            message = "";
            // A running sequence is restarted from the target so it keeps advancing through the
            // rest of the list; a single file plays alone and the selection callback reports it.
            if (wasSequence)
                Engine.PlaySequence(navigation.Skip(target), selectTrack);
            else
            {
                Engine.Play(lastPath);
                if (selectTrack != null) selectTrack(lastPath);
            }
        }

        /// <summary>
        /// Resumes a paused engine; when stopped with a remembered file it starts that file again
        /// through Engine.Play, and with no remembered file it does nothing.
        /// </summary>
        public void Resume()
        {
            if (Engine.IsPaused) Engine.Resume();
            else if (!Engine.IsPlaying && lastPath != null)
            {
                message = "";
                Engine.Play(lastPath);
            }
        }

        /// <summary>
        /// Builds a player button whose template is a rounded Border named Surface bound to the
        /// button's Background and Padding with the content centred. The hover trigger targets the
        /// named Border rather than the button, so the button's own local Background stays
        /// unchanged and returns when the mouse leaves; disabled buttons drop to 40 % opacity. The
        /// help text doubles as the automation name.
        /// </summary>
        private Button Control(string label, string help, Action click)
        {
            var b = new Button
            {
                Content = L10n.T(label), ToolTip = Ui.HelpTip(L10n.T(help), 480), Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(3), MinHeight = 32, Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(36, 57, 79)), BorderBrush = Brushes.SlateGray,
                BorderThickness = new Thickness(1)
            };
            var surface = new FrameworkElementFactory(typeof(Border));
            surface.Name = "Surface";
            surface.SetBinding(Border.BackgroundProperty, new Binding("Background")
                { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            surface.SetBinding(Border.PaddingProperty, new Binding("Padding")
                { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(55, 83, 110)), "Surface"));
            template.Triggers.Add(hover);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(disabled);
            b.Template = template;
            AutomationProperties.SetName(b, L10n.T(help));
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Reuses and activates an existing window; otherwise builds the whole window, selects the
        /// starting engine, shows it and starts the clock. The window shares the owner's resources.
        /// </summary>
        private void Show()
        {
            if (window != null) { window.Show(); window.Activate(); return; }
            window = new Window
            {
                Owner = owner, Title = L10n.T("Lecteur vid\u00e9o int\u00e9gr\u00e9"), Width = 1040, Height = 650,
                MinWidth = 480, MinHeight = 320, Background = Brushes.Black, Foreground = Brushes.White,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = AppAssets.Icon,
                Resources = owner.Resources
            };
            var root = new DockPanel();
            var panel = new StackPanel { Background = new SolidColorBrush(Color.FromRgb(19, 43, 66)), Margin = new Thickness(0) };
            caption = new TextBlock
            {
                Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(12, 7, 12, 3), ToolTip = Ui.HelpTip(L10n.T("\u00c9chap arr\u00eate la lecture. Le changement d\u2019application ne l\u2019arr\u00eate pas."), 480)
            };
            panel.Children.Add(caption);
            seek = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(12, 2, 12, 2), SmallChange = 1, LargeChange = 10 };
            AutomationProperties.SetName(seek, L10n.T("Position vid\u00e9o"));
            // Programmatic writes from UpdateControls are filtered by the updating flag, so only
            // user moves seek.
            seek.ValueChanged += (s, e) => { if (!updating) Engine.Seek(TimeSpan.FromSeconds(seek.Value)); };
            panel.Children.Add(seek);
            var row = new WrapPanel { Margin = new Thickness(6, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center };
            previous = Control("\u23ee", "Fichier pr\u00e9c\u00e9dent", () => Move(-1));
            row.Children.Add(previous);
            play = Control("\u25b6", "Lecture / reprendre", Resume);
            row.Children.Add(play);
            pause = Control("\u2161", "Pause", () => Engine.Pause());
            row.Children.Add(pause);
            row.Children.Add(Control("\u25a0", "Arr\u00eater", () => Engine.Stop(true)));
            next = Control("\u23ed", "Fichier suivant", () => Move(1));
            row.Children.Add(next);
            var speed = new ComboBox
            {
                ItemsSource = new[] { "\u00d71", "\u00d72", "\u00d74" }, SelectedIndex = Engine.Speed == 4 ? 2 : Engine.Speed == 2 ? 1 : 0,
                Width = 64, Margin = new Thickness(7, 3, 7, 3), Padding = new Thickness(6),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = Ui.HelpTip(L10n.T("Vitesse de lecture"), 480)
            };
            AutomationProperties.SetName(speed, L10n.T("Vitesse de lecture"));
            speed.SelectionChanged += (s, e) => Engine.Speed = speed.SelectedIndex == 2 ? 4 : speed.SelectedIndex == 1 ? 2 : 1;
            row.Children.Add(speed);
            engine = VlcRuntime.Normalize(DefaultEngine);
            // A VLC default falls back to Windows when the VLC runtime is not available, so the
            // combo never starts on a disabled item.
            if (engine == "VLC" && !VlcRuntime.Available) engine = "Windows";
            vlcItem = new ComboBoxItem { Content = "VLC" };
            engineChoice = new ComboBox
            {
                Width = 96, Margin = new Thickness(7, 3, 7, 3), Padding = new Thickness(6),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Ui.HelpTip(L10n.T("Moteur de lecture : Windows (Media Foundation) ou VLC install\u00e9 sur ce PC. Le moteur par d\u00e9faut se r\u00e8gle dans les Pr\u00e9f\u00e9rences."), 480)
            };
            engineChoice.Items.Add(new ComboBoxItem { Content = "Windows" });
            engineChoice.Items.Add(vlcItem);
            engineChoice.SelectedIndex = engine == "VLC" ? 1 : 0;
            AutomationProperties.SetName(engineChoice, L10n.T("Moteur de lecture"));
            // Changing the selection switches engines live; SwitchEngine itself resets the
            // selection when VLC cannot be used.
            engineChoice.SelectionChanged += (s, e) => SwitchEngine(engineChoice.SelectedIndex == 1 ? "VLC" : "Windows");
            row.Children.Add(engineChoice);
            installVlc = Control("Installer VLC\u2026", "VLC n\u2019est pas install\u00e9 : proposer son installation",
                async () =>
                {
                    // After a successful install the combo is refreshed and set to VLC, which
                    // raises SelectionChanged and switches engines; engineChoice is checked
                    // because the window may have closed during the await.
                    if (await VlcSetup.OfferAsync(window, true))
                    {
                        RefreshEngineChoice();
                        if (engineChoice != null) engineChoice.SelectedIndex = 1;
                    }
                });
            row.Children.Add(installVlc);
            timecode = new TextBlock
            {
                Foreground = Brushes.White, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(7), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Ui.HelpTip(L10n.T("Position / dur\u00e9e \u2014 heures:minutes:secondes:images (sans drop-frame)"), 480)
            };
            row.Children.Add(timecode);
            var sound = new Slider
            {
                Minimum = 0, Maximum = 1, Value = Engine.Volume, Width = 75, Margin = new Thickness(7), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Ui.HelpTip(L10n.T("Volume"), 480)
            };
            SliderFocus.SetDefault(sound, 1);
            AutomationProperties.SetName(sound, L10n.T("Volume"));
            sound.ValueChanged += (s, e) => Engine.Volume = sound.Value;
            row.Children.Add(sound);
            videoSummary = new TextBlock
            {
                Foreground = Brushes.White,
                Margin = new Thickness(7), VerticalAlignment = VerticalAlignment.Center
            };
            summaryHelp = Ui.HelpTip(L10n.T("Lecture des informations vid\u00e9o\u2026"), 820);
            videoSummary.ToolTip = summaryHelp;
            AutomationProperties.SetName(videoSummary, L10n.T("FPS, dimensions et rapport d\u2019image"));
            row.Children.Add(videoSummary);
            // Toggles the details popup; with StaysOpen false it also closes on a click outside.
            var information = Control("Informations ▾", "Informations techniques du fichier original", () =>
            {
                informationPopup.IsOpen = !informationPopup.IsOpen;
            });
            detailsTitle = new TextBlock
            {
                Foreground = Brushes.White, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            };
            detailsText = new TextBlock
            {
                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
                FontSize = 13, LineHeight = 22
            };
            AutomationProperties.SetName(detailsText, L10n.T("Conteneur et pistes du fichier original"));
            var detailsPanel = new StackPanel();
            detailsPanel.Children.Add(detailsTitle);
            detailsPanel.Children.Add(detailsText);
            informationPopup = new Popup
            {
                PlacementTarget = information, Placement = PlacementMode.Bottom,
                StaysOpen = false, AllowsTransparency = true,
                Child = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(19, 43, 66)),
                    BorderBrush = Brushes.SlateGray, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5), Padding = new Thickness(14),
                    Width = Math.Min(820, Math.Max(320, SystemParameters.WorkArea.Width - 40)),
                    Child = new ScrollViewer
                    {
                        Content = detailsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        MaxHeight = Math.Min(320, Math.Max(120, SystemParameters.WorkArea.Height - 100))
                    }
                }
            };
            // Cleared so the first UpdateControls pass on a new window fills the details for the
            // current file.
            shownInformation = null;
            informationPath = null;
            row.Children.Add(information);
            row.Children.Add(Control("Quitter", "Fermer le lecteur", () => window.Close()));
            panel.Children.Add(row);
            DockPanel.SetDock(panel, Dock.Bottom);
            root.Children.Add(panel);
            // Both images fill the same grid cell with the incoming one above, so raising its
            // opacity cross-fades over the outgoing picture; VLC surfaces are added to this grid
            // later.
            surface = new Grid { Background = Brushes.Black, ClipToBounds = true };
            outgoing = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
            incoming = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Opacity = 0 };
            surface.Children.Add(outgoing);
            surface.Children.Add(incoming);
            root.Children.Add(surface);
            window.Content = root;
            window.PreviewKeyDown += (s, e) =>
            {
                // Space toggles play and pause except when a combo box or slider has focus, where
                // the key is left to that control; marking it handled keeps it from also reaching
                // the focused control.
                if (e.Key == Key.Space && !(Keyboard.FocusedElement is ComboBox) && !(Keyboard.FocusedElement is Slider))
                {
                    if (Engine.IsPaused || !Engine.IsPlaying) Resume(); else Engine.Pause();
                    e.Handled = true;
                }
            };
            window.Closing += (s, e) =>
            {
                // Only when VLC surfaces exist is the engine stopped and the close held for up to
                // three seconds so VlcDeck can finish releasing before the window goes away.
                if (vlcSurfaces.Count > 0)
                {
                    Engine.Stop(false);
                    VlcDeck.WaitForReleases(TimeSpan.FromSeconds(3));
                }
            };
            // Drops every window-bound reference so the Render and Update methods return early and
            // the next Show builds a fresh window and surface pool.
            window.Closed += (s, e) =>
            {
                if (informationPopup != null) informationPopup.IsOpen = false;
                clock.Stop(); Engine.Stop(true); window = null; outgoing = incoming = null;
                shownOutgoing = shownIncoming = null; surface = null; vlcSurfaces.Clear();
                engineChoice = null; vlcItem = null; installVlc = null;
            };
            // The engine is applied before the window shows so the images are hidden up front in
            // VLC mode.
            ApplyEngine();
            RefreshEngineChoice();
            window.Show();
            clock.Start();
            UpdateCaption();
            // When VLC is missing, an install offer is posted at idle priority so it appears after
            // the window has rendered; the null check covers a window closed before the offer
            // runs.
            if (!VlcRuntime.Available)
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
                {
                    if (window == null) return;
                    if (await VlcSetup.OfferAsync(window, false))
                    {
                        RefreshEngineChoice();
                        if (engineChoice != null) engineChoice.SelectedIndex = 1;
                    }
                }));
        }

        /// <summary>
        /// Enables the VLC item and hides the install button only when the runtime is available;
        /// before a window exists there is nothing to update.
        /// </summary>
        private void RefreshEngineChoice()
        {
            if (vlcItem == null) return;
            bool available = VlcRuntime.Available;
            vlcItem.IsEnabled = available;
            vlcItem.ToolTip = available
                ? Ui.HelpTip(L10n.T("VLC ") + VlcRuntime.InstalledVersion(), 480)
                : Ui.HelpTip(L10n.T("VLC n\u2019est pas install\u00e9 sur ce PC."), 480);
            installVlc.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Switches the engine's wiring: VLC mode supplies CreateVlcDeck as player factory, drops
        /// the Windows source resolver and prefixes failures, while Windows mode restores the
        /// stored resolver. The cached decks are reset so the next Render rebuilds the image
        /// sources.
        /// </summary>
        private void ApplyEngine()
        {
            bool vlc = engine == "VLC";
            Engine.PlayerFactory = vlc ? CreateVlcDeck : (Func<IMediaDeck>)null;
            Engine.SourceResolver = vlc ? null : windowsResolver;
            Engine.FailurePrefix = vlc ? "Lecture impossible avec VLC : " : null;
            if (outgoing != null)
                outgoing.Visibility = incoming.Visibility = vlc ? Visibility.Collapsed : Visibility.Visible;
            shownOutgoing = shownIncoming = null;
        }

        /// <summary>
        /// Restarts playback under the other engine. The path, sequence flag and running state are
        /// read before stopping, and playback restarts only if it was running and not paused.
        /// </summary>
        private void SwitchEngine(string next)
        {
            if (next == engine) return;
            if (next == "VLC" && !VlcRuntime.Available)
            {
                // Resetting the combo raises SelectionChanged with Windows, which equals the
                // current engine and returns at once.
                engineChoice.SelectedIndex = 0;
                return;
            }
            string path = Engine.PlayingPath ?? lastPath;
            bool sequence = Engine.IsSequence;
            bool wasPlaying = Engine.IsPlaying && !Engine.IsPaused;
            Engine.Stop(false);
            engine = next;
            ApplyEngine();
            message = "";
            Render();
            if (wasPlaying && path != null)
            {
                int i = Array.FindIndex(navigation, p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                // A sequence restarts from the current file's position in the navigation list; if
                // that file is not in the list, only the file itself plays.
                if (sequence && i >= 0)
                    Engine.PlaySequence(navigation.Skip(i), selectTrack);
                else
                    Engine.Play(path);
            }
            UpdateCaption();
        }

        /// <summary>
        /// Called by the engine through PlayerFactory. It takes the first free surface or creates a
        /// hidden one in the video grid, so it needs the window's grid to exist.
        /// </summary>
        private IMediaDeck CreateVlcDeck()
        {
            var target = vlcSurfaces.FirstOrDefault(s => s.Free);
            if (target == null)
            {
                target = new VlcSurface { Visibility = Visibility.Hidden };
                vlcSurfaces.Add(target);
                surface.Children.Add(target);
            }
            return new VlcDeck(target);
        }

        /// <summary>
        /// Only Windows decks yield a picture; any other deck gives a null source and a blank
        /// image. The drawing rectangle uses the natural video size with a floor of 1 so a player
        /// whose size is still 0 still gets a non-empty rectangle.
        /// </summary>
        private static ImageSource Picture(IMediaDeck deck)
        {
            var wpf = deck as WindowsMediaDeck;
            if (wpf == null) return null;
            var player = wpf.Player;
            return new DrawingImage(new VideoDrawing
            {
                Player = player,
                Rect = new System.Windows.Rect(0, 0, Math.Max(1, player.NaturalVideoWidth), Math.Max(1, player.NaturalVideoHeight))
            });
        }

        private void Render()
        {
            if (window == null) return;
            // In VLC mode only the surface owned by the current deck (incoming if present, else
            // outgoing) is visible; Visibility is written only when it differs.
            if (engine == "VLC")
            {
                var current = Engine.IncomingPlayer ?? Engine.OutgoingPlayer as IMediaDeck;
                var vlc = current as VlcDeck;
                foreach (var s in vlcSurfaces)
                {
                    var visibility = vlc != null && s.Owner == vlc ? Visibility.Visible : Visibility.Hidden;
                    if (s.Visibility != visibility) s.Visibility = visibility;
                }
                return;
            }
            if (shownOutgoing != Engine.OutgoingPlayer)
            {
                shownOutgoing = Engine.OutgoingPlayer;
                outgoing.Source = Picture(shownOutgoing);
            }
            if (shownIncoming != Engine.IncomingPlayer)
            {
                shownIncoming = Engine.IncomingPlayer;
                incoming.Source = Picture(shownIncoming);
            }
            // Transition progress drives the cross-fade: at 0 only the outgoing picture shows, and
            // the incoming one is fully opaque at 1.
            incoming.Opacity = Engine.TransitionProgress;
        }

        /// <summary>
        /// Formats hours:minutes:seconds:frames, with frames from the fractional second times the
        /// rate, capped at the rounded-up rate minus one. Example: 1.5 s at 25 fps gives 0.5 × 25 =
        /// 12.5, floored to 12, so 00:00:01:12; at 29.97 fps the cap is 29. The tiny epsilon keeps
        /// products such as 4.9999999 landing on 5. A rate of 0 or less gives frame 0, and negative
        /// times show as zero.
        /// </summary>
        public static string Timecode(TimeSpan value, double rate)
        {
            double seconds = Math.Max(0, value.TotalSeconds);
            int frame = rate > 0 ? Math.Min((int)Math.Ceiling(rate) - 1, (int)Math.Floor((seconds - Math.Floor(seconds)) * rate + .00001)) : 0;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}:{3:00}",
                (int)seconds / 3600, (int)seconds / 60 % 60, (int)seconds % 60, frame);
        }
        /// <summary>
        /// Runs on every clock tick and after each caption update, refreshing summary, details,
        /// timecode, seek range and button states.
        /// </summary>
        private void UpdateControls()
        {
            if (window == null) return;
            double rate = compatibility.FrameRate(Engine.PlayingPath ?? lastPath);
            string shownPath = Engine.PlayingPath ?? lastPath;
            var information = compatibility.Information(shownPath);
            videoSummary.Text = information == null ? L10n.T("Informations vid\u00e9o\u2026") : information.Summary;
            // Details are rebuilt only when the shown path or the information object changes, so
            // the tooltip and popup text are not rewritten every 100 ms.
            if (!string.Equals(informationPath, shownPath, StringComparison.OrdinalIgnoreCase) ||
                !ReferenceEquals(shownInformation, information))
            {
                informationPath = shownPath;
                shownInformation = information;
                detailsTitle.Text = Path.GetFileName(shownPath ?? "");
                detailsText.Text = information == null
                    ? L10n.T("Lecture des informations vid\u00e9o\u2026") : information.Details;
                ((TextBlock)summaryHelp.Content).Text = detailsText.Text;
            }
            timecode.Text = Timecode(Engine.Position, rate) + " / " + Timecode(Engine.Duration, rate);
            updating = true;
            try
            {
                // The maximum is at least 1 so the slider keeps a valid range before the duration
                // is known; it is disabled until the duration is positive.
                seek.Maximum = Math.Max(1, Engine.Duration.TotalSeconds);
                seek.Value = Engine.Position.TotalSeconds; seek.IsEnabled = Engine.Duration > TimeSpan.Zero;
            }
            finally { updating = false; }
            // Play is enabled while paused or when stopped with a remembered file, which matches
            // what Resume can do.
            play.IsEnabled = Engine.IsPaused || (!Engine.IsPlaying && lastPath != null);
            pause.IsEnabled = Engine.IsPlaying && !Engine.IsPaused;
            int current = Array.FindIndex(navigation, p =>
                string.Equals(p, Engine.PlayingPath ?? lastPath, StringComparison.OrdinalIgnoreCase));
            previous.IsEnabled = current > 0;
            // Previous needs an earlier entry and next a later one; a current file missing from
            // the list (index -1) disables both.
            next.IsEnabled = current >= 0 && current + 1 < navigation.Length;
        }

        /// <summary>
        /// Chooses the caption in priority order: engine error, paused with file name, pending
        /// status message, playing file name, then stopped. It also copies the playing path into
        /// lastPath so the file is remembered after playback ends.
        /// </summary>
        private void UpdateCaption()
        {
            if (window == null) return;
            if (Engine.PlayingPath != null) lastPath = Engine.PlayingPath;
            caption.Text = !string.IsNullOrEmpty(Engine.LastError) ? L10n.T("Lecture impossible : ") + Engine.LastError
                : (Engine.IsPaused ? L10n.T("Pause") + " · " + Path.GetFileName(lastPath)
                : !string.IsNullOrEmpty(message) ? message
                : (Engine.IsPlaying ? Path.GetFileName(lastPath) : L10n.T("Lecture arr\u00eat\u00e9e.")));
            caption.ToolTip = Ui.HelpTip(caption.Text, 480);
            window.Title = L10n.T("Lecteur vid\u00e9o int\u00e9gr\u00e9") + (Engine.IsPlaying ? " — " + Path.GetFileName(lastPath) : "");
            UpdateControls();
        }

        /// <summary>
        /// Closing the window first runs the Closed cleanup, including stopping the engine, before
        /// the engine and compatibility helper are disposed.
        /// </summary>
        public void Dispose()
        {
            if (window != null) window.Close();
            Engine.Dispose();
            compatibility.Dispose();
        }
    }
}
