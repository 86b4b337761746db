using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>A folder of this PC that Windows publishes on the network as an SMB share.</summary>
    internal sealed class PublishedFolder
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// Publishes local folders on the network: reads the disk shares of this PC and, from the
    /// Sharing tab of the properties dialog, shares or unshares a folder through an elevated
    /// "net share" (Windows asks for the administrator's consent).
    /// </summary>
    internal static class FolderSharing
    {
        /// <summary>A folder on a fixed or removable drive of this PC; network paths are not shared again.</summary>
        internal static bool IsLocalFolder(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || !System.IO.Path.IsPathRooted(path)) return false;
                var drive = new DriveInfo(System.IO.Path.GetPathRoot(path));
                return (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable) && Directory.Exists(path);
            }
            catch (ArgumentException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Visible disk shares of this PC, sorted by name; hidden and administrative shares
        /// (name ending in "$") are left out.
        /// </summary>
        internal static PublishedFolder[] PublishedFolders()
        {
            var found = new System.Collections.Generic.List<PublishedFolder>();
            using (var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name, Path, Type FROM Win32_Share"))
            using (var shares = searcher.Get())
            {
                foreach (ManagementObject share in shares)
                    using (share)
                    {
                        // Type 0 is a disk folder; printers, devices, IPC and the special bit are skipped.
                        if (Convert.ToUInt32(share["Type"]) != 0u) continue;
                        var name = Convert.ToString(share["Name"]);
                        var path = Convert.ToString(share["Path"]);
                        if (string.IsNullOrEmpty(name) || name.EndsWith("$", StringComparison.Ordinal) || string.IsNullOrEmpty(path)) continue;
                        found.Add(new PublishedFolder { Name = name, Path = path });
                    }
            }
            return found.OrderBy(share => share.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        static bool SamePath(string left, string right)
        {
            return string.Equals(left.TrimEnd('\\'), right.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>SMB share names: 1 to 80 characters, none of \ / [ ] : | &lt; &gt; + = ; , ? * ".</summary>
        internal static bool ValidShareName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.Length <= 80 && name.IndexOfAny("\\/[]:|<>+=;,?*\"".ToCharArray()) < 0;
        }

        /// <summary>Runs net.exe elevated and waits; false when the user refuses the consent prompt.</summary>
        static bool RunNetShare(string arguments)
        {
            var start = new ProcessStartInfo("net.exe", arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            try
            {
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new IOException(string.Format(L10n.T("La commande de partage a échoué (code {0})."), process.ExitCode));
                    return true;
                }
            }
            // 1223: the administrator's consent was refused.
            catch (Win32Exception error) when (error.NativeErrorCode == 1223) { return false; }
        }

        static string Quote(string value)
        {
            // A trailing backslash would escape the closing quote, as in "D:\".
            return "\"" + (value.EndsWith("\\", StringComparison.Ordinal) ? value + "\\" : value) + "\"";
        }

        /// <summary>
        /// The Sharing tab: the shares that publish this folder, a name to share it under with
        /// read and write access for this Windows account, and stopping a share.
        /// </summary>
        internal static TabItem CreateTab(Window owner, string path)
        {
            var panel = new StackPanel { Margin = new Thickness(22) };
            var state = Ui.Text("", 13, "#192C43");
            var shares = new ComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 0, 7), Visibility = Visibility.Collapsed };
            var name = BackupUi.Input(System.IO.Path.GetFileName(path.TrimEnd('\\')) is string folder && folder.Length > 0 ? folder : "Partage");
            name.Margin = new Thickness(0, 0, 0, 7);
            var message = Ui.Text("", 12, "#64748B");
            string account;
            using (var identity = WindowsIdentity.GetCurrent()) account = identity.Name;
            Button share = null, stop = null;
            bool loaded = false;
            Func<Task> refresh = async () =>
            {
                share.IsEnabled = stop.IsEnabled = false;
                try
                {
                    var all = await Task.Run(() => PublishedFolders());
                    var mine = all.Where(item => SamePath(item.Path, path)).ToArray();
                    shares.ItemsSource = mine;
                    shares.SelectedIndex = mine.Length > 0 ? 0 : -1;
                    shares.Visibility = mine.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    state.Text = mine.Length == 0 ? L10n.T("Ce dossier n’est pas partagé.")
                        : L10n.T("Partagé sur le réseau :") + Environment.NewLine + string.Join(Environment.NewLine, mine.Select(item => @"\\" + Environment.MachineName + @"\" + item.Name));
                    stop.IsEnabled = mine.Length > 0;
                }
                catch (Exception error) when (error is ManagementException || error is UnauthorizedAccessException || error is System.Runtime.InteropServices.COMException)
                {
                    state.Text = L10n.T("Lecture des partages impossible · ") + error.Message;
                }
                finally { share.IsEnabled = true; }
            };
            Func<string, Task> run = async arguments =>
            {
                try
                {
                    share.IsEnabled = stop.IsEnabled = false;
                    message.Text = L10n.T("Validez la demande d’autorisation de Windows…");
                    message.Text = await Task.Run(() => RunNetShare(arguments)) ? "" : L10n.T("Autorisation refusée : rien n’a été modifié.");
                }
                catch (Exception error) when (error is IOException || error is Win32Exception) { message.Text = error.Message; }
                await refresh();
            };
            share = Ui.Button("Partager ce dossier", async () =>
            {
                var shareName = name.Text.Trim();
                if (!ValidShareName(shareName)) { message.Text = L10n.T("Nom de partage non valide : 80 caractères au plus, sans \\ / [ ] : | < > + = ; , ? * \"."); return; }
                await run("share " + Quote(shareName + "=" + path) + " /GRANT:" + Quote(account) + ",CHANGE");
            });
            stop = Ui.Button("Arrêter le partage", async () =>
            {
                if (shares.SelectedItem is PublishedFolder selected) await run("share " + Quote(selected.Name) + " /DELETE /Y");
            });
            var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            share.Margin = new Thickness(0, 0, 7, 0);
            buttons.Children.Add(share);
            buttons.Children.Add(stop);
            panel.Children.Add(state);
            panel.Children.Add(shares);
            panel.Children.Add(BackupUi.Label(L10n.T("Nom du partage")));
            panel.Children.Add(name);
            panel.Children.Add(buttons);
            panel.Children.Add(message);
            panel.Children.Add(Ui.Text(L10n.T("Le compte Windows ") + account + L10n.T(" reçoit la lecture et l’écriture. Les autres appareils s’y connectent avec ce compte et son mot de passe."), 12, "#64748B"));
            var tab = new TabItem { Header = L10n.T("  Partage  "), Content = new ScrollViewer { Content = panel } };
            // Shares are read the first time the tab is shown (its content loads then).
            panel.Loaded += async (s, e) => { if (loaded) return; loaded = true; await refresh(); };
            return tab;
        }
    }
}
