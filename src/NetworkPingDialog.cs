/*
 * Shows a modeless window that pings one device's address about once per second, logging each
 * result with a timestamp and keeping running sent, lost and latency statistics. Start and Stop
 * flip the running flag and the single toggle button. Each Start launches an async loop on the UI
 * thread tagged with a new generation number. After every await the loop checks closed and
 * generation, so closing the window or restarting the loop ends older loops. The counters persist
 * across Stop and Resume, so the statistics cover the whole session.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus {
    internal sealed class NetworkPingDialog {
        /// <summary>
        /// Per-request timeout in milliseconds, also shown in the start line of the log.
        /// </summary>
        private const int TimeoutMs = 2000;
        /// <summary>
        /// When the log exceeds this many lines, Append discards the oldest half.
        /// </summary>
        private const int MaxLines = 1000;
        private readonly Window window;
        private readonly LocalNetworkDevice device;
        private readonly string address;
        private readonly TextBox output;
        private readonly TextBlock statistics;
        private readonly Button toggle;
        private bool running;
        private bool closed;
        private int sent;
        private int received;
        /// <summary>
        /// Starts at long.MaxValue so the first successful reply always sets it. It is displayed
        /// only once received is above zero.
        /// </summary>
        private long minimum = long.MaxValue;
        private long maximum;
        private long total;
        /// <summary>
        /// Incremented by every Start. A loop keeps running only while its run number matches, so a
        /// quick Stop and Resume cannot leave two loops pinging at the same time.
        /// </summary>
        private int generation;

        /// <summary>
        /// Picks between the French and English text through BackupUi.T.
        /// </summary>
        private static string T(string fr, string en) { return BackupUi.T(fr, en); }

        private NetworkPingDialog(Window owner, LocalNetworkDevice device) {
            this.device = device;
            address = device.Address;
            // The title suffix falls back from FriendlyName to Host. An empty result omits the " ·
            // " separator.
            string name = !string.IsNullOrWhiteSpace(device.FriendlyName) ? device.FriendlyName
                : !string.IsNullOrWhiteSpace(device.Host) ? device.Host : "";
            window = Ui.Dialog(owner, T("Ping", "Ping") + " " + address + (name.Length > 0 ? " · " + name : ""), 560);
            // Manual sizing lets the fixed starting height apply and the user resize the window
            // within the minimums.
            window.SizeToContent = System.Windows.SizeToContent.Manual;
            window.Height = 430;
            window.ResizeMode = System.Windows.ResizeMode.CanResize;
            window.MinWidth = 420;
            window.MinHeight = 260;
            window.ShowInTaskbar = true;

            // Both bottom-docked children are added before the output box. The buttons sit at the
            // very bottom, the statistics just above them, and the last child, the log, fills the
            // remaining space.
            var panel = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(14) };
            window.Content = panel;
            var buttons = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
            System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(buttons);
            // The toggle starts labelled Stop because pinging begins as soon as the window loads.
            toggle = Ui.Button(T("Arrêter", "Stop"), Toggle);
            toggle.MinWidth = 95;
            toggle.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            var copy = Ui.Button(T("Copier", "Copy"), Copy);
            copy.MinWidth = 95;
            copy.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            var close = Ui.Button(T("Fermer", "Close"), delegate { window.Close(); });
            close.MinWidth = 95;
            close.IsCancel = true;
            buttons.Children.Add(toggle);
            buttons.Children.Add(copy);
            buttons.Children.Add(close);

            statistics = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 10, 0, 0), FontWeight = System.Windows.FontWeights.SemiBold };
            System.Windows.Controls.DockPanel.SetDock(statistics, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(statistics);

            output = new TextBox {
                IsReadOnly = true,
                TextWrapping = System.Windows.TextWrapping.NoWrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12.5,
                Padding = new System.Windows.Thickness(6)
            };
            panel.Children.Add(output);
            // Setting these flags makes a pending loop exit after its current await, and Start
            // refuses to run afterwards.
            window.Closed += delegate { closed = true; running = false; };
            window.Loaded += delegate { Start(); };
            // Shows the all-zero statistics before the first reply.
            UpdateStatistics();
        }

        internal static void Show(Window owner, LocalNetworkDevice device) {
            // A null device or a blank address opens nothing.
            if (device == null || string.IsNullOrWhiteSpace(device.Address)) return;
            new NetworkPingDialog(owner, device).window.Show();
        }

        private void Toggle() { if (running) Stop(); else Start(); }

        /// <summary>
        /// The guard keeps a second loop from starting while one is running or after the window has
        /// closed.
        /// </summary>
        private void Start() {
            if (running || closed) return;
            running = true;
            toggle.Content = T("Arrêter", "Stop");
            Append(string.Format(T("Envoi de requêtes ping vers {0} (délai {1} ms) :", "Pinging {0} (timeout {1} ms):"), address, TimeoutMs));
            Loop(++generation);
        }

        /// <summary>
        /// Only clears the flag; the loop ends at its next check. Counters are kept so Resume adds
        /// to the same totals.
        /// </summary>
        private void Stop() {
            if (!running) return;
            running = false;
            toggle.Content = T("Reprendre", "Resume");
            Append(T("Arrêté.", "Stopped."));
        }

        /// <summary>
        /// Started from the UI thread, each await resumes on the dispatcher, so Append and
        /// UpdateStatistics can touch the controls directly. One Ping instance is reused because
        /// each request is awaited before the next one is sent.
        /// </summary>
        private async void Loop(int run) {
            var ping = new System.Net.NetworkInformation.Ping();
            try {
                while (running && !closed && run == generation) {
                    var started = DateTime.UtcNow;
                    System.Net.NetworkInformation.PingReply reply = null;
                    string failure = null;
                    try {
                        reply = await ping.SendPingAsync(address, TimeoutMs, new byte[32]);
                    } catch (Exception exception) {
                        // The message of the inner exception is used when one exists, because it
                        // usually states the underlying cause.
                        failure = exception.InnerException != null ? exception.InnerException.Message : exception.Message;
                    }
                    // A reply that arrives after the window closed or after a newer run started is
                    // discarded without being counted.
                    if (closed || run != generation) break;
                    sent++;
                    if (reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success) {
                        received++;
                        long time = reply.RoundtripTime;
                        minimum = Math.Min(minimum, time);
                        maximum = Math.Max(maximum, time);
                        total += time;
                        // Options can be null, and then the TTL is left out.
                        string ttl = reply.Options != null ? " TTL=" + reply.Options.Ttl : "";
                        // Round trips under 1 ms display as <1.
                        Append(string.Format(T("Réponse de {0} : octets={1} temps={2} ms", "Reply from {0}: bytes={1} time={2} ms"), reply.Address, reply.Buffer == null ? 0 : reply.Buffer.Length, time < 1 ? "<1" : time.ToString()) + ttl);
                        device.RoundTrip = time;
                    } else if (reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.TimedOut) {
                        Append(T("Délai d’attente de la demande dépassé.", "Request timed out."));
                    } else if (reply != null) {
                        Append(T("Échec : ", "Failed: ") + Describe(reply.Status));
                    } else {
                        Append(T("Erreur : ", "Error: ") + failure);
                    }
                    UpdateStatistics();
                    // Pacing is measured from the send time: a 30 ms reply waits 970 ms, while a
                    // 2000 ms timeout gives a negative wait and the next ping goes out at once.
                    int wait = 1000 - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                    if (wait > 0) await System.Threading.Tasks.Task.Delay(wait);
                }
            } finally {
                ((IDisposable)ping).Dispose();
            }
        }

        /// <summary>
        /// Three statuses get translated text; any other status shows its enum name.
        /// </summary>
        private static string Describe(System.Net.NetworkInformation.IPStatus status) {
            switch (status) {
            case System.Net.NetworkInformation.IPStatus.DestinationHostUnreachable:
                return T("hôte de destination inaccessible.", "destination host unreachable.");
            case System.Net.NetworkInformation.IPStatus.DestinationNetworkUnreachable:
                return T("réseau de destination inaccessible.", "destination network unreachable.");
            case System.Net.NetworkInformation.IPStatus.TtlExpired:
                return T("durée de vie (TTL) expirée.", "TTL expired.");
            default: return status.ToString();
            }
        }

        private void Append(string line) {
            if (output.LineCount > MaxLines) {
                // Splitting on '\n' leaves each '\r' on its piece, so joining with '\n' restores
                // the CRLF breaks. A 1001-line log keeps its last 501 lines.
                var lines = output.Text.Split('\n').Skip(MaxLines / 2);
                output.Text = string.Join("\n", lines);
            }
            string prefix = DateTime.Now.ToString("HH:mm:ss");
            // A newline is added only between entries, so the log never starts with a blank line.
            output.AppendText((output.Text.Length > 0 ? Environment.NewLine : "") + prefix + "  " + line);
            output.ScrollToEnd();
        }

        private void UpdateStatistics() {
            int lost = sent - received;
            // Math.Round uses banker's rounding: 8 sent with 1 lost gives 12.5, shown as 12 %.
            // Zero sent shows 0 instead of dividing by zero.
            int percentage = sent == 0 ? 0 : (int)Math.Round(lost * 100.0 / sent);
            string text = string.Format(T("Envoyés = {0}, reçus = {1}, perdus = {2} ({3} % de perte)", "Sent = {0}, received = {1}, lost = {2} ({3}% loss)"), sent, received, lost, percentage);
            // The average is total divided by received, rounded the same way. Replies of 3 ms and
            // 4 ms give 3.5, shown as 4.
            if (received > 0) text += Environment.NewLine + string.Format(T("Minimum = {0} ms, maximum = {1} ms, moyenne = {2} ms", "Minimum = {0} ms, maximum = {1} ms, average = {2} ms"), minimum, maximum, (long)Math.Round((double)total / received));
            statistics.Text = text;
        }

        private void Copy() {
            // The copy includes the log followed by the statistics. Any clipboard exception is
            // swallowed, so a failed copy has no visible effect.
            try { System.Windows.Clipboard.SetText(output.Text + Environment.NewLine + statistics.Text); }
            catch (Exception) { }
        }
    }
}
