/*
 * Shows the Recycle Bin as a footer button with its total size and item count, kept current by
 * file system watchers on the folders from RecycleBin.UserFolders and by a 30-second poll. Watcher
 * events from background threads go through QueueUpdate, which posts at most one dispatcher call
 * to restart a debounce timer. That timer and the poll call Update, which reads the bin on a
 * worker thread and hands the result to Show to redraw the icon, text, tooltip and automation
 * name. Start must run before watchers exist, and Stop clears the running flag so late results are
 * dropped. The file also holds per-kind update reminder state and a release download description.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Management;
using System.IO.Compression;
using System.Device.Location;
using System.Security;
using System.Windows.Automation;
using System.Drawing;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
namespace ExplorateurPlus
{
    // === Recycle-bin footer card: total bytes across all drives plus items, live via watchers ===
    internal sealed class RecycleBinCard
    {
        private readonly System.Windows.Controls.Button button;
        private readonly System.Windows.Controls.Border countTag;
        private readonly System.Windows.Controls.Image icon = new System.Windows.Controls.Image { Width = 26, Height = 26, Stretch = System.Windows.Media.Stretch.Uniform };
        private readonly System.Windows.Controls.TextBlock size = new System.Windows.Controls.TextBlock { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(31, 2, 0, 3) };
        private readonly System.Windows.Controls.TextBlock count = new System.Windows.Controls.TextBlock { FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        private readonly System.Windows.Controls.MenuItem emptyItem;
        /// <summary>
        /// Debounce timer whose interval is set in QueueUpdate on each post; its Tick stops it, so
        /// a burst of watcher events ends in one refresh.
        /// </summary>
        private readonly DispatcherTimer changeTimer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Fallback refresh that also catches changes the watchers miss.
        /// </summary>
        private readonly DispatcherTimer pollTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
        private readonly List<System.IO.FileSystemWatcher> watchers = new List<System.IO.FileSystemWatcher>();
        /// <summary>
        /// Last read result; Show treats a state whose Known is false as still calculating.
        /// </summary>
        private RecycleBinState state;
        private bool running;
        /// <summary>
        /// reading and readAgain are touched only on the UI thread and merge overlapping Update
        /// calls into one read loop.
        /// </summary>
        private bool reading;
        private bool readAgain;
        /// <summary>
        /// 0 or 1, changed with Interlocked because watcher callbacks run on other threads.
        /// </summary>
        private int queued;

        internal RecycleBinCard()
        {
            SolidColorBrush tagBrush = Ui.Brush("#64748B");
            StackPanel content = new StackPanel { Width = 220 };
            System.Windows.Controls.Button recycleButton;
            DockPanel title = new DockPanel();
            Border iconFrame = new Border { Width = 31, Height = 31, Child = icon, IsHitTestVisible = false };
            title.Children.Add(iconFrame);
            title.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = L10n.T("Corbeille"),
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            content.Children.Add(title);
            size.Foreground = tagBrush;
            content.Children.Add(size);
            DockPanel countLine = new DockPanel { Margin = new System.Windows.Thickness(31, 0, 0, 0) };
            count.Foreground = tagBrush;
            countTag = new Border
            {
                Child = count,
                BorderBrush = tagBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(3),
                Padding = new System.Windows.Thickness(3, 0, 3, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            countLine.Children.Add(countTag);
            content.Children.Add(countLine);
            // recycleButton is the same object as button and is the one the menu closures use.
            recycleButton = button = Ui.Button("", OpenBin);
            button.Content = content;
            button.Padding = new System.Windows.Thickness(8, 5, 8, 5);
            button.Margin = new System.Windows.Thickness(0, 0, 7, 5);
            ContextMenu menu = new ContextMenu();
            emptyItem = new System.Windows.Controls.MenuItem
            {
                Header = BackupUi.T("Vider la corbeille", "Empty Recycle Bin"),
                Icon = CommandIcons.Create("delete")
            };
            emptyItem.Click += delegate
            {
                EmptyBin();
            };
            System.Windows.Controls.MenuItem properties = new System.Windows.Controls.MenuItem
            {
                Header = BackupUi.T("Propriétés de la corbeille", "Recycle Bin properties"),
                Icon = CommandIcons.Create("properties")
            };
            properties.Click += delegate
            {
                try { RecycleBin.ShowProperties(System.Windows.Window.GetWindow(recycleButton)); }
                catch (Exception caught) { System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(recycleButton), caught.Message, L10n.T("Corbeille"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            menu.Items.Add(emptyItem);
            menu.Items.Add(properties);
            recycleButton.ContextMenu = menu;
            recycleButton.ContextMenuOpening += delegate
            {
                // Disabled only when the bin is known to be empty, so emptying can still be tried
                // before the first read finishes.
                emptyItem.IsEnabled = !state.Known || state.Items > 0;
            };
            changeTimer.Tick += delegate { changeTimer.Stop(); Update(); };
            pollTimer.Tick += delegate { Update(); };
            // Draws the initial not-yet-known state.
            Show();
        }

        internal System.Windows.FrameworkElement Element { get { return button; } }

        internal void Start()
        {
            // Clears earlier watchers and timers so calling Start again does not double them.
            Stop();
            running = true;
            foreach (string folder in RecycleBin.UserFolders())
            {
                System.IO.FileSystemWatcher watcher = null;
                try
                {
                    // The larger buffer makes overflow less likely, and on overflow the Error
                    // handler still triggers a refresh.
                    watcher = new System.IO.FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        InternalBufferSize = 32768,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                    };
                    System.IO.FileSystemEventHandler changed = delegate
                    {
                        QueueUpdate();
                    };
                    watcher.Created += changed;
                    watcher.Deleted += changed;
                    watcher.Changed += changed;
                    watcher.Renamed += delegate { QueueUpdate(); };
                    watcher.Error += delegate { QueueUpdate(); };
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                    // Nulling the local keeps the finally block from disposing a watcher that was
                    // registered; a folder that throws has its watcher disposed and is skipped.
                    watcher = null;
                }
                catch (System.IO.IOException) { }
                catch (ArgumentException) { }
                catch (UnauthorizedAccessException) { }
                catch (System.ComponentModel.Win32Exception) { }
                finally
                {
                    if (watcher != null) watcher.Dispose();
                }
            }
            pollTimer.Start();
            // Reads immediately rather than waiting for the first poll.
            Update();
        }

        internal void Stop()
        {
            // Queued dispatcher callbacks and reads still in flight check this flag and discard
            // their results.
            running = false;
            changeTimer.Stop();
            pollTimer.Stop();
            foreach (System.IO.FileSystemWatcher watcher in watchers) watcher.Dispose();
            watchers.Clear();
        }

        // Watcher callbacks arrive on background threads; only a single posted refresh enters the dispatcher.
        private void QueueUpdate()
        {
            // Exchange stores 1 and returns the old value, so only the caller that saw 0 posts;
            // later events are dropped until the posted call resets the flag.
            if (button.Dispatcher.HasShutdownStarted || Interlocked.Exchange(ref queued, 1) != 0) return;
            button.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
            {
                // Reset first so events arriving after this point can post again.
                Interlocked.Exchange(ref queued, 0);
                if (!running) return;
                // At least one second; for example, a RefreshSeconds of 0 gives 1 s. Stop then
                // Start restarts the countdown, so the refresh waits for activity to settle.
                changeTimer.Interval = System.TimeSpan.FromSeconds(Math.Max(1, FolderSizes.RefreshSeconds));
                changeTimer.Stop();
                changeTimer.Start();
            }));
        }

        private async void Update()
        {
            // A call during a read only asks the running loop for one more pass.
            if (reading)
            {
                readAgain = true;
                return;
            }
            reading = true;
            try
            {
                do
                {
                    readAgain = false;
                    RecycleBinState newState;
                    // The read runs off the UI thread; on failure a freshly constructed
                    // RecycleBinState takes its place.
                    try { newState = await System.Threading.Tasks.Task.Run(() => RecycleBin.Read()); }
                    catch (Exception) { newState = new RecycleBinState(); }
                    // After Stop the result is ignored and state is left as it was.
                    if (!running) break;
                    // Flashes only when both reads are known and differ, so the first result never
                    // flashes; going from 3 items to 4 does.
                    bool changed = state.Known
                        && newState.Known
                        && (newState.Bytes != state.Bytes || newState.Items != state.Items);
                    state = newState;
                    Show();
                    // Skipped while the button is hidden.
                    if (changed && button.IsVisible) ChangeFlash.Start(button, ChangeFlash.SizeColor);
                }
                while (readAgain && running);
            }
            finally { reading = false; }
        }

        private void Show()
        {
            // Selects between two stock icon indices, one when the bin is known to hold items and
            // one otherwise.
            bool full = state.Known && state.Items > 0;
            // On failure the icon is cleared, and the text is still drawn.
            try { icon.Source = CustomFolderIcon.Stock(full ? 32u : 31u); }
            catch (Exception) { icon.Source = null; }
            if (!state.Known)
            {
                size.Text = L10n.T("Calcul…");
                count.Text = L10n.T("Corbeille");
            }
            else
            {
                // An item count of 0 shows the empty label even if Bytes is nonzero.
                size.Text = state.Items == 0 ? BackupUi.T("Vide", "Empty") : Ui.FormatBytes(state.Bytes);
                count.Text = string.Format(BackupUi.T("{0} élément(s)", "{0} item(s)"), state.Items.ToString("N0", CultureInfo.CurrentCulture));
            }
            // Size and count lines appear in the tooltip only once the state is known.
            string tip = L10n.T("Corbeille") + "\n" +
                (state.Known ? BackupUi.T("Taille : ", "Size: ") + Ui.FormatBytes(state.Bytes) + "\n" + count.Text + "\n" : "") +
                BackupUi.T("Tous les lecteurs. Clic : ouvrir la corbeille ; clic droit : Vider la corbeille, Propriétés.", "All drives. Click: open the Recycle Bin; right-click: Empty Recycle Bin, Properties.");
            button.ToolTip = Ui.HelpTip(tip, 480);
            // Gives screen readers the same title, size and count that are shown on the card.
            AutomationProperties.SetName(button, L10n.T("Corbeille") + " · " + size.Text + " · " + count.Text);
        }

        private void OpenBin()
        {
            try { RecycleBin.Open(); }
            catch (Exception caught)
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(button), caught.Message, L10n.T("Corbeille"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void EmptyBin()
        {
            // Refreshes right away instead of waiting for watcher events; if a read is in progress
            // this only sets readAgain.
            RecycleBin.EmptyAll(System.Windows.Window.GetWindow(button));
            Update();
        }
    }

    public sealed class UpdateReminderState
    {
        // There are two kinds of update now, and they have to remind independently because they're independent:
        // "remind me later" on the installer shouldn't put off the portable at the same time.
        public string InstallerVersion { get; set; }
        public DateTime InstallerRemindUtc { get; set; }
        public string ManualVersion { get; set; }
        public DateTime ManualRemindUtc { get; set; }

        /// <summary>
        /// Due when the stored version for that kind differs from the download's or the snooze time
        /// has passed. For example, 1.2 snoozed until 10:00 is not due at 9:00, but a 1.3 download
        /// at 9:00 is due.
        /// </summary>
        internal bool IsDue(ReleaseDownload download, DateTime utcNow)
        {
            return download.IsManual
                ? ManualVersion != download.Version.ToString() || utcNow >= ManualRemindUtc
                : InstallerVersion != download.Version.ToString() || utcNow >= InstallerRemindUtc;
        }

        /// <summary>
        /// Snoozes only the kind matching the download for 24 hours and records the version the
        /// snooze applies to.
        /// </summary>
        internal void RemindLater(ReleaseDownload download, DateTime utcNow)
        {
            if (download.IsManual) { ManualVersion = download.Version.ToString(); ManualRemindUtc = utcNow.AddHours(24); }
            else { InstallerVersion = download.Version.ToString(); InstallerRemindUtc = utcNow.AddHours(24); }
        }
    }

    /// <summary>
    /// Immutable description of one available release; IsManual selects which reminder fields
    /// apply.
    /// </summary>
    internal sealed class ReleaseDownload
    {
        internal readonly bool IsManual;
        internal readonly Version Version;
        /// <summary>
        /// Kept separate from Version, which IsDue and RemindLater compare by its ToString form.
        /// </summary>
        internal readonly string PublishedVersion;
        internal readonly Uri Address;
        internal ReleaseDownload(bool manual, Version version, string publishedVersion, Uri address)
        { IsManual = manual; Version = version; PublishedVersion = publishedVersion; Address = address; }
    }
}
