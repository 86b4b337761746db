/*
 * Validates and canonicalises per-extension colour rules and the options that hold them.
 * NormalizeExtension and NormalizeColor each turn a user value into one canonical form, or null
 * when it cannot be used. Normalized runs both over every rule to build a fresh, sorted options
 * object without duplicates. ForNewProfile reads the embedded default XML and passes it through
 * the same normalisation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>Couleur associée à une extension de fichier.</summary>
    public sealed class FileExtensionColor
    {
        /// <summary>Extension du fichier, avec ou sans le point.</summary>
        public string Extension { get; set; }

        /// <summary>Couleur RVB en six chiffres hexadécimaux, avec ou sans « # ».</summary>
        public string Color { get; set; }

        /// <summary>
        /// Accepts one extension segment only: " .TXT " gives ".txt", while "tar.gz" and "" give
        /// null, and ". txt" gives null because a space follows the dot.
        /// </summary>
        internal static string NormalizeExtension(string extension)
        {
            string value = (extension ?? "").Trim();
            if (value.StartsWith(".", StringComparison.Ordinal))
                value = value.Substring(1);
            if (value.Length == 0 || char.IsWhiteSpace(value[0]) || value.IndexOf('.') >= 0
                || value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return null;
            return "." + value.ToLowerInvariant();
        }

        /// <summary>
        /// Needs exactly six hex digits once an optional "#" is removed, so "#ff8000" gives
        /// "#FF8000" and "#f00" gives null.
        /// </summary>
        internal static string NormalizeColor(string color)
        {
            string value = (color ?? "").Trim();
            if (value.StartsWith("#", StringComparison.Ordinal))
                value = value.Substring(1);
            int parsed;
            if (value.Length != 6 || !int.TryParse(value, System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return null;
            return "#" + parsed.ToString("X6", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Options d'affichage des extensions : visibilité, coloration et règles de couleur par extension.</summary>
    public sealed class FileExtensionOptions
    {
        public bool ShowExtensions { get; set; }
        public bool ColorExtensions { get; set; }
        public List<FileExtensionColor> Rules { get; set; }

        /// <summary>
        /// XmlSerializer builds instances through this constructor, so elements missing from the
        /// XML keep these defaults: extensions shown, colouring off, and no rules.
        /// </summary>
        public FileExtensionOptions()
        {
            ShowExtensions = true;
            Rules = new List<FileExtensionColor>();
        }

        /// <summary>
        /// The embedded resource's root element is named FileExtensions rather than the class name,
        /// so the serializer is given an explicit root.
        /// </summary>
        internal static FileExtensionOptions ForNewProfile()
        {
            using (System.IO.Stream resource = typeof(FileExtensionOptions).Assembly
                .GetManifestResourceStream("DefaultFileExtensions.xml"))
                return ((FileExtensionOptions)new System.Xml.Serialization.XmlSerializer(
                    typeof(FileExtensionOptions), new System.Xml.Serialization.XmlRootAttribute("FileExtensions"))
                    .Deserialize(resource)).Normalized();
        }

        /// <summary>
        /// Returns a new object and leaves this one untouched; a null Rules list counts as empty.
        /// </summary>
        internal FileExtensionOptions Normalized()
        {
            var result = new FileExtensionOptions
            {
                ShowExtensions = ShowExtensions,
                ColorExtensions = ColorExtensions
            };
            // Rules that fail either check are dropped. A later rule for the same extension
            // overwrites an earlier one, and the output is ordered by extension.
            var seen = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileExtensionColor rule in Rules ?? new List<FileExtensionColor>())
            {
                if (rule == null) continue;
                string extension = FileExtensionColor.NormalizeExtension(rule.Extension);
                string color = FileExtensionColor.NormalizeColor(rule.Color);
                if (extension != null && color != null)
                    seen[extension] = color;
            }
            foreach (KeyValuePair<string, string> pair in seen)
                result.Rules.Add(new FileExtensionColor { Extension = pair.Key, Color = pair.Value });
            return result;
        }
    }
}
