/*
 * Shows a modal dialog that maps a Windows drive letter to an SMB share on a network device, and
 * lists the drives already connected so they can be disconnected. Settings are stored per device,
 * keyed by its hardware address, and the password is kept only as CurrentUser DPAPI ciphertext
 * whose entropy ties it to the device, share and user. Show builds every control into one
 * DialogState that its lambdas share. Its refresh and perform closures serialise the blocking
 * connect and disconnect calls on a worker thread. After the dialog closes, the caller's open
 * callback receives the root of a newly mapped letter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    internal static class WifiDriveDialog
    {
        /// <summary>
        /// Gives back the device address in the form IPAddress prints it, or null when it does not
        /// parse. Load uses the same form, so stored and current addresses compare equal.
        /// </summary>
        internal static string DeviceAddress(FreeboxStation device)
        {
            return System.Net.IPAddress.TryParse(device.Address, out var address) ? address.ToString() : null;
        }
        internal static void Show(Window owner, FreeboxStation device, LocalStore store, Action changed, Action<string> open)
        {
            var dialog = Ui.Dialog(owner, BackupUi.T("Connecter un lecteur réseau", "Connect a network drive"), 640);
            var state = new DialogState
            {
                dialog = dialog,
                key = WifiDriveSettings.Key(device),
                body = new StackPanel { Margin = new Thickness(22) },
                address = DeviceAddress(device),
                letter = new ComboBox(),
                store = store,
                changed = changed
            };
            // A failure to read the store only puts a message in the status line, and the form
            // opens blank.
            WifiDriveSettings saved = null;
            string loadMessage = null;
            try { saved = WifiDriveSettings.Load(state.store, device); }
            catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException || error is InvalidOperationException)
            { loadMessage = BackupUi.T("Impossible de lire les réglages mémorisés.", "Could not load the saved settings."); }
            state.body.Children.Add(Ui.Text(device.Name + (state.address == null ? "" : " · " + state.address), 17, "#192C43"));
            state.user = BackupUi.Input(saved?.User ?? "");
            var password = saved?.Password() ?? "";
            state.password = new PasswordEntry(BackupUi.T("Mot de passe", "Password")) { Value = password };
            // The box starts ticked only when a stored password was actually decrypted.
            state.rememberPassword = BackupUi.Check(BackupUi.T("Mémoriser le mot de passe", "Remember password"), password.Length > 0);
            // Without a key, Save stores nothing, so offering to remember the password would have
            // no effect.
            state.rememberPassword.Visibility = state.key == null ? Visibility.Collapsed : Visibility.Visible;
            state.password.MinHeight = 32;
            // The saved endpoint wins. Otherwise an IPv4 device gets a prefilled server root such
            // as \\A\ so only the share name is left to type, and any other case starts from a
            // bare \\.
            var endpoint = saved != null ? saved.Endpoint : (System.Net.IPAddress.TryParse(state.address, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? @"\\" + state.address + @"\" : @"\\");
            state.endpoint = BackupUi.Input(endpoint);
            state.savedEndpoint = state.endpoint.Text;
            state.savedUser = state.user.Text;
            state.loadedPassword = password.Length > 0;
            // A loaded password belongs to the saved share and user. Once either field differs,
            // the password is wiped and Remember is unticked. Because loadedPassword then becomes
            // false, typing the old values back does not restore it.
            var resetCredentials = new TextChangedEventHandler((sender, args) => { if (state.loadedPassword && (state.endpoint.Text != state.savedEndpoint || state.user.Text != state.savedUser)) { state.password.Clear(); state.loadedPassword = false; state.rememberPassword.IsChecked = false; } });
            state.endpoint.TextChanged += resetCredentials;
            state.user.TextChanged += resetCredentials;
            AddField(state.body, BackupUi.T("Chemin du partage SMB", "SMB share path"), state.endpoint);
            state.body.Children.Add(Ui.Text(BackupUi.T("Indiquez un dossier déjà partagé. Sans utilisateur, Windows utilise les identifiants de la session.", "Enter an existing shared folder. Leave the username blank to use your Windows session credentials."), 12, "#64748B"));
            AddField(state.body, BackupUi.T("Utilisateur", "User name"), state.user);
            AddField(state.body, BackupUi.T("Mot de passe", "Password"), state.password);
            state.body.Children.Add(state.rememberPassword);
            AddField(state.body, BackupUi.T("Lettre Windows", "Windows drive letter"), state.letter);

            var actions = new WrapPanel { Margin = new Thickness(0, 3, 0, 8) };
            state.status = Ui.Text(loadMessage ?? "", 12, "#64748B");
            state.connected = new ComboBox { DisplayMemberPath = nameof(Mounted.Label), Margin = new Thickness(0, 0, 0, 5) };
            state.disconnect = Ui.Button(BackupUi.T("Déconnecter le lecteur sélectionné", "Disconnect selected drive"), () => { });
            state.connect = Ui.Button(BackupUi.T("Connecter le lecteur", "Connect drive"), () => { });
            var closeButton = Ui.Button(L10n.T("Fermer"), () => dialog.Close());
            closeButton.IsCancel = true;
            state.preferredLetter = saved?.Letter;
            // Rebuilds both lists. The letter chosen so far is kept, then the saved letter, and if
            // neither is free the last free letter is chosen. Connect is enabled only while a
            // letter is selected, and the first mounted drive in case-insensitive label order is
            // preselected.
            state.refresh = () =>
            {
                var currentLetter = state.letter.SelectedItem?.ToString() ?? state.preferredLetter;
                var letters = FtpMounts.AvailableLetters();
                state.letter.ItemsSource = letters;
                state.letter.SelectedItem = letters.Contains(currentLetter) ? currentLetter : letters.LastOrDefault();
                state.connect.IsEnabled = state.letter.SelectedIndex >= 0;
                var mounted = SmbDrive.Active()
                    .Select(drive => new Mounted(drive.Letter + "  " + drive.Path, drive.Disconnect))
                    .OrderBy(drive => drive.Label, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                state.connected.ItemsSource = mounted;
                state.connected.IsEnabled = mounted.Length > 0;
                state.connected.SelectedIndex = mounted.Length == 0 ? -1 : 0;
                state.disconnect.IsEnabled = state.connected.SelectedIndex >= 0;
            };
            state.letter.SelectionChanged += (s, e) => state.connect.IsEnabled = state.letter.SelectedIndex >= 0;
            state.connected.SelectionChanged += (s, e) => state.disconnect.IsEnabled = state.connected.SelectedIndex >= 0;
            // Runs one blocking drive operation at a time, off the UI thread, returning true on
            // success. While it runs, the form is disabled and a second call returns false at
            // once. Any exception becomes the status text, and both lists are always refreshed
            // afterwards.
            state.perform = async operation =>
            {
                if (state.working)
                    return false;
                state.working = true;
                state.body.IsEnabled = false;
                state.status.Text = BackupUi.T("Connexion au lecteur…", "Connecting to the drive…");
                try
                {
                    await System.Threading.Tasks.Task.Run(operation);
                    return true;
                }
                catch (Exception error)
                {
                    state.status.Text = error.Message;
                    return false;
                }
                finally
                {
                    state.working = false;
                    state.body.IsEnabled = true;
                    state.refresh();
                }
            };
            // Closing is refused while an operation is still running, so its completion never
            // touches a closed window.
            dialog.Closing += (s, e) => { if (state.working) e.Cancel = true; };
            dialog.Closed += (s, e) => { state.password.Clear(); };
            // The settings are saved before connecting, so they persist even if the connection
            // then fails. A save error only warns and the connection is still attempted.
            state.connect.Click += async (s, e) =>
            {
                if (!(state.letter.SelectedItem is string selectedLetter))
                    return;
                var target = state.endpoint.Text.Trim();
                var name = state.user.Text.Trim();
                var secret = state.password.Value;
                state.password.Value = secret;
                // An invalid path stops here with the exception text in the status line, and
                // nothing is saved.
                try { target = SmbDrive.SharePath(target); }
                catch (ArgumentException error) { state.status.Text = error.Message; return; }
                // The password is stored only when Remember is ticked and a user name is given. An
                // empty user means session credentials, which need no stored password.
                try { new WifiDriveSettings { DeviceKey = state.key, DiscoveryAddress = state.address, Endpoint = target, User = name, Letter = selectedLetter }.Save(state.store, state.rememberPassword.IsChecked == true && name.Length > 0 ? secret : null); }
                catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException || error is InvalidOperationException || error is System.Security.Cryptography.CryptographicException)
                { MessageBox.Show(state.dialog, BackupUi.T("Les réglages de ce lecteur n’ont pas pu être mémorisés.", "The settings for this drive could not be saved."), state.dialog.Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
                if (await state.perform(() => SmbDrive.Connect(selectedLetter, target, name, secret)))
                {
                    // For letter Z this records Z:\. It is handed to open only after ShowDialog
                    // returns.
                    state.opened = selectedLetter + "\\";
                    state.dialog.Close();
                }
            };
            state.disconnect.Click += async (s, e) =>
            {
                if (!(state.connected.SelectedItem is Mounted drive))
                    return;
                // The status message is set after perform's final refresh has already rebuilt the
                // list, so it survives.
                if (await state.perform(drive.Disconnect))
                {
                    state.changed();
                    state.status.Text = BackupUi.T("Lecteur déconnecté.", "Drive disconnected.");
                }
            };
            actions.Children.Add(state.connect);
            actions.Children.Add(Ui.Button(BackupUi.T("Actualiser les lettres", "Refresh drive letters"), state.refresh));
            actions.Children.Add(closeButton);
            state.body.Children.Add(actions);
            state.body.Children.Add(state.status);
            AddField(state.body, BackupUi.T("Lecteurs réseau connectés", "Connected network drives"), state.connected);
            state.body.Children.Add(state.disconnect);
            // The height is capped just under the screen work area so a long form scrolls instead
            // of running off screen.
            dialog.Content = new ScrollViewer { Content = state.body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 64 };
            // Both lists must be filled before the modal loop starts. ShowDialog blocks until the
            // window closes.
            state.refresh();
            dialog.ShowDialog();
            if (state.opened != null)
            {
                state.changed();
                open(state.opened);
            }
        }

        /// <summary>
        /// Places a small caption above the control with fixed spacing. Both are appended, so call
        /// order sets the on-screen order.
        /// </summary>
        private static void AddField(Panel body, string title, FrameworkElement control)
        {
            var label = Ui.Text(title, 12, "#192C43");
            label.Margin = new Thickness(0, 3, 0, 3);
            control.Margin = new Thickness(0, 0, 0, 7);
            body.Children.Add(label);
            body.Children.Add(control);
        }

        /// <summary>
        /// One entry in the connected-drives list. Label is a property because the combo box
        /// displays it through DisplayMemberPath, and Disconnect is the action perform runs.
        /// </summary>
        private sealed class Mounted
        {
            public string Label { get; private set; }
            internal readonly Action Disconnect;
            internal Mounted(string label, Action disconnect)
            {
                Label = label;
                Disconnect = disconnect;
            }
        }

        /// <summary>
        /// Mutable state shared by all of Show's closures. Fields are filled progressively, and
        /// refresh and perform are set before any handler that calls them can fire.
        /// </summary>
        private sealed class DialogState
        {
            internal Window dialog;
            internal string key;
            internal StackPanel body;
            internal string address;
            internal TextBox user;
            internal PasswordEntry password;
            internal CheckBox rememberPassword;
            internal TextBox endpoint;
            internal string savedEndpoint;
            internal string savedUser;
            internal bool loadedPassword;
            internal ComboBox letter;
            internal TextBlock status;
            internal ComboBox connected;
            internal Button disconnect;
            internal Button connect;
            internal string preferredLetter;
            internal Action refresh;
            internal bool working;
            internal string opened;
            internal Func<Action, System.Threading.Tasks.Task<bool>> perform;
            internal LocalStore store;
            internal Action changed;
        }
    }

    public sealed class WifiDriveSettings
    {
        public string DeviceKey { get; set; }
        public string DiscoveryAddress { get; set; }
        public string Endpoint { get; set; }
        public string User { get; set; }
        public string Letter { get; set; }
        public string ProtectedPassword { get; set; }
        /// <summary>
        /// Strips colons and dashes from the hardware address. Exactly twelve hex digits give the
        /// upper-case key, and anything else gives null, which means settings are neither loaded
        /// nor saved.
        /// </summary>
        internal static string Key(FreeboxStation device)
        {
            var mac = (device.Mac ?? "").Replace(":", "").Replace("-", "").Trim();
            return mac.Length == 12 && mac.All(Uri.IsHexDigit) ? mac.ToUpperInvariant() : null;
        }
        internal static WifiDriveSettings Load(LocalStore store, FreeboxStation device)
        {
            var key = Key(device);
            if (key == null)
                return null;
            var profiles = store.Read().WifiDrives;
            // Only the first profile for this key whose endpoint is a share root is used.
            var setting = profiles?.FirstOrDefault(profile => profile != null && profile.DeviceKey == key && NetworkPath.IsShareRoot(profile.Endpoint));
            if (setting == null)
                return null;
            var address = WifiDriveDialog.DeviceAddress(device);
            // With no current address, no stored one, or an unchanged one, the profile is returned
            // as stored.
            if (address == null || setting.DiscoveryAddress == null || address == setting.DiscoveryAddress)
                return setting;
            var oldRoot = @"\\" + setting.DiscoveryAddress + @"\";
            // The path is moved only for an IPv4 device whose stored endpoint still begins with
            // the old server root. Otherwise the profile is returned unchanged.
            if (!System.Net.IPAddress.TryParse(address, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !(setting.Endpoint ?? "").StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase))
                return setting;
            // For example, \\A\share\dir becomes \\B\share\dir when the device moved from A to B.
            // The stored ciphertext is dropped because the entropy includes Endpoint, so it could
            // no longer be decrypted.
            setting.Endpoint = @"\\" + address + @"\" + setting.Endpoint.Substring(oldRoot.Length);
            setting.DiscoveryAddress = address;
            setting.ProtectedPassword = null;
            return setting;
        }
        internal void Save(LocalStore store, string password)
        {
            if (DeviceKey == null)
                return;
            // An empty or null password clears any stored one. Otherwise the UTF-8 bytes are
            // encrypted for the current Windows user, with the entropy below, and kept as Base64.
            ProtectedPassword = string.IsNullOrEmpty(password) ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy(), DataProtectionScope.CurrentUser));
            store.UpdateSession(preferences =>
            {
                if (preferences.WifiDrives == null)
                    preferences.WifiDrives = new List<WifiDriveSettings>();
                // Saving replaces any profile for the same device and discards null entries, so at
                // most one profile per key remains.
                preferences.WifiDrives.RemoveAll(profile => profile == null || profile.DeviceKey == DeviceKey);
                preferences.WifiDrives.Add(this);
            });
        }
        private byte[] Entropy()
        {
            // Fields are joined with NUL separators so they cannot run together. Changing
            // DeviceKey, Endpoint or User changes the entropy, and the old ciphertext then fails
            // to decrypt.
            return Encoding.UTF8.GetBytes(string.Join("\0", new[] { "RBDBrowser Wi-Fi", DeviceKey, "SMB", Endpoint, User }));
        }
        internal string Password()
        {
            if (string.IsNullOrEmpty(ProtectedPassword))
                return "";
            // Bad Base64 or a failed decryption, for example under another user or after a field
            // change, yields an empty password rather than an error.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), Entropy(), DataProtectionScope.CurrentUser)); }
            catch (FormatException) { return ""; }
            catch (CryptographicException) { return ""; }
        }
    }
}
