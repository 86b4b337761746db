/*
 * Unpacks the PDF manual embedded in the assembly into a folder under the user's local application
 * data and returns its path. The file is rewritten only when its SHA-256 hash differs from the
 * embedded resource's. It goes through a uniquely named temporary file that is then swapped in, so
 * an existing copy is never left half written.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ExplorateurPlus
{
    internal static class IllustratedManual
    {
        internal const string ResourceName = "IllustratedManual.pdf";
        internal const string Version = "0.80.2.22";
        private const string FileName = "Browser++-Mode-emploi-detaille.pdf";

        internal static string Prepare()
        {
            string folder = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData),
                "Browser++", "Manuels");
            using (Stream source = typeof(IllustratedManual).Assembly
                .GetManifestResourceStream(ResourceName))
            {
                if (source == null)
                    throw new InvalidOperationException(L10n.T("Le manuel PDF est absent de cette version."));
                return Extract(source, folder);
            }
        }

        /// <summary>
        /// The source must be seekable, because it is hashed first and then rewound to be copied.
        /// </summary>
        internal static string Extract(Stream source, string folder)
        {
            Directory.CreateDirectory(folder);
            string destination = Path.Combine(folder, FileName);
            byte[] expected;
            using (SHA256 digest = SHA256.Create())
                expected = digest.ComputeHash(source);
            if (Matches(destination, expected)) return destination;
            string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            // After a successful swap the temporary file no longer exists, so the finally block
            // deletes it only when a step failed.
            try
            {
                source.Position = 0;
                using (FileStream output = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write))
                    source.CopyTo(output);
                try
                {
                    // File.Replace swaps an existing destination in place; Move is used when there
                    // is none.
                    if (File.Exists(destination)) File.Replace(temp, destination, null);
                    else File.Move(temp, destination);
                }
                catch (IOException)
                {
                    // Une autre instance peut avoir terminé la même extraction.
                    if (!Matches(destination, expected)) throw;
                }
                return destination;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// A missing file counts as no match; other read errors propagate. FileShare.Delete lets
        /// another instance replace the file while it is being hashed.
        /// </summary>
        private static bool Matches(string path, byte[] expected)
        {
            try
            {
                using (FileStream file = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete))
                using (SHA256 digest = SHA256.Create())
                    return digest.ComputeHash(file).SequenceEqual(expected);
            }
            catch (FileNotFoundException) { return false; }
        }
    }
}
