using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ExplorateurPlus
{
    /// <summary>
    /// Lossless PDF compression with qpdf, which stays an outside program: the streams are
    /// recompressed and the objects packed, images and text are left as they are. The copy is
    /// written beside the chosen folder's other files under the original name followed by
    /// " - compressé", and kept only when it is smaller.
    /// </summary>
    internal static partial class PdfCompression
    {
        internal static bool IsPdfPath(string path)
        {
            return !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Why a PDF is left alone, or null when it can be compressed: an encrypted file cannot be
        /// rewritten without its password, and rewriting a signed file would break its signature.
        /// Both marks stand outside compressed streams (the /Encrypt entry of the trailer, the
        /// /ByteRange of a signature), so the raw bytes are searched.
        /// </summary>
        internal static string Refusal(string path)
        {
            bool encrypted, signed;
            Scan(path, out encrypted, out signed);
            if (encrypted) return BackupUi.T("PDF chiffré : il n’est pas compressé.", "Encrypted PDF: it is not compressed.");
            if (signed) return BackupUi.T("PDF signé : la compression invaliderait la signature.", "Signed PDF: compression would invalidate the signature.");
            return null;
        }

        private static readonly byte[] encryptMark = Encoding.ASCII.GetBytes("/Encrypt");
        private static readonly byte[] signatureMark = Encoding.ASCII.GetBytes("/ByteRange");

        private static void Scan(string path, out bool encrypted, out bool signed)
        {
            encrypted = signed = false;
            int overlap = Math.Max(encryptMark.Length, signatureMark.Length) - 1;
            byte[] buffer = new byte[1 << 16];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, buffer.Length, FileOptions.SequentialScan))
            {
                int kept = 0, read;
                while ((read = stream.Read(buffer, kept, buffer.Length - kept)) > 0)
                {
                    int length = kept + read;
                    if (!encrypted) encrypted = Contains(buffer, length, encryptMark);
                    if (!signed) signed = Contains(buffer, length, signatureMark);
                    if (encrypted && signed) return;
                    // The last bytes are carried over, so a mark cut by the buffer end is still found.
                    kept = Math.Min(overlap, length);
                    Buffer.BlockCopy(buffer, length - kept, buffer, 0, kept);
                }
            }
        }

        private static bool Contains(byte[] buffer, int length, byte[] mark)
        {
            for (int i = 0; i + mark.Length <= length; i++)
            {
                if (buffer[i] != mark[0]) continue;
                int j = 1;
                while (j < mark.Length && buffer[i + j] == mark[j]) j++;
                // "/Encrypt" must end there: "/EncryptMetadata" is another key.
                if (j == mark.Length && (i + j == length || !char.IsLetterOrDigit((char)buffer[i + j]))) return true;
            }
            return false;
        }

        /// <summary>
        /// "report.pdf" gives "report - compressé.pdf" in folder, then "report - compressé (2).pdf"
        /// and so on; an existing file is never chosen.
        /// </summary>
        internal static string OutputPath(string folder, string source)
        {
            string root = Path.GetFileNameWithoutExtension(source) + BackupUi.T(" - compressé", " - compressed");
            string result = Path.Combine(folder, root + ".pdf");
            for (int suffix = 2; File.Exists(result); suffix++) result = Path.Combine(folder, root + " (" + suffix + ").pdf");
            return result;
        }

        /// <summary>
        /// qpdf.exe from a copy placed under %LOCALAPPDATA%\BraviNix\Tools\qpdf (any version
        /// folder, its bin folder included), beside the program in "outils", or on the PATH.
        /// Network locations are not used.
        /// </summary>
        internal static string FindQpdf()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraviNix", "Tools", "qpdf");
            try
            {
                if (Directory.Exists(root))
                {
                    string managed = Directory.EnumerateFiles(root, "qpdf.exe", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (managed != null) return managed;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            string program = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string raw in new[] { Path.Combine(program, "outils", "qpdf", "bin"), Path.Combine(program, "outils"), program }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)))
            {
                try
                {
                    string folder = raw.Trim().Trim('"');
                    if (!Path.IsPathRooted(folder)) continue;
                    string path = Path.Combine(folder, "qpdf.exe");
                    if (!path.StartsWith("\\\\", StringComparison.Ordinal) && File.Exists(path)) return path;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>The percentage at the end of a qpdf --progress line, or -1.</summary>
        internal static int ProgressOf(string line)
        {
            if (string.IsNullOrEmpty(line)) return -1;
            string text = line.TrimEnd();
            if (!text.EndsWith("%", StringComparison.Ordinal)) return -1;
            int start = text.Length - 1;
            while (start > 0 && char.IsDigit(text[start - 1])) start--;
            int value;
            return start < text.Length - 1 && int.TryParse(text.Substring(start, text.Length - 1 - start), out value) ? Math.Min(100, value) : -1;
        }
    }
}
