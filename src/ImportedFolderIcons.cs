/*
 * Stores icons taken from other files as PNG files in one folder and lists them back. Save encodes
 * the image, names it by the SHA-256 of the PNG bytes, a dash and a readable label, and skips
 * writing when that name already exists. List keeps only names with that 64-character hash and
 * dash prefix, and Label strips the prefix to give the text used for sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    internal static class ImportedFolderIcons
    {
        internal static string DirectoryPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BraviNix",
                    "Icones-importees");
            }
        }

        internal static string Save(string directory, string source, int index, BitmapSource image)
        {
            // The label is the file name after environment variables are expanded, cut to 75
            // characters and suffixed with the index; for example source
            // %SystemRoot%\System32\shell32.dll with index 3 gives "shell32.dll [3]".
            string label = Path.GetFileName(Environment.ExpandEnvironmentVariables(source));
            if (label.Length > 75)
                label = label.Substring(0, 75);
            label += " [" + index.ToString(CultureInfo.InvariantCulture) + "]";

            byte[] png;
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (MemoryStream buffer = new MemoryStream())
            {
                encoder.Save(buffer);
                png = buffer.ToArray();
            }

            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(png)).Replace("-", "");

            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, hash + "-" + label + ".png");
            if (File.Exists(path))
                return path;

            // The bytes go to a unique temporary name first and are then moved, so the final name
            // never holds a half-written file.
            string candidate = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(candidate, png);
                try
                {
                    File.Move(candidate, path);
                }
                catch (IOException)
                {
                    // A concurrent import may have produced the same PNG first.
                    if (!File.Exists(path))
                        throw;
                }
            }
            finally
            {
                // Runs on every path; after a successful move the temporary name is gone, and
                // File.Delete does not throw for a missing file.
                File.Delete(candidate);
            }
            return path;
        }

        internal static string Label(string path)
        {
            return Path.GetFileNameWithoutExtension(path).Substring(65);
        }

        internal static IEnumerable<string> List(string directory)
        {
            try
            {
                return Directory.GetFiles(directory, "*.png")
                    .Where(path =>
                    {
                        string basename = Path.GetFileNameWithoutExtension(path);
                        // A length above 65 and a dash at index 64 keep other PNGs out, so Label
                        // never gets a name too short for Substring(65).
                        return basename.Length > 65 && basename[64] == '-';
                    })
                    .OrderBy(Label, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch (IOException)
            {
                return new string[0];
            }
            catch (UnauthorizedAccessException)
            {
                return new string[0];
            }
        }
    }
}
