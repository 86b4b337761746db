/*
 * Opens a small preview player for a slideshow video and edits the list of music tracks used by a
 * slideshow. Show closes any earlier preview window, points the job's output at a new MP4 in a
 * temporary folder and builds a window with a video area, a progress overlay and playback
 * controls. It then starts an asynchronous render, and once the file exists it loads it into a
 * MediaElement and starts playing. The window's handlers share state through captured locals:
 * ready keeps the controls inert until the render succeeds, and closed stops late render callbacks
 * from touching the window. SlideshowTrackDialog is a modal editor for an ordered list of MP3/WAV
 * paths that returns the new array, or null when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    internal static class SlideshowQuickPreview
    {
        /// <summary>
        /// The window opened by the latest Show call. The Closed handler clears it only if it still
        /// refers to that same window, so closing an older window cannot forget a newer one.
        /// </summary>
        private static Window current;

        private static string T(string fr, string en) { return BackupUi.T(fr, en); }

        private static string Folder
        {
            get { return Path.Combine(TemporaryStorage.VideoRoot, "Mini lecteur"); }
        }

        internal static void Show(Window owner, SlideshowVideoSettings job, Action<string> status)
        {
            // Closing the previous window runs its Closed handler, which cancels that window's
            // render and schedules deletion of its file.
            if (current != null) current.Close();
            string root = Folder;
            try
            {
                Directory.CreateDirectory(root);
                // Preview files last written more than a day ago are removed. A file that cannot
                // be deleted is skipped so it does not stop the new preview.
                foreach (string old in Directory.GetFiles(root, "Apercu-280p-*.mp4")
                    .Where(delegate(string f) { return File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-1); }))
                {
                    try { File.Delete(old); } catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                // If the folder cannot be created or listed, only a status message is shown and no
                // window or render is started.
                status(T("Mini lecteur indisponible : ", "Mini player unavailable: ") + ex.Message);
                return;
            }
            // This overwrites Output on the caller's settings object. The name has a timestamp to
            // the second plus six hex characters of a new GUID, so two previews started in the
            // same second still get different files.
            job.Output = Path.Combine(root, "Apercu-280p-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 6) + ".mp4");
            int height = 280;
            int width = SlideshowVideo.VideoWidth(height);
            DockPanel root2 = new DockPanel();
            // The video and the "working" overlay share the single cell of this grid, so the
            // overlay covers the video until it is collapsed. The fixed size makes the first
            // window fit the render's pixel size.
            Grid screen = new Grid { Width = width, Height = height, Background = Brushes.Black };
            // With Manual loading, playback only moves through explicit Play, Pause and Stop
            // calls. Scrubbing shows frames when the position changes while paused.
            MediaElement media = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = System.Windows.Media.Stretch.Uniform,
                ScrubbingEnabled = true
            };
            screen.Children.Add(media);
            StackPanel working = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 0, 24, 0)
            };
            TextBlock workingText = new TextBlock
            {
                Text = T("Préparation du rendu 280p…", "Preparing the 280p render…"),
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            ProgressBar bar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 1 };
            TextBlock elapsedText = new TextBlock
            {
                Foreground = Brushes.Gray,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            working.Children.Add(workingText);
            working.Children.Add(bar);
            working.Children.Add(elapsedText);
            screen.Children.Add(working);
            DockPanel controls = new DockPanel
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(19, 43, 66)),
                LastChildFill = true
            };
            StackPanel buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4) };
            // The buttons are created with empty actions; the real Click handlers are attached
            // below. Both stay disabled until done runs.
            Button restart = HelpTips.Tip(Ui.Button("⏮", delegate { }), "Revient au début et relit", "Back to the start and play again", 420);
            Button toggle = HelpTips.Tip(Ui.Button("⏸", delegate { }), "Lecture / pause · Espace", "Play / pause · Space", 420);
            foreach (Button button in new[] { restart, toggle })
            {
                button.MinWidth = 34;
                button.Margin = new Thickness(2);
            }
            restart.IsEnabled = toggle.IsEnabled = false;
            buttons.Children.Add(restart);
            buttons.Children.Add(toggle);
            TextBlock time = new TextBlock
            {
                Foreground = Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 8, 0),
                Text = "0:00 / 0:00"
            };
            Slider seek = new Slider
            {
                Minimum = 0,
                Maximum = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0),
                IsEnabled = false
            };
            System.Windows.Automation.AutomationProperties.SetName(seek, T("Position dans l’aperçu", "Preview position"));
            DockPanel.SetDock(buttons, Dock.Left);
            DockPanel.SetDock(time, Dock.Right);
            controls.Children.Add(buttons);
            controls.Children.Add(time);
            // The slider is the last child, so LastChildFill stretches it between the buttons on
            // the left and the time on the right.
            controls.Children.Add(seek);
            DockPanel.SetDock(controls, Dock.Bottom);
            root2.Children.Add(controls);
            // The controls are docked to the bottom first, so the screen, added last, fills the
            // remaining space.
            root2.Children.Add(screen);
            Window window = new Window
            {
                Owner = owner,
                Title = T("Mini lecteur · 280p", "Mini player · 280p"),
                Icon = AppAssets.Icon,
                Background = Brushes.Black,
                Foreground = Brushes.White,
                Resources = owner.Resources,
                Content = root2,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            current = window;
            // After the first render, the window switches to manual sizing and the screen's fixed
            // size is cleared, so the video area follows the window when it is resized. The guard
            // makes this run once.
            window.ContentRendered += delegate
            {
                if (window.SizeToContent == SizeToContent.Manual) return;
                window.SizeToContent = SizeToContent.Manual;
                screen.Width = double.NaN;
                screen.Height = double.NaN;
                window.MinWidth = 320;
                window.MinHeight = 220;
            };
            CancellationTokenSource cancel = new CancellationTokenSource();
            bool playing = false;
            bool updating = false;
            bool ready = false;
            bool closed = false;
            DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // Whole minutes are not wrapped into hours: 75 s gives "1:15" and 3725 s gives
            // "62:05".
            Func<TimeSpan, string> format = delegate(TimeSpan t)
            {
                return ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" +
                    t.Seconds.ToString("00", CultureInfo.InvariantCulture);
            };
            // Before the duration is known, total is zero and the slider's maximum falls back to
            // 0.1 so that its range is never empty. The updating flag marks these programmatic
            // slider changes so that ValueChanged does not seek the media back.
            Action refresh = delegate
            {
                if (!ready) return;
                TimeSpan total = media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan : TimeSpan.Zero;
                updating = true;
                seek.Maximum = Math.Max(0.1, total.TotalSeconds);
                seek.Value = Math.Min(seek.Maximum, media.Position.TotalSeconds);
                updating = false;
                time.Text = format(media.Position) + " / " + format(total);
                toggle.Content = playing ? "⏸" : "▶";
            };
            Action play = delegate { media.Play(); playing = true; refresh(); };
            Action pause = delegate { media.Pause(); playing = false; refresh(); };
            toggle.Click += delegate
            {
                if (!ready) return;
                if (playing) pause(); else play();
            };
            restart.Click += delegate
            {
                if (!ready) return;
                media.Position = TimeSpan.Zero;
                play();
            };
            // Only user moves of the slider reach this seek; refresh's own updates are filtered
            // out by the updating flag.
            seek.ValueChanged += delegate
            {
                if (updating || !ready) return;
                media.Position = TimeSpan.FromSeconds(seek.Value);
                refresh();
            };
            // At the end the player pauses and rewinds, so the toggle shows play and the next
            // press starts from the beginning.
            media.MediaEnded += delegate { pause(); media.Position = TimeSpan.Zero; refresh(); };
            // A playback failure shows the overlay again, without the progress bar, and displays
            // the error text in it.
            media.MediaFailed += delegate(object sender, ExceptionRoutedEventArgs e)
            {
                working.Visibility = Visibility.Visible;
                bar.Visibility = Visibility.Collapsed;
                elapsedText.Text = "";
                workingText.Text = SlideshowQuickPreview.T("Lecture impossible : ", "Cannot play: ") +
                    (e.ErrorException == null ? "" : e.ErrorException.Message);
            };
            // The 200 ms tick keeps the slider and time text moving during playback. The clock is
            // only started in done.
            clock.Tick += delegate { refresh(); };
            window.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { window.Close(); e.Handled = true; return; }
                if (e.Key == Key.Space && ready) { if (playing) pause(); else play(); e.Handled = true; return; }
                if ((e.Key == Key.Left || e.Key == Key.Right) && ready)
                {
                    // Arrow keys step 5 seconds, clamped to between 0 and the slider's maximum.
                    // For example, at 3 s a Left press goes to 0.
                    double dt = e.Key == Key.Left ? -5 : 5;
                    media.Position = TimeSpan.FromSeconds(Math.Max(0, Math.Min(seek.Maximum,
                        media.Position.TotalSeconds + dt)));
                    refresh();
                    e.Handled = true;
                }
            };
            // The render is cancelled and the media is stopped, closed and detached before any
            // attempt to delete the file.
            window.Closed += delegate
            {
                closed = true;
                if (ReferenceEquals(SlideshowQuickPreview.current, window)) SlideshowQuickPreview.current = null;
                cancel.Cancel();
                clock.Stop();
                media.Stop();
                media.Close();
                media.Source = null;
                // The path is captured now, so the retries below keep targeting this window's
                // file.
                string file = job.Output;
                DispatcherTimer later = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                int tries = 0;
                // Deletion is retried once a second. A success or a missing file stops the timer
                // at once, and ten failed tries stop it for good.
                later.Tick += delegate
                {
                    try
                    {
                        if (File.Exists(file)) File.Delete(file);
                        later.Stop();
                    }
                    catch (Exception)
                    {
                        if (++tries >= 10) later.Stop();
                    }
                };
                later.Start();
            };
            window.Show();

            // The stopwatch measures the render. Each second the overlay shows the whole seconds
            // elapsed as m:ss, so 83.7 s shows "1:23".
            Stopwatch watch = Stopwatch.StartNew();
            DispatcherTimer elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            elapsedTimer.Tick += delegate
            {
                elapsedText.Text = TimeSpan.FromSeconds(Math.Floor(watch.Elapsed.TotalSeconds))
                    .ToString("m\\:ss", CultureInfo.InvariantCulture);
            };
            elapsedTimer.Start();
            // A second Closed handler, so the elapsed timer also stops when the window is closed
            // mid-render.
            window.Closed += delegate { elapsedTimer.Stop(); };
            // Runs only after a render that finished without cancellation and left a file. If the
            // window was closed meanwhile, it only stops the timer. Otherwise it swaps the overlay
            // for the video, enables the controls, starts playing and reports the render time.
            Action done = delegate
            {
                elapsedTimer.Stop();
                if (closed) return;
                working.Visibility = Visibility.Collapsed;
                media.Source = new Uri(job.Output);
                ready = true;
                restart.IsEnabled = toggle.IsEnabled = seek.IsEnabled = true;
                clock.Start();
                play();
                status(SlideshowQuickPreview.T("Mini lecteur 280p : rendu en ", "280p mini player: rendered in ") +
                    SlideshowVideo.DurationText(watch.Elapsed.TotalSeconds));
            };
            // On failure the overlay stays visible, with its bar hidden and the message in place
            // of the progress label.
            Action<string> failed = delegate(string message)
            {
                elapsedTimer.Stop();
                if (closed) return;
                bar.Visibility = Visibility.Collapsed;
                workingText.Text = message;
            };
            // Render is async void, so Show returns as soon as the window is shown while the
            // render continues.
            Render(window, job, status, cancel, bar, workingText, done, failed);
        }

        /// <summary>
        /// Awaits the recording and then calls done or failed. Cancellation, whether thrown or
        /// noticed after the await, ends silently. A render that completes but leaves no file also
        /// ends without calling done or failed.
        /// </summary>
        private static async void Render(Window window, SlideshowVideoSettings job, Action<string> status,
            CancellationTokenSource cancel, ProgressBar bar, TextBlock text, Action done, Action<string> failed)
        {
            Action<double, string> progress = delegate(double value, string label)
            {
                // Progress reports after cancellation are dropped, so a closed window's controls
                // are not updated. Values are clamped to the bar's 0–1 range.
                if (cancel.IsCancellationRequested) return;
                bar.Value = Math.Max(0, Math.Min(1, value));
                text.Text = SlideshowQuickPreview.T("Rendu 280p · ", "280p render · ") + label;
            };
            try
            {
                await SlideshowVideo.RecordAsync(job, progress, cancel.Token);
                if (cancel.IsCancellationRequested || !File.Exists(job.Output)) return;
                done();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // An error that arrives after cancellation is treated like the cancellation itself
                // and is not reported.
                if (cancel.IsCancellationRequested) return;
                failed(SlideshowQuickPreview.T("Le rendu 280p a échoué : ", "The 280p render failed: ") + ex.Message);
                status(SlideshowQuickPreview.T("Mini lecteur 280p : rendu impossible.", "280p mini player: render failed."));
            }
        }
    }

    internal static class SlideshowTrackDialog
    {
        private static string T(string fr, string en) { return BackupUi.T(fr, en); }

        /// <summary>
        /// Edits a copy of current, so the caller's array is unchanged. Returns the edited paths
        /// when the dialog is confirmed and null when it is cancelled or closed. Save is disabled
        /// while the list is empty.
        /// </summary>
        internal static string[] Choose(Window owner, string[] current)
        {
            Window dialog = Ui.Dialog(owner, T("Choisir mes morceaux de musique", "Choose my music tracks"), 570);
            StackPanel root = new StackPanel { Margin = new Thickness(18) };
            root.Children.Add(Ui.Text(T("Ajoutez les morceaux dans l’ordre de lecture. Vous pouvez ensuite les réordonner.",
                "Add tracks in playback order. You can reorder them here."), 13, "#192C43"));
            List<string> paths = new List<string>(current);
            ListBox list = new ListBox { Height = 190, Margin = new Thickness(0, 0, 0, 10) };
            root.Children.Add(list);
            WrapPanel buttons = new WrapPanel();
            root.Children.Add(buttons);
            StackPanel finish = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0) };
            root.Children.Add(finish);
            // Setting DialogResult to true closes the modal dialog and makes ShowDialog return
            // true.
            Button save = Ui.Button(T("Utiliser ces morceaux", "Use these tracks"), delegate { dialog.DialogResult = true; });
            save.IsDefault = true;
            Button cancel = Ui.Button(T("Annuler", "Cancel"), delegate { dialog.Close(); });
            cancel.IsCancel = true;
            finish.Children.Add(save);
            finish.Children.Add(cancel);
            // Rebuilds every item with a 1-based number and the file name, with the full path as
            // tooltip, then selects the given index, where -1 means no selection.
            Action<int> refresh = delegate(int selected)
            {
                list.Items.Clear();
                for (int i = 0; i < paths.Count; i++) list.Items.Add(new ListBoxItem
                {
                    Content = (i + 1) + ". " + Path.GetFileName(paths[i]),
                    ToolTip = paths[i]
                });
                list.SelectedIndex = selected;
                save.IsEnabled = paths.Count > 0;
            };
            Button add = Ui.Button(T("Ajouter un morceau…", "Add a track…"), delegate
            {
                var open = new Microsoft.Win32.OpenFileDialog();
                open.CheckFileExists = true;
                open.Title = T("Ajouter un morceau", "Add a track");
                open.Filter = T("Morceaux MP3 ou WAV", "MP3 or WAV tracks") + "|*.mp3;*.wav";
                // The file picker starts in the folder of the last track in the list.
                if (paths.Count > 0) open.InitialDirectory = Path.GetDirectoryName(paths[paths.Count - 1]);
                if (open.ShowDialog(dialog) != true) return;
                paths.Add(open.FileName);
                refresh(paths.Count - 1);
            });
            buttons.Children.Add(add);
            // Moves the selected track one place by removing it and inserting it at the
            // neighbouring index. For example, index 2 with direction -1 ends at index 1, still
            // selected. Moves with no selection or past either end are ignored.
            Action<int> move = delegate(int direction)
            {
                int index = list.SelectedIndex;
                int target = index + direction;
                if (index < 0 || target < 0 || target >= paths.Count) return;
                string track = paths[index];
                paths.RemoveAt(index);
                paths.Insert(target, track);
                refresh(target);
            };
            Button up = Ui.Button(T("Monter", "Move up"), delegate { move(-1); });
            Button down = Ui.Button(T("Descendre", "Move down"), delegate { move(1); });
            Button remove = Ui.Button(T("Retirer", "Remove"), delegate
            {
                int index = list.SelectedIndex;
                if (index < 0) return;
                paths.RemoveAt(index);
                // After a removal, the item now at the same index is selected, or the new last
                // item; an emptied list gets -1.
                refresh(Math.Min(index, paths.Count - 1));
            });
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            buttons.Children.Add(remove);
            // Up, Down and Remove are enabled according to the selection. This also runs when
            // refresh clears the items or sets SelectedIndex, since both raise SelectionChanged.
            Action changed = delegate
            {
                up.IsEnabled = list.SelectedIndex > 0;
                down.IsEnabled = list.SelectedIndex >= 0 && list.SelectedIndex < paths.Count - 1;
                remove.IsEnabled = list.SelectedIndex >= 0;
            };
            list.SelectionChanged += delegate { changed(); };
            // All three start disabled. The initial refresh, which selects the first track when
            // there is one, then enables the ones that apply.
            up.IsEnabled = down.IsEnabled = remove.IsEnabled = false;
            refresh(paths.Count == 0 ? -1 : 0);
            dialog.Content = root;
            return dialog.ShowDialog() == true ? paths.ToArray() : null;
        }
    }
}
