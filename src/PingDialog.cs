/*
 * Shows a modal window that pings a host four times and prints each reply. Opening the window and
 * the "Nouvel essai" button both start the same run routine. That routine resolves a non-literal
 * host to IPv4, shows the target in the title and heading, then streams PingRunner results into
 * the text box and ends with a sent, received and lost summary. While a run is in progress
 * `cancellation` is non-null, which blocks a second run. Closing the window sets `closed` and
 * cancels the token, so no later step writes to the controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfPanel = System.Windows.Controls.StackPanel;

namespace ExplorateurPlus {
	public static class PingDialog {
		public static void Show(Window owner, string host, string caption = null) {
			caption = caption ?? host;
			Window dialog = Ui.Dialog(owner, "Ping · " + caption, 660);
			var box = new WpfPanel { Margin = new Thickness(22) };
			TextBlock heading = Ui.Text("", 20, "#192C43");
			box.Children.Add(heading);
			// IPv6 addresses are shown in brackets after the caption; other cases go to
			// NetworkLocation.CaptionWithIpv4, which is first called with a null address and
			// resolving set to true while the lookup is under way.
			Action<System.Net.IPAddress, bool> updateTarget = (address, resolving) => {
				string name = address != null && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
					? caption + " (" + address + ")"
					: NetworkLocation.CaptionWithIpv4(caption, address, resolving);
				dialog.Title = "Ping · " + name;
				heading.Text = L10n.T("Quatre pings vers ") + name;
			};
			var output = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 170, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0,6,0,15)};
			box.Children.Add(output);
			var buttons = new WpfPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right};
			System.Threading.CancellationTokenSource cancellation = null; bool closed = false;
			// The real Click handler is attached once run has been assigned.
			Button again = Ui.Button(L10n.T("Nouvel essai"), () => { }); Action run = null;
			Button close = Ui.Button(L10n.T("Fermer"), () => dialog.Close()); close.IsCancel = true;
			buttons.Children.Add(again); buttons.Children.Add(close); box.Children.Add(buttons);
			run = async () => {
				// Stops a second run from starting while one is still in progress.
				if (cancellation != null) return;
				var current = new System.Threading.CancellationTokenSource();
				cancellation = current;
				again.IsEnabled = false; output.Clear();
				int received = 0;
				try {
					System.Net.IPAddress address = System.Net.IPAddress.TryParse(host, out System.Net.IPAddress parsed) ? parsed : null;
					if (address == null) { updateTarget(null, true); address = await NetworkDiscovery.Ipv4Async(host); }
					// If the window closed while the name was being resolved, the run ends here
					// without touching the controls.
					if (closed) return; updateTarget(address, false);
					output.Text = L10n.T("Envoi de 4 requêtes…") + "\n";
					// When no IPv4 address was found, the raw host name is passed on. Results can
					// arrive off the UI thread, so each line is marshalled through BeginInvoke,
					// and only successful replies raise `received`.
					await PingRunner.RunAsync(address == null ? host : address.ToString(), line => dialog.Dispatcher.BeginInvoke((Action)(() => {
						if (!closed) { if (line.Success) received++; output.AppendText(line + "\n"); output.ScrollToEnd(); }
					}), System.Array.Empty<object>()), current.Token);
					// The empty InvokeAsync lets the line callbacks queued before it run first, so
					// `received` is final before the summary. For example, three replies give
					// "Reçus : 3 · Perdus : 1".
					if (!closed) { await dialog.Dispatcher.InvokeAsync(() => { }); output.AppendText("\n" + L10n.T("Envoyés : 4 · Reçus : ") + received + L10n.T(" · Perdus : ") + (4 - received)); }
				}
				catch (OperationCanceledException) { }
				catch (Exception ex) { if (!closed) output.AppendText(ex.Message); }
				finally { cancellation = null; current.Dispose(); if (!closed) again.IsEnabled = true; }
			};
			again.Click += (s, e) => run(); dialog.Loaded += (s, e) => run();
			dialog.Closed += (s, e) => { closed = true; if (cancellation != null) cancellation.Cancel(); };
			dialog.Content = box; dialog.ShowDialog();
		}
	}
}
