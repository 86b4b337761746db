using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ExplorateurPlus
{
    /// <summary>
    /// Path and hashing arithmetic of the backups. Paths are compared ignoring case, and a
    /// relative path never starts or ends with a separator ("" is the root itself).
    /// </summary>
    public static class BackupPaths
    {
        static readonly char[] Separators = { '\\', '/' };

        /// <summary>Full path without trailing separator, except for a drive or share root.</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path.Trim())) throw new ArgumentException("Chemin complet attendu : " + path);
            string full = Path.GetFullPath(path.Trim()), root = Path.GetPathRoot(full);
            full = full.TrimEnd(Separators);
            return full.Length < root.Length ? root : full;
        }

        /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies below it.</summary>
        public static bool Within(string path, string root)
        {
            if (path == null || root == null) return false;
            string p = path.Replace('/', '\\').TrimEnd('\\'), r = root.Replace('/', '\\').TrimEnd('\\');
            return p.Equals(r, StringComparison.OrdinalIgnoreCase) || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public static bool Overlaps(string first, string second) { return Within(first, second) || Within(second, first); }

        /// <summary>A drive root, a share root (\\serveur\partage) or "/".</summary>
        public static bool IsRoot(string path)
        {
            string full = Normalize(path);
            return full.Equals(Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Joins a relative path to a root; the result may not leave the root.</summary>
        public static string Join(string root, string relative)
        {
            root = Normalize(root);
            if (relative == null || Path.IsPathRooted(relative)) throw new ArgumentException("Chemin relatif attendu : " + relative);
            string joined = Normalize(Path.Combine(root, relative));
            if (!Within(joined, root)) throw new ArgumentException("Le chemin sort du dossier " + root + " : " + relative);
            return joined;
        }

        /// <summary>The path below the root, "" for the root itself.</summary>
        public static string Relative(string path, string root)
        {
            path = Normalize(path); root = Normalize(root);
            if (!Within(path, root)) throw new ArgumentException(path + " n’est pas dans " + root);
            string stem = root.TrimEnd(Separators);
            return path.Length <= stem.Length ? "" : path.Substring(stem.Length + 1);
        }

        /// <summary>
        /// Patterns separated by ";" with * and ?. A pattern holding a separator is matched
        /// against the whole relative path, any other against the last name.
        /// </summary>
        static bool Matches(string relative, string patterns)
        {
            string path = (relative ?? "").Replace('/', '\\'), name = path.Substring(path.LastIndexOf('\\') + 1);
            foreach (string item in (patterns ?? "").Split(';').Select(p => p.Trim().Replace('/', '\\')).Where(p => p.Length > 0))
            {
                string regex = "^" + Regex.Escape(item).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(item.IndexOf('\\') >= 0 ? path : name, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
            }
            return false;
        }

        /// <summary>An empty include list takes everything.</summary>
        public static bool Included(string relative, string patterns) { return string.IsNullOrWhiteSpace(patterns) || Matches(relative, patterns); }

        public static bool Excluded(string relative, string patterns) { return Matches(relative, patterns); }

        /// <summary>SHA-256 of the file, 64 lower-case hex digits.</summary>
        public static string HashFile(string path, CancellationToken token)
        {
            using (var sha = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                var buffer = new byte[1024 * 1024]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, read, null, 0); }
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>SHA-256 of the UTF-8 text, 64 lower-case hex digits.</summary>
        public static string HashText(string text)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }
    }

    /// <summary>
    /// The real location of a folder, after Windows has resolved short names, junctions,
    /// mapped drives and substituted drives, so that two names of one place are seen as one.
    /// </summary>
    public static class BackupPathIdentity
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);
        const uint BackupSemantics = 0x02000000;

        /// <summary>
        /// A path that does not exist yet is resolved from its nearest existing parent.
        /// </summary>
        public static string Resolve(string path)
        {
            path = BackupPaths.Normalize(path);
            string existing = path, rest = "";
            while (!Directory.Exists(existing) && !File.Exists(existing))
            {
                string parent = Path.GetDirectoryName(existing);
                if (parent == null) return path;
                rest = Path.Combine(Path.GetFileName(existing), rest); existing = parent;
            }
            string real = Environment.OSVersion.Platform == PlatformID.Win32NT ? Final(existing) : existing;
            return rest.Length == 0 ? real : BackupPaths.Normalize(Path.Combine(real, rest));
        }

        public static bool Overlaps(string first, string second) { return BackupPaths.Overlaps(Resolve(first), Resolve(second)); }

        static string Final(string path)
        {
            using (var handle = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, BackupSemantics, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new IOException("Emplacement réel introuvable : " + path, new Win32Exception(Marshal.GetLastWin32Error()));
                var text = new StringBuilder(1024);
                uint length = GetFinalPathNameByHandle(handle, text, (uint)text.Capacity, 0);
                if (length > text.Capacity) { text.Capacity = (int)length; length = GetFinalPathNameByHandle(handle, text, (uint)text.Capacity, 0); }
                if (length == 0 || length > text.Capacity) throw new IOException("Emplacement réel introuvable : " + path, new Win32Exception(Marshal.GetLastWin32Error()));
                string real = text.ToString();
                if (real.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) real = @"\\" + real.Substring(8);
                else if (real.StartsWith(@"\\?\", StringComparison.Ordinal)) real = real.Substring(4);
                return BackupPaths.Normalize(real);
            }
        }
    }
}
