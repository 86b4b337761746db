/*
 * Builds a WPF panel that collects FTP connection settings, tests them, mounts the folder on a
 * drive letter through an FtpMounts instance, and lists or unmounts the drives that are currently
 * mounted. The constructor wires the controls to two local delegates. refresh repopulates the free
 * letters and the active mounts. perform runs one mount operation on a worker thread, blocks
 * window closing and disables the window content meanwhile, and always ends by calling refresh.
 * Read snapshots the form into a new FtpOptions without the password, which travels separately as
 * a string and is cleared after drive-changing operations and when the owner window closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace ExplorateurPlus
{
    internal sealed class FtpPreferencesPanel : StackPanel
    {
        private readonly TextBox host, port, directory, user;
        private readonly PasswordBox password;
        private readonly ComboBox encryption, authentication, letter;
        private readonly ListBox connections;
        private readonly TextBlock status;
        /// <summary>
        /// Holds the letter the user last chose, or the one from the options. It survives refreshes
        /// that drop it from the list, so it is reselected once it is free again. Read returns it
        /// as Drive even while nothing is selected.
        /// </summary>
        private string preferredLetter;

        internal FtpPreferencesPanel(Window owner, FtpOptions options, FtpMounts mounts, Action changed)
        {
            // A null options object is replaced by defaults, so every field read below has a
            // source.
            options = options ?? new FtpOptions();
            preferredLetter = options.Drive;
            Margin = new Thickness(20);
            Children.Add(Ui.Text("FTP", 20, "#192C43"));
            Children.Add(Ui.Text(BackupUi.T("Montez un dossier FTP sur une lettre disponible. rclone et WinFsp sont nécessaires pour monter le lecteur.", "Mount an FTP folder on an available drive letter. Mounting requires rclone and WinFsp."), 13, "#64748B"));
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Children.Add(grid);
            host = BackupUi.Input(options.Host ?? "");
            port = BackupUi.Input(options.Port ?? "");
            // A blank remote folder is shown as the root "/".
            directory = BackupUi.Input(string.IsNullOrWhiteSpace(options.Directory) ? "/" : options.Directory);
            // The item order must follow the numeric values of FtpEncryption, because the index is
            // cast from the enum here and cast back in Read.
            encryption = new ComboBox
            {
                ItemsSource = new[] {
                    BackupUi.T("FTP sur TLS explicite", "Explicit FTP over TLS"),
                    BackupUi.T("FTP sur TLS implicite", "Implicit FTP over TLS"),
                    BackupUi.T("FTP simple (sans chiffrement)", "Plain FTP (unencrypted)")
                },
                SelectedIndex = (int)options.Encryption
            };
            // Index 1 means anonymous, the same mapping Read applies when it sets Anonymous.
            authentication = new ComboBox
            {
                ItemsSource = new[] { BackupUi.T("Normale", "Normal"), BackupUi.T("Anonyme", "Anonymous") },
                SelectedIndex = options.Anonymous ? 1 : 0
            };
            user = BackupUi.Input(options.User ?? "");
            // The password is never prefilled from the options and is only read from this box at
            // click time.
            password = new PasswordBox { Padding = new Thickness(7) };
            letter = new ComboBox();
            AddRow(grid, BackupUi.T("Hôte", "Host"), host);
            AddRow(grid, BackupUi.T("Port (facultatif)", "Port (optional)"), port);
            AddRow(grid, BackupUi.T("Chiffrement", "Encryption"), encryption);
            AddRow(grid, BackupUi.T("Authentification", "Authentication"), authentication);
            AddRow(grid, BackupUi.T("Utilisateur", "User name"), user);
            AddRow(grid, BackupUi.T("Mot de passe", "Password"), password);
            AddRow(grid, BackupUi.T("Dossier distant", "Remote folder"), directory);
            AddRow(grid, BackupUi.T("Lettre Windows", "Windows drive letter"), letter);
            // User name and password are editable only for normal authentication (index 0).
            Action updateAuth = () => user.IsEnabled = password.IsEnabled = authentication.SelectedIndex == 0;
            authentication.SelectionChanged += (s, e) => updateAuth();
            updateAuth();
            // These start as null so the lambdas below can capture them. refresh and perform are
            // assigned before the first refresh() call, and buttons invoke them only on click.
            Action refresh = null;
            Func<Action, string, bool, Task> perform = null;
            Button disconnect = null;
            Button connect = null;
            var footer = new WrapPanel { Margin = new Thickness(0, 7, 0, 4) };
            Children.Add(footer);
            status = Ui.Text("", 13, "#64748B");
            Children.Add(status);
            Children.Add(Ui.Text(BackupUi.T("Lecteurs FTP connectés", "Connected FTP drives"), 15, "#192C43"));
            connections = new ListBox
            {
                DisplayMemberPath = "Label", MaxHeight = 94, MinHeight = 32,
                Background = Ui.Brush("#FFFFFF"), Foreground = Ui.Brush("#192C43")
            };
            Children.Add(connections);
            disconnect = Ui.Button(BackupUi.T("Déconnecter", "Disconnect"), async () =>
            {
                var selected = connections.SelectedItem as FtpDrive;
                // Passing true makes perform clear the password and raise changed after a
                // successful unmount.
                if (selected != null) await perform(() => mounts.Disconnect(selected), BackupUi.T("Lecteur déconnecté.", "Drive disconnected."), true);
            });
            Children.Add(disconnect);
            var testConnection = Ui.Button(BackupUi.T("Tester la connexion", "Test connection"), async () =>
            {
                // The password is read here on the UI thread, because the action later runs on a
                // worker thread, where WPF controls cannot be accessed.
                var request = Read(); string secret = password.Password;
                if (!ConfirmPlainFtp(owner, request)) return;
                // Testing does not change drives, so it passes false and the password is kept.
                await perform(() => mounts.Test(request, secret), BackupUi.T("Connexion FTP réussie.", "FTP connection succeeded."), false);
            });
            connect = Ui.Button(BackupUi.T("Connecter le lecteur", "Connect drive"), async () =>
            {
                var request = Read(); string secret = password.Password;
                // This checks the combo's selection rather than request.Drive, which comes from
                // preferredLetter and can name a letter that is not currently offered.
                if (letter.SelectedItem == null) { status.Text = BackupUi.T("Choisissez une lettre disponible.", "Select an available drive letter."); return; }
                if (!ConfirmPlainFtp(owner, request)) return;
                await perform(() => mounts.Connect(request, secret), request.Drive + "  " + BackupUi.T("Lecteur FTP connecté.", "FTP drive connected."), true);
            });
            footer.Children.Add(testConnection);
            footer.Children.Add(connect);
            footer.Children.Add(Ui.Button(BackupUi.T("Actualiser les lettres", "Refresh drive letters"), () => refresh()));
            connections.SelectionChanged += (s, e) => disconnect.IsEnabled = connections.SelectedItem != null;
            letter.SelectionChanged += (s, e) =>
            {
                // A null selection, as when refresh replaces ItemsSource, does not erase the
                // preferred letter.
                if (letter.SelectedItem != null) preferredLetter = letter.SelectedItem as string;
                connect.IsEnabled = letter.SelectedItem != null;
            };
            owner.Closed += (s, e) => password.Clear();
            refresh = () =>
            {
                // The preference is saved first and restored afterwards. For example, if D: was
                // preferred but is now in use, the combo shows nothing, yet D: is reselected on a
                // later refresh once it is free.
                var target = preferredLetter;
                var letters = FtpMounts.AvailableLetters();
                letter.ItemsSource = letters;
                letter.SelectedItem = letters.Contains(target) ? target : null;
                preferredLetter = target;
                connect.IsEnabled = letter.SelectedItem != null;
                connections.ItemsSource = mounts.Active();
                // The first mount is selected by default, so Disconnect is enabled whenever at
                // least one mount exists.
                connections.SelectedIndex = connections.Items.Count > 0 ? 0 : -1;
                disconnect.IsEnabled = connections.SelectedItem != null;
            };
            perform = async (action, message, changesDrives) =>
            {
                // While this handler is attached, every attempt to close the owner window is
                // cancelled.
                CancelEventHandler close = (s, e) => e.Cancel = true;
                // Only a DockPanel as the window content is disabled. With any other content,
                // closing is still blocked but the controls stay usable.
                var panel = owner.Content as DockPanel;
                owner.Closing += close; if (panel != null) panel.IsEnabled = false; status.Text = BackupUi.T("Opération FTP en cours…", "FTP operation in progress…");
                // Success shows the given message. An exception from the action reaches the catch
                // through the await and its message becomes the status. In both cases the finally
                // part detaches the close blocker, re-enables the content and calls refresh.
                try
                {
                    // The action runs on the thread pool so the window stays responsive during
                    // network and mount work.
                    await Task.Run(action);
                    // This runs only after success, so a failed connect keeps the typed password
                    // for another try.
                    if (changesDrives) { password.Clear(); if (changed != null) changed(); }
                    status.Text = message;
                }
                catch (Exception exception) { status.Text = exception.Message; }
                finally { owner.Closing -= close; if (panel != null) panel.IsEnabled = true; refresh(); }
            };
            // Populates the letters and the mount list once at construction.
            refresh();
        }
        private static bool ConfirmPlainFtp(Window owner, FtpOptions request)
        {
            // Any encrypted mode passes without a prompt. For plain FTP, only a Yes answer
            // continues, and any other answer aborts the operation.
            return request.Encryption != FtpEncryption.Plain || MessageBox.Show(owner, BackupUi.T(
                "Le FTP simple transmet l’identifiant, le mot de passe et les fichiers sans chiffrement. Continuer ?",
                "Plain FTP transfers the user name, password and files without encryption. Continue?"), "FTP",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        internal FtpOptions Read()
        {
            return new FtpOptions
            {
                Host = host.Text, Port = port.Text, Directory = directory.Text,
                User = user.Text, Drive = preferredLetter,
                Anonymous = authentication.SelectedIndex == 1,
                Encryption = (FtpEncryption)Math.Max(0, encryption.SelectedIndex)
            };
        }
        /// <summary>
        /// Appends an auto-height row with the label in column 0 and the field in column 1. The
        /// label also becomes the field's automation name, so assistive tools announce it.
        /// </summary>
        private static void AddRow(Grid grid, string label, FrameworkElement field)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Brush("#192C43") };
            Grid.SetRow(text, row); Grid.SetRow(field, row); Grid.SetColumn(field, 1);
            field.Margin = new Thickness(0, 2, 0, 2);
            AutomationProperties.SetName(field, label);
            grid.Children.Add(text); grid.Children.Add(field);
        }
    }
}
