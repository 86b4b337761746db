/*
 * Finds the private IPv4 networks of the machine's active interfaces. Addresses are handled as
 * 32-bit numbers with the first byte most significant, so ranges can be bounded and compared with
 * plain integer arithmetic. Available builds the list of networks, DefaultRange proposes a first
 * scan inside one of them, and TryRange checks a typed range against the same bounds.
 * NetworkShareEntry and LocalNetworkDevice are display rows for the devices and shares found.
 * LocalNetworkDevice raises change notifications for the values a view refreshes, and its
 * properties without ScriptIgnore are the ones JavaScriptSerializer writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;

namespace ExplorateurPlus
{
   // Reseaux locaux de la machine : les adresses privees des interfaces actives, leur
   // masque, leur nom et leur adresse MAC.
   internal sealed class LocalNetwork
   {
      public string Caption { get; set; }

      public override string ToString() => Caption;

      /// <summary>
      /// Upper bound on the number of addresses TryRange accepts in one range.
      /// </summary>
      internal const Int32 MaxAddresses = 1024;

      internal UInt32 Address, Mask;
      internal String Mac;

      internal UInt32 First => (UInt32)(Address & Mask);
      internal UInt32 Last => (UInt32)(First | ~Mask);

      // Toutes les interfaces configurees en adresse privee, celles qui ont un routeur par
      // défaut en tête.
      internal static LocalNetwork[] Available()
      {
         // Each network keeps its interface's gateway flag beside it until the final sort.
         var resultat = new List<Tuple<bool, LocalNetwork>>();
         foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            if (iface.OperationalStatus == OperationalStatus.Up &&
                iface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                iface.NetworkInterfaceType != NetworkInterfaceType.Tunnel) {
               // An exception here drops only the current interface; the others are still listed.
               try {
                  var proprietes = iface.GetIPProperties();
                  // A gateway counts only if it is IPv4 and not 0.0.0.0.
                  var routeurParDefaut = proprietes.GatewayAddresses.
                     Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork &&
                              !g.Address.Equals(IPAddress.Any));
                  foreach (var adresse in proprietes.UnicastAddresses) {
                     // IPv6 addresses and addresses without a mask are skipped, so Number always
                     // receives four bytes.
                     if (adresse.Address.AddressFamily != AddressFamily.InterNetwork ||
                         adresse.IPv4Mask == null)
                        continue;
                     var address = Number(adresse.Address);
                     var masque = Number(adresse.IPv4Mask);
                     // A zero mask would make First..Last span every address, so such entries are
                     // ignored.
                     if (!Private(address) || masque == 0)
                        continue;
                     resultat.Add(Tuple.Create(routeurParDefaut, new LocalNetwork {
                           Address = address, Mask = masque,
                           Caption = iface.Name + "  ·  " + adresse.Address + " / " + adresse.IPv4Mask,
                           Mac = FormatMac(iface.GetPhysicalAddress().GetAddressBytes()),
                        }));
                  }
               } catch (NetworkInformationException) {
               }
            }
         // OrderByDescending is stable: networks with a default gateway come first, and each group
         // keeps its enumeration order.
         return resultat.OrderByDescending(pair => pair.Item1).Select(pair => pair.Item2).ToArray();
      }

      // Premier balayage suggere : le reseau entier, ou au plus les 254 adresses de la /24
      // qui contient l'adresse de la machine.
      internal void DefaultRange(out UInt32 first, out UInt32 last)
      {
         first = First; last = Last;
         if (last - first > 0xFF) { // reseau plus vaste qu'une /24 : on s'en tient a la /24 de l'adresse
            first = Address & 0xFFFFFF00;
            last = first | 0xFF;
         }
         // For a /31 or /32, Last - First is at most 1 and no address is trimmed.
         if (first == First && Last - First > 1) // ni l'adresse du reseau, ni le broadcast
            first++;
         if (last == Last && Last - First > 1)
            last--;
      }

      internal Boolean TryRange(String start, String end, out UInt32 first, out UInt32 last)
      {
         // The checks short-circuit, so on false first and last may still hold values parsed
         // before the failing test.
         first = last = 0;
         return TryNumber(start, out first) && TryNumber(end, out last) &&
            first <= last && (UInt64)last - first < MaxAddresses &&
            // Seules des adresses privees sont balayees.
            Private(first) && Private(last) &&
            // La plage saisie doit rester dans le reseau local, sans en occuper
            // l'adresse du reseau ni le broadcast.
            first >= First && last <= Last && (Last - First <= 1 || (first > First && last < Last));
      }

      /// <summary>
      /// Matches 10/8, 172.16/12 and 192.168/16, plus 169.254/16 link-local addresses.
      /// </summary>
      private static Boolean Private(UInt32 value) =>
         (value & 0xFF000000) == 0x0A000000 || (value & 0xFFF00000) == 0xAC100000 ||
         (value & 0xFFFF0000) == 0xC0A80000 || (value & 0xFFFF0000) == 0xA9FC0000;

      /// <summary>
      /// Sort key for dotted text; null or malformed text yields 0 and sorts first.
      /// </summary>
      internal static UInt32 Order(String value) =>
         TryNumber(value ?? "", out var numerique) ? numerique : 0;

      /// <summary>
      /// Accepts exactly four dot-separated groups of one to three digits, each 0..255. Only the
      /// whole string is trimmed, so "1. 2.3.4" fails.
      /// </summary>
      private static Boolean TryNumber(String value, out UInt32 result)
      {
         result = 0;
         var parties = value.Trim().Split('.');
         if (parties.Length != 4)
            return false;
         foreach (var part in parties) {
            if (part.Length == 0 || part.Length > 3 || part.Any(c => c < '0' || c > '9') ||
                !Byte.TryParse(part, out var byte4))
               return false;
            result = result << 8 | byte4;
         }
         return true;
      }

      private static UInt32 Number(IPAddress ip)
      {
         var bytes = ip.GetAddressBytes();
         // The first byte becomes the most significant, the same order that TryNumber and Ip use.
         return (UInt32)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
      }

      /// <summary>
      /// Inverse of Number: it splits the value back into four bytes, highest first.
      /// </summary>
      internal static IPAddress Ip(UInt32 number) => new IPAddress(new[] {
         (Byte)(number >> 24), (Byte)(number >> 16), (Byte)(number >> 8), (Byte)number });

      // Hexa a la maniere d'ipconfig : "00-11-22-33-44-55"
      internal static String FormatMac(Byte[] bytes) =>
         bytes.Length == 0 || bytes.All(value => value == 0) ? "" : BitConverter.ToString(bytes);
   }

   // Partage ouvert par un appareil du reseau proche.
   public sealed class NetworkShareEntry
   {
      public String Name { get; set; }
      public String Path { get; set; }
      public String Remark { get; set; }
      public Boolean Hidden { get; set; }
      /// <summary>
      /// Hidden shares are drawn at 70 % opacity.
      /// </summary>
      public Double TextOpacity => Hidden ? 0.7 : 1;
      public String ToolTip => String.IsNullOrWhiteSpace(Remark) ? Path : Path + " · " + Remark;
      public ImageSource Icon { get; set; }
   }

   // Appareil présent sur les adresses du réseau proche : bureau, portable, routeur ou périphérique connecté.
   public sealed class LocalNetworkDevice : INotifyPropertyChanged
   {
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// "+" means collapsed; ExpandGeometry depends on this exact value.
      /// </summary>
      private String expandGlyph = "+";

      [System.Web.Script.Serialization.ScriptIgnore]
      public String ExpandGlyph {
         get => expandGlyph;
         // ExpandGeometry is computed from the glyph, so both names are notified.
         set { expandGlyph = value; Changed("ExpandGlyph"); Changed("ExpandGeometry"); }
      }

      /// <summary>
      /// The triangle points right when collapsed and down when expanded.
      /// </summary>
      private static readonly Geometry collapsedGeometry = Geometry.Parse("M 1,0 L 7,5 L 1,10 Z");
      private static readonly Geometry expandedGeometry = Geometry.Parse("M 0,2 L 10,2 L 5,8 Z");

      [System.Web.Script.Serialization.ScriptIgnore]
      public Geometry ExpandGeometry => expandGlyph == "+" ? collapsedGeometry : expandedGeometry;

      private Visibility sharesVisibility = Visibility.Collapsed;
      private String sharesStatus = "";

      [System.Web.Script.Serialization.ScriptIgnore]
      public Visibility SharesVisibility {
         get => sharesVisibility;
         set { sharesVisibility = value; Changed("SharesVisibility"); }
      }

      [System.Web.Script.Serialization.ScriptIgnore]
      public String SharesStatus {
         get => sharesStatus;
         // Null is stored as "", so SharesStatusVisibility can read Length without a null check.
         set { sharesStatus = value ?? ""; Changed("SharesStatus"); Changed("SharesStatusVisibility"); }
      }

      [System.Web.Script.Serialization.ScriptIgnore]
      public Visibility SharesStatusVisibility => sharesStatus.Length == 0 ? Visibility.Collapsed :
         Visibility.Visible;

      [System.Web.Script.Serialization.ScriptIgnore]
      public List<NetworkShareEntry> Shares {
         get => shares;
         set { shares = value; Changed("Shares"); }
      }
      private List<NetworkShareEntry> shares;

      [System.Web.Script.Serialization.ScriptIgnore]
      public Boolean SharesLoading { get; set; }
      [System.Web.Script.Serialization.ScriptIgnore]
      public UInt32 AddressOrder { get; set; }
      public String Address { get; set; }
      [System.Web.Script.Serialization.ScriptIgnore]
      public Boolean AddressConflict { get; set; }
      [System.Web.Script.Serialization.ScriptIgnore]
      public String AddressDisplay => AddressConflict ? "⚠ " + Address : Address;
      public String Host { get; set; }
      public String Mac { get; set; }

      private Int64? roundTrip;
      public Int64? RoundTrip {
         get => roundTrip;
         // Latency is derived from RoundTrip, so it is notified too.
         set { roundTrip = value; Changed("RoundTrip"); Changed("Latency"); }
      }

      [System.Web.Script.Serialization.ScriptIgnore]
      public String Latency => RoundTrip != null ? RoundTrip + " ms" :
         RouterOnly ? "Freebox · —" :
         "—";

      /// <summary>
      /// The handler is copied to a local first, so an unsubscribe between the null test and the
      /// call cannot leave it null.
      /// </summary>
      private void Changed(String name) {
         var evenement = PropertyChanged;
         if (evenement != null)
            evenement(this, new PropertyChangedEventArgs(name));
      }
      public String Services { get; set; }
      public String FriendlyName { get; set; }
      public String Vendor { get; set; }
      public Boolean RouterOnly { get; set; }
      public String RouterName { get; set; }
      public String IconPath { get; set; }
      public String IconPng { get; set; }
      [System.Web.Script.Serialization.ScriptIgnore]
      public ImageSource Icon { get; set; }
   }
}
