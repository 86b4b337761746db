/*
 * Sends four ICMP echo requests with a 1500 ms timeout and a TTL of 64, waiting 700 ms between
 * them. Each result goes to the caller's callback as one PingLine. Cancelling the token aborts
 * both the pending send and the delay.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorateurPlus {
	public static class PingRunner {
		public static async Task RunAsync(string host, Action<PingLine> report, CancellationToken token) {
			// A host that is neither an IP literal nor accepted by NetworkPath.ValidHost is
			// rejected before any packet is sent.
			if (!IPAddress.TryParse(host, out IPAddress address) && !NetworkPath.ValidHost(host))
				throw new ArgumentException(L10n.T("Nom d’hôte non valide."));
			for (int sequence = 1; sequence <= 4; sequence++) {
				token.ThrowIfCancellationRequested();
				var line = new PingLine { Attempt = sequence };
				using (var ping = new Ping()) {
					// Cancelling the token aborts the pending send. The InvalidOperationException
					// raised when no send is pending is ignored.
					using (token.Register(() => { try { ping.SendAsyncCancel(); } catch (InvalidOperationException) { } })) {
						try {
							byte[] data = Encoding.ASCII.GetBytes("Browser++ network check 2026....");
							var options = new PingOptions(64, false);
							PingReply reply = await (address == null ? ping.SendPingAsync(host, 1500, data, options) : ping.SendPingAsync(address, 1500, data, options)).ConfigureAwait(false);
							token.ThrowIfCancellationRequested();
							line.Success = reply.Status == IPStatus.Success;
							line.Address = reply.Address == null ? "" : reply.Address.ToString();
							line.Milliseconds = reply.RoundtripTime;
							// Timeouts get a localized message, and every other status shows its
							// enum name.
							line.Status = reply.Status == IPStatus.TimedOut ? L10n.T("Délai d’attente dépassé") : reply.Status.ToString();
						}
						catch (PingException ex) {
							// A PingException that follows cancellation becomes a cancellation
							// rather than a reported failure.
							token.ThrowIfCancellationRequested();
							line.Status = L10n.T("Échec : ") + (ex.InnerException == null ? ex.Message : ex.InnerException.Message);
						}
					}
				}
				// Because of ConfigureAwait(false), report may run on a thread-pool thread.
				token.ThrowIfCancellationRequested(); report(line);
				if (sequence < 4) { await Task.Delay(700, token).ConfigureAwait(false); }
			}
		}
	}
}
