/*
 * Maps an SMB share to a drive letter through the Windows networking calls in mpr.dll, lists
 * current share mappings and removes them. Connect validates the UNC text and checks that the
 * letter is free before adding the connection. Active asks Windows which remote path each logical
 * drive points at. Disconnect finds the drive by letter and host, then rechecks the live mapping
 * before cancelling it. Win32 failures surface as Win32Exception carrying the returned code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace ExplorateurPlus
{
    // Mounts an existing SMB/CIFS server share as an ordinary Explorer drive.
    internal sealed class SmbDrive
    {
        /// <summary>
        /// Sequential Unicode layout that mirrors the Win32 NETRESOURCEW record, so it can be
        /// passed by reference to WNetAddConnection2W; the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetworkResource
        {
            internal uint Scope;
            internal uint Type;
            internal uint DisplayType;
            internal uint Usage;
            internal string LocalName;
            internal string RemoteName;
            internal string Comment;
            internal string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WNetAddConnection2W(ref NetworkResource resource, string password, string user, uint flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WNetGetConnectionW(string letter, StringBuilder path, ref uint length);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WNetCancelConnection2W(string name, uint flags, [MarshalAs(UnmanagedType.Bool)] bool force);

        internal readonly string Letter;
        internal readonly string Path;
        internal SmbDrive(string letter, string path) { Letter = letter; Path = path; }
        internal string Host
        {
            // Strips the leading backslashes, keeps the server segment and drops anything after
            // '@'. Windows IPv6 literal names are turned back into addresses, so
            // "fe80--1s4.ipv6-literal.net" becomes "fe80::1%4". Any address that parses is
            // re-rendered so that it compares equal to other spellings of the same address.
            get { var server = Path.Substring(2).Split('\\')[0]; var host = server.Split('@')[0]; if (host.EndsWith(".ipv6-literal.net", StringComparison.OrdinalIgnoreCase)) host = host.Substring(0, host.Length - ".ipv6-literal.net".Length).Replace('-', ':').Replace('s', '%'); IPAddress ip; return IPAddress.TryParse(host, out ip) ? ip.ToString() : host; }
        }
        internal static string SharePath(string input)
        {
            var path = (input ?? "").Trim().TrimEnd('\\');
            // Five characters is the shortest valid form, \\a\b; forward slashes are refused.
            if (path.Length < 5 || !path.StartsWith(@"\\", StringComparison.Ordinal) || path.IndexOf('/') >= 0) throw InvalidShare();
            var parts = path.Substring(2).Split('\\');
            // Only a host and a share are accepted: a subfolder such as \\host\share\dir splits
            // into three parts and is rejected.
            if (parts.Length != 2 || !NetworkPath.ValidHost(parts[0]) || string.IsNullOrWhiteSpace(parts[1]) || parts[1] == "." || parts[1] == ".." || parts[1].Any(char.IsControl) || parts[1].IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) throw InvalidShare();
            return path;
        }
        private static ArgumentException InvalidShare() { return new ArgumentException(BackupUi.T("Saisissez un partage SMB, par exemple \\\\192.168.1.20\\Documents.", "Enter an SMB share, for example \\\\192.168.1.20\\Documents.")); }
        internal static void Connect(string letter, string path, string user, string password)
        {
            var share = SharePath(path);
            FtpMounts.RequireAvailable(letter);
            // Type 1 is a disk resource; flag 4, passed below, makes the connection temporary, so
            // it is not restored at the next logon.
            var resource = new NetworkResource { Type = 1, LocalName = letter, RemoteName = share };
            // An empty user passes null for both user and password, so Windows uses the caller's
            // current credentials; user must not be null.
            var result = WNetAddConnection2W(ref resource, user.Length == 0 ? null : password, user.Length == 0 ? null : user, 4);
            if (result != 0) throw new Win32Exception((int)result);
        }
        private static string ConnectedPath(string letter)
        {
            // Uses a buffer of 2048 characters; any nonzero result, including an unmapped letter,
            // yields null.
            uint length = 2048; var value = new StringBuilder((int)length);
            return WNetGetConnectionW(letter, value, ref length) == 0 ? value.ToString() : null;
        }
        /// <summary>
        /// Disconnects the drive of this letter mapped to the host. With permanent set, Windows also
        /// forgets it for the next logon.
        /// </summary>
        internal static void Disconnect(string host, string letter, bool permanent)
        {
            var drive = Active().FirstOrDefault(value => value.Letter == letter && string.Equals(value.Host, host, StringComparison.OrdinalIgnoreCase));
            if (drive == null) throw new IOException(BackupUi.T("La lettre n’est plus associée à ce partage.", "The drive letter is no longer mapped to this share."));
            drive.Disconnect(permanent);
        }
        internal void Disconnect() { Disconnect(false); }
        void Disconnect(bool permanent)
        {
            // Rereads the live mapping so that a letter now pointing at another share is not cut.
            if (!string.Equals(ConnectedPath(Letter), Path, StringComparison.OrdinalIgnoreCase)) throw new IOException(BackupUi.T("La lettre n’est plus associée à ce partage.", "The drive letter is no longer mapped to this share."));
            // Flag 1 also removes the remembered mapping; force is false, so open files make the
            // call fail.
            var result = WNetCancelConnection2W(Letter, permanent ? 1u : 0u, false);
            if (result != 0) throw new Win32Exception((int)result);
        }
        internal static IEnumerable<SmbDrive> Active()
        {
            foreach (var drive in Environment.GetLogicalDrives())
            {
                // "C:\" becomes "C:", the form the WNet calls take; the list is rebuilt on each
                // enumeration.
                var letter = drive.TrimEnd('\\');
                var remote = ConnectedPath(letter);
                // Drives whose host starts with "RBDBrowser-" (the FTP mounts, FtpMounts) are left out of this list.
                if (NetworkPath.IsShareRoot(remote) && !NetworkPath.HostOf(remote).StartsWith("RBDBrowser-", StringComparison.OrdinalIgnoreCase)) yield return new SmbDrive(letter, remote);
            }
        }
    }
}
