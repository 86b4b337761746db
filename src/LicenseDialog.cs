/*
 * Builds the licence window: it shows this PC's device code, takes an activation key that is typed
 * in or imported from a file, and sends activation, deactivation and connection checks to the
 * Licensing service. Show wraps Create and passes its promptForKey flag on as allowTransfer.
 * Online calls go through one shared runOnline helper, whose working flag blocks a second call and
 * blocks closing the window while a call runs. Which buttons are enabled or visible depends on
 * service.TransferEnabled, on the decision's status and on allowTransfer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    internal static class LicenseDialog
    {
        internal static bool Show(Window owner, Licensing service,
            LicenseDecision decision, bool promptForKey = true)
        {
            // ShowDialog returns a nullable bool, so only an explicit true counts. Closing through
            // the Close button, Escape or the confirmed deactivation path returns false.
            return Create(owner, service, decision, promptForKey).ShowDialog() == true;
        }

        internal static Window Create(Window owner, Licensing service,
            LicenseDecision decision, bool allowTransfer = true)
        {
            string title = BackupUi.T("Browser++ · Licence", "Browser++ · Licence");
            // Without an owner, the window is built here and centred on the screen. With an owner,
            // Ui.Dialog builds it.
            var dialog = owner == null ? new Window
            {
                Title = title, Icon = AppAssets.Icon, Width = 620, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
                Background = Ui.Brush("#FFFFFF"), Foreground = Ui.Brush("#192C43"), FontSize = 13
            } : Ui.Dialog(owner, title, 620);
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(Ui.Text(BackupUi.T("Licence de Browser++",
                "Browser++ licence"), 22, "#192C43"));
            var message = Ui.Text(decision.Description, 14, "#64748B");
            panel.Children.Add(message);
            panel.Children.Add(Ui.Text(BackupUi.T("Code de ce PC",
                "This PC’s code"), 13, "#192C43"));

            // A null device code becomes empty, which disables the copy button further down.
            string code = service.Device ?? "";
            // A 32-character code is split into eight 4-character groups joined by hyphens, so 32
            // characters show as 39. Codes of any other length are shown unchanged.
            string display = code.Length == 32
                ? string.Join("-", Enumerable.Range(0, 8).Select(i => code.Substring(i * 4, 4)))
                : code;
            var codeRow = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var copy = Ui.Button(BackupUi.T("Copier le code",
                "Copy code"), () =>
            {
                // Clipboard.SetText can throw ExternalException when another process holds the
                // clipboard. The message then points the user to the read-only text box, where the
                // code can still be selected by hand.
                try { Clipboard.SetText(display); }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    message.Text = BackupUi.T("Presse-papiers indisponible. Sélectionnez le code pour le copier.",
                        "Clipboard unavailable. Select the code to copy it.");
                }
            });
            copy.IsEnabled = display.Length > 0;
            DockPanel.SetDock(copy, Dock.Right);
            codeRow.Children.Add(copy);
            codeRow.Children.Add(new TextBox
            {
                Text = display, IsReadOnly = true, Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 8, 0)
            });
            panel.Children.Add(codeRow);
            panel.Children.Add(Ui.Text(service.TransferEnabled
                ? BackupUi.T("Saisissez votre clé d’achat. Pour changer de PC, libérez d’abord la licence sur le PC actuel.",
                    "Enter your purchase key. To switch PCs, first release the licence on the current PC.")
                : BackupUi.T("Transmettez ce code à l’éditeur pour obtenir votre licence.",
                    "Send this code to the publisher to obtain your licence."),
                13, "#64748B"));
            panel.Children.Add(Ui.Text(BackupUi.T("Clé d’activation",
                "Activation key"), 13, "#192C43"));
            // The key box wraps long keys and grows up to 104 pixels high before it scrolls. Input
            // is capped at 4096 characters.
            var input = new TextBox
            {
                MaxLength = 4096, Padding = new Thickness(6), MinHeight = 34,
                TextWrapping = TextWrapping.Wrap, MaxHeight = 104, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 14)
            };
            AutomationProperties.SetName(input, BackupUi.T("Clé d’activation", "Activation key"));
            panel.Children.Add(input);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var import = Ui.Button(BackupUi.T("Importer une clé…",
                "Import key…"), () =>
            {
                var open = new OpenFileDialog
                {
                    Filter = "Browser++ (*.rbdblic)|*.rbdblic|*.*|*.*"
                };
                // If the file dialog is cancelled, the key box keeps whatever it held before.
                if (open.ShowDialog(dialog) != true)
                    return;
                try
                {
                    // Only I/O and access failures are shown to the user. Any other exception from
                    // ReadKey propagates.
                    input.Text = Licensing.ReadKey(open.FileName);
                }
                catch (System.IO.IOException)
                {
                    message.Text = BackupUi.T("Impossible de lire ce fichier de licence.",
                        "Unable to read this licence file.");
                }
                catch (UnauthorizedAccessException)
                {
                    message.Text = BackupUi.T("Impossible de lire ce fichier de licence.",
                        "Unable to read this licence file.");
                }
            });
            // One working flag is shared by activate, release and retry, so only one online call
            // can run at a time.
            bool working = false;
            // Closing is cancelled while a call runs. This keeps the window open until the result
            // can be applied to it.
            dialog.Closing += (_, e) => { e.Cancel = working; };
            Func<string, Func<string>, Task<string>> runOnline = async (label, operation) =>
            {
                // A call made while another is running returns "unavailable" at once and never
                // runs its operation.
                if (working)
                    return "unavailable";
                working = true;
                actions.IsEnabled = false;
                message.Text = label;
                // The operation runs on a pool thread. The await resumes on the UI thread, so
                // callers can update controls. The four listed exception types become
                // "unavailable" and any other exception propagates. The finally block re-enables
                // the buttons on every path.
                try { return await Task.Run(operation); }
                catch (System.IO.IOException) { return "unavailable"; }
                catch (UnauthorizedAccessException) { return "unavailable"; }
                catch (System.Security.Cryptography.CryptographicException) { return "unavailable"; }
                catch (TimeoutException) { return "unavailable"; }
                finally { working = false; actions.IsEnabled = true; }
            };
            var activate = Ui.Button(BackupUi.T("Activer",
                "Activate"), async () =>
            {
                string value = input.Text.Trim();
                // A key starting with "RBDB2-" (any letter case) goes to online transfer
                // activation, but only when transfers are enabled. Any other key, or any key when
                // transfers are disabled, goes to the local Activate below.
                if (service.TransferEnabled && value.StartsWith("RBDB2-", StringComparison.OrdinalIgnoreCase))
                {
                    string result = await runOnline(
                        BackupUi.T("Activation en cours…",
                            "Activating…"),
                        () => service.ActivateTransfer(value));
                    // Each known result string gets its own message. Anything unrecognised,
                    // including "unavailable" from runOnline, gets the retry message.
                    if (result == "active")
                        dialog.DialogResult = true;
                    else if (result == "occupied")
                        message.Text = BackupUi.T("Cette licence est déjà activée. Libérez-la depuis le PC actuel.",
                            "This licence is already active. Release it from the current PC.");
                    else if (result == "invalid")
                        message.Text = BackupUi.T("Cette clé est invalide.",
                            "This key is invalid.");
                    else if (result == "releasing")
                        message.Text = new LicenseDecision(LicenseStatus.ReleasePending).Description;
                    else if (result == "already-active")
                        message.Text = new LicenseDecision(LicenseStatus.TransferActive).Description;
                    else
                        message.Text = BackupUi.T("Le service de licences est indisponible. Réessayez avec la même clé.",
                            "The licence service is unavailable. Try again with the same key.");
                    // Returning here keeps a transfer key from also being tried by the local
                    // Activate.
                    return;
                }
                try
                {
                    // Unlike transfer activation, this call runs on the UI thread. It is not
                    // guarded by the working flag.
                    if (service.Activate(value))
                        dialog.DialogResult = true;
                    else
                        message.Text = BackupUi.T("Clé non valide pour ce PC. Vérifiez le code communiqué à l’éditeur.",
                            "This key is invalid for this PC. Check the code sent to the publisher.");
                }
                catch (Exception exception)
                {
                    // Only the four expected failure types become a save-failure message. Any
                    // other exception is rethrown with its stack intact.
                    if (!(exception is System.IO.IOException) && !(exception is UnauthorizedAccessException) &&
                        !(exception is System.Security.Cryptography.CryptographicException) &&
                        !(exception is TimeoutException))
                        throw;
                    message.Text = BackupUi.T("La licence n’a pas pu être enregistrée.",
                        "The licence could not be saved.");
                }
            });
            // IsCancel lets Escape close the window, and IsDefault lets Enter trigger activation.
            var close = Ui.Button(BackupUi.T("Fermer", "Close"), () => dialog.Close());
            close.IsCancel = true;
            activate.IsDefault = true;
            // In transfer mode, an active, release-pending or renewal-required licence is already
            // tied to this PC. For these states, entering or importing a new key is disabled.
            bool transfer = service.TransferEnabled && (decision.Status == LicenseStatus.TransferActive ||
                decision.Status == LicenseStatus.ReleasePending || decision.Status == LicenseStatus.RenewalRequired);
            activate.IsEnabled = import.IsEnabled = !transfer;
            // For a pending release the button retries deactivation. For any other state it starts
            // a new one.
            var release = Ui.Button(decision.Status == LicenseStatus.ReleasePending ? BackupUi.T("Réessayer la désactivation",
                "Retry deactivation") : BackupUi.T("Désactiver sur ce PC…", "Deactivate on this PC…"), async () =>
            {
                // A retry of a pending release skips the confirmation. Otherwise the user must
                // answer Yes, and No is the default button.
                if (decision.Status != LicenseStatus.ReleasePending && MessageBox.Show(dialog,
                    BackupUi.T("Vous pourrez activer la même clé sur un autre PC. Ce poste et ses sauvegardes planifiées n’utiliseront plus cette licence.",
                        "You can activate the same key on another PC. This PC and its scheduled backups will stop using this licence."),
                    title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                string result = await runOnline(
                    BackupUi.T("Désactivation en cours…", "Deactivating…"),
                    () => service.DeactivateTransfer() ? "released" : "unavailable");
                if (result != "released")
                    message.Text = BackupUi.T("La désactivation n’a pas été confirmée. Réessayez avec une connexion Internet.",
                        "Deactivation was not confirmed. Try again with an internet connection.");
                else
                { MessageBox.Show(dialog, new LicenseDecision(LicenseStatus.Released).Description, title, MessageBoxButton.OK, MessageBoxImage.Information); dialog.Close(); }
            });
            // The release button appears only in transfer mode, and only when the caller allows
            // transfers.
            release.Visibility = transfer && allowTransfer ? Visibility.Visible : Visibility.Collapsed;
            // The variable is declared before it is assigned so that its own click handler can
            // hide it.
            Button retry = null;
            retry = Ui.Button(BackupUi.T("Vérifier la connexion", "Check connection"), async () =>
            {
                string result = await runOnline(
                    BackupUi.T("Vérification en cours…", "Checking…"),
                    () => service.CheckTransferNow().Status.ToString());
                if (result == LicenseStatus.TransferActive.ToString())
                    dialog.DialogResult = true;
                else
                    message.Text = result == LicenseStatus.Released.ToString() ? new LicenseDecision(LicenseStatus.Released).Description : new LicenseDecision(LicenseStatus.RenewalRequired).Description;
                // After a release, the retry and release buttons are hidden and key entry is
                // re-enabled. This lets a new key be activated in the same window.
                if (result == LicenseStatus.Released.ToString()) { retry.Visibility = release.Visibility = Visibility.Collapsed; activate.IsEnabled = import.IsEnabled = true; }
            });
            retry.Visibility = decision.Status == LicenseStatus.RenewalRequired ? Visibility.Visible : Visibility.Collapsed;
            // The buttons are added in this order to a right-aligned WrapPanel. Each gets the same
            // left margin and padding.
            foreach (var control in new[] { release, retry, import, activate, close })
            {
                control.Margin = new Thickness(8, 0, 0, 0);
                control.Padding = new Thickness(10, 6, 10, 6);
                actions.Children.Add(control);
            }
            panel.Children.Add(actions);
            dialog.Content = panel;
            return dialog;
        }
    }
}
