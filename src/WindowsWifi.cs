/*
 * Builds a WifiStatus snapshot from three sources: the list of wireless interfaces, the Windows
 * Runtime connection profiles for SSID, signal bars and address, and the WLAN client API for radio
 * state. The WLAN API is only queried when no connection is found. Enabled stays null when the
 * radio state cannot be determined.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Windows.Networking.Connectivity;

namespace ExplorateurPlus
{
    /// <summary>
    /// A connected profile sets AdapterPresent to true, even if no matching interface was listed.
    /// </summary>
    internal sealed class WifiStatus
    {
        internal bool? Enabled;
        internal bool Connected, AdapterPresent;
        internal string Ssid;
        internal string Address;
        internal byte? Bars;
    }

    // Presentation-only wireless state. Address prefers the current non-APIPA link address.
    internal static class WindowsWifi
    {
        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(uint version, IntPtr reserved, out uint negotiated, out IntPtr handle);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr handle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanQueryInterface(IntPtr handle, ref Guid id, int opcode, IntPtr reserved, out uint size, out IntPtr data, out int opcodeType);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);

        private const int RadioState = 4, RadioOn = 1, RadioOff = 2;

        internal static WifiStatus Read()
        {
            WifiStatus status = new WifiStatus();
            NetworkInterface[] wireless = NetworkInterface.GetAllNetworkInterfaces()
                .Where(delegate(NetworkInterface adapter) { return adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211; })
                .ToArray();
            status.AdapterPresent = wireless.Length > 0;
            try
            {
                // The WLAN profile with the highest connectivity level is taken, and level None
                // counts as not connected. COM or access errors leave the status unconnected and
                // fall through to the radio check.
                ConnectionProfile profile = NetworkInformation.GetConnectionProfiles()
                    .Where(delegate(ConnectionProfile p) { return p.IsWlanConnectionProfile; })
                    .OrderByDescending(delegate(ConnectionProfile p) { return p.GetNetworkConnectivityLevel(); })
                    .FirstOrDefault();
                if (profile != null && profile.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None)
                {
                    status.AdapterPresent = status.Connected = true;
                    status.Enabled = true;
                    status.Ssid = profile.WlanConnectionProfileDetails.GetConnectedSsid();
                    status.Bars = profile.GetSignalBars();
                    // The interface is matched to the profile by adapter GUID. Without a match,
                    // Address stays null.
                    NetworkInterface adapter = wireless.FirstOrDefault(delegate(NetworkInterface a) { return AdapterId(a) == profile.NetworkAdapter.NetworkAdapterId; });
                    if (adapter != null) status.Address = ReadAddress(adapter);
                }
            }
            catch (COMException) { }
            catch (UnauthorizedAccessException) { }
            if (status.Connected) return status;
            status.Enabled = wireless.Length == 0 ? false : RadioEnabled(wireless);
            return status;
        }

        private static Guid AdapterId(NetworkInterface adapter)
        {
            Guid id;
            return Guid.TryParse(adapter.Id, out id) ? id : Guid.Empty;
        }

        private static string ReadAddress(NetworkInterface adapter)
        {
            IPAddress[] addresses = adapter.GetIPProperties().UnicastAddresses
                .Select(delegate(UnicastIPAddressInformation a) { return a.Address; })
                .Where(delegate(IPAddress a) { return !IPAddress.IsLoopback(a) && !a.IsIPv6Multicast; })
                .ToArray();
            IPAddress result = addresses.FirstOrDefault(delegate(IPAddress a)
            {
                return a.AddressFamily == AddressFamily.InterNetwork && (a.GetAddressBytes()[0] != 169 || a.GetAddressBytes()[1] != 254);
            }) ?? addresses.FirstOrDefault(delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal; })
              ?? addresses.FirstOrDefault();
            return result == null ? null : result.ToString();
        }

        /// <summary>
        /// Returns null if the version-2 handle cannot be opened. An entry with both states on
        /// returns true at once. An off state makes the answer false unless a later entry is fully
        /// on.
        /// </summary>
        private static bool? RadioEnabled(NetworkInterface[] adapters)
        {
            uint negotiated;
            IntPtr handle;
            if (WlanOpenHandle(2, IntPtr.Zero, out negotiated, out handle) != 0) return null;
            try
            {
                bool? result = null;
                foreach (NetworkInterface adapter in adapters)
                {
                    Guid id = AdapterId(adapter);
                    if (id == Guid.Empty) continue;
                    uint size;
                    IntPtr data;
                    int opcodeType;
                    if (WlanQueryInterface(handle, ref id, RadioState, IntPtr.Zero, out size, out data, out opcodeType) != 0) continue;
                    try
                    {
                        if (size < 4) continue;
                        int phyCount = Marshal.ReadInt32(data);
                        // The buffer holds a 32-bit count followed by 12-byte entries, and a count
                        // whose entries would overrun size is skipped. With size 28, at most 2
                        // entries fit. The two states are the second and third 32-bit fields of
                        // each entry.
                        if (phyCount < 0 || phyCount > (size - 4) / 12) continue;
                        for (int i = 0; i < phyCount; i++)
                        {
                            int hard = Marshal.ReadInt32(data, 8 + i * 12), soft = Marshal.ReadInt32(data, 12 + i * 12);
                            if (hard == RadioOn && soft == RadioOn) return true;
                            if (hard == RadioOff || soft == RadioOff) result = false;
                        }
                    }
                    finally { WlanFreeMemory(data); }
                }
                // When no adapter gave a usable answer, all adapters being operationally down
                // counts as off. Otherwise the state is unknown.
                return result.HasValue ? result : (bool?)(adapters.All(delegate(NetworkInterface a) { return a.OperationalStatus == OperationalStatus.Down; }) ? false : (bool?)null);
            }
            finally { WlanCloseHandle(handle, IntPtr.Zero); }
        }
    }
}
