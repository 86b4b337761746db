/*
 * Lets the user pick a folder on a network share in a modal WPF window. The left list shows
 * discovered and saved devices, the right grid shows the shares or subfolders of the opened path,
 * and the chosen path comes back through SelectedPath. User actions reach NavigateAsync, mostly
 * through Go. A generation counter and a per-navigation cancellation source make sure only the
 * latest navigation updates the view. A host root lists shares and cannot be chosen, while a
 * folder path lists subdirectories and enables New folder and Choose. Reads go through injectable
 * delegates, bounded by a seven-second timeout, and closing the window cancels pending work and
 * drops late results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>Native explorer for Windows shares and NAS subfolders.</summary>
    public sealed class BackupNetworkPicker
    {
        public readonly Window Window;
        public readonly ListBox Devices;
        public readonly DataGrid Folders;
        public readonly TextBox Address;
        public readonly Button Choose;
        public readonly Button NewFolder;
        public readonly TextBlock Status;
        /// <summary>
        /// Set only by SelectAsync after a final accessibility check, just before the dialog result
        /// closes the window; Ask returns it.
        /// </summary>
        public string SelectedPath { get; private set; }
        /// <summary>
        /// Null while a navigation is in progress or after one fails. During a host-root navigation
        /// it may be set early, to show known shares, while Loading is still true.
        /// </summary>
        public string CurrentPath { get; private set; }
        /// <summary>
        /// True from the start of a navigation until the newest navigation finishes; CreatePrompt,
        /// CreateDirectoryAsync and SelectAsync refuse to act while it is set.
        /// </summary>
        public bool Loading { get; private set; }
        private readonly LocalStore personal;
        /// <summary>
        /// The five delegates below can be replaced through the constructor; when null, they fall
        /// back to NetworkDiscovery and file-system calls wrapped in DirectoryWork.
        /// </summary>
        private readonly Func<bool, Task<NetworkScan>> discover;
        private readonly Func<string, CancellationToken, Task<List<FileItem>>> readShares;
        private readonly Func<string, CancellationToken, Task<string[]>> readFolders;
        private readonly Func<string, CancellationToken, Task<bool>> accessible;
        private readonly Func<string, string, CancellationToken, Task<string>> createChild;
        /// <summary>
        /// Source of the navigation currently running, cancelled when a newer one starts; it is
        /// linked to lifetime, so closing the window cancels it too.
        /// </summary>
        private CancellationTokenSource navigating;
        /// <summary>
        /// Cancelled once, when the window closes. Creation and selection use its token directly,
        /// so a newer navigation does not abort them.
        /// </summary>
        private readonly CancellationTokenSource lifetime;
        private bool closed;
        /// <summary>
        /// Suppresses the Devices selection handler while code changes the selection, so a
        /// programmatic selection does not start another navigation.
        /// </summary>
        private bool changingDevices;
        /// <summary>
        /// While true, NavigateAsync returns immediately and the other actions refuse to start, so
        /// a folder creation cannot overlap a navigation.
        /// </summary>
        private bool creating;
        /// <summary>
        /// Incremented by each navigation and by closing. An awaited step whose captured value no
        /// longer matches knows its result is stale and discards it.
        /// </summary>
        private int generation;
        /// <summary>
        /// Union of every host seen so far; merges only add names, so a host that stops answering
        /// stays listed.
        /// </summary>
        private string[] hosts;
        /// <summary>
        /// Shared by every picker instance, so at most two DirectoryWork file-system calls run at
        /// once across the process.
        /// </summary>
        private static readonly SemaphoreSlim directorySlots = new SemaphoreSlim(2);

        /// <summary>
        /// Builds the whole window in code. Discovery and the initial navigation start in the
        /// Loaded handler rather than here, because they need the window shown and the Changed
        /// subscription in place.
        /// </summary>
        public BackupNetworkPicker(Window owner, LocalStore settings, string initial = "",
            Func<bool, Task<NetworkScan>> discovery = null,
            Func<string, CancellationToken, Task<List<FileItem>>> shares = null,
            Func<string, CancellationToken, Task<string[]>> folders = null,
            Func<string, CancellationToken, Task<bool>> canAccess = null,
            Func<string, string, CancellationToken, Task<string>> create = null)
        {
            personal = settings;
            discover = discovery ?? ((bool force) => NetworkDiscovery.DiscoverAsync(force));
            readShares = shares ?? NetworkDiscovery.SharesAsync;
            // The default subfolder listing leaves out entries whose attributes include
            // ReparsePoint, so links and junctions are not offered for browsing.
            readFolders = folders ?? ((path, token) => DirectoryWork(() =>
                Directory.GetDirectories(path).Where(p => (File.GetAttributes(p) &
                    FileAttributes.ReparsePoint) == 0).ToArray(), token));
            // The default check calls CopyEngine.CheckNoLinks first; if that throws, the
            // navigation or selection reports the exception instead of a plain false.
            accessible = canAccess ?? ((path, token) => DirectoryWork(() =>
            {
                CopyEngine.CheckNoLinks(path);
                return Directory.Exists(path);
            }, token));
            createChild = create ?? ((parent, name, token) => DirectoryWork(() =>
                BackupFolderCreation.CreateChild(parent, name, token), token));
            // Seeds the device list with hosts already cached by NetworkDiscovery, so devices
            // appear before any new scan finishes.
            hosts = NetworkDiscovery.CachedHosts;
            lifetime = new CancellationTokenSource();
            Devices = new ListBox { DisplayMemberPath = "Caption" };
            Devices.Background = Ui.Brush("#FFFFFF");
            Devices.Foreground = Ui.Brush("#192C43");
            Devices.BorderBrush = Ui.Brush("#DCE3EB");
            Style itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 9, 8, 9)));
            itemStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("Path")));
            Devices.ItemContainerStyle = itemStyle;
            Folders = BackupUi.Grid(new[] { "Dossier|Name", "Chemin|FullPath" });
            Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 10) };
            Window = BackupUi.Window(owner, BackupUi.T("Choisir un dossier réseau Browser++", "Choose an Browser++ network folder"), 1000, 650);
            DockPanel outer = new DockPanel { Margin = new Thickness(20) };
            Window.Content = outer;
            StackPanel top = new StackPanel();
            DockPanel.SetDock(top, Dock.Top);
            outer.Children.Add(top);
            top.Children.Add(Ui.Text(BackupUi.T("Équipements réseau de Browser++", "Browser++ network devices"), 20, "#192C43"));
            top.Children.Add(Ui.Text(BackupUi.T("Choisissez votre NAS, puis un partage et un sous-dossier. Si nécessaire, utilisez Nouveau dossier… dans le dossier parent. Vous pouvez aussi saisir un chemin UNC.", "Choose your NAS, then a share and a subfolder. If needed, use New folder… inside the parent folder. You can also enter a UNC path."), 13, "#64748B"));
            DockPanel navigation = new DockPanel();
            top.Children.Add(navigation);
            Button open = BackupUi.Button(BackupUi.T("Ouvrir", "Open"), () => Go(Address.Text));
            DockPanel.SetDock(open, Dock.Right);
            navigation.Children.Add(open);
            Button parent = BackupUi.Button("↑", () =>
            {
                // The parent of the current path, or nothing when no path is loaded; a null parent
                // leaves the view unchanged.
                string up = string.IsNullOrEmpty(CurrentPath) ? null : NetworkPath.Parent(CurrentPath);
                if (up != null) Go(up);
            });
            parent.ToolTip = BackupUi.T("Dossier parent", "Parent folder");
            DockPanel.SetDock(parent, Dock.Left);
            navigation.Children.Add(parent);
            Address = BackupUi.Input(initial, double.NaN);
            Address.ToolTip = @"\\192.168.1.39\NAS5_Backups\Photos";
            navigation.Children.Add(Address);
            Address.KeyDown += (object s, KeyEventArgs e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    Go(Address.Text);
                }
            };
            StackPanel bottom = new StackPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            outer.Children.Add(bottom);
            bottom.Children.Add(Status);
            WrapPanel actions = new WrapPanel();
            bottom.Children.Add(actions);
            actions.Children.Add(BackupUi.Button(BackupUi.T("Actualiser le réseau", "Refresh network"), () => RefreshAsync(true)));
            NewFolder = BackupUi.Button(BackupUi.T("Nouveau dossier…", "New folder…"), CreatePrompt);
            NewFolder.IsEnabled = false;
            actions.Children.Add(NewFolder);
            Choose = BackupUi.Button(BackupUi.T("Choisir ce dossier", "Choose this folder"), () => SelectAsync(), true);
            Choose.IsEnabled = false;
            actions.Children.Add(Choose);
            Button cancel = BackupUi.Button("Annuler", () => Window.Close());
            cancel.IsCancel = true;
            actions.Children.Add(cancel);
            Grid center = new Grid();
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outer.Children.Add(center);
            center.Children.Add(Devices);
            Grid.SetColumn(Folders, 2);
            center.Children.Add(Folders);
            // Selecting a device navigates to its path, unless changingDevices shows the selection
            // was set by RenderDevices or NavigateAsync.
            Devices.SelectionChanged += (object s, SelectionChangedEventArgs e) =>
            {
                NetworkLocation item = Devices.SelectedItem as NetworkLocation;
                if (!changingDevices && item != null) Go(item.Path);
            };
            Folders.MouseDoubleClick += (object s, MouseButtonEventArgs e) =>
            {
                // Resolves the row from the element that was clicked, so double-clicking a header
                // or empty space finds no row and does nothing.
                DataGridRow row = ItemsControl.ContainerFromElement(Folders, e.OriginalSource as DependencyObject) as DataGridRow;
                FileItem dir = row == null ? null : row.Item as FileItem;
                if (dir != null) Go(dir.FullPath);
            };
            Folders.KeyDown += (object s, KeyEventArgs e) =>
            {
                FileItem dir = Folders.SelectedItem as FileItem;
                if (e.Key == Key.Return && dir != null)
                {
                    e.Handled = true;
                    Go(dir.FullPath);
                }
            };
            RenderDevices();
            Status.Text = BackupUi.T("Les équipements mémorisés restent visibles même s’ils ne sont pas découverts par Windows.", "Saved devices remain visible even when Windows does not discover them.");
            // The initial path is opened only when NetworkPath.HostOf finds a host in it. The
            // awaited navigation runs before discovery, so the saved location appears first.
            Window.Loaded += async (object s, RoutedEventArgs e) =>
            {
                NetworkDiscovery.Changed += Changed;
                if (!string.IsNullOrWhiteSpace(initial) && NetworkPath.HostOf(initial) != null)
                    await NavigateAsync(initial);
                await RefreshAsync(false);
            };
            // Marks the picker closed and bumps generation, so every pending await sees a stale or
            // closed state. It also unsubscribes from the static Changed event, so the closed
            // window is no longer called.
            Window.Closed += (object s, EventArgs e) =>
            {
                closed = true;
                generation++;
                NetworkDiscovery.Changed -= Changed;
                lifetime.Cancel();
                if (navigating != null) navigating.Cancel();
            };
        }

        /// <summary>
        /// Merges discovered host names with saved locations. Valid host names are de-duplicated
        /// ignoring case and turned into \\host paths. Each saved entry then replaces any entry
        /// with the same path, so its label wins; a later saved duplicate also replaces an earlier
        /// one. Example: known nas and NAS give one \\nas entry, and a saved \\NAS labelled Backups
        /// replaces it. The result is sorted by Caption.
        /// </summary>
        public static NetworkLocation[] Locations(Preferences settings, IEnumerable<string> known)
        {
            List<NetworkLocation> result = known.Where(NetworkPath.ValidHost).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(h => new NetworkLocation { Path = @"\\" + h }).ToList();
            foreach (NetworkLocation saved in settings.NetworkLocations)
            {
                result.RemoveAll(n => string.Equals(n.Path, saved.Path, StringComparison.OrdinalIgnoreCase));
                result.Add(new NetworkLocation { Path = saved.Path, Label = saved.Label });
            }
            return result.OrderBy(n => n.Caption, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Rebuilds the list of shares on a host from every path remembered in the settings: saved
        /// locations, quick access, both tab lists and directory views.
        /// </summary>
        public static List<FileItem> KnownShares(Preferences settings, string host)
        {
            IEnumerable<string> paths = settings.NetworkLocations.Select(n => n.Path)
                .Concat(settings.QuickAccess).Concat(settings.LeftTabs).Concat(settings.RightTabs)
                .Concat(settings.DirectoryViews.Select(v => v.Path));
            Dictionary<string, FileItem> shares = new Dictionary<string, FileItem>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in paths)
            {
                if (!string.Equals(NetworkPath.HostOf(candidate), host, StringComparison.OrdinalIgnoreCase)) continue;
                // Drops the two leading separators and splits the rest, so parts[0] is the host
                // and parts[1] the share. Example: \\nas\Photos\2020 gives nas, Photos and 2020,
                // and becomes the share \\nas\Photos.
                string[] parts = candidate.Substring(2).Split('\\', '/');
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1])) continue;
                NetworkLocation canonical = NetworkLocation.Create(@"\\" + host + @"\" + parts[1], "");
                // Keyed by the canonical share path ignoring case, so several remembered paths
                // under one share yield a single entry.
                shares[canonical.Path] = new FileItem { Name = parts[1], FullPath = canonical.Path, IsDirectory = true, IsNetworkShare = true };
            }
            return shares.Values.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Rebuilds the device list and restores the previous selection by path, ignoring case; if
        /// that path is gone, the selection becomes empty. A failure reading the settings is shown
        /// in Status instead of being thrown.
        /// </summary>
        private void RenderDevices()
        {
            string selected = Devices.SelectedItem is NetworkLocation ? ((NetworkLocation)Devices.SelectedItem).Path : null;
            changingDevices = true;
            try
            {
                NetworkLocation[] locations = Locations(personal.Read(), hosts);
                Devices.ItemsSource = locations;
                Devices.SelectedItem = locations.FirstOrDefault(d => string.Equals(d.Path, selected, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e) { Status.Text = e.Message; }
            finally { changingDevices = false; }
        }

        /// <summary>
        /// Handler for NetworkDiscovery.Changed, which is not assumed to run on the UI thread; the
        /// work is posted to the window's dispatcher.
        /// </summary>
        private void Changed()
        {
            if (closed || Window.Dispatcher.HasShutdownStarted) return;
            Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again inside the posted action, because the window can close between
                // posting and running.
                if (closed) return;
                hosts = hosts.Concat(NetworkDiscovery.CachedHosts).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                RenderDevices();
            }));
        }

        /// <summary>
        /// Runs one discovery pass and adds its hosts to the list; force is passed through
        /// unchanged, and the refresh button passes true. Errors are shown as a partial-discovery
        /// message and never rethrown.
        /// </summary>
        public async Task RefreshAsync(bool force)
        {
            try
            {
                NetworkScan scan = await discover(force);
                if (closed) return;
                hosts = hosts.Concat(scan.Hosts).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                RenderDevices();
            }
            catch (Exception e) { if (!closed) Status.Text = BackupUi.T("Découverte partielle : ", "Partial discovery: ") + e.Message; }
        }

        /// <summary>
        /// Async void bridge for event handlers and button callbacks, which cannot await;
        /// NavigateAsync catches its own exceptions, so none escape here.
        /// </summary>
        private async void Go(string path) { await NavigateAsync(path); }

        /// <summary>
        /// Loads the contents of a path into the grid. The view is cleared and Loading set before
        /// the first await, and results are applied only if this call is still the newest. A host
        /// root lists shares, and a deeper path is checked for access and then lists its
        /// subfolders.
        /// </summary>
        public async Task NavigateAsync(string input)
        {
            if (closed || creating) return;
            int current = ++generation;
            if (navigating != null) navigating.Cancel();
            // Linked to lifetime, so either closing the window or a newer navigation cancels the
            // reads below.
            CancellationTokenSource token = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            navigating = token;
            Loading = true;
            Choose.IsEnabled = NewFolder.IsEnabled = false;
            Folders.ItemsSource = null;
            CurrentPath = null;
            Status.Text = BackupUi.T("Lecture des dossiers…", "Reading folders…");
            try
            {
                // The input is normalized by NetworkLocation.Create, and the address bar shows the
                // normalized path, so later address comparisons use that form.
                NetworkLocation location = NetworkLocation.Create(input, "");
                string folder = location.Path;
                Address.Text = folder;
                changingDevices = true;
                // Selects the device whose path matches exactly; otherwise it selects any device
                // on the same host, so \\nas\Photos highlights \\nas.
                try { Devices.SelectedItem = Devices.Items.Cast<NetworkLocation>().FirstOrDefault(d => string.Equals(d.Path, folder, StringComparison.OrdinalIgnoreCase)) ?? Devices.Items.Cast<NetworkLocation>().FirstOrDefault(d => string.Equals(NetworkPath.HostOf(d.Path), NetworkPath.HostOf(folder), StringComparison.OrdinalIgnoreCase)); }
                finally { changingDevices = false; }
                List<FileItem> items; string note = "";
                if (NetworkPath.TryHost(folder, out string host))
                {
                    List<FileItem> known = KnownShares(personal.Read(), host);
                    // Saved shares are shown at once, before enumeration, which can take up to the
                    // timeout.
                    if (known.Count > 0)
                    {
                        CurrentPath = folder;
                        Folders.ItemsSource = known;
                    }
                    try
                    {
                        List<FileItem> discovered = await Timed(readShares(host, token.Token), token.Token);
                        // Known shares come first and discovered ones after, so for a duplicate
                        // path the discovered item is kept; the merged list is sorted by name.
                        items = known.Concat(discovered).GroupBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.Last()).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        // The error is rethrown only when there is nothing to fall back on;
                        // otherwise the saved shares stay visible with a note.
                        if (known.Count == 0) throw;
                        items = known;
                        note = BackupUi.T("Énumération indisponible : partages déjà connus affichés. ", "Enumeration unavailable: showing previously known shares. ");
                    }
                }
                else
                {
                    if (!await Timed(accessible(folder, token.Token), token.Token))
                        throw new IOException(BackupUi.T("Dossier inaccessible. Vérifiez le partage et les autorisations Windows.", "Folder unavailable. Check the share and Windows permissions."));
                    string[] raw = await Timed(readFolders(folder, token.Token), token.Token);
                    items = raw.Select(p => new FileItem { FullPath = p, Name = Path.GetFileName(p), IsDirectory = true })
                        .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                }
                // Drops the result if the window closed or a newer navigation started while this
                // one was awaiting.
                if (closed || current != generation) return;
                CurrentPath = folder;
                Folders.ItemsSource = items;
                // Only a path below a host root can be chosen or receive a new folder; a bare host
                // is not a destination.
                Choose.IsEnabled = !NetworkPath.TryHost(folder, out host);
                NewFolder.IsEnabled = Choose.IsEnabled;
                Status.Text = note + (Choose.IsEnabled
                    ? BackupUi.T("Double-cliquez pour descendre, utilisez Nouveau dossier… si nécessaire, puis Choisir ce dossier. Aucun fichier ne sera copié ici.", "Double-click to browse further, use New folder… if needed, then Choose this folder. No files are copied here.")
                    : BackupUi.T("Sélectionnez un dossier partagé ; l’équipement seul n’est pas une destination de fichiers.", "Open a shared folder; the device itself is not a file destination."));
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                if (!closed && current == generation)
                    Status.Text = e.GetBaseException().Message + " " + BackupUi.T("Vous pouvez saisir directement un chemin partagé connu dans la barre d’adresse.", "You can enter a known shared path directly in the address bar.");
            }
            finally
            {
                // Only the newest navigation clears Loading, so an older one finishing late cannot
                // unlock the actions mid-load.
                if (current == generation) Loading = false;
                token.Dispose();
                // Clears the field only if no newer navigation has replaced the source, so a newer
                // source is never lost here.
                if (ReferenceEquals(navigating, token)) navigating = null;
            }
        }

        /// <summary>
        /// Asks for a subfolder name in a small modal dialog, then creates the folder inside the
        /// current path.
        /// </summary>
        private async void CreatePrompt()
        {
            if (closed || creating || Loading || CurrentPath == null) return;
            string path = CurrentPath;
            string prefix;
            if (NetworkPath.TryHost(path, out prefix)) return;
            // If the address bar was edited since the last load, it opens that address instead, so
            // a folder is never created somewhere other than the displayed path.
            if (!string.Equals(Address.Text.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                await NavigateAsync(Address.Text);
                return;
            }
            Window dialog = Ui.Dialog(Window, BackupUi.T("Nouveau dossier", "New folder"), 630);
            string chosen = null;
            StackPanel panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(Ui.Text(BackupUi.T("Créer un sous-dossier dans :", "Create a subfolder in:"), 15, "#192C43"));
            panel.Children.Add(Ui.Text(path, 13, "#64748B"));
            TextBox input = BackupUi.Input("", double.NaN);
            input.Name = "NewNetworkFolderName";
            panel.Children.Add(input);
            TextBlock error = Ui.Text("", 12, "#B42318");
            panel.Children.Add(error);
            WrapPanel actions = new WrapPanel();
            panel.Children.Add(actions);
            Button create = BackupUi.Button(BackupUi.T("Créer", "Create"), () =>
            {
                // The dialog closes with a result only after the name passes validation; otherwise
                // the error text is shown and the dialog stays open.
                try { PropertyEditor.ValidateName(input.Text); chosen = input.Text; dialog.DialogResult = true; }
                catch (Exception e) { error.Text = e.Message; }
            }, true);
            create.Name = "CreateNetworkFolder";
            create.IsDefault = true;
            actions.Children.Add(create);
            Button cancel = BackupUi.Button("Annuler", () => dialog.Close(), false);
            cancel.IsCancel = true;
            actions.Children.Add(cancel);
            dialog.Content = panel;
            dialog.Loaded += (object s, RoutedEventArgs e) => input.Focus();
            if (dialog.ShowDialog() == true && chosen != null) await CreateDirectoryAsync(chosen);
        }

        /// <summary>
        /// Creates a subfolder in the current path and navigates into it. It returns true only when
        /// creation succeeds and the returned path matches, although the navigation afterwards may
        /// still fail.
        /// </summary>
        public async Task<bool> CreateDirectoryAsync(string name)
        {
            if (closed || creating || Loading || CurrentPath == null) return false;
            string parent = CurrentPath;
            string host;
            if (NetworkPath.TryHost(parent, out host)) return false;
            if (!string.Equals(Address.Text.TrimEnd('\\'), parent.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Status.Text = BackupUi.T("Ouvrez d’abord le dossier parent avec le bouton Ouvrir.", "Open the parent folder with the Open button first.");
                return false;
            }
            // Locks the whole picker during creation so neither the address, the device list nor
            // the grid can start a navigation.
            creating = true;
            NewFolder.IsEnabled = Choose.IsEnabled = Devices.IsEnabled = Folders.IsEnabled = Address.IsEnabled = false;
            Status.Text = BackupUi.T("Création du dossier…", "Creating folder…");
            try
            {
                // Validated again because this public method can be called without going through
                // the dialog.
                PropertyEditor.ValidateName(name);
                string created = await createChild(parent, name, lifetime.Token);
                if (closed) return false;
                // Compared with the expected joined path, ignoring case. Example: parent
                // \\nas\Backups with name Photos must give \\nas\Backups\Photos, or an error is
                // reported.
                if (!string.Equals(created, BackupPaths.Join(parent, name), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Unexpected created folder path.");
                // Cleared before navigating, because NavigateAsync returns without doing anything
                // while creating is true.
                creating = false;
                await NavigateAsync(created);
                // The success message is shown only if the navigation actually landed on the new
                // folder.
                if (!closed && CurrentPath == created)
                    Status.Text = BackupUi.T("Dossier créé. Cliquez sur Choisir ce dossier pour l’utiliser dans la paire.", "Folder created. Click Choose this folder to use it in the folder pair.");
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e)
            {
                if (!closed) Status.Text = BackupUi.T("Création impossible : ", "Cannot create folder: ") + e.GetBaseException().Message;
                return false;
            }
            finally
            {
                creating = false;
                if (!closed)
                {
                    Devices.IsEnabled = Folders.IsEnabled = Address.IsEnabled = true;
                    // Recomputed from the current state, because the navigation above may have
                    // failed or left a host root loaded.
                    NewFolder.IsEnabled = Choose.IsEnabled = !Loading && CurrentPath != null && !NetworkPath.TryHost(CurrentPath, out host);
                }
            }
        }

        /// <summary>
        /// Confirms the current path as the result. The path is checked for access once more,
        /// because it may have disappeared since it was listed.
        /// </summary>
        public async Task<bool> SelectAsync()
        {
            if (closed || creating || Loading || CurrentPath == null) return false;
            string path = CurrentPath;
            string host;
            if (NetworkPath.TryHost(path, out host)) return false;
            // An edited address is opened instead of chosen, so the user sees what will be
            // selected, and nothing is selected on this call.
            if (!string.Equals(Address.Text.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                await NavigateAsync(Address.Text);
                return false;
            }
            // Disabled during the check so a second click cannot start a parallel selection.
            Choose.IsEnabled = false;
            try
            {
                if (!await Timed(accessible(path, lifetime.Token), lifetime.Token))
                    throw new IOException(BackupUi.T("Le dossier n’est plus accessible.", "The folder is no longer available."));
                // A navigation started during the check clears or changes CurrentPath, so the
                // selection is then abandoned.
                if (closed || CurrentPath != path) return false;
                SelectedPath = path;
                // Setting DialogResult closes the window, and the ShowDialog in Ask returns true.
                Window.DialogResult = true;
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e) { if (!closed) Status.Text = e.Message; return false; }
            finally { if (!closed && CurrentPath == path) Choose.IsEnabled = true; }
        }

        /// <summary>
        /// Waits for work for at most 7000 ms. The delay uses the same token, so cancelling also
        /// ends the wait early.
        /// </summary>
        private static async Task<T> Timed<T>(Task<T> work, CancellationToken token)
        {
            Task first = await Task.WhenAny(work, Task.Delay(7000, token));
            // The delay finished first, either by timeout or by cancellation. Cancellation is
            // reported as such; otherwise a timeout IOException is thrown.
            if (!ReferenceEquals(first, work))
            {
                // The abandoned work keeps running, and its later fault is observed so it is not
                // reported as an unobserved task exception.
                Observe(work);
                token.ThrowIfCancellationRequested();
                throw new IOException(BackupUi.T("Le serveur ne répond pas encore. Réessayez.", "The server is not responding yet. Try again."));
            }
            // Even if the work won the race, a cancellation that arrived meanwhile prevents its
            // result from being used.
            token.ThrowIfCancellationRequested();
            return await work;
        }

        /// <summary>
        /// Reading Exception in a continuation that runs only on fault marks the exception as
        /// observed.
        /// </summary>
        private static void Observe(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private static async Task<T> DirectoryWork<T>(Func<T> read, CancellationToken token)
        {
            // Waiting for a slot honours the token. If that wait is cancelled, the finally below
            // is not reached, so a slot is released only after it was taken.
            await directorySlots.WaitAsync(token).ConfigureAwait(false);
            // Runs the blocking call on the thread pool so the UI thread stays responsive, and
            // checks the token once more before starting.
            try { return await Task.Run(() => { token.ThrowIfCancellationRequested(); return read(); }).ConfigureAwait(false); }
            finally { directorySlots.Release(); }
        }

        /// <summary>
        /// Shows the picker modally with default delegates and returns the chosen path, or null
        /// when the window is closed any other way.
        /// </summary>
        public static string Ask(Window owner, LocalStore personal, string initial)
        {
            BackupNetworkPicker picker = new BackupNetworkPicker(owner, personal, initial);
            return picker.Window.ShowDialog() == true ? picker.SelectedPath : null;
        }
    }
}
