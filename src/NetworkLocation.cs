/*
 * Turns a typed IP address, server name or UNC path into a saved network bookmark, and provides
 * the dialogs to add one or rename its label. Create does all checking and rewriting; both dialogs
 * call it and show its ArgumentException message in red while staying open. NetworkPath holds the
 * string rules Create relies on: HostOf and ValidHost check the host, and IsShareRoot, TryHost and
 * Parent classify a UNC path for breadcrumb navigation.
 */
using System;
using System.Linq;

namespace ExplorateurPlus {
    // Saved UNC entry shown in the Network view. The path is ALWAYS normalized for CopyEngine.
    public sealed class NetworkLocation {
        public string Path { get; set; }
        public string Label { get; set; }

        // Creates a persistent \\host[\share...] bookmark. "192.168.1.50",
        // "SERVEUR", "\\SERVEUR\Partage" and "//SERVEUR/Partage" are accepted.
        public static NetworkLocation Create(string address, string label) {
            // A null address becomes empty here and is rejected further down.
            string raw = (address ?? "").Trim();
            if (raw.Any(char.IsControl)) throw new ArgumentException(L10n.T("Saisissez une adresse IP, un nom de serveur ou un chemin réseau valide."));
            System.Net.IPAddress ip;
            // Only a bare address parses, with optional IPv6 brackets removed; a path like
            // \\host\share fails the parse and is kept as typed. An IPv6 address becomes a
            // DNS-style name because its colons cannot appear in a UNC host: fe80::1 becomes
            // fe80--1.ipv6-literal.net.
            if (System.Net.IPAddress.TryParse(raw.Trim('[', ']'), out ip)) {
                raw = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? ip.ToString().Replace(':', '-').Replace('%', 's') + ".ipv6-literal.net"
                    : ip.ToString();
            }
            // //NAS/Docs becomes \\NAS\Docs so the steps below see only backslashes.
            if (raw.StartsWith("//", StringComparison.Ordinal)) raw = raw.Replace('/', '\\');
            // Trailing backslashes are trimmed only from input that already had the prefix; a bare
            // name such as SERVEUR just gets \\ in front.
            string unc = raw.StartsWith(@"\\", StringComparison.Ordinal) ? raw.TrimEnd('\\') : @"\\" + raw;
            string host = NetworkPath.HostOf(unc);
            // HostOf returns null when the first segment fails ValidHost, so this single test
            // covers a bad host, empty input and paths over 1024 characters.
            if (host == null || raw.Length == 0 || unc.Length > 1024) {
                throw new ArgumentException(L10n.T("Saisissez une adresse IP, un nom de serveur ou un chemin réseau valide."));
            }
            if (host.All(c => char.IsDigit(c) || c == '.') && host.Count(c => c == '.') == 3 && !System.Net.IPAddress.TryParse(host, out ip)) {
                throw new ArgumentException(L10n.T("L’adresse IP est invalide."));
            }
            // Element 0 is the host and later elements are the share and subfolders. Each must be
            // non-blank, not . or .., and free of reserved and control characters.
            string[] parts = unc.Substring(2).Split('\\');
            if (parts.Skip(1).Any(p => string.IsNullOrWhiteSpace(p) || p == "." || p == ".." || p.IndexOfAny(new[] { '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0 || p.Any(char.IsControl))) throw new ArgumentException(L10n.T("Le chemin du partage est invalide."));
            label = (label ?? "").Trim();
            if (label.Length > 80 || label.Any(char.IsControl)) throw new ArgumentException(L10n.T("Le nom doit contenir au maximum 80 caractères."));
            return new NetworkLocation { Path = CopyEngine.Normalize(unc), Label = label };
        }

        /// <summary>
        /// With no label, the caption is the stored path without its leading \\, for example
        /// NAS\Docs for \\NAS\Docs.
        /// </summary>
        public string Caption { get { return string.IsNullOrWhiteSpace(Label) ? Path.Substring(2) : Label; } }

        internal static string CaptionWithIpv4(string caption, System.Net.IPAddress address, bool resolving = false) {
            string value = address == null
                ? L10n.T(resolving ? "Recherche de l’IPv4…" : "IPv4 indisponible")
                : address.ToString();
            return caption + " (" + value + ")";
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed. answer is set only after Create
        /// succeeds, and then DialogResult closes the window.
        /// </summary>
        public static NetworkLocation Ask(System.Windows.Window owner) {
            NetworkLocation answer = null;
            var dlg = Ui.Dialog(owner, L10n.T("Ajouter un équipement réseau"), 560);
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
            panel.Children.Add(Ui.Text(L10n.T("Adresse IP, nom ou chemin réseau"), 17, "#192C43"));
            var address = new System.Windows.Controls.TextBox { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            panel.Children.Add(address);
            panel.Children.Add(Ui.Text(L10n.T("Exemples : 192.168.1.50, NAS-BUREAU ou \\\\NAS-BUREAU\\Documents"), 12, "#64748B"));
            panel.Children.Add(Ui.Text(L10n.T("Nom affiché (facultatif)"), 13, "#192C43"));
            var name = new System.Windows.Controls.TextBox { MaxLength = 80, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            panel.Children.Add(name);
            panel.Children.Add(Ui.Text(L10n.T("L’équipement sera mémorisé même s’il est éteint. L’accès aux fichiers nécessite un partage Windows (SMB) et les autorisations correspondantes."), 12, "#64748B"));
            var error = Ui.Text("", 12, "#B42318");
            panel.Children.Add(error);
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = Ui.Button("Ajouter", delegate {
                try { answer = Create(address.Text, name.Text); dlg.DialogResult = true; }
                catch (ArgumentException ex) { error.Text = ex.Message; }
            });
            ok.IsDefault = true;
            actions.Children.Add(ok);
            var cancel = Ui.Button(L10n.Cancel, delegate { dlg.Close(); });
            cancel.IsCancel = true;
            actions.Children.Add(cancel);
            panel.Children.Add(actions);
            dlg.Content = panel;
            // The address box gets focus once the window is loaded.
            dlg.Loaded += delegate { address.Focus(); };
            dlg.ShowDialog();
            return answer;
        }

        /// <summary>
        /// Runs the stored path through Create again so the new label passes the same checks. It
        /// returns a new object rather than changing original. The box is prefilled with Caption,
        /// so saving an unlabelled entry unchanged stores that path text as its label.
        /// </summary>
        public static NetworkLocation AskRename(System.Windows.Window owner, NetworkLocation original) {
            NetworkLocation answer = null;
            var dlg = Ui.Dialog(owner, L10n.T("Renommer l’équipement"), 500);
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
            panel.Children.Add(Ui.Text(original.Path, 13, "#64748B"));
            panel.Children.Add(Ui.Text(L10n.T("Nom affiché"), 17, "#192C43"));
            var name = new System.Windows.Controls.TextBox { Text = original.Caption, MaxLength = 80, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            panel.Children.Add(name);
            panel.Children.Add(Ui.Text(L10n.T("Ce nom est conservé dans Browser++. L’adresse réseau reste identique."), 13, "#64748B"));
            var error = Ui.Text("", 12, "#B42318");
            panel.Children.Add(error);
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = Ui.Button("Enregistrer", delegate {
                try { answer = Create(original.Path, name.Text); dlg.DialogResult = true; }
                catch (ArgumentException ex) { error.Text = ex.Message; }
            });
            ok.IsDefault = true;
            actions.Children.Add(ok);
            var cancel = Ui.Button(L10n.Cancel, delegate { dlg.Close(); });
            cancel.IsCancel = true;
            actions.Children.Add(cancel);
            panel.Children.Add(actions);
            dlg.Content = panel;
            // The current name is selected so typing replaces it.
            dlg.Loaded += delegate { name.Focus(); name.SelectAll(); };
            dlg.ShowDialog();
            return answer;
        }
    }

    // Pure host/path logic for network shares. Kept separate from UI so it can be
    // unit-tested on any machine (remote paths can't be enumerated offline).
    public static partial class NetworkPath {
        // NetBIOS names, DNS names and IPv4 all pass. Simple Windows-style validation.
        public static bool ValidHost(string host) {
            // The regex requires a letter, digit or underscore first, then only letters, digits,
            // underscores, dots and hyphens. NAS-BUREAU and fe80--1.ipv6-literal.net pass; -x, a\b
            // and host:445 fail.
            return !string.IsNullOrWhiteSpace(host) && host.Length <= 253
                && host != "." && host != ".."
                && System.Text.RegularExpressions.Regex.IsMatch(host, @"^[\p{L}\p{N}_][\p{L}\p{N}_.-]*$");
        }

        // Succeeds only when the UNC string names a bare server (\\host).
        public static bool TryHost(string path, out string host) {
            host = null;
            if (path == null || !path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            // Trailing separators are dropped, so \\NAS\ counts as a bare server. \\NAS\Docs fails
            // because the backslash left in the remainder breaks ValidHost.
            string rest = path.Substring(2).TrimEnd('\\', '/');
            if (!ValidHost(rest)) return false;
            host = rest;
            return true;
        }

        public static string HostOf(string path) {
            if (path == null || !path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            // The first segment, split on either separator, is the host: \\NAS\Docs\x gives NAS.
            string value = path.Substring(2).Split('\\', '/')[0];
            return ValidHost(value) ? value : null;
        }

        public static bool IsShareRoot(string path) {
            if (HostOf(path) == null) return false;
            string rest = path.Substring(2).TrimEnd('\\', '/');
            // Exactly two segments after trailing separators are trimmed: \\NAS\Docs\ is a share
            // root, while \\NAS\Docs\x and \\NAS are not.
            return rest.Split('\\', '/').Length == 2;
        }

        // Parent used for breadcrumb navigation inside a network share.
        // \\server\share  ->  \\server  (back to the shares the server offered)
        // \\server        ->  null      (handled by the Network root, not this class)
        // deeper          ->  normal Path.GetDirectoryName
        public static string Parent(string path) {
            string host;
            if (TryHost(path, out host)) return null;
            // The share root is mapped by hand because GetDirectoryName treats \\server\share as a
            // root and returns null for it.
            if (IsShareRoot(path)) return @"\\" + HostOf(path);
            return System.IO.Path.GetDirectoryName(path);
        }
    }
}
