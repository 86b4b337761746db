/*
 * Finds the agents listening on the local network: DiscoverAsync sends one discovery request over
 * UDP to every broadcast address BroadcastAddresses yields, then collects replies until a
 * deadline. Each reply is a pipe-separated line checked for its marker and protocol version,
 * turned into an AgentInfo and merged by machine name, since one agent can answer several
 * broadcasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        #region Sharing with the other computers

        /// <summary>
        /// Yields candidate destinations, possibly repeated; DiscoverAsync removes duplicates
        /// before sending.
        /// </summary>
        private static IEnumerable<IPAddress> BroadcastAddresses()
        {
            // These are always tried, so an agent on this computer is still found when no adapter
            // is up or adapters cannot be listed.
            yield return IPAddress.Broadcast;
            yield return IPAddress.Loopback;
            NetworkInterface[] interfaces;
            try
            { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (Exception)
            { yield break; }
            foreach (var adapter in interfaces)
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties properties;
                try { properties = adapter.GetIPProperties(); }
                catch (Exception) { continue; }
                foreach (var unicast in properties.UnicastAddresses)
                {
                    // Only IPv4 addresses with a known mask have a subnet broadcast address.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                        continue;
                    var address = unicast.Address.GetAddressBytes();
                    var mask = unicast.IPv4Mask.GetAddressBytes();
                    // An all-zero mask would give the all-ones address, which is already sent to
                    // as IPAddress.Broadcast.
                    if (mask.All(m => m == 0))
                        continue;
                    var broadcast = new byte[4];
                    // Host bits are set to one: an address byte of 20 under a mask byte of 0 gives
                    // 255, and under a mask byte of 255 it stays 20.
                    for (int index = 0; index < 4; index++)
                        broadcast[index] = (byte)(address[index] | ~mask[index]);
                    yield return new IPAddress(broadcast);
                }
            }
        }

        internal static async Task<List<AgentInfo>> DiscoverAsync(int milliseconds)
        {
            var agents = new List<AgentInfo>();
            // Port 0 lets the system pick a free local port; replies arrive on it.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Sending to a broadcast address needs this option on the socket.
                client.EnableBroadcast = true;
                IgnoreUdpResets(client);
                var request = Encoding.UTF8.GetBytes(DiscoveryRequest);
                // Adapters on the same subnet give the same address. Send only once to each.
                foreach (var address in BroadcastAddresses().Distinct())
                {
                    // A send that fails on one address is ignored so the others still go out.
                    try { await client.SendAsync(request, request.Length, new IPEndPoint(address, DiscoveryPort)); }
                    catch (Exception) { }
                }
                // The deadline is fixed once after sending, and each wait gets only the time left.
                var stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (true)
                {
                    var remaining = stop - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                        break;
                    Task<UdpReceiveResult> task;
                    // A receive that cannot start is tried again while time remains.
                    try { task = client.ReceiveAsync(); }
                    catch (SocketException) { continue; }
                    // With 2000 ms given and a reply after 500 ms, the next wait gets about 1500
                    // ms; when the delay wins, collecting ends.
                    var finished = await Task.WhenAny(task, Task.Delay(remaining));
                    if (!ReferenceEquals(finished, task))
                    {
                        // The abandoned receive fails when the client is disposed. Reading its
                        // exception here stops it from going unobserved.
                        task.ContinueWith(t => t.Exception);
                        break;
                    }
                    UdpReceiveResult result;
                    // A receive that failed is skipped and the loop waits for the next reply.
                    try { result = task.Result; }
                    catch (Exception) { continue; }
                    // Fields in order: reply marker, protocol version, machine name, agent
                    // version, core count, slot count, and an optional seventh field where empty
                    // means none.
                    var fields = Encoding.UTF8.GetString(result.Buffer).Split('|');
                    int version, cores, slots;
                    // Drop replies with fewer than six fields or a version other than 1.
                    if (fields.Length < 6 || fields[0] != DiscoveryReply || !int.TryParse(fields[1], out version) || version != 1)
                        continue;
                    // Unparseable counts stay 0.
                    int.TryParse(fields[4], out cores);
                    int.TryParse(fields[5], out slots);
                    // The address is taken from where the reply came from, not from its content.
                    var address = result.RemoteEndPoint.Address.ToString();
                    var agent = new AgentInfo
                    {
                        Machine = fields[2],
                        Version = fields[3],
                        Cores = cores,
                        Slots = slots,
                        Address = address,
                        Blender = fields.Length > 6 && fields[6].Length > 0 ? fields[6] : null
                    };
                    // One agent can answer both the loopback and a network broadcast; machine
                    // names are compared case-insensitively, and a loopback address is replaced by
                    // a network one, which is not limited to this computer.
                    var existing = agents.FirstOrDefault(a => string.Equals(a.Machine, agent.Machine, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                        agents.Add(agent);
                    else if (IPAddress.IsLoopback(IPAddress.Parse(existing.Address)) && !IPAddress.IsLoopback(result.RemoteEndPoint.Address))
                        existing.Address = address;
                }
            }
            // Agents with IsThisComputer false sort first, so this computer comes last.
            return agents.OrderBy(a => a.IsThisComputer).ThenBy(a => a.Machine, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        
        #endregion
    }
}
