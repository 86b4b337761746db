/*
 * Builds the sidebar's network area: action buttons for adding a device, refreshing, an Internet
 * speed test and iPhone exchange, then two collapsible sections, one for wired network devices and
 * one for the Wi-Fi panel owned by WifiSidebar. Device entries merge hosts found by
 * NetworkDiscovery with locations saved in LocalStore, and RenderEntries rebuilds them as
 * expanders while keeping which ones were open. Scans run when the panel loads, when
 * NetworkDiscovery.Changed fires and on a manual refresh, and the reading flag keeps them from
 * overlapping. Expanding a device lists its shares lazily, and context menus pin, ping, ring,
 * rename or remove it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ExplorateurPlus
{
    /// <summary>
    /// Pinning and opening are not done here: the constructor receives callbacks for them, plus the
    /// owner window getter and the preference store that holds saved devices and section collapse
    /// state.
    /// </summary>
    public sealed class NetworkSidebar : StackPanel
    {
        /// <summary>
        /// Raised from PreviewMouseDown on device and share buttons, so listeners hear of the press
        /// before the button's Click opens the path.
        /// </summary>
        public Action<string> ItemClicked { get; set; }
        /// <summary>
        /// These three setters are write-only pass-throughs to the Wi-Fi child panel, which does
        /// the connecting, disconnecting and letter reading itself.
        /// </summary>
        internal Action<FreeboxStation> ConnectWifiDrive { set { wifi.ConnectDrive = value; } }
        internal Action<FreeboxStation, string> DisconnectWifiDrive { set { wifi.DisconnectDrive = value; } }
        internal Func<ILookup<string, string>> ReadMountedWifiLetters { set { wifi.ReadMountedLetters = value; } }
        internal FreeboxStation[] KnownWifiDevices { get { return wifi.KnownDevices; } }
        internal void UpdateMountedWifiDevices() { wifi.UpdateMountedDevices(); }
        /// <summary>
        /// Holds one Expander per device; each Expander's Tag carries its path, which RenderEntries
        /// reads back to restore expansion.
        /// </summary>
        private readonly StackPanel entries = new StackPanel();
        private readonly WifiSidebar wifi = new WifiSidebar();
        private readonly TextBlock message;
        private readonly Action<string> open;
        private readonly Action<string> pin;
        private readonly Action<string> unpin;
        private readonly Func<string, bool> pinned;
        private readonly Func<Window> owner;
        private readonly LocalStore store;
        /// <summary>
        /// Host names from the last successful scan; empty until then, so the first render shows
        /// saved locations only.
        /// </summary>
        private string[] knownHosts = new string[0];
        /// <summary>
        /// reading blocks a second scan while one is awaited; subscribed makes sure the static
        /// Changed event gets at most one handler from this panel and releases it on unload, since
        /// a static event would otherwise keep the panel reachable.
        /// </summary>
        private bool reading, subscribed;

        public NetworkSidebar(Func<Window> window, Action<string> onOpen, Action<string> onPin, Action<string> onUnpin, Func<string, bool> isPinned, LocalStore personal) {
            owner = window; open = onOpen; pin = onPin; unpin = onUnpin; pinned = isPinned; store = personal;
            Margin = new Thickness(0, 6, 0, 0);
            // Both action grids put their first column in the shared "NetworkAction" group, so the
            // add and speed-test buttons end up the same width under this scope.
            Grid.SetIsSharedSizeScope(this, true);
            Grid actions = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "NetworkAction" });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A manual refresh passes force, which also makes the Wi-Fi panel rescan.
            var refresh = Ui.Button("↻", () => Refresh(true));
            refresh.ToolTip = Ui.HelpTip(L10n.T("Actualiser les équipements réseau et Wi-Fi"), 480);
            refresh.Padding = new Thickness(4, 0, 4, 0); refresh.Margin = new Thickness(4, 0, 0, 0);
            Grid.SetColumn(refresh, 1); actions.Children.Add(refresh);
            var add = Ui.Button("Ajouter un équipement…", AddLocation);
            add.Padding = new Thickness(7, 6, 7, 6); add.Margin = new Thickness(0); add.HorizontalContentAlignment = HorizontalAlignment.Left;
            add.ToolTip = Ui.HelpTip(L10n.T("Ajouter un NAS ou un serveur par son adresse IP, son nom ou son chemin partagé."), 480);
            actions.Children.Add(add);
            Children.Add(actions);
            message = Ui.Text(L10n.T("Découverte réseau au chargement…"), 11, "#8090A1");
            message.Margin = new Thickness(5, 4, 0, 8);
            var stack = new StackPanel(); stack.Children.Add(message); stack.Children.Add(entries);
            var speed = Ui.Button(L10n.T("Test de débit Internet…"), () => InternetSpeedDialog.Show(owner()));
            speed.HorizontalContentAlignment = HorizontalAlignment.Left;
            speed.Padding = new Thickness(7, 6, 7, 6); speed.Margin = new Thickness(0, 10, 0, 4);
            Grid bottomActions = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            bottomActions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "NetworkAction" });
            bottomActions.Children.Add(speed); speed.ToolTip = Ui.HelpTip(L10n.T("Mesurer la réception, l’envoi et le ping Internet à la demande."), 480);
            Children.Add(bottomActions);
            var iphone = Ui.Button(BackupUi.T("Échanger avec un iPhone…", "Exchange files with an iPhone…"), () => IphoneExchange.Show(owner(), store, open, null));
            iphone.HorizontalAlignment = HorizontalAlignment.Left; iphone.Margin = new Thickness(0, 6, 0, 2);
            Children.Add(iphone);
            // Preferences are read once here to set the initial collapsed state; each later toggle
            // is written back through store.Update.
            var prefs = store.Read();
            var section = new SidebarSection("Équipements réseau", stack, prefs.NetworkDevicesCollapsed,
                collapsed => store.Update(p => p.NetworkDevicesCollapsed = collapsed), NetworkIcon());
            section.Margin = new Thickness(0, 7, 0, 0); Children.Add(section);
            var wifiSection = new SidebarSection("Équipements Wi-Fi", wifi, prefs.WifiDevicesCollapsed,
                collapsed => store.Update(p => p.WifiDevicesCollapsed = collapsed), CommandIcons.Create("wifi", null));
            wifiSection.Margin = new Thickness(0, 6, 0, 0); Children.Add(wifiSection);
            // Renders saved locations straight away so they show before the first discovery
            // finishes.
            RenderEntries();
            // Loaded can fire again after the panel is unloaded and re-added, so the flag keeps
            // the subscription single.
            Loaded += delegate { if (!subscribed) { NetworkDiscovery.Changed += DiscoveryChanged; subscribed = true; } Refresh(false); };
            Unloaded += delegate { if (subscribed) { NetworkDiscovery.Changed -= DiscoveryChanged; subscribed = false; } };
        }

        private void DiscoveryChanged() {
            // Posting through the dispatcher runs Refresh on the panel's own thread whatever
            // thread raises Changed; nothing is queued once shutdown starts, and the IsLoaded
            // check skips panels unloaded in the meantime.
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(new Action(delegate { if (IsLoaded) Refresh(false); }));
        }
        private static System.Windows.Controls.Image NetworkIcon() {
            return new System.Windows.Controls.Image { Source = ComputerIcon(), Width = 16d, Height = 16d };
        }
        /// <summary>
        /// Draws a monitor outline in a 100-unit square (screen, stand, base); callers scale it
        /// through the Image's Width and Height. Both the drawing and the image are frozen, which
        /// makes them read-only and usable from any thread.
        /// </summary>
        public static System.Windows.Media.ImageSource ComputerIcon() {
            System.Windows.Media.DrawingGroup group = new System.Windows.Media.DrawingGroup();
            using (System.Windows.Media.DrawingContext d = group.Open()) {
                d.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 153, 195)),
                    new System.Windows.Media.Pen(System.Windows.Media.Brushes.SlateGray, 4), new System.Windows.Rect(6, 8, 88, 58), 4, 4);
                d.DrawRectangle(System.Windows.Media.Brushes.SlateGray, null, new System.Windows.Rect(44, 66, 12, 16));
                d.DrawRectangle(System.Windows.Media.Brushes.SlateGray, null, new System.Windows.Rect(25, 82, 50, 5));
            }
            group.Freeze();
            var image = new System.Windows.Media.DrawingImage(group);
            image.Freeze(); return image;
        }
        // Shown on hover only: every local address, resolved just in time.
        public static ToolTip HostTip(string host) {
            ToolTip tip = Ui.HelpTip(host + "\n" + L10n.T("Adresse IP : résolution au survol…"), 380);
            // Caches the lookup for two minutes: with a result at t, reopening at t+1 min returns
            // early, and at t+3 min resolves again. MinValue forces the first lookup, and nothing
            // is looked up while tooltips are disabled.
            DateTime loaded = DateTime.MinValue;
            tip.Opened += async (s, e) => {
                if (!UiSettings.TooltipsEnabled || (DateTime.UtcNow-loaded) < TimeSpan.FromMinutes(2)) return;
                string[] found = await NetworkDiscovery.AddressesAsync(host);
                ((TextBlock)tip.Content).Text = host + "\n" + L10n.T("Adresse IP : ") + (found.Length==0
                    ? L10n.T("indisponible") : string.Join("\n", found));
                loaded = DateTime.UtcNow;
            };
            return tip;
        }

        // The device's name fills the context menu's first item (shown even when the address
        // is unknown), and its IPv4 is resolved just in time on opening.
        internal static void AddDeviceHeading(ContextMenu menu, string caption, string host) {
            TextBlock label = new TextBlock { MaxWidth = 340, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            L10n.KeepData(label);
            // Both inserts go to index 0, so the heading ends up first with the separator right
            // below it.
            menu.Items.Insert(0, new Separator());
            menu.Items.Insert(0, new MenuItem { Header = label, IsEnabled = false, Focusable = false, Opacity = 1 });
            // Every opening takes a new serial, and only the latest one may write its result. Open
            // (1), close, reopen (2): if lookup 1 finishes late, 1 != 2 and it is dropped.
            int opening = 0;
            menu.Opened += async delegate {
                int serial = ++opening;
                // The label first shows the caption without an address; the resolved IPv4 replaces
                // it only if the menu is still open.
                label.Text = NetworkLocation.CaptionWithIpv4(caption, null, true);
                System.Net.IPAddress address = await NetworkDiscovery.Ipv4Async(host);
                if (menu.IsOpen && serial==opening)
                    label.Text = NetworkLocation.CaptionWithIpv4(caption, address, false);
            };
        }

        /// <summary>
        /// Exceptions from the scan are caught inside, because async void would otherwise let them
        /// escape to the dispatcher.
        /// </summary>
        public async void Refresh(bool force) {
            if (force) wifi.Refresh(true);
            // The Wi-Fi refresh above runs even when a scan is already in progress, so a forced
            // refresh during an automatic scan only rescans Wi-Fi.
            if (reading) return;
            reading = true; message.Text = L10n.T("Recherche des ordinateurs et serveurs…"); message.Visibility = Visibility.Visible;
            // knownHosts and the entries change only on success; after an exception the previous
            // list stays and only the message shows the error.
            try { NetworkScan scan = await NetworkDiscovery.DiscoverAsync(force); knownHosts = scan.Hosts.ToArray(); RenderEntries();
                message.Text = scan.Partial ? L10n.T("Découverte partielle. Actualisez pour réessayer.") : L10n.T("Ordinateurs et serveurs visibles par Windows."); }
            catch (Exception ex) { message.Text = L10n.T("Réseau indisponible : ") + ex.Message; }
            finally { reading = false; }
        }
        /// <summary>
        /// Ask returns null on cancel. A failed save shows a message box and leaves the list as it
        /// was.
        /// </summary>
        private void AddLocation() {
            NetworkLocation location = NetworkLocation.Ask(owner());
            if (location == null) return;
            try { store.Update(p => p.SaveNetworkLocation(location)); RenderEntries(); }
            catch (Exception ex) { MessageBox.Show(owner(), ex.Message, L10n.T("Ajout impossible"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private void RenderEntries() {
            // Expanded paths are collected before the children are cleared, case-insensitively, so
            // rebuilt expanders for the same device reopen.
            HashSet<string> expanded = new HashSet<string>(entries.Children.OfType<Expander>().Where(delegate (Expander e) { return e.IsExpanded; })
                .Select(delegate (Expander e) { return (string)e.Tag; }), StringComparer.OrdinalIgnoreCase);
            List<NetworkLocation> stored = store.Read().NetworkLocations;
            List<LocalNetworkName> names = store.Read().LocalNetworkNames;
            // Saved custom equipment is kept in preferences; automatic discovery only supplements the complete network view.
            List<NetworkLocation> values = knownHosts.Select(delegate(string h) { return new NetworkLocation { Path = "\\\\" + h }; }).ToList();
            // A saved location replaces any entry with the same path, ignoring case, and when two
            // saved ones match, the later one wins. Example: discovered \\NAS plus a saved \\nas
            // leave only the saved entry with its caption.
            foreach (NetworkLocation saved in stored) { values.RemoveAll(delegate (NetworkLocation n) { return String.Equals(n.Path, saved.Path, StringComparison.OrdinalIgnoreCase); }); values.Add(saved); }
            entries.Children.Clear();
            foreach (NetworkLocation location in values.OrderBy(delegate(NetworkLocation n) { return n.Caption; }, StringComparer.CurrentCultureIgnoreCase)) {
                string path = location.Path; string host = NetworkPath.HostOf(path); string root;
                // Without a host root the expander cannot list shares and only shows the path when
                // opened.
                bool hasRoot = NetworkPath.TryHost(path, out root);
                StackPanel header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                header.Children.Add(new System.Windows.Controls.Image { Source = ComputerIcon(), Width = 19, Height = 19, Margin = new Thickness(0, 0, 7, 0) });
                // This local button hides the open field, which is why the handlers call
                // this.open.
                Button open = Ui.Button(location.Caption, delegate { this.open(path); });
                TextBlock openText = new TextBlock { Text = location.Caption, TextTrimming = TextTrimming.CharacterEllipsis }; L10n.KeepData(openText); open.Content = openText;
                open.Background = Brushes.Transparent; open.BorderThickness = new Thickness(0); open.Padding = new Thickness(0, 4, 0, 4); open.Margin = new Thickness(0);
                header.Children.Add(open);
                open.PreviewMouseDown += delegate {
                    if (ItemClicked != null) ItemClicked(path);
                };
                StackPanel shares = new StackPanel { Margin = new Thickness(14, 4, 0, 4) };
                Expander current = new Expander { Header = header, Content = shares, Tag = path,
                    Foreground = Ui.Brush("#192C43"), Margin = new Thickness(4, 2, 0, 2) };
                current.ToolTip = HostTip(host);
                current.SetResourceReference(FrameworkElement.StyleProperty, "SkinNetworkExpander");
                // Per-entry state for this render: shares are fetched once, and a failure leaves
                // loaded false so expanding again retries.
                bool loaded = false, loading = false;
                current.Expanded += async delegate {
                    if (!hasRoot) { shares.Children.Clear(); shares.Children.Add(Ui.Text(path, 11, "#8090A1")); return; }
                    if (loaded || loading) return; loading = true; shares.Children.Clear(); shares.Children.Add(Ui.Text(L10n.T("Lecture des partages…"), 11, "#8090A1"));
                    try {
                        List<FileItem> found = await NetworkDiscovery.SharesAsync(host, CancellationToken.None);
                        shares.Children.Clear();
                        foreach (FileItem share in found) {
                            string sharePath = share.FullPath;
                            Button item = Ui.Button(share.Name, () => this.open(sharePath));
                            item.Content = "▰  " + share.Name; item.Background = Brushes.Transparent; item.BorderThickness = new Thickness(0);
                            item.HorizontalContentAlignment = HorizontalAlignment.Left; item.Padding = new Thickness(0, 4, 0, 4);
                            item.ToolTip = Ui.HelpTip(sharePath, 480);
                            item.PreviewMouseDown += delegate {
                                if (ItemClicked != null) ItemClicked(sharePath);
                            };
                            ContextMenu sharePins = new ContextMenu();
                            MenuItem add = new MenuItem { Header = L10n.T("Épingler à l’accès rapide") };
                            // One item toggles the pin, choosing pin or unpin by the current
                            // state.
                            add.Click += delegate { if (this.pinned(sharePath)) this.unpin(sharePath); else this.pin(sharePath); };
                            // The header is recomputed on every opening because the pin state can
                            // change elsewhere between openings.
                            sharePins.Opened += delegate { add.Header = L10n.T(this.pinned(sharePath) ? "Désépingler de l’accès rapide" : "Épingler à l’accès rapide"); };
                            sharePins.Items.Add(add); item.ContextMenu = sharePins;
                            shares.Children.Add(item);
                        }
                        if (found.Count == 0) shares.Children.Add(Ui.Text(L10n.T("Aucun dossier partagé publié."), 11, "#8090A1"));
                        loaded = true;
                    } catch (Exception ex) { shares.Children.Clear(); shares.Children.Add(Ui.Text(ex.Message, 11, "#8090A1")); }
                    finally { loading = false; }
                };
                ContextMenu pins = new ContextMenu();
                // Added before the other items, so the heading comes first in the menu.
                AddDeviceHeading(pins, location.Caption, host);
                MenuItem favorite = new MenuItem { Header = L10n.T("Épingler à l’accès rapide") };
                favorite.Click += delegate { if (this.pinned(path)) this.unpin(path); else this.pin(path); };
                MenuItem ping = new MenuItem { Header = L10n.T("Effectuer un Ping…") };
                ping.Click += delegate { PingDialog.Show(this.owner(), host, location.Caption); };
                MenuItem rename = new MenuItem { Header = L10n.T("Renommer l’équipement…"), Icon = CommandIcons.Create("rename", null) };
                rename.Click += delegate {
                    NetworkLocation renamed = NetworkLocation.AskRename(this.owner(), location); if (renamed == null) return;
                    try { store.Update(p => p.SaveNetworkLocation(renamed)); RenderEntries(); } catch (Exception ex) { MessageBox.Show(this.owner(), ex.Message, L10n.T("Renommage impossible"), MessageBoxButton.OK, MessageBoxImage.Error); }
                };
                MenuItem ringItem = LocalNetworkGrid.CreateRingItem(owner);
                // Any stored local name for this host adds its name and icon to the text used to
                // set up the ring item.
                LocalNetworkName app = LocalNetworkGrid.FindName(names, null, host);
                LocalNetworkGrid.UpdateRingItem(ringItem, LocalNetworkGrid.DetectPhone(location.Label + " " + (app == null ? "" : app.Name),
                    host, app == null ? null : app.IconPath, null));
                pins.Items.Add(favorite); pins.Items.Add(ping); pins.Items.Add(ringItem); pins.Items.Add(rename);
                // Only saved locations get a remove item. A removed location whose host is still
                // discovered comes back after the re-render as a plain discovered entry.
                if (stored.Any(delegate (NetworkLocation n) { return String.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase); })) {
                    MenuItem remove = new MenuItem { Header = L10n.T("Retirer l’équipement ajouté") };
                    remove.Click += delegate { store.Update(p => p.RemoveNetworkLocation(path)); RenderEntries(); };
                    pins.Items.Add(new Separator()); pins.Items.Add(remove);
                }
                pins.Opened += delegate { favorite.Header = L10n.T(pinned(path) ? "Désépingler de l’accès rapide" : "Épingler à l’accès rapide"); };
                // The expander and its caption button share the same menu, so right-clicking
                // either opens it.
                current.ContextMenu = pins; open.ContextMenu = pins;
                // IsExpanded is set only after the Expanded handler is attached, so restoring an
                // open entry starts its share lookup again.
                entries.Children.Add(current); current.IsExpanded = expanded.Contains(path);
            }
        }
    }
}
