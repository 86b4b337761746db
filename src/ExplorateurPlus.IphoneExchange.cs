using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using static ExplorateurPlus.FolderSharing;
using static ExplorateurPlus.Ui;

namespace ExplorateurPlus;

internal static class IphoneExchange
{
    /// <summary>
    /// Skips adapters that are not Up, loopback adapters and tunnel adapters. OrderByDescending on
    /// a bool puts adapters that have a non-zero IPv4 gateway first, so routed LAN addresses appear
    /// before isolated ones.
    /// </summary>
    internal static string[] ServerAddresses()
    {
        var values = new List<string>();
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .Select(adapter => adapter.GetIPProperties())
            .OrderByDescending(properties => properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                                                                       !gateway.Address.Equals(IPAddress.Any)));
        foreach (var address in adapters.SelectMany(properties => properties.UnicastAddresses)
                     .Where(item => item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                    !IPAddress.IsLoopback(item.Address) &&
                                    !item.Address.Equals(IPAddress.Any))
                     .Select(item => item.Address))
        {
            var bytes = address.GetAddressBytes();
            if (bytes[0] == 169 && bytes[1] == 254) continue;
            values.Add("smb://" + address);
        }
        // The machine name is always appended last, so the list is never empty and the combo box's
        // SelectedIndex = 0 always has an item.
        values.Add("smb://" + Environment.MachineName);
        // A case-insensitive Distinct removes an address reported by two adapters and keeps the
        // first occurrence, so the order set above survives.
        return values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// readShares replaces the share reader, and null falls back to FolderSharing.PublishedFolders.
    /// open runs only after ShowDialog returns, and only if a share was opened.
    /// </summary>
    internal static void Show(Window owner, LocalStore store, Action<string> open, Func<PublishedFolder[]>? readShares = null)
    {
        var dialog = Ui.Dialog(owner, BackupUi.T("Échanger avec un iPhone", "Exchange files with an iPhone"), 640);
        var panel = new StackPanel { Margin = new(22) };
        // Read once when the dialog opens. On each refresh it preselects the share whose path
        // matches the folder used last time.
        var saved = store.Read().IphoneExchangeFolder;
        ComboBox shareChoices = new() { DisplayMemberPath = "Name", Margin = new(0, 0, 0, 7) };
        AutomationProperties.SetName(shareChoices, BackupUi.T("Partage Windows", "Windows share"));
        var shareFolder = BackupUi.Input("");
        shareFolder.IsReadOnly = true;
        AutomationProperties.SetName(shareFolder, BackupUi.T("Chemin du dossier sur le PC", "Folder path on the PC"));
        var shareStatus = Text("", 12, "#192C43");
        ComboBox combo = new() { ItemsSource = ServerAddresses(), SelectedIndex = 0, Margin = new(0, 0, 0, 7) };
        AutomationProperties.SetName(combo, BackupUi.T("Adresse du PC pour Fichiers", "PC address for Files"));
        string? openFolder = null;
        Button openButton;
        bool closed = false;
        panel.Children.Add(BackupUi.Label(BackupUi.T("Dossiers déjà partagés sur ce PC", "Folders already shared on this PC")));
        panel.Children.Add(shareChoices);
        panel.Children.Add(shareFolder);
        // Assigned after refresh is defined, because refresh disables this button and the button
        // calls refresh. null! only silences the nullable warning until then.
        Button check = null!;
        // An async lambda stored in an Action runs as async void, so every exception from the
        // reader must be caught inside. Disabling the button blocks a second refresh from it while
        // one is running.
        Action refresh = async () =>
        {
            check.IsEnabled = false;
            var current = shareChoices.SelectedItem as PublishedFolder;
            // Clearing ItemsSource raises SelectionChanged with no item, which empties the path
            // box and disables the open button during the read.
            shareChoices.ItemsSource = null;
            shareStatus.Text = BackupUi.T("Lecture des partages Windows…", "Reading Windows shares…");
            try
            {
                var reader = readShares ?? FolderSharing.PublishedFolders;
                var values = await Task.Run(() => reader());
                // If the dialog closed while the background read ran, it returns without touching
                // controls. The finally block checks the same flag.
                if (closed) return;
                shareChoices.ItemsSource = values;
                // The previous selection is kept when both its name and path match. Otherwise the
                // share at the saved path is chosen, else the first share, and null if the list is
                // empty. For example, with share A at C:\X, share B at C:\Y and C:\Y saved, the
                // first load selects B.
                shareChoices.SelectedItem = values.FirstOrDefault(share => current is not null &&
                                                                           string.Equals(share.Name, current.Name, StringComparison.OrdinalIgnoreCase) &&
                                                                           string.Equals(share.Path, current.Path, StringComparison.OrdinalIgnoreCase))
                                            ?? values.FirstOrDefault(share => string.Equals(share.Path, saved, StringComparison.OrdinalIgnoreCase))
                                            ?? values.FirstOrDefault();
                shareStatus.Text = values.Length > 0 ? "" :
                    BackupUi.T("Aucun dossier partagé. Pour partager un dossier existant, ouvrez Propriétés → Partage.",
                               "No shared folders found. To share an existing folder, open Properties → Sharing.");
            }
            catch (Exception error)
            {
                if (!closed) shareStatus.Text = BackupUi.T("Lecture des partages impossible · ", "Could not read shares · ") + error.Message;
            }
            finally
            {
                if (!closed) check.IsEnabled = true;
            }
        };
        check = Ui.Button(BackupUi.T("Actualiser les partages", "Refresh shares"), () => refresh());
        panel.Children.Add(check);
        panel.Children.Add(shareStatus);
        panel.Children.Add(BackupUi.Label(BackupUi.T("Adresse à saisir sur l’iPhone", "Address to enter on the iPhone")));
        panel.Children.Add(combo);
        panel.Children.Add(Ui.Button(BackupUi.T("Copier l’adresse", "Copy address"), () =>
        {
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened.
                // The message is shown in the status text instead.
                if (combo.SelectedItem is string address) Clipboard.SetText(address);
            }
            catch (System.Runtime.InteropServices.ExternalException error)
            {
                shareStatus.Text = error.Message;
            }
        }));
        panel.Children.Add(Text(BackupUi.T("Sur le même réseau, ouvrez Fichiers → Explorer → bouton à trois points → Se connecter au serveur. " +
                                           "Saisissez l’adresse du PC, choisissez Utilisateur référencé et entrez le compte Windows autorisé et son mot de passe. " +
                                           "Ouvrez ensuite le partage sélectionné ci-dessus.",
                                           "On the same network, open Files → Browse → More (three dots) → Connect to Server. Enter the PC address, choose Registered User and enter the authorized Windows account and its password. Then open the selected share."), 12, "#192C43"));
        // The identity is disposed once its name is read. That name is the account of the process
        // running this dialog.
        using (var identity = WindowsIdentity.GetCurrent())
        {
            var account = identity.Name;
        panel.Children.Add(Text(BackupUi.T("Compte Windows de cette session · ", "Windows account for this session · ") + account, 12, "#64748B"));
        }
        panel.Children.Add(Text(BackupUi.T("Déposez les fichiers à envoyer dans ce dossier depuis un panneau. Sur l’iPhone, copiez vers le partage pour envoyer des fichiers au PC. " +
                                           "Dans Photos, Partager → Enregistrer dans Fichiers permet de choisir le partage.",
                                           "Place the files to send in this folder from a pane. On the iPhone, copy to the share to send files to the PC. In Photos, use Share → Save to Files to choose the share."), 12, "#192C43"));
        var buttons = new WrapPanel { HorizontalAlignment=System.Windows.HorizontalAlignment.Right };
        openButton = Ui.Button(BackupUi.T("Ouvrir dans le panneau", "Open in pane"), () =>
        {
            if (shareChoices.SelectedItem is not PublishedFolder selected) return;
            try
            {
                // Checks the folder still exists before saving it, so a stale share path is never
                // stored. On failure the message appears in the status and the dialog stays open.
                if (!Directory.Exists(selected.Path))
                    throw new DirectoryNotFoundException(BackupUi.T("Le dossier partagé est indisponible.", "The shared folder is unavailable."));
                store.UpdateSession(p => p.IphoneExchangeFolder = selected.Path);
                openFolder = selected.Path;
                // The path is kept in openFolder rather than opened here, so the pane opens only
                // after the modal loop has ended.
                dialog.Close();
            }
            catch (Exception error)
            {
                shareStatus.Text = error.Message;
            }
        });
        // Stays disabled until SelectionChanged reports a selected share.
        openButton.IsEnabled = false;
        buttons.Children.Add(openButton);
        shareChoices.SelectionChanged += (_, _) =>
        {
            var share = shareChoices.SelectedItem as PublishedFolder;
            shareFolder.Text = share?.Path ?? "";
            openButton.IsEnabled = share is not null;
        };
        // The first share read starts once the dialog is loaded. The Closed flag then guards any
        // read still pending.
        dialog.Loaded += (_, _) => refresh();
        dialog.Closed += (_, _) => closed = true;
        var close = Ui.Button(L10n.T("Fermer"), dialog.Close);
        // IsCancel lets the Esc key close the dialog.
        close.IsCancel = true;
        buttons.Children.Add(close);
        panel.Children.Add(buttons);
        // Caps the height at the work area minus 64 pixels, so tall content scrolls instead of
        // running off the screen.
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = SystemParameters.WorkArea.Height - 64 };
        dialog.ShowDialog();
        // openFolder is non-null only if "Open in pane" succeeded. Closing the dialog any other
        // way leaves open uncalled.
        if (openFolder is not null) open(openFolder);
    }
}
